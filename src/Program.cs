using System;

namespace Tax_D
{
    static class Program
    {
        /// <summary>
        /// The licence check that LoadFile reads. Nothing sets it, so an unregistered copy loads
        /// only the first five rows.
        /// </summary>
        public static bool _validuser = false;

        /// <summary>
        /// Run as TXF.exe export.csv output.txf: loads the export, prints the totals and the rows
        /// needing review, then writes the TXF file and prints its warnings.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: TXF.exe <export.csv> <output.txf>");
                return 1;
            }

            TXF txf = new TXF();
            if (txf.LoadFile(args[0]) == false)
            {
                return 1;
            }

            decimal stsale, stcost, stgl, ltsale, ltcost, ltgl;
            txf.Totals(out stsale, out stcost, out stgl, out ltsale, out ltcost, out ltgl);
            Console.WriteLine("Part I  (short-term): proceeds {0}, cost {1}, gain/loss {2}", stsale, stcost, stgl);
            Console.WriteLine("Part II (long-term):  proceeds {0}, cost {1}, gain/loss {2}", ltsale, ltcost, ltgl);
            Console.WriteLine("Total:                proceeds {0}, cost {1}, gain/loss {2}", txf.totalproceeds, txf.totalcost, txf.totalgainloss);
            Console.WriteLine("Rows needing review: {0}", txf.NeedReviewCount());
            foreach (WorkbookEntry w in txf.Entries)
            {
                if (w._needreview)
                {
                    Console.WriteLine("  {0}. {1}: {2} - {3}", w.recno, w.desc, w._reviewreason, w._reviewsolution);
                }
            }

            foreach (string warning in txf.WriteToTXF(args[1]))
            {
                Console.WriteLine(warning);
            }
            return 0;
        }
    }
}
