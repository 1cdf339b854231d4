using System.Collections.Generic;

namespace Tax_D
{
    /// <summary>
    /// One row of the sales export, as TXF reads, reviews and writes it.
    /// </summary>
    class WorkbookEntry
    {
        public int recno;
        public string part;
        public string box;
        public string desc;
        public string code;
        public string dateacquired;
        public string datesold;
        public decimal saleprice;
        public decimal cost;
        public decimal adjustment;
        public bool _needreview;
        public bool _reviewed;
        public string _reviewreason;
        public string _reviewsolution;
    }

    /// <summary>
    /// The list that TXF keeps its rows in.
    /// </summary>
    class WorkbookEntries : List<WorkbookEntry>
    {
    }
}
