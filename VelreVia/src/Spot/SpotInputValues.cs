/*
 * Plain container for a spot request's symbol, date range and sort order strings.
 */
namespace VelreVia.Spot
{
    public class SpotInputValues
    {
        public string SpotName { get; set; }
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public string SortOrder { get; set; }
    }
}
