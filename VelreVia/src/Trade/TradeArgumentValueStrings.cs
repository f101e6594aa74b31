/*
 * Carries a trade formula's arguments as text read from the sheet: symbol, field names, From,
 * to-date and sort order, plus further optional settings.
 */
using System.Collections.Generic;

namespace VelreVia.Trade
{
    public class TradeArgumentValueStrings: ArgumentValueStrings
    {
        public string Symbol { get; set; }
        public List<string> Fields { get; set; }
        
        public string From { get; set; }
        public string ToDate { get; set; }
        public string SortOrder { get; set; }
        public string MissingValuesModel { get; set; }
        public string GlueRelative { get; set; }

        public int? TradeId { get; set; }
    }
}
