/*
 * Event data held in three settable properties, with no validation or defaults beyond those of the
 * language.
 */
using System;
using System.Collections.Generic;

namespace ContractPickerWpf.Windows
{
    public class UpdateExcelQuoteDataEventArgs : EventArgs
    {
        public bool UpdateExistingRequest { get; set; }
        /// <summary>
        /// Symbols and Fields stay null unless the code raising the event assigns them.
        /// </summary>
        public IEnumerable<string> Symbols { get; set; }
        public IEnumerable<string> Fields { get; set; }
    }
}
