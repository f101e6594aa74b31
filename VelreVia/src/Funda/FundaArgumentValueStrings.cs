/*
 * Carries the text of each fundamentals formula argument; FundaRequestValidator checks these
 * strings, reading dates as OLE Automation serial numbers.
 */
using System.Collections.Generic;

namespace VelreVia.Funda
{
    public class FundaArgumentValueStrings : ArgumentValueStrings
    {
        public string Symbol { get; set; }
        public List<string> Fields { get; set; }
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public string SortOrder { get; set; }
    }
}
