using System;
using System.Collections.Generic;

namespace ContractPickerWpf.Windows
{
    /// <summary>
    /// Payload for a request to refresh trade data in a spreadsheet; all properties are settable
    /// and none are validated here.
    /// </summary>
    public class UpdateExcelTradeDataEventArgs : EventArgs
    {
        public bool UpdateExistingRequest { get; set; }
        public IEnumerable<string> Symbols { get; set; }
        public IEnumerable<string> Fields { get; set; }
        /// <summary>
        /// Typed as object, unlike ToDate, so the start may be a non-date value.
        /// </summary>
        public object From { get; set; }
        public DateTime? ToDate { get; set; }
        public string SortType { get; set; }
        public int SpaceBetweenFormulas { get; set; }
    }
}
