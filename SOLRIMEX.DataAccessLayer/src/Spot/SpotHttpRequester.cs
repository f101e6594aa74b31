/*
 * Fetches spot values for one subscription with an HTTP GET on api/spot, sending the spot name,
 * fields, date range, denomination and sort type as name and value pairs. JsonParser builds the
 * SpotDataResult, and a failure message becomes a result that carries the subscription.
 */
using System;
using System.Collections.Generic;
using IDataAccessLayer.Spot;
using JalnoTix.Interfaces;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.GlobalSettings;

namespace SOLRIMEX.DataAccessLayer.Spot
{
    /// <exclude />
    public class SpotHttpRequester : HttpRequester, ISpotHttpRequester
    {
        public SpotHttpRequester(IGlobalSOLRIMEXSettings globalSOLRIMEXSettings, ISignalRConnectionHolder signalRConnectionHolder, IJalnoTix jalnoTix)
            : base(globalSOLRIMEXSettings, signalRConnectionHolder, jalnoTix)
        {
        }

        public SpotDataResult GetSpotData(Guid subscriptionGuid, string spotName, List<string> fields, DateTime fromDate, DateTime? toDate, string denomination, string sortType)
        {
            // A null fields list throws in string.Join before any request is made.
            return Get(JsonParser.ParseJsonToSpotDataResult, message => new SpotDataResult { SubscriptionId = subscriptionGuid, ErrorMessage = message },
                "api/spot", "subscriptionId", subscriptionGuid.ToString(), "spotName", spotName, "fields", string.Join(",", fields),
                "from", Day(fromDate), "to", Day(toDate), "denomination", denomination, "sortType", sortType);
        }
    }
}
