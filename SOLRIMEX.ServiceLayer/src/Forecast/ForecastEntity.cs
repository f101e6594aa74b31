/*
 * Holds the parameters of one forecast subscription (symbol, requested fields, sort type and
 * forecast length) together with the subscription Guid passed to the DataEntity base.
 */
using System;
using System.Collections.Generic;

namespace SOLRIMEX.ServiceLayer.Forecast
{
    public class ForecastEntity : DataEntity
    {
        public string Symbol { get; set; }

        public List<string> Fields { get; set; }

        public string SortType { get; set; }

        public int ForecastLength { get; set; }

        public ForecastEntity(Guid subscriptionGuid, string symbol, List<string> fields, string sortType, int forecastLength) : base(subscriptionGuid) {

            Symbol = symbol;
            Fields = fields;
            SortType = sortType;
            ForecastLength = forecastLength;
        }
    }
}
