/*
 * Builds the service layer from its real mappers, request handlers, receivers and dispatcher, with
 * the data access layer, logging and table output replaced by recording or silent fakes. A test
 * subscribes through Requester, which reaches FakeDal, then pushes results into a receiver; the
 * dispatcher maps them and calls TableSink. The test reads both fakes through Recorder, waiting
 * where calls arrive on worker threads. Collection is the one request store shared by every part,
 * and the settings fix zero-as-blank and the poll interval for the rig's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IDataAccessLayer;
using IDataAccessLayer.Metadata;
using JalnoTix.Interfaces;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Forecast;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;
using SOLRIMEX.Tests.AddIn;
using Xunit;

namespace SOLRIMEX.Tests.ServiceLayer
{
    /// <summary>
    /// Records calls by name so a test can wait for those made on worker threads.
    /// </summary>
    public class Recorder
    {
        /// <summary>
        /// Holds every call in arrival order; it is locked because sinks are called from worker
        /// threads while the test thread reads.
        /// </summary>
        private readonly List<KeyValuePair<string, object[]>> _calls = new List<KeyValuePair<string, object[]>>();

        protected void Record(string name, params object[] args)
        {
            lock (_calls) _calls.Add(new KeyValuePair<string, object[]>(name, args));
        }

        public List<object[]> Calls(string name)
        {
            // Returns a new list of the matching argument arrays in recording order, so callers
            // can enumerate it after the lock is released; an unknown name gives an empty list.
            lock (_calls) return _calls.Where(c => c.Key == name).Select(c => c.Value).ToList();
        }

        public List<object[]> Wait(string name, int count = 1)
        {
            // Polls until at least count calls exist or the limit of 30 passes; the assert then
            // fails with the actual count instead of hanging.
            AddInDomain.Until(() => Calls(name).Count >= count, 30);
            var calls = Calls(name);
            Assert.True(calls.Count >= count, name + " was called " + calls.Count + " times");
            // Returns every call so far, which may be more than count.
            return calls;
        }

        public List<string> Messages(Guid subscriptionGuid)
        {
            // Argument 0 of MessageForRequest is the subscription id and argument 1 the text, so
            // this yields that subscription's messages oldest first.
            return Calls("MessageForRequest").Where(a => (Guid)a[0] == subscriptionGuid).Select(a => (string)a[1]).ToList();
        }
    }

    /// <summary>
    /// Serves as both the table receiver and the status receiver of the dispatcher. It records each
    /// call under its method name, with its arguments in signature order, which the tests index
    /// into.
    /// </summary>
    public class TableSink : Recorder, IReceiveTableData, IReceiveSignalrStatusData
    {
        public void NewQuoteData(MappedQuoteData data) { Record("NewQuoteData", data); }
        public void NewOhlcData(Guid id, MappedOhlcData data, DateTime? lastReceiveDate) { Record("NewOhlcData", id, data, lastReceiveDate); }
        public void NewTradeData(Guid id, MappedTradeData data) { Record("NewTradeData", id, data); }
        public void NewSpotData(Guid id, MappedSpotData data, DateTime? lastReceivedDate) { Record("NewSpotData", id, data, lastReceivedDate); }
        public void NewFundaData(Guid id, MappedFundaData data) { Record("NewFundaData", id, data); }
        public void NewForecastData(Guid id, MappedForecastData data, DateTime? lastReceivedDate) { Record("NewForecastData", id, data, lastReceivedDate); }
        public void HandleDisconnect() { Record("HandleDisconnect"); }
        public void MessageForRequest(Guid id, string message) { Record("MessageForRequest", id, message); }
        public void MessageForAllRequest(string message) { Record("MessageForAllRequest", message); }
        public void ReconnectedToServer() { Record("ReconnectedToServer"); }
        public void RemoveForecastData(RemovedForecastData data) { Record("RemoveForecastData", data); }
        public void NewSignalrQueueCountStatus(int queueCount) { Record("NewSignalrQueueCountStatus", queueCount); }
    }

    /// <summary>
    /// The data access layer as the service layer sees it: subscriptions are recorded, the
    /// catalogues are set by the test.
    /// </summary>
    public class FakeDal : Recorder, IRequestTortatiaData, IRequestMetadata
    {
        /// <summary>
        /// Public and mutable so a test can add metadata elements before subscribing; GetMetadata
        /// and GetMetadataForExpiredSymbols both return this same object.
        /// </summary>
        public MetadataResult Metadata = new MetadataResult { Elements = new List<MetadataElement>() };
        public FundaMetadataResult FundaMetadata = new FundaMetadataResult { Elements = new List<FundaMetadataElement>() };

        /// <summary>
        /// SubscribeQuotes keeps the metadata at argument index 3, which lets a test check by
        /// reference what the handler passed in.
        /// </summary>
        public void SubscribeQuotes(Guid id, List<string> symbols, List<string> fields, MetadataResult metadata) { Record("SubscribeQuotes", id, symbols, fields, metadata); }
        public void UnsubscribeQuotes(Guid id) { Record("UnsubscribeQuotes", id); }
        /// <summary>
        /// Only id, symbol, from and to are recorded, so argument 3 of a SubscribeOhlc call is the
        /// end date.
        /// </summary>
        public void SubscribeOhlc(Guid id, string symbol, List<string> fields, DateTime from, DateTime? to, string sortType, string missingValueModel, string glueRelative) { Record("SubscribeOhlc", id, symbol, from, to); }
        public void UnsubscribeOhlc(Guid id) { Record("UnsubscribeOhlc", id); }
        public void SubscribeSpot(Guid id, string spotName, List<string> fields, DateTime from, DateTime? to, string denomination, string sortType) { Record("SubscribeSpot", id); }
        public void UnsubscribeSpot(Guid id) { Record("UnsubscribeSpot", id); }
        public void SubscribeTrade(Guid id, string symbol, List<string> fields, object from, DateTime? lastModifiedTime, DateTime? to, string sortType) { Record("SubscribeTrade", id); }
        public void UnsubscribeTrade(Guid id) { Record("UnsubscribeTrade", id); }
        public void SubscribeFunda(Guid id, string symbol, List<string> fields, DateTime from, DateTime? to, DateTime? lastReceivedDate, string sortType) { Record("SubscribeFunda", id); }
        public void UnsubscribeFunda(Guid id) { Record("UnsubscribeFunda", id); }
        public void SubscribeForecast(Guid id, string symbol, List<string> fields, int forecastLength, string sortType) { Record("SubscribeForecast", id); }
        public void UnsubscribeForecast(Guid id) { Record("UnsubscribeForecast", id); }

        public event EventHandler LoadingMetadataStarted;
        public MetadataResult GetMetadata() { return Metadata; }
        public MetadataResult GetMetadataForExpiredSymbols() { return Metadata; }
        /// <summary>
        /// Spot metadata and funda properties come back as null.
        /// </summary>
        public SpotMetadataResult GetSpotMetadata() { return null; }
        public FundaMetadataResult GetFundaMetadata() { return FundaMetadata; }
        public FundaPropertyResult GetFundaProperties() { return null; }
    }

    /// <summary>
    /// Satisfies both logging interfaces the service layer needs while discarding everything.
    /// </summary>
    public class NullLog : IJalnoTix, ITortatiaTracer
    {
        public void Initialize(string path) { }
        public void Debug(string text) { }
        public void Info(string text) { }
        public void Verbose(string text) { }
        public void Warning(string text) { }
        public void Exception(Exception exception) { }
        public void Exception(string title, Exception exception) { }
        public void LogObject(object reference) { }
        public void LogObject(string title, object reference) { }
        public event EventHandler<ErrorEventArgs> ErrorOccured;
        public void Dispose() { }
        public void EnterMethod(object reference, string methodname) { }
        public void LeaveMethod(object reference, string methodname) { }
        public void EnterThread(string threadName) { }
        public void LeaveThread(string threadName) { }
    }

    /// <summary>
    /// The service layer joined as the add-in's composition root joins it.
    /// </summary>
    public class ServiceLayerRig
    {
        public readonly TableSink Sink = new TableSink();
        public readonly FakeDal Dal = new FakeDal();
        public readonly RequestCollection Collection = new RequestCollection();
        public readonly DataDispatcher Dispatcher;
        public readonly TableDataRequester Requester;
        public readonly QuoteReceiver Quotes;
        public readonly OhlcReceiver Ohlc;
        public readonly SpotReceiver Spots;
        public readonly TradeReceiver Trades;
        public readonly FundaReceiver Funda;

        /// <summary>
        /// Both parameters only set the service settings shared by the dispatcher and the quote
        /// mapper.
        /// </summary>
        public ServiceLayerRig(bool zeroAsBlank = false, int pollInterval = 0)
        {
            var log = new NullLog();
            var settings = new ServiceSettingsHandler();
            settings.SetSettings(new ServiceSettings(zeroAsBlank, pollInterval));
            // The dispatcher is built first because four of the request handlers take it; Sink is
            // passed twice, filling both its table and status receiver slots.
            Dispatcher = new DataDispatcher(new QuoteMapper(Collection, Dal, settings, log), new OhlcMapper(Collection, log),
                new SpotMapper(Collection, log), new TradeMapper(Collection, log), new FundaMapper(Collection, Dal, log),
                new ForecastMapper(Collection, Dal, log), Sink, Sink, settings, Collection, log);
            // The quote handler takes Dal twice and no dispatcher, unlike the OHLC, spot, funda
            // and trade handlers.
            Requester = new TableDataRequester(new QuoteRequestHandler(log, log, Collection, Dal, Dal),
                new OhlcRequestHandler(log, log, Dispatcher, Collection, Dal), new SpotRequestHandler(log, log, Dispatcher, Collection, Dal),
                new FundaRequestHandler(log, log, Dispatcher, Collection, Dal), new TradeRequestHandler(log, log, Dispatcher, Collection, Dal), log);
            Quotes = new QuoteReceiver(Dispatcher);
            // Apart from QuoteReceiver, the receivers also take Collection; all of them push into
            // the same dispatcher.
            Ohlc = new OhlcReceiver(Dispatcher, Collection);
            Spots = new SpotReceiver(Dispatcher, Collection);
            Trades = new TradeReceiver(Dispatcher, Collection);
            Funda = new FundaReceiver(Dispatcher, Collection, log);
        }

        /// <summary>
        /// Copies a two-dimensional table row by row into one array per row, so tests can compare
        /// rows with Assert.Equal; zero rows give an empty list.
        /// </summary>
        public static List<object[]> Rows(object[,] data)
        {
            return Enumerable.Range(0, data.GetLength(0)).Select(r => Enumerable.Range(0, data.GetLength(1)).Select(c => data[r, c]).ToArray()).ToList();
        }
    }
}
