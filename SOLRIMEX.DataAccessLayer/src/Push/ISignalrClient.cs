/*
 * Defines the push connection that subscription requests use. Subscribe methods start a server
 * stream keyed by a subscription Guid, and matching Unsubscribe methods end it by that Guid. Every
 * subscribe method returns void, so results arrive only as events carrying a string payload per
 * data kind. Further events report removals, the consumer queue length, disconnects, per-request
 * and connection errors, and automatic reconnection. FundaSubscribeRequest and ForecastRequest
 * call SubscribeFundaData and SubscribeForecastData from RunRequest and get nothing back directly
 * from those calls.
 */
using System;
using System.Collections.Generic;
using IDataAccessLayer.Quote;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Push
{
    /// <exclude />
    public interface ISignalrClient
    {
        /// <exclude />
        event EventHandler<string> NewQuote;

        /// <exclude />
        event EventHandler<string> NewOhlc;

        /// <exclude />
        event EventHandler<string> NewSpot;

        /// <exclude />
        event EventHandler<string> NewFunda;

        /// <summary>
        /// Delivers payloads for streams started by SubscribeForecastData, which takes a forecast
        /// length instead of a date range.
        /// </summary>
        event EventHandler<string> NewForecast;

        /// <summary>
        /// Reports forecast removals as a separate event from new forecast data, alongside the
        /// RemoveForecast consumer element type.
        /// </summary>
        event EventHandler<string> RemovedForecast;

        /// <exclude />
        event EventHandler<string> NewTrade;

        /// <exclude />
        event EventHandler<string> RemoveTrade;

        /// <exclude />
        event EventHandler<int> SignalrConsumerQueueCount;

        /// <summary>
        /// Raised with no payload when the connection is lost; Reconnected is the separate event
        /// for a connection that came back by itself.
        /// </summary>
        event EventHandler Disconnected;

        /// <summary>
        /// Carries a failure tied to a single request, typed apart from connection-level failures.
        /// </summary>
        event EventHandler<IDataAccessLayer.SignalrRequestError> Error;

        /// <summary>
        /// Carries connection-level failures, as distinct from the per-request Error event above.
        /// </summary>
        event EventHandler<IDataAccessLayer.SignalrConnectionError> ConnectionError;

        /// <summary>
        /// Raised when the connection has come back by itself.
        /// </summary>
        event EventHandler Reconnected;

        /// <exclude />
        void SubscribeToQuotes(Guid subscriptionId, IEnumerable<string> symbolList, IEnumerable<string> fieldList);

        /// <exclude />
        void UnsubscribeQuotes(Guid subscriptionId);

        /// <exclude />
        void SubscribeOhlcData(Guid subscriptionId, string symbol, IEnumerable<string> fields, DateTime? toDate, string sortType, string missingValuesModel, string glueRelative);

        /// <exclude />
        void UnsubscribeOhlc(Guid subscriptionId);

        /// <exclude />
        void SubscribeTradeData(Guid subscriptionId, string symbol, IEnumerable<string> fields, DateTime? toDate, string sortType, DateTime? latestModifiedTime);

        /// <exclude />
        void UnsubscribeTrade(Guid subscriptionId);

        /// <exclude />
        void SubscribeSpotData(Guid subscriptionId, string spotName, List<string> fields, DateTime? toDate, string denomination, string sortType);

        /// <exclude />
        void SubscribeFundaData(Guid subscriptionId, string symbol, List<string> fields, DateTime fromDate, DateTime? toDate, string sortType);

        /// <exclude />
        void SubscribeForecastData(Guid subscriptionId, string symbol, List<string> fields, int forecastLength, string sortType);

        /// <exclude />
        void UnsubscribeSpot(Guid subscriptionId);

        /// <exclude />
        bool IsConnected();

        /// <exclude />
        void UnsubscribeFunda(Guid subscriptionId);

        /// <exclude />
        void UnsubscribeForecast(Guid subscriptionId);
    }
}
