/*
 * Fetches bars for one subscription with an HTTP GET on api/ohlc, passing the request's values as
 * alternating name and value pairs after the path. JsonParser turns the response into an
 * OhlcDataResult, and a failure message is turned into a result that carries the subscription and
 * that message.
 */
using System;
using System.Collections.Generic;
using IDataAccessLayer.OHLC;
using JalnoTix.Interfaces;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.GlobalSettings;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Ohlc
{
    /// <exclude />
    public class OhlcHttpRequester : HttpRequester, IOhlcHttpRequester
    {
        public OhlcHttpRequester(IGlobalSOLRIMEXSettings globalSOLRIMEXSettings, ISignalRConnectionHolder signalRConnectionHolder, IJalnoTix jalnoTix)
            : base(globalSOLRIMEXSettings, signalRConnectionHolder, jalnoTix)
        {
        }

        public OhlcDataResult GetOhlcData(Guid subscriptionGuid, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType, string missingValueModel, string glueRelative)
        {
            // Fields are joined with commas, so Open and Close become Open,Close; a null list
            // throws in string.Join before any request is made.
            return Get(JsonParser.ParseJsonToOhlcDataResult, message => new OhlcDataResult { SubscriptionId = subscriptionGuid, ErrorMessage = message },
                "api/ohlc", "subscriptionId", subscriptionGuid.ToString(), "symbol", symbol, "fields", string.Join(",", fields),
                "from", Day(fromDate), "to", Day(toDate), "sortType", sortType, "missingValueModel", missingValueModel, "glueRelative", glueRelative);
        }
    }
}
