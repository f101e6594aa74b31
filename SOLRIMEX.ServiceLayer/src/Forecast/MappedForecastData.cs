/*
 * Holds one mapped forecast table: the subscription it belongs to, the two-dimensional cell array,
 * the row it starts at, and the oldest element date, which is null when no element had one.
 */
using System;

namespace SOLRIMEX.ServiceLayer.Forecast
{
    public class MappedForecastData
    {
        public Guid SubscriptinGuid { get; set; }
        public object[,] Data { get; set; }
        public int RowNumber { get; set; }
        public DateTime? OldestDateInData { get; set; }
        public MappedForecastData(Guid subscriptinGuid, object[,] data, int rowNumber,DateTime? oldestDateInData)
        {
            SubscriptinGuid = subscriptinGuid;
            Data = data;
            RowNumber = rowNumber;
            OldestDateInData= oldestDateInData;
        }

    }
}
