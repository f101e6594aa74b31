/*
 * Sits between the service layer and the transport. Each Subscribe method queues requests on the
 * master, for most kinds an HTTP history request followed by a push subscription, and HandOn
 * forwards the history result to its receiver once the request completes. Pushed messages arrive
 * as JSON through the SignalR client's events, which are wired in the constructor, and JsonParser
 * parses them before they reach the matching receiver; quotes pass through the quote cache first.
 * Connection events go to the push data receiver and the master. Each Unsubscribe method removes
 * the subscription from the master before telling the server.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using IDataAccessLayer.OHLC;
using IDataAccessLayer.Quote;
using IDataAccessLayer.Spot;
using IDataAccessLayer.Trade;
using JalnoTix.Interfaces;
using SOLRIMEX.DataAccessLayer.Forecast;
using SOLRIMEX.DataAccessLayer.Funda;
using SOLRIMEX.DataAccessLayer.Ohlc;
using SOLRIMEX.DataAccessLayer.Push;
using SOLRIMEX.DataAccessLayer.Quote;
using SOLRIMEX.DataAccessLayer.Spot;
using SOLRIMEX.DataAccessLayer.Trade;

namespace SOLRIMEX.DataAccessLayer
{
    /// <summary>
    /// Turns the service layer's subscriptions into data requests (history over HTTP first, then
    /// the push subscription) and hands what comes back, parsed, to the service layer's receivers.
    /// </summary>
    public class TortatiaDataRequester : IRequestTortatiaData
    {
        private readonly IMaster _master;
        private readonly ISignalrClient _signalrClient;
        private readonly IRequestCredentials _credentialsRequester;
        private readonly IOhlcHttpRequester _ohlcHttpRequester;
        private readonly ISpotHttpRequester _spotHttpRequester;
        private readonly ITradeHttpRequester _tradeHttpRequester;
        private readonly IFundaHttpRequester _fundaHttpRequester;
        private readonly IQuoteCacheHandler _quoteCacheHandler;
        private readonly IQuoteReceiver _quoteReceiver;
        private readonly IOhlcReceiver _ohlcReceiver;
        private readonly ISpotReceiver _spotReceiver;
        private readonly ITradeReceiver _tradeReceiver;
        private readonly IFundaReceiver _fundaReceiver;
        private readonly ISignalrConsumerStatusReceiver _signalrConsumerStatusReceiver;
        private readonly IReceivePushData _pushDataReceiver;
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// False until the master's first Connected event; each later Connected event counts as a
        /// reconnection.
        /// </summary>
        private bool _connectedBefore;

        public TortatiaDataRequester(IMaster master, ISignalrClient signalrClient, IRequestCredentials credentialsRequester,
            IOhlcHttpRequester ohlcHttpRequester, ISpotHttpRequester spotHttpRequester, ITradeHttpRequester tradeHttpRequester, IFundaHttpRequester fundaHttpRequester,
            IQuoteCacheHandler quoteCacheHandler, IQuoteReceiver quoteReceiver, IOhlcReceiver ohlcReceiver, ISpotReceiver spotReceiver, ITradeReceiver tradeReceiver,
            IFundaReceiver fundaReceiver, ISignalrConsumerStatusReceiver signalrConsumerStatusReceiver, IReceivePushData pushDataReceiver, IJalnoTix jalnoTix)
        {
            _master = master;
            _signalrClient = signalrClient;
            _credentialsRequester = credentialsRequester;
            _ohlcHttpRequester = ohlcHttpRequester;
            _spotHttpRequester = spotHttpRequester;
            _tradeHttpRequester = tradeHttpRequester;
            _fundaHttpRequester = fundaHttpRequester;
            _quoteCacheHandler = quoteCacheHandler;
            _quoteReceiver = quoteReceiver;
            _ohlcReceiver = ohlcReceiver;
            _spotReceiver = spotReceiver;
            _tradeReceiver = tradeReceiver;
            _fundaReceiver = fundaReceiver;
            _signalrConsumerStatusReceiver = signalrConsumerStatusReceiver;
            _pushDataReceiver = pushDataReceiver;
            _jalnoTix = jalnoTix;

            // The handlers are attached once, for the life of this object, and run on whatever
            // thread the client raises its events.
            _signalrClient.NewQuote += SignalrClientOnNewQuote;
            // Pushed bars use the same parser as the HTTP history, so the receiver gets an
            // OhlcDataResult from both paths.
            _signalrClient.NewOhlc += (sender, json) => _ohlcReceiver.OhlcMessageReceived(JsonParser.ParseJsonToOhlcDataResult(json));
            _signalrClient.NewSpot += (sender, json) => _spotReceiver.SpotMessageReceived(JsonParser.ParseJsonToSpotDataResult(json));
            _signalrClient.NewTrade += (sender, json) => _tradeReceiver.TradeMessageReceived(JsonParser.ParseJsonToTradeDataResult(json));
            // Removals are also parsed with the trade parser and differ from new trades only in
            // the receiver method they reach.
            _signalrClient.RemoveTrade += (sender, json) => _tradeReceiver.TradeRemovedMessageReceived(JsonParser.ParseJsonToTradeDataResult(json));
            _signalrClient.NewFunda += (sender, json) => _fundaReceiver.FundaMessageReceived(JsonParser.ParseJsonToFundaDataResult(json));
            // Forecast pushes go through the funda parser and the funda receiver; removed
            // forecasts have their own parser.
            _signalrClient.NewForecast += (sender, json) => _fundaReceiver.ForecastMessageReceived(JsonParser.ParseJsonToFundaDataResult(json));
            _signalrClient.RemovedForecast += (sender, json) => _fundaReceiver.RemoveForecastMessageReceived(JsonParser.ParseJsonToRemovedForecastResult(json));
            _signalrClient.SignalrConsumerQueueCount += (sender, count) => _signalrConsumerStatusReceiver.SignalrConsumerQueueCountStatusReceived(count);
            // Hub errors and connection errors both go to the same receiver method.
            _signalrClient.Error += (sender, error) => _pushDataReceiver.Error(error);
            _signalrClient.ConnectionError += (sender, error) => _pushDataReceiver.Error(error);
            // The receiver's Reconnected can be raised both here and from MasterOnConnected.
            _signalrClient.Reconnected += (sender, e) => _pushDataReceiver.Reconnected();
            _signalrClient.Disconnected += SignalrClientOnDisconnected;
            // The master's Connected event decides whether a sign-in counts as a reconnection.
            _master.Connected += MasterOnConnected;
        }

        /// <summary>
        /// The quotes of all requested symbols go on, with the latest of each kept in the cache.
        /// </summary>
        private void SignalrClientOnNewQuote(object sender, string json)
        {
            var quoteDataResult = JsonParser.ParseJsonToQuoteDataResult(json);
            foreach (var element in quoteDataResult.Elements)
            {
                // Every element updates the cache under the pushed RequestId; an element whose
                // names match none of the requested keys is dropped there.
                _quoteCacheHandler.UpdateElement(quoteDataResult.RequestId, element.Symbol, element.RelativeSymbol, element.PeriodSymbol, element);
            }
            // The receiver gets the full cached set, not just this push. With A and B requested
            // and a push for A only, it gets the new A and the last B. An unknown RequestId gives
            // an empty list.
            _quoteReceiver.PushedQuoteDataReceived(new QuoteDataResult { RequestId = quoteDataResult.RequestId, Elements = _quoteCacheHandler.GetElements(quoteDataResult.RequestId) });
        }

        private void SignalrClientOnDisconnected(object sender, EventArgs e)
        {
            // The receiver hears of the loss before the master handles it.
            _pushDataReceiver.DisconnectedFromHub();
            _master.HandleDisconnect();
        }

        /// <summary>
        /// Every sign-in after the first is a reconnection, after which the subscriptions are made
        /// again.
        /// </summary>
        private void MasterOnConnected(object sender, EventArgs e)
        {
            // Example: the first sign-in only sets the flag; the second and each later one call
            // Reconnected.
            if (_connectedBefore)
            {
                _pushDataReceiver.Reconnected();
            }
            _connectedBefore = true;
        }

        /// <summary>
        /// The history reaches its receiver when its request has run, before the subscription
        /// that follows it runs.
        /// </summary>
        private async void HandOn<T>(Task<T> result, Action<T> receive)
        {
            // An async void method leaves no task for the caller to observe, so a failure in the
            // await or in the receiver is caught and logged here.
            try
            {
                // Without a captured synchronization context, the receiver runs on the thread that
                // completed the request.
                receive(await result);
            }
            catch (Exception e)
            {
                _jalnoTix.Exception("DAL: Handing on a history result failed", e);
            }
        }

        public void SubscribeQuotes(Guid subscriptionGuid, List<string> symbols, List<string> fields, MetadataResult metadata)
        {
            // Keys are set before the request is queued, so quotes pushed right after the
            // subscription find their slots instead of being dropped by the cache.
            _quoteCacheHandler.SetKeys(subscriptionGuid, symbols);
            _master.AddRequest(new QuoteSubscribeRequest(_signalrClient, _credentialsRequester, subscriptionGuid, symbols, fields), false);
        }

        public void UnsubscribeQuotes(Guid subscriptionGuid)
        {
            // The master drops the subscription before the server is told. The cache keys are then
            // emptied, so late quotes for this subscription match nothing and GetElements returns
            // an empty list.
            _master.RemoveSubscription(subscriptionGuid);
            _signalrClient.UnsubscribeQuotes(subscriptionGuid);
            _quoteCacheHandler.SetKeys(subscriptionGuid, new List<string>());
        }

        public void SubscribeOhlc(Guid subscriptionGuid, string symbol, List<string> fields, DateTime from, DateTime? to, string sortType, string missingValueModel, string glueRelative)
        {
            var ohlcGetRequest = new OhlcGetRequest(_credentialsRequester, _ohlcHttpRequester, subscriptionGuid, symbol, fields, from, to, sortType, missingValueModel, glueRelative);
            // GetResult is taken before the request is queued. Once the request has run, Complete
            // has swapped the task source, and a later GetResult would wait until the request runs
            // or is cancelled again.
            HandOn(ohlcGetRequest.GetResult(), _ohlcReceiver.OhlcMessageReceived);
            _master.AddRequest(ohlcGetRequest, false);
            // The push subscription is queued after the history request and carries no start date.
            _master.AddRequest(new OhlcSubscribeRequest(_signalrClient, _credentialsRequester, subscriptionGuid, symbol, fields, to, sortType, missingValueModel, glueRelative), false);
        }

        public void UnsubscribeOhlc(Guid subscriptionGuid)
        {
            _master.RemoveSubscription(subscriptionGuid);
            _signalrClient.UnsubscribeOhlc(subscriptionGuid);
        }

        public void SubscribeSpot(Guid subscriptionGuid, string spotName, List<string> fields, DateTime from, DateTime? to, string denomination, string sortType)
        {
            var spotGetRequest = new SpotGetRequest(_credentialsRequester, _spotHttpRequester, subscriptionGuid, spotName, fields, from, to, denomination, sortType);
            // Same order as for bars: the result task is taken first, then the history request and
            // the push subscription are queued.
            HandOn(spotGetRequest.GetResult(), _spotReceiver.SpotMessageReceived);
            _master.AddRequest(spotGetRequest, false);
            _master.AddRequest(new SpotSubscribeRequest(_signalrClient, _credentialsRequester, subscriptionGuid, spotName, fields, to, denomination, sortType), false);
        }

        public void UnsubscribeSpot(Guid subscriptionGuid)
        {
            _master.RemoveSubscription(subscriptionGuid);
            _signalrClient.UnsubscribeSpot(subscriptionGuid);
        }

        public void SubscribeTrade(Guid subscriptionGuid, string symbol, List<string> fields, object from, DateTime? lastModifiedTime, DateTime? to, string sortType)
        {
            // The trade requests take from as an object and lastModifiedTime last; both request
            // types get the same end date and sort type.
            var tradeGetRequest = new TradeGetRequest(_credentialsRequester, _tradeHttpRequester, subscriptionGuid, symbol, fields, from, to, sortType, lastModifiedTime);
            HandOn(tradeGetRequest.GetResult(), _tradeReceiver.TradeMessageReceived);
            _master.AddRequest(tradeGetRequest, false);
            _master.AddRequest(new TradeSubscribeRequest(_signalrClient, _credentialsRequester, subscriptionGuid, symbol, fields, to, sortType, lastModifiedTime), false);
        }

        public void UnsubscribeTrade(Guid subscriptionGuid)
        {
            _master.RemoveSubscription(subscriptionGuid);
            _signalrClient.UnsubscribeTrade(subscriptionGuid);
        }

        public void SubscribeFunda(Guid subscriptionGuid, string symbol, List<string> fields, DateTime from, DateTime? to, DateTime? lastReceivedDate, string sortType)
        {
            // The funda get request takes the SignalR client as well as the HTTP requester, and
            // the subscribe request also gets the start date, unlike the bar and spot ones.
            var fundaGetRequest = new FundaGetRequest(_signalrClient, _credentialsRequester, _fundaHttpRequester, subscriptionGuid, symbol, fields, from, to, lastReceivedDate, sortType);
            HandOn(fundaGetRequest.GetResult(), _fundaReceiver.FundaMessageReceived);
            _master.AddRequest(fundaGetRequest, false);
            _master.AddRequest(new FundaSubscribeRequest(_signalrClient, _credentialsRequester, subscriptionGuid, symbol, fields, from, to, lastReceivedDate, sortType), false);
        }

        public void UnsubscribeFunda(Guid subscriptionGuid)
        {
            _master.RemoveSubscription(subscriptionGuid);
            _signalrClient.UnsubscribeFunda(subscriptionGuid);
        }

        public void SubscribeForecast(Guid subscriptionGuid, string symbol, List<string> fields, int forecastLength, string sortType)
        {
            // Forecasts have no HTTP history step and no HandOn; only one request is queued.
            _master.AddRequest(new ForecastRequest(_signalrClient, _credentialsRequester, subscriptionGuid, symbol, fields, forecastLength, sortType), false);
        }

        public void UnsubscribeForecast(Guid subscriptionGuid)
        {
            _master.RemoveSubscription(subscriptionGuid);
            _signalrClient.UnsubscribeForecast(subscriptionGuid);
        }
    }
}
