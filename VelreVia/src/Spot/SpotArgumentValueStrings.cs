/*
 * Carries a spot request's argument values as read from the worksheet; dates stay serial-number
 * strings, while sort order and denomination are lower-cased by ReadArgumentsAsStrings.
 */
using System.Collections.Generic;

namespace VelreVia.Spot
{
    public class SpotArgumentValueStrings : ArgumentValueStrings
    {
        //"symbol", "fields (comma-sep string text)", "fromdate", "todate"
        public string SpotName { get; set; }
        public List<string> Fields { get; set; }
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public string SortOrder { get; set; }
        public string Denomination { get; set; }
    }
}
