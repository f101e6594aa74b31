/*
 * Fetches fundamental data for one subscription with an HTTP GET on api/funda, and leaves the
 * request, the authorization, the parsing call and the error handling to HttpRequester.Get.
 */
using System;
using System.Collections.Generic;
using IDataAccessLayer.Funda;
using JalnoTix.Interfaces;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.GlobalSettings;

namespace SOLRIMEX.DataAccessLayer.Funda
{
    /// <exclude />
    public class FundaHttpRequester : HttpRequester, IFundaHttpRequester
    {
        public FundaHttpRequester(IGlobalSOLRIMEXSettings globalSOLRIMEXSettings, ISignalRConnectionHolder signalRConnectionHolder, IJalnoTix jalnoTix)
            : base(globalSOLRIMEXSettings, signalRConnectionHolder, jalnoTix)
        {
        }

        /// <summary>
        /// Fields are joined with commas, and the comma is then escaped, so [Temp, Wind] goes out
        /// as fields=Temp%2CWind. Dates go out as yyyy-MM-dd, and a null toDate or sortType drops
        /// that parameter. Any failure yields a result with only SubscriptionId and ErrorMessage
        /// set.
        /// </summary>
        public FundaDataResult GetFundamentalData(Guid subscriptionId, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType)
        {
            return Get(JsonParser.ParseJsonToFundaDataResult, message => new FundaDataResult { SubscriptionId = subscriptionId, ErrorMessage = message },
                "api/funda", "subscriptionId", subscriptionId.ToString(), "symbol", symbol, "fields", string.Join(",", fields),
                "from", Day(fromDate), "to", Day(toDate), "sortType", sortType);
        }
    }
}
