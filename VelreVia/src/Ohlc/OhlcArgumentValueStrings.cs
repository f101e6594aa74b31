/*
 * Carries the text of each OHLC formula argument: the fundamentals set's five plus a
 * missing-values model and a glue-relative setting.
 */
using System.Collections.Generic;

namespace VelreVia.Ohlc
{
    public class OhlcArgumentValueStrings : ArgumentValueStrings
    {
        public string Symbol { get; set; }
        public List<string> Fields { get; set; }
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public string SortOrder { get; set; }
        public string MissingValuesModel { get; set; }
        public string GlueRelative { get; set; }
    }
}
