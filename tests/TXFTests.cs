/*
 * Tests TXF and Program.Main against small CSV exports written to a per-test temp folder: the Load
 * and Write helpers drive LoadFile and WriteToTXF, and the assertions pin down parsing, review
 * rules, totals and TXF output line by line. Write stores WriteToTXF's warnings in _warnings, so
 * it must run before a test reads them. The expected strings assume en-US number and date
 * formatting, which the constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tax_D.Tests
{
    /// <summary>
    /// Each test writes a small export to a temp folder. No row here reaches LoadFile's or
    /// WriteToTXF's dialogs, and Program._validuser stays false.
    /// </summary>
    public class TXFTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own random folder, and
        /// Dispose removes it recursively.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private List<string> _warnings;

        public TXFTests()
        {
            Directory.CreateDirectory(_dir);
            // Expected amounts such as "$1,234.50" and the DateTime.Now.ToShortDateString header
            // line depend on this culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Always writes to the same export.csv, so a second call in one test replaces the first
        /// file.
        /// </summary>
        private string Export(params string[] lines)
        {
            string path = Path.Combine(_dir, "export.csv");
            File.WriteAllLines(path, lines);
            return path;
        }

        private TXF Load(params string[] lines)
        {
            TXF txf = new TXF();
            Assert.True(txf.LoadFile(Export(lines)));
            return txf;
        }

        private string[] Write(TXF txf)
        {
            string path = Path.Combine(_dir, "out.txf");
            _warnings = txf.WriteToTXF(path);
            return File.ReadAllLines(path);
        }

        private static int Start(params string[] args)
        {
            // Main is static, so the target is null, and its single string[] parameter has to be
            // wrapped in an object array. The boxed int result is unboxed by the cast.
            return (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void Start_ConvertsAnExportAndPrintsTotalsAndReviews()
        {
            // Rows 1 and 2 are Part I, in boxes A and B. Rows 3 and 4 are Part II, box C.
            // Short-term gain is 1700 - 1400 + 25 = 325 and long-term is 150 - 180 + 5 = -25. So
            // the totals are 1850, 1580 and 300.
            string export = Export("Header,Description,Code,Acquired,Sold,Proceeds,Cost,Adjustment",
                                   "1,ABC,,01/05/2026,03/10/2026,1200.00,1000.00,",
                                   "Box,B,",
                                   "2,GHI,N,01/10/2026,05/20/2026,500.00,400.00,25.00",
                                   "Part,II",
                                   "Box,C,",
                                   "3,JKL,,03/01/2020,06/01/2026,50.00,100.00,",
                                   "4,MNO,S,03/01/2020,06/01/2026,100.00,80.00,5.00");
            string output = Path.Combine(_dir, "out.txf");
            StringWriter printed = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(printed);
            try
            {
                // With only one argument, Main prints the usage line first and returns 1 before
                // loading anything.
                Assert.Equal(1, Start(export));
                Assert.Equal(0, Start(export, output));
            }
            finally
            {
                Console.SetOut(console);
            }

            string text = printed.ToString();
            Assert.StartsWith("Usage:", text);
            Assert.Contains("proceeds 1700.00, cost 1400.00, gain/loss 325.00", text);
            Assert.Contains("proceeds 150.00, cost 180.00, gain/loss -25.00", text);
            Assert.Contains("proceeds 1850.00, cost 1580.00, gain/loss 300.00", text);
            Assert.Contains("Rows needing review: 2", text);
            Assert.Contains("2. GHI: It is a gain, adjument(g) should be a negative number", text);
            Assert.Contains("4. MNO: It is a gain", text);
            string[] lines = File.ReadAllLines(output);
            // Selects the line after each "TD", which is the record code for each row, in row
            // order.
            Assert.Equal(new[] { "N321", "N711", "N714", "N714" }, lines.Where((l, i) => i > 0 && lines[i - 1] == "TD"));
            // The header takes four lines and each record takes eleven, so index 19 is the P line
            // of the second record. Its cost is 400 - 25 = 375, because code N folds the
            // adjustment into cost.
            Assert.Equal(new[] { "PGHI", "D01/10/2026", "D05/20/2026", "$375.00", "$500.00", "$" }, lines.Skip(19).Take(6));
        }

        [Fact]
        public void LoadFile_ReadsRowsUnderTheirMarkers()
        {
            // The test expects rows with non-date dates or no amount columns to be dropped, while
            // "various" is kept. recno counts kept rows rather than using the first column, and
            // the box carries over the Part II marker.
            TXF txf = Load("Header,Description,Code",
                                 "x,\"ABC, Inc\",O,01/05/2026,03/10/2026,100.00,80.00,5.00",
                                 "Box,C,",
                                 "x,DEF,,01/05/2026,03/10/2026,20.00",
                                 "x,no dates,,soon,later,20.00,10.00",
                                 "x,too few,,01/05/2026,03/10/2026",
                                 "Part,II",
                                 "x,GHI,,various,03/10/2026,30.00,10.00");
            Assert.Equal(new[] { "1 I A", "2 I C", "3 II C" }, txf.Entries.Select(w => w.recno + " " + w.part + " " + w.box));
            WorkbookEntry first = txf.Entries[0];
            Assert.Equal(new[] { "ABC, Inc", "O", "01/05/2026", "03/10/2026" }, new[] { first.desc, first.code, first.dateacquired, first.datesold });
            Assert.Equal(new[] { 100m, 80m, 5m }, new[] { first.saleprice, first.cost, first.adjustment });
            Assert.Equal(new[] { 20m, 0m, 0m }, new[] { txf.Entries[1].saleprice, txf.Entries[1].cost, txf.Entries[1].adjustment });
        }

        [Theory]
        [InlineData("\"1,200.00\"", "1200.00")]
        [InlineData("(50.00)", "-50.00")]
        [InlineData("", "0")]
        public void LoadFile_ReadsQuotedAccountingAndEmptyAmounts(string cell, string expected)
        {
            // The same cell fills all three amount columns: a quoted amount with thousands
            // separators, an accounting-style negative in parentheses, or empty, which reads as
            // zero.
            TXF txf = Load("x,ABC,,01/05/2026,03/10/2026," + cell + "," + cell + "," + cell);
            decimal amount = decimal.Parse(expected, CultureInfo.InvariantCulture);
            WorkbookEntry w = Assert.Single(txf.Entries);
            Assert.Equal(new[] { amount, amount, amount }, new[] { w.saleprice, w.cost, w.adjustment });
        }

        [Theory]
        [InlineData("N", 100, 80, 5, "It is a gain, adjument(g) should be a negative number", 1)]
        [InlineData("S", 80, 100, -5, "It is a loss, adjustment(g) should be a positive number", 1)]
        [InlineData("X", 80, 100, 25, "Adjustment(g) shouldn't be greater than loss", 1)]
        [InlineData("R", 100, 80, -25, "Adjustment(g) shouldn't be greater than gain", 1)]
        [InlineData("N", 100, 80, -5, "", 0)]
        [InlineData("NB", 100, 80, 5, "", 0)]
        [InlineData("T", 100, 80, 5, "Adjustment(g) should be zero", 1)]
        [InlineData("W", 100, 80, 5, "It is a gain, there shouldn't be a wash sale amount", 1)]
        [InlineData("W", 80, 100, -5, "Wash sale adjustment(g) should be a postive number", 1)]
        [InlineData("W", 80, 100, 25, "Adjustment(g) shouldn't be greater than loss", 1)]
        [InlineData("W", 100, 80, 0, "", 0)]
        [InlineData("L", 100, 80, 5, "It should be a loss", 1)]
        [InlineData("L", 80, 100, -5, "It is a loss, adjustment(g) should be a positive number", 1)]
        [InlineData("L", 80, 100, 25, "Adjustment(g) shouldn't be greater than loss", 1)]
        [InlineData("NL", 100, 80, 5, "It should be a loss", 2)]
        public void LoadFile_FilesRowsThatBreakTheCodeRules(string code, int sale, int cost, int adjust, string reason, int count)
        {
            // Builds a single row, so NeedReviewCount comes only from this row's code and amounts.
            // With NL the count is 2, yet the reason holds only the loss message.
            TXF txf = Load("x,ABC," + code + ",01/05/2026,03/10/2026," + sale + "," + cost + "," + adjust);
            WorkbookEntry w = Assert.Single(txf.Entries);
            Assert.Equal(reason, w._reviewreason);
            Assert.Equal(count > 0, w._needreview);
            Assert.Equal(count, txf.NeedReviewCount());
        }

        [Fact]
        public void Totals_FollowTheRowsByPart()
        {
            // The total gain/loss of -5 is (150 - 150) + (-5). By part, that is 100 - 80 - 5 = 15
            // and 50 - 70 = -20.
            TXF txf = Load("x,A,,01/05/2026,03/10/2026,100,80,-5",
                                 "Part,II",
                                 "x,B,,01/05/2020,03/10/2026,50,70,");
            Assert.Equal(new[] { 150m, 150m, -5m }, new[] { txf.totalproceeds, txf.totalcost, txf.totalgainloss });
            decimal stsale, stcost, stgl, ltsale, ltcost, ltgl;
            txf.Totals(out stsale, out stcost, out stgl, out ltsale, out ltcost, out ltgl);
            Assert.Equal(new[] { 100m, 80m, 15m, 50m, 70m, -20m }, new[] { stsale, stcost, stgl, ltsale, ltcost, ltgl });
        }

        [Fact]
        public void AdjustTotals_FollowsAnEditedRow()
        {
            // The caller edits the row's fields first, then passes the old values (100, 80, 0) and
            // the new values (90, 70, -5). Gain/loss moves from 20 to 90 - 70 - 5 = 15.
            TXF txf = Load("x,A,,01/05/2026,03/10/2026,100,80,0");
            WorkbookEntry w = txf.Entries[0];
            w.saleprice = 90;
            w.cost = 70;
            w.adjustment = -5;
            txf.AdjustTotals(100, 80, 0, 90, 70, -5);
            Assert.Equal(new[] { 90m, 70m, 15m }, new[] { txf.totalproceeds, txf.totalcost, txf.totalgainloss });
        }

        [Fact]
        public void SetFormat_ReadsAnotherLayout()
        {
            TXF txf = new TXF();
            // The marker lines are replaced with custom strings. The row carries one extra leading
            // column, and the test expects description ABC and cost 80 to be read from it.
            txf.SetFormat("Short", "Long", "[A]", "[B]", "[C]", "Symbol", 3);
            Assert.True(txf.LoadFile(Export("Symbol,Account,Description", "Long", "[B]", "x,y,ABC,,01/05/2026,03/10/2026,100,80")));
            WorkbookEntry w = Assert.Single(txf.Entries);
            Assert.Equal("ABC II B 80", w.desc + " " + w.part + " " + w.box + " " + w.cost);
        }

        [Fact]
        public void WriteToTXF_WritesTheHeaderAndOneRecordPerRow()
        {
            // The quoted amount lands on the proceeds line as $1,234.50, while the empty cost and
            // adjustment give bare "$" lines.
            string[] lines = Write(Load("x,ABC,,01/05/2026,03/10/2026,\"1,234.5\",,"));
            Assert.Equal(new[] { "V042", "D" + DateTime.Now.ToShortDateString(), "^" }, new[] { lines[0], lines[2], lines[3] });
            Assert.StartsWith("A", lines[1]);
            Assert.Equal(new[] { "TD", "N321", "C1", "L1", "PABC", "D01/05/2026", "D03/10/2026", "$", "$1,234.50", "$", "^" }, lines.Skip(4));
            Assert.Empty(_warnings);
        }

        [Theory]
        [InlineData("Part,I,", "Box,A,", "N321")]
        [InlineData("Part,I,", "Box,B,", "N711")]
        [InlineData("Part,I,", "Box,C,", "N712")]
        [InlineData("Part,II", "Box,A,", "N323")]
        [InlineData("Part,II", "Box,B,", "N713")]
        [InlineData("Part,II", "Box,C,", "N714")]
        public void WriteToTXF_PicksTheRecordCodeByPartAndBox(string part, string box, string recordcode)
        {
            // The Box marker comes before the Part marker here. Index 5 is the record code, right
            // after the first "TD".
            Assert.Equal(recordcode, Write(Load(box, part, "x,ABC,,01/05/2026,03/10/2026,100,80"))[5]);
        }

        [Theory]
        [InlineData("B", "$85.00")]
        [InlineData("O", "$85.00")]
        [InlineData("N", "$85.00")]
        [InlineData("S", "$85.00")]
        [InlineData("X", "$85.00")]
        [InlineData("R", "$85.00")]
        [InlineData("H", "$85.00")]
        [InlineData("L", "$85.00")]
        [InlineData("T", "$80.00")]
        public void WriteToTXF_FoldsTheAdjustmentIntoCostForItsCodes(string code, string costline)
        {
            string[] lines = Write(Load("x,ABC," + code + ",01/05/2026,03/10/2026,100,80,-5"));
            Assert.Equal(new[] { costline, "$100.00", "$" }, lines.Skip(11).Take(3));
        }

        [Theory]
        [InlineData(80, 100, 15, "$15.00", 0)]
        [InlineData(80, 100, 25, "$20.00", 2)]
        [InlineData(120, 100, 5, "$", 0)]
        public void WriteToTXF_WritesTheWashAmountCappedAtTheLoss(int sale, int cost, int adjust, string washline, int warningcount)
        {
            // A sale of 80 against a cost of 100 is a loss of 20, so an adjustment of 25 is
            // written as $20.00 with two warnings. A gain writes an empty wash line.
            string[] lines = Write(Load("x,ABC,W,01/05/2026,03/10/2026," + sale + "," + cost + "," + adjust));
            Assert.Equal(washline, lines[13]);
            Assert.Equal(warningcount, _warnings.Count);
        }

        [Fact]
        public void LoadFile_LoadsFiveRowsForAnUnregisteredCopy()
        {
            // With _validuser false, only five of the six rows load, so the proceeds total is 5 ×
            // 10 = 50.
            TXF txf = Load(Enumerable.Range(1, 6).Select(i => "x,Row" + i + ",,01/05/2026,03/10/2026,10,5").ToArray());
            Assert.Equal(new[] { "Row1", "Row2", "Row3", "Row4", "Row5" }, txf.Entries.Select(w => w.desc));
            Assert.Equal(50m, txf.totalproceeds);
        }
    }
}
