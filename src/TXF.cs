/*
 * Reads a comma-separated capital gains worksheet into WorkbookEntry records, checks each record's
 * adjustment against its code, and writes the records out as a TXF text file. LoadFile reads the
 * file one line at a time. Marker lines switch the current part and box, and every other line is
 * split into fields, parsed, checked and added, which updates the running totals. Records that
 * fail a check are also filed under their reason text in a review dictionary, which
 * NeedReviewCount counts. WriteToTXF then writes a header and one record per entry, folding some
 * adjustments into cost and capping wash-sale adjustments, and returns any warnings. The
 * constructor calls SetFormat with defaults, and a later SetFormat call must come before LoadFile
 * to affect parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace Tax_D
{
    /// <summary>
    /// Holds one loaded worksheet: the accepted entries with their running totals, the flagged
    /// entries grouped by reason, and the marker texts and column offset that drive parsing.
    /// </summary>
    class TXF
    {
        private string _name;
        private string _soc;
        /// <summary>
        /// Every accepted row's record, in load order. WriteToTXF and Totals read from here, and
        /// flagged records are kept here as well as in the review groups.
        /// </summary>
        private WorkbookEntries _entries;
        /// <summary>
        /// Running sums kept by AddEntry and AdjustTotals. Each entry's gain or loss is sale - cost
        /// + adjustment, so when adjustments exist _totalpl is not simply _totalproceeds -
        /// _totalcost.
        /// </summary>
        private decimal _totalpl;
        /// <summary>
        /// Flagged records keyed by the exact reason text passed to ReviewEntry, so each distinct
        /// message forms its own group.
        /// </summary>
        private Dictionary<string, WorkbookEntries> _needreviewentries;
        private decimal _totalproceeds;
        private decimal _totalcost;
        /// <summary>
        /// Substrings that, when found anywhere in a line, make it a section switch rather than
        /// data. They are set by SetFormat.
        /// </summary>
        private string _partIText;
        private string _partIIText;
        private string _boxAText;
        private string _boxBText;
        private string _boxCText;
        private string _headerText;
        /// <summary>
        /// Zero-based index of the description field in each split row.
        /// </summary>
        private int _startingcol;
        /// <summary>
        /// Number of entries added so far. It is also the next record number and the limit that
        /// LoadFile checks.
        /// </summary>
        private int _recno;
        public decimal totalproceeds
        {
            get { return _totalproceeds; }
        }
        public decimal totalcost
        {
            get { return _totalcost; }
        }
        public decimal totalgainloss
        {
            get { return _totalpl; }
        }
        public List<WorkbookEntry> Entries
        {
            get { return _entries; }
        }
        
        /// <summary>
        /// With the default markers, rows like Part,I, and Box,A, switch sections, and data starts
        /// in the second column, so the first CSV field of every data row is ignored.
        /// </summary>
        public TXF()
        {
            _entries = new WorkbookEntries();
            _needreviewentries = new Dictionary<string, WorkbookEntries>();
            SetFormat("Part,I,",
                       "Part,II",
                       "Box,A,",
                       "Box,B,",
                       "Box,C,",
                       "Header,",
                       2);
            _recno = 0;
            _totalcost = 0;
            _totalproceeds = 0;
            _totalpl = 0;
        }
        
         /// <summary>
         /// start is a one-based column number, converted here to the zero-based index that
         /// LoadFile uses. Markers are matched as plain substrings, so a data row that happens to
         /// contain a marker is treated as a section switch.
         /// </summary>
         public void SetFormat(string parti,
                                 string partii,
                                 string boxa,
                                 string boxb,
                                 string boxc,
                                 string header,
                                 int start)
        {
            _partIText = parti;
            _partIIText = partii;
            _boxAText = boxa;
            _boxBText = boxb;
            _boxCText = boxc;
            _headerText = header;
            _startingcol = start - 1;
        }

        /// <summary>
        /// Resets the loaded entries, the record counter and the totals. The review groups are left
        /// as they are.
        /// </summary>
        private void Clear()
        {
            _name = "";
            _soc = "";
            _entries.Clear();
            _recno = 0;
            _totalcost = 0;
            _totalproceeds = 0;
            _totalpl = 0;
        }
        /// <summary>
        /// Sums the sizes of all review groups, so a record filed under two reasons counts twice.
        /// </summary>
        public int NeedReviewCount()
        {
            int count = 0;
            
            foreach (KeyValuePair<string, WorkbookEntries> entry in _needreviewentries)
            {
                count += entry.Value.Count;
            }
            
            return count;
        }        

        /// <summary>
        /// Marks the record as flagged with the given texts, then files it. The caller still passes
        /// the record to AddEntry, so flagged records are counted in the totals and exported.
        /// </summary>
        private void ReviewEntry(string part, string box, WorkbookEntry we, string reason, string solution)
        {
            we._needreview = true;
            we._reviewreason = reason;
            we._reviewsolution = solution;
            
            AddReviewEntry(part, box, we);
        }
        
        private void AddReviewEntry(string part, string box, WorkbookEntry we)
        {
            we.recno = _recno;
            we.box = "";
            if (part == _partIText)
            {
                we.part = "I";
            }
            else
            {
                we.part = "II";
            }
            
            if (box == _boxAText)
            {
                we.box = "A";
            }
            else if (box == _boxBText)
            {
                we.box = "B";
            }
            else if (box == _boxCText)
            {
                we.box = "C";
            }

            // Creates the group the first time a reason is seen.
            if (_needreviewentries.ContainsKey(we._reviewreason) == false)
            {
                _needreviewentries.Add(we._reviewreason, new WorkbookEntries());
            }

            _needreviewentries[we._reviewreason].Add(we);            
        }
        
        /// <summary>
        /// Swaps an entry's old figures for new ones in the running totals. Example: old sale 100,
        /// cost 80, adjustment 0 (gain 20) and new sale 100, cost 80, adjustment 5 (gain 25) leave
        /// proceeds and cost unchanged and raise _totalpl by 5.
        /// </summary>
        public void AdjustTotals(decimal osale, decimal ocost, decimal oadjust, 
                                 decimal nsale, decimal ncost, decimal nadjust)
        {
            _totalproceeds = _totalproceeds - osale + nsale;
            _totalcost = _totalcost - ocost + ncost;
            _totalpl = _totalpl - (osale - ocost + oadjust) + (nsale - ncost + nadjust);
        }
        
        /// <summary>
        /// Recomputes short-term (Part I) and long-term (Part II) sums directly from the entries
        /// rather than from the running fields.
        /// </summary>
        public void Totals(out decimal stsale,
                           out decimal stcost,
                           out decimal stgl,
                           out decimal ltsale,
                           out decimal ltcost,
                           out decimal ltgl)
        {
            stsale = stcost = stgl = ltsale = ltcost = ltgl = 0;
            
            foreach (WorkbookEntry w in _entries)
            {
                if (w.part == "I")
                {
                    stsale += w.saleprice;
                    stcost += w.cost;
                    stgl += (w.saleprice - w.cost + w.adjustment);
                }
                else if (w.part == "II")
                {
                    ltsale += w.saleprice;
                    ltcost += w.cost;
                    ltgl += (w.saleprice - w.cost + w.adjustment);
                }
            }            
        }
        /// <summary>
        /// Increments _recno first, so record numbers start at 1. Gain/loss example: sale 120, cost
        /// 100 and adjustment -10 add 10 to _totalpl.
        /// </summary>
        private void AddEntry(string part, string box, WorkbookEntry we)
        {
            _recno++;
            we.recno = _recno;
            we.box = "";
            if (part == _partIText)
            {
                we.part = "I";
            }
            else
            {
                we.part = "II";
            }

            if (box == _boxAText)
            {
                we.box = "A";
            }
            else if (box == _boxBText)
            {
                we.box = "B";
            }
            else if (box == _boxCText)
            {
                we.box = "C";
            }

            _entries.Add(we);
            _totalproceeds += we.saleprice;
            _totalcost += we.cost;
            _totalpl = _totalpl + we.saleprice - we.cost + we.adjustment;
        }

        /// <summary>
        /// Splits on commas outside double quotes by first turning those commas into '|'. Example:
        /// a,"1,000",b gives the fields a, "1,000" and b, with the quotes still present.
        /// </summary>
        private string[] SplitCSVLine(string line)
        {
            bool inside = false;
            char[] chars = line.ToCharArray();
            for (int i = 0; i < line.Length; i++)
            {
                // Each double quote toggles the quoted state, so a comma between quotes stays part
                // of its field. LoadFile strips the quotes afterwards.
                if (chars[i] == '\"')
                    inside = !inside;
                if (chars[i] == ',' && !inside)
                    chars[i] = '|'; 
             }

            return new string(chars).Split('|');
        }

        /// <summary>
        /// Keeps the current part and box across lines, starting at Part I, Box A until a marker
        /// line changes them. Existing entries are not cleared, so a second load appends. Returns
        /// false on a read error or when the user declines to skip a bad number, and entries added
        /// before that point remain.
        /// </summary>
        public bool LoadFile(string filepath)
        {
            string l;
            int linecount = 0;
            
            try
            {
                using (StreamReader sr = new StreamReader(filepath))
                {                                      
                    string box = _boxAText;
                    string part = _partIText;
                    
                    while ((l = sr.ReadLine()) != null)
                    {      
                        linecount++;
                                           
                        // When Program._validuser is not true, lines are handled only while fewer
                        // than five entries have been added. Later lines are read and ignored.
                        if(Program._validuser == true || _recno < 5)
                        {
                            // Part markers are checked before box markers, and only the first
                            // matching marker on a line is honoured. A marker line is never parsed
                            // as data, and changing part does not reset the box.
                            if (l.Contains(_partIText))
                            {
                                part = _partIText;
                            }
                            else if (l.Contains(_partIIText))
                            {
                                part = _partIIText;
                            }
                            else if (l.Contains(_boxAText))
                            {
                                box = _boxAText;
                            }
                            else if (l.Contains(_boxBText))
                            {
                                box = _boxBText;
                            }
                            else if (l.Contains(_boxCText))
                            {
                                box = _boxCText;
                            }
                            else if (l.Contains(_headerText))
                            {
                            }
                            else
                            {
                                // Rows with fewer than _startingcol + 5 fields (description, code,
                                // two dates, sale price) are dropped without a message. Cost and
                                // adjustment are optional and default to 0.
                                string[] split = SplitCSVLine(l);
                                if (split.Count() >= _startingcol + 5)
                                {
                                    WorkbookEntry w = new WorkbookEntry();
                                    w.desc = split[_startingcol].Replace('"', ' ').Trim();
                                    w.code = split[_startingcol + 1].Replace('"', ' ').Trim();
                                    // Dates are kept as the original text and written to the TXF
                                    // file unchanged.
                                    w.dateacquired = split[_startingcol + 2].Trim();
                                    w.datesold = split[_startingcol + 3].Trim();
                                    
                                    DateTime ds, da;
                                    // The row is skipped only when neither date parses. One
                                    // parseable date is enough to keep it, even if the other
                                    // column holds a non-date word.
                                    if (DateTime.TryParse(w.datesold, out ds) == false &&
                                        DateTime.TryParse(w.dateacquired, out da) == false)
                                    {
                                        continue;
                                    }
                                    
                                    decimal sp, cost, adjust;
                                    // Quotes become spaces and parentheses become a leading minus,
                                    // so (12.50) becomes -12.50, and an empty field counts as 0.
                                    // decimal.TryParse accepts the current culture's group
                                    // separators, so 1,000.00 parses.
                                    string temp = split[_startingcol + 4].Replace('"', ' ').Replace('(', '-').Replace(')', ' ').Trim();
                                    if (temp == "")
                                        temp = "0";
                                    // If the user answers Yes, the failed parse has left sp at 0,
                                    // so the row is kept with a zero sale price.
                                    if (decimal.TryParse(temp, out sp) == false)
                                    {
                                        DialogResult dr = MessageBox.Show(linecount + ":" + l + "---" + temp + " - Wrong number format. Do you want to skip this error and continue?", "Oops", MessageBoxButtons.YesNo);
                                        if (dr == DialogResult.No)
                                        {
                                            return false;
                                        }
                                    }
                                    w.saleprice = sp;
                                    // The same parsing applies to cost. A failed parse that the
                                    // user skips stores 0.
                                    if (split.Count() > _startingcol + 5)
                                    {
                                        temp = split[_startingcol + 5].Replace('"', ' ').Replace('(', '-').Replace(')', ' ').Trim();
                                        if (temp == "")
                                            temp = "0";
                                        if (decimal.TryParse(temp, out cost) == false)
                                        {
                                            DialogResult dr = MessageBox.Show(linecount + ":" + l + "---" + temp + " - Wrong number format. Do you want to skip this error and continue?", "Oops", MessageBoxButtons.YesNo);
                                            if (dr == DialogResult.No)
                                            {
                                                return false;
                                            }
                                        }
                                        w.cost = cost;
                                    }
                                    else
                                    {
                                        w.cost = 0;
                                    }
                                    if (split.Count() > _startingcol + 6)
                                    {
                                        temp = split[_startingcol + 6].Replace('"', ' ').Replace('(', '-').Replace(')', ' ').Trim();
                                        if (temp == "")
                                            temp = "0";
                                        if (decimal.TryParse(temp, out adjust) == false)
                                        {
                                            DialogResult dr = MessageBox.Show(linecount + ":" + l + "---" + temp + " - Wrong number format. Do you want to skip this error and continue?", "Oops", MessageBoxButtons.YesNo);
                                            if (dr == DialogResult.No)
                                            {
                                                return false;
                                            }
                                        }
                                        w.adjustment = adjust;
                                    }
                                    else
                                    {
                                        w.adjustment = 0;
                                    }
                                    
                                    // Starting review state. The checks below may overwrite it
                                    // through ReviewEntry.
                                    w._needreview = false;
                                    w._reviewed = false;
                                    w._reviewreason = "";
                                    w._reviewsolution = "";
                                    // Checks codes that contain N, S, X or R but no B. The
                                    // adjustment may move the gain or loss toward zero but not
                                    // past it. Example: sale 80 and cost 100 is a loss of 20, so
                                    // an adjustment of 25 exceeds it and trips the third branch.
                                    // Break-even rows trip none of these branches.
                                    if (w.code.Contains("B") == false)
                                    {
                                        if (w.code.Contains("N") || w.code.Contains("S") ||
                                            w.code.Contains("X") || w.code.Contains("R"))
                                        {
                                            if (w.saleprice > w.cost && w.adjustment > 0)
                                            {
                                                ReviewEntry(part, box, w, "It is a gain, adjument(g) should be a negative number", "Change adjustment(g) to positive value(less than the gain)");
                                            }
                                            else if (w.saleprice < w.cost && w.adjustment < 0)
                                            {
                                                ReviewEntry(part, box, w, "It is a loss, adjustment(g) should be a positive number", "Change adjustment(g) to negative value (less than the loss)");
                                            }
                                            else if (w.saleprice < w.cost && w.adjustment > w.cost - w.saleprice)
                                            {
                                                ReviewEntry(part, box, w, "Adjustment(g) shouldn't be greater than loss", "Change adjustment(g) equal to the loss");
                                            }
                                            else if (w.saleprice > w.cost && w.adjustment < w.cost - w.saleprice)
                                            {
                                                ReviewEntry(part, box, w, "Adjustment(g) shouldn't be greater than gain", "Change adjustment(g) equal to the gain");
                                            }
                                        }
                                    }
                                    
                                    // These checks run independently of the block above, so a code
                                    // matching both can be filed under two reasons, and the
                                    // record's reason and solution fields then hold the last ones.
                                    // T and W must be the whole code, while L may appear anywhere
                                    // in it.
                                    if (w.code == "T")
                                    {
                                        if (w.adjustment != 0)
                                        {
                                            ReviewEntry(part, box, w, "Adjustment(g) should be zero", "Change adjustment to zero");
                                        }
                                    }
                                    else if (w.code == "W")
                                    {
                                        // For W codes, a gain or break-even must have no
                                        // adjustment, and a loss allows values from 0 up to the
                                        // loss.
                                        if (w.saleprice >= w.cost && w.adjustment != 0)
                                        {
                                            ReviewEntry(part, box, w, "It is a gain, there shouldn't be a wash sale amount", "Change adjustment to zero");
                                        }
                                        else if (w.saleprice < w.cost && w.adjustment < 0)
                                        {
                                            ReviewEntry(part, box, w, "Wash sale adjustment(g) should be a postive number", "Change adjustment(g) to positive value(less than loss)");
                                        }
                                        else if (w.saleprice < w.cost && w.adjustment > w.cost - w.saleprice)
                                        {
                                            ReviewEntry(part, box, w, "Adjustment(g) shouldn't be greater than loss", "Change adjustment(g) equal to the loss");
                                        }
                                    }
                                    else if (w.code.Contains("L"))
                                    {
                                        if (w.saleprice >= w.cost && w.adjustment != 0)
                                        {
                                            ReviewEntry(part, box, w, "It should be a loss", "Change adjustment to zero");
                                        }
                                        else if (w.saleprice < w.cost && w.adjustment < 0)
                                        {
                                            ReviewEntry(part, box, w, "It is a loss, adjustment(g) should be a positive number", "Change adjustment(g) to negative value (less than the loss)");
                                        }
                                        else if (w.saleprice < w.cost && w.adjustment > w.cost - w.saleprice)
                                        {
                                            ReviewEntry(part, box, w, "Adjustment(g) shouldn't be greater than loss", "Change adjustment(g) equal to the loss");
                                        }
                                    }
                                    
                                    // Every row that reaches this point is added, whether flagged
                                    // or not.
                                    AddEntry(part, box, w);
                                }
                            }
                        }
                    }
                    
                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable file, is shown to the user and reported as
                // false.
                MessageBox.Show(ex.Message, "Error");
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Writes one record per entry in load order, each closed by ^, whatever the entry's review
        /// state. Returns warnings for the wash-sale adjustments it capped. On an exception the
        /// message is shown and the warnings gathered so far are returned, and the file may be
        /// partly written.
        /// </summary>
        public List<string> WriteToTXF(string filepath)
        {
            List<string> warnings = new List<string>();

            try
            {
                using (StreamWriter sw = new StreamWriter(filepath))
                {
                    // The header block ends with ^, the same terminator written after each record.
                    sw.WriteLine("V042");
                    sw.WriteLine("ATax-D 2011R1");
                    // The export date is a D field in the current culture's short date format.
                    sw.WriteLine("D" + DateTime.Now.ToShortDateString());
                    sw.WriteLine("^");
                    
                    foreach (WorkbookEntry w in _entries)
                    {
                        string box = w.box;
                        string part = w.part;
                        
                        sw.WriteLine("TD");
                        // Part and box select the record code, with N321 as the fallback, so a
                        // record with an empty box gets N321 even in Part II.
                        string box_recnum = "N321";
                        if (part == "I")
                        {
                            if (box == "A")
                            {
                                box_recnum = "N321";
                            }
                            else if (box == "B")
                            {
                                box_recnum = "N711";
                            }
                            else if (box == "C")
                            {
                                box_recnum = "N712";
                            }
                        }
                        else
                        {
                            if (box == "B")
                            {
                                box_recnum = "N713";
                            }
                            else if (box == "C")
                            {
                                box_recnum = "N714";
                            }
                            else if (box == "A")
                            {
                                box_recnum = "N323";
                            }
                        }
                        sw.WriteLine(box_recnum);
                        sw.WriteLine("C1");
                        sw.WriteLine("L1");
                        // Description and both dates are written exactly as read, with no
                        // reformatting.
                        sw.WriteLine("P" + w.desc);
                        sw.WriteLine("D" + w.dateacquired);
                        sw.WriteLine("D" + w.datesold);

                        decimal cost = w.cost;
                        decimal sp = w.saleprice;
                        decimal adjust = w.adjustment;

                        // For these codes the adjustment is folded into cost and not written
                        // separately. Example: sale 120, cost 100 and adjustment -10 give a cost
                        // of 110, so the reported gain of 10 matches sale - cost + adjustment.
                        if (w.code.Contains("B") ||
                            w.code.Contains("O") ||
                            w.code.Contains("N") ||
                            w.code.Contains("S") ||
                            w.code.Contains("X") ||
                            w.code.Contains("R") ||
                            w.code.Contains("H") ||
                            w.code.Contains("L"))
                        {
                            cost -= adjust;
                            adjust = 0;
                        }
                        
                        // A zero amount is written as a bare $. Other amounts use two decimals
                        // with group separators, so 1234.5 gives $1,234.50, with separators from
                        // the current culture.
                        if (cost == 0)
                        {
                            sw.WriteLine("$");
                        }
                        else
                        {
                            sw.WriteLine("$" + cost.ToString("###,##0.00"));
                        }

                        if (sp == 0)
                        {
                            sw.WriteLine("$");
                        }
                        else
                        {
                            sw.WriteLine("$" + sp.ToString("###,##0.00"));
                        }
                        
                        // Only records whose code contains W, with a remaining adjustment on a
                        // loss or break-even, get a third amount; all others get a bare $. If a W
                        // code also contains one of the folding letters, adjust is already 0 here.
                        if (w.code.Contains("W") &&
                            adjust != 0 &&
                            sp <= cost)
                        {
                            // Caps the adjustment at the loss: with cost 100, sale 90 and
                            // adjustment 15, the adjustment becomes 10 and two warning lines
                            // record the change. The entry's stored adjustment is not changed. At
                            // break-even the adjustment is written as is.
                            if (cost - sp < adjust && cost - sp > 0m)
                            {
                                adjust = Math.Round((cost - sp),2);
                                warnings.Add(string.Format("    * Warning: Adjustment is larger than loss, changed to equal, from {0} to {1}", w.adjustment, adjust));
                                warnings.Add(string.Format("            Line:  {0},  {1},  {2},  {3},  {4},  {5},  {6}", w.desc, w.code, w.dateacquired, w.datesold, w.saleprice, w.cost, w.adjustment));
                            }
                            sw.WriteLine("$" + adjust.ToString("###,##0.00"));
                        }
                        else
                        {
                            sw.WriteLine("$");
                        }
                        
                        sw.WriteLine("^");
                    }
                    
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                // The error is shown but not rethrown, so the caller only sees the returned
                // warnings.
                MessageBox.Show(ex.Message, "Error");
            }

            return warnings;
        }
    }
}
