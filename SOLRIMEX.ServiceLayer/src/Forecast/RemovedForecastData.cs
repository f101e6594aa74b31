/*
 * Describes a forecast removal: the subscription, the IDs of the removed elements and the column
 * number that holds dates.
 */
using System;
using System.Collections.Generic;

namespace SOLRIMEX.ServiceLayer.Forecast
{
    public class RemovedForecastData
    {
        public Guid subscriptionGuid { get; set; }
        public List<string> Elements { get; set; }
        public int DateColumnNumber { get; set; }
    }
}
