/*
 * Holds a forecast request's arguments as text: symbol, field names, raw forecast length and sort
 * order.
 */
using System.Collections.Generic;

namespace VelreVia.Forecast
{
    public class ForecastArgumentValueStrings : ArgumentValueStrings
    {
        public string Symbol { get; set; }
        public List<string> Fields { get; set; }
        public string ForecastLength { get; set; }
        public string SortOrder { get; set; }
    }
}
