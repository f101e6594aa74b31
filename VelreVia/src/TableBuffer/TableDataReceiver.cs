/*
 * Routes the service layer's mapped data and connection events by subscription Guid. Quote and
 * forecast rows are translated to a request id and passed to the table buffer with their row
 * numbers. OHLC, trade, spot and funda series need the live Subscription object: its type is
 * checked, and its entity may get a last-received date, before the rows go to the data series
 * handler. Status texts pass through the observable text handler. A reconnect refreshes metadata
 * and then all requests on a background task.
 */
using System;
using System.Threading.Tasks;
using JalnoTix.Interfaces;
using SOLRIMEX.ServiceLayer;
using SOLRIMEX.ServiceLayer.Forecast;
using SOLRIMEX.ServiceLayer.Funda;
using SOLRIMEX.ServiceLayer.Ohlc;
using SOLRIMEX.ServiceLayer.Quote;
using SOLRIMEX.ServiceLayer.Spot;
using SOLRIMEX.ServiceLayer.Trade;
using VelreVia.ContractPicker;
using VelreVia.Funda;
using VelreVia.Ohlc;
using VelreVia.Requests;
using VelreVia.Spot;
using VelreVia.Trade;
using NinjectMapper = CompositionRoot.NinjectMapper;

namespace VelreVia.TableBuffer
{
    /// <summary>
    /// Takes the service layer's mapped tables and status texts into the sheet: quote and forecast
    /// rows go to the table buffer, whole series to the data series handler, texts to the formula
    /// cells of the requests they concern.
    /// </summary>
    public class TableDataReceiver : IReceiveTableData, IReceiveSignalrStatusData
    {
        private readonly ITableBufferHandler _tableBufferHandler;
        private readonly IDataSeriesHandler _dataSeriesHandler;
        /// <summary>
        /// Translates Guids from the server into request ids or Subscription objects.
        /// </summary>
        private readonly IRequestMap _requestMap;
        private readonly IObservableTextHandler _observableTextHandler;
        private readonly IRequestOverivew _requestOverview;
        private readonly IJalnoTix _jalnoTix;

        public TableDataReceiver(ITableBufferHandler tableBufferHandler, IDataSeriesHandler dataSeriesHandler, IRequestMap requestMap,
            IObservableTextHandler observableTextHandler, IRequestOverivew requestOverview, IJalnoTix jalnoTix)
        {
            _tableBufferHandler = tableBufferHandler;
            _dataSeriesHandler = dataSeriesHandler;
            _requestMap = requestMap;
            _observableTextHandler = observableTextHandler;
            _requestOverview = requestOverview;
            _jalnoTix = jalnoTix;
        }

        public void NewQuoteData(MappedQuoteData tableDataParameterSet)
        {
            // Only the request id is looked up here; the table buffer gets that id, the row number
            // and the row data, with no subscription object involved.
            var requestId = _requestMap.GetRequestIdBySubscriptionGuid(tableDataParameterSet.SubscriptionGuid);
            _tableBufferHandler.NewQuoteFeed(requestId, tableDataParameterSet.RowNumber, tableDataParameterSet.Data);
        }

        public void NewOhlcData(Guid subscriptionId, MappedOhlcData ohlcData, DateTime? lastReceiveDate)
        {
            // The type pattern rejects both a null result and a subscription that is not an
            // OhlcSubscription; in either case the data is dropped with a warning.
            if (!(_requestMap.GetSubscription(subscriptionId) is OhlcSubscription subscription))
            {
                _jalnoTix.Warning("XLL: OHLC data for a subscription that no longer exists: " + subscriptionId);
                return;
            }

            // A null date leaves the entity's stored last-received date as it was.
            if (lastReceiveDate != null)
            {
                ((OhlcEntity) subscription.Entity).UpdateLastReceivedDate(lastReceiveDate.Value);
            }

            _dataSeriesHandler.AddOhlcBuffer(subscription, ohlcData.Data);
        }

        public void NewTradeData(Guid subscriptionId, MappedTradeData tradeData)
        {
            if (!(_requestMap.GetSubscription(subscriptionId) is TradeSubscription subscription))
            {
                _jalnoTix.Warning("XLL: Trade data for a subscription that no longer exists: " + subscriptionId);
                return;
            }

            _dataSeriesHandler.AddTradeBuffer(subscription, tradeData.Data);
        }

        public void NewSpotData(Guid subscriptionId, MappedSpotData mappedSpotData, DateTime? lastReceivedDate)
        {
            if (!(_requestMap.GetSubscription(subscriptionId) is SpotSubscription subscription))
            {
                _jalnoTix.Warning("XLL: Spot data for a subscription that no longer exists: " + subscriptionId);
                return;
            }

            // Spot sets the date by assignment where OHLC calls UpdateLastReceivedDate; a null
            // date is skipped, so the earlier one is kept.
            if (lastReceivedDate != null)
            {
                ((SpotEntity) subscription.Entity).LastReceivedDate = lastReceivedDate;
            }

            _dataSeriesHandler.AddSpotBuffer(subscription, mappedSpotData.Data);
        }

        public void NewFundaData(Guid subscriptionId, MappedFundaData mappedFundaData)
        {
            // Funda data carries no received date, so only the type check comes before buffering.
            if (!(_requestMap.GetSubscription(subscriptionId) is FundaSubscription subscription))
            {
                _jalnoTix.Warning("XLL: Funda data for a subscription that no longer exists: " + subscriptionId);
                return;
            }

            _dataSeriesHandler.AddFundaBuffer(subscription, mappedFundaData.Data);
        }

        public void NewForecastData(Guid subscriptionId, MappedForecastData mappedForecastData, DateTime? lastReceivedDate)
        {
            // Like quote rows, forecast rows go to the table buffer by request id and row number.
            var requestId = _requestMap.GetRequestIdBySubscriptionGuid(subscriptionId);
            _tableBufferHandler.NewForecastFeed(requestId, mappedForecastData.RowNumber, mappedForecastData.Data);
        }

        public void RemoveForecastData(RemovedForecastData removedForecastData)
        {
            var requestId = _requestMap.GetRequestIdBySubscriptionGuid(removedForecastData.subscriptionGuid);
            // Each removed element gets its own RemoveForecast call, all with the same date column
            // number.
            foreach (var element in removedForecastData.Elements)
            {
                _tableBufferHandler.RemoveForecast(requestId, removedForecastData.DateColumnNumber, element);
            }
        }

        public void HandleDisconnect()
        {
            // A lost connection concerns every request, so every formula cell shows this text.
            MessageForAllRequest("Disconnected from server");
        }

        public void MessageForRequest(Guid subscriptionGuid, string message)
        {
            // The text reaches a cell only if the id returned for this Guid has a registered
            // observer.
            _observableTextHandler.Set(_requestMap.GetRequestIdBySubscriptionGuid(subscriptionGuid), message);
        }

        public void MessageForAllRequest(string message)
        {
            // The ids come from the request map, not from the observers; an id with no observer
            // gets nothing.
            foreach (var requestId in _requestMap.GetAllRequstIds())
            {
                _observableTextHandler.Set(requestId, message);
            }
        }

        /// <summary>
        /// Subscriptions may have gone with the lost connection: the picker's catalogues are
        /// fetched again and every request subscribes anew. The two are resolved here, not injected,
        /// since the subscription handler leads through the service layer back to this class.
        /// </summary>
        public void ReconnectedToServer()
        {
            // The work runs on a task so the receiving call returns at once. On that task,
            // metadata is fetched before every request is refreshed.
            Task.Factory.StartNew(() =>
            {
                _jalnoTix.Info("XLL: Reconnected to server. Refreshing metadata and all requests");
                NinjectMapper.ResolveDependency<IGuiLoader>().GetMetadataAfterReconnect();
                NinjectMapper.ResolveDependency<ISubscriptionHandler>().ForceRefreshAllRequests();
            });
        }

        public void NewSignalrQueueCountStatus(int queueCount)
        {
            // Passed straight to the request overview, which shows the consumer queue length.
            _requestOverview.UpdateSignalrConsumerQueueCount(queueCount);
        }
    }
}
