/*
 * Builds the GET query for api/trades from the trade arguments and leaves sending it and reading
 * the reply to the HttpRequester base. The JSON parser turns the body into a TradeDataResult, and
 * an error message becomes a result that carries the subscription id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IDataAccessLayer.Trade;
using JalnoTix.Interfaces;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.GlobalSettings;

namespace SOLRIMEX.DataAccessLayer.Trade
{
    /// <exclude />
    public class TradeHttpRequester : HttpRequester, ITradeHttpRequester
    {
        public TradeHttpRequester(IGlobalSOLRIMEXSettings globalSOLRIMEXSettings, ISignalRConnectionHolder signalRConnectionHolder, IJalnoTix jalnoTix)
            : base(globalSOLRIMEXSettings, signalRConnectionHolder, jalnoTix)
        {
        }

        /// <summary>
        /// fromDate is a time, or a count of the latest trades such as "T100", sent as it is.
        /// </summary>
        public TradeDataResult GetTradeData(Guid subscriptionId, string symbol, List<string> fields, dynamic fromDate, DateTime? toDate, string sortType, DateTime? lastModifiedTime)
        {
            // Copying the dynamic argument into object makes the type test and the Get call below
            // bind at compile time rather than at run time.
            object from = fromDate;
            return Get(JsonParser.ParseJsonToTradeDataResult, message => new TradeDataResult { SubscriptionId = subscriptionId, ErrorMessage = message },
                "api/trades", "subscriptionId", subscriptionId.ToString(), "symbol", symbol, "fields", string.Join(",", fields),
                "from", from is DateTime time ? Time(time) : Convert.ToString(from, CultureInfo.InvariantCulture),
                "to", Time(toDate), "sortType", sortType, "lastModifiedTime", Time(lastModifiedTime));
        }
    }
}
