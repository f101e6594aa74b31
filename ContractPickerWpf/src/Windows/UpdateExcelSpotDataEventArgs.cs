using System;
using System.Collections.Generic;

namespace ContractPickerWpf.Windows
{
    public class SymbolSpecificData
    {
        public string Symbol { get; set; }
        public string Denomination { get; set; }
        public IEnumerable<string> Fields { get; set; }
    }
    public class UpdateExcelSpotDataEventArgs : EventArgs
    {
        /// <summary>
        /// Starts as an empty list rather than null, so handlers can enumerate or add symbol data
        /// without a null check.
        /// </summary>
        public List<SymbolSpecificData> ListOfSymbolData = new List<SymbolSpecificData>();
        /// <summary>
        /// Defaults to false, so a new request is assumed unless the sender sets it.
        /// </summary>
        public bool UpdateExistingRequest { get; set; } = false;
        //required for back end data controller service
        public DateTime FromDate { get; set; }
        /// <summary>
        /// Nullable so a request can leave the end of the range open.
        /// </summary>
        public DateTime? ToDate { get; set; }
        //required for formula creation
        public string SortType { get; set; }
        //sent for management of reports with more than one excel spot data report
        public int SpaceBetweenFormulas { get; set; }


    }
}
