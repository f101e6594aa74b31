/*
 * Each Subscribe stores mapping details (the symbol plus the fields) and the entity in the request
 * collection, then posts "Requesting data". It then hands the actual request to the data requester
 * on a new named thread, so the caller never waits on it. Cancelling removes the collection entry
 * first and unsubscribes on another thread. An update removes the entry and runs a full Subscribe
 * without calling the requester's unsubscribe. A fundamental subscription starts no thread when
 * its last received date already reaches DateTo.
 */
using System.Collections.Generic;
using System.Threading;
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using JalnoTix.Interfaces;
using SOLRIMEX.ServiceLayer.Forecast;

namespace SOLRIMEX.ServiceLayer.Funda {
    /// <summary>
    /// Starts fundamental and forecast subscriptions on background threads and cancels fundamental
    /// and forecast ones.
    /// </summary>
    public class FundaRequestHandler: IFundaRequestHandler {

        private readonly IJalnoTix _jalnoTix;
        private readonly ITortatiaTracer _tortatiaTracer;
        private readonly IDataDispatcher _dataDispatcher;
        private readonly IRequestCollection _requestCollection;
        private readonly IRequestTortatiaData _tortatiaDataRequester;
        
        public FundaRequestHandler(IJalnoTix jalnoTix, ITortatiaTracer tortatiaTracer, IDataDispatcher dataDispatcher, IRequestCollection requestCollection, IRequestTortatiaData tortatiaDataRequester) {
            _jalnoTix = jalnoTix;
            _tortatiaTracer = tortatiaTracer;
            _dataDispatcher = dataDispatcher;
            _requestCollection = requestCollection;
            _tortatiaDataRequester = tortatiaDataRequester;
        }

        public void Subscribe(FundaEntity fundaEntity) {

            // Stored before any request thread starts, since FundaMapper returns null for a Guid
            // without mapping details. The symbol list always has exactly one entry.
            _requestCollection.SetMappingDetails(fundaEntity.SubscriptionGuid, new MappingDetails(new List<string>(){ fundaEntity.Symbol}, fundaEntity.Fields));
            _requestCollection.AddOrUpdateFundaSubscription(fundaEntity.SubscriptionGuid, fundaEntity);
            _dataDispatcher.MessageForRequest(fundaEntity.SubscriptionGuid, "Requesting data");

            // A completed series is still registered but triggers no request, so "Series complete"
            // follows "Requesting data" straight away.
            if (!IsFundaSeriesCompleted(fundaEntity)) {
                GetSubscriptionThread(fundaEntity).Start();
            }
            else {
                _dataDispatcher.MessageForRequest(fundaEntity.SubscriptionGuid, "Series complete");
            }
        }
        
        public void Subscribe(ForecastEntity forecastEntity) {

            _requestCollection.SetMappingDetails(forecastEntity.SubscriptionGuid, new MappingDetails(new List<string>(){ forecastEntity.Symbol}, forecastEntity.Fields));
            _requestCollection.AddOrUpdateForecastSubscription(forecastEntity.SubscriptionGuid, forecastEntity);
            _dataDispatcher.MessageForRequest(forecastEntity.SubscriptionGuid, "Requesting data");
            // Forecasts have no completion check, so every call starts a request thread.
            GetSubscriptionThread(forecastEntity).Start();
        }

        /// <summary>
        /// Returns the thread unstarted for Subscribe to start. The captured entity's properties
        /// are read when the thread runs, not when it is created.
        /// </summary>
        private Thread GetSubscriptionThread(FundaEntity fundaEntity)
        {
            return new Thread(delegate() {
                _tortatiaTracer.EnterThread("subscribeToFundaDataThread");
                // This call runs on the background thread and blocks only that thread; EnterThread
                // and LeaveThread bracket it for tracing.
                _tortatiaDataRequester.SubscribeFunda(fundaEntity.SubscriptionGuid, fundaEntity.Symbol, fundaEntity.Fields, fundaEntity.DateFrom,
                    fundaEntity.DateTo, fundaEntity.LastReceivedDate, fundaEntity.SortType);
                _tortatiaTracer.LeaveThread("subscribeToFundaDataThread");
            }){Name = "subscribeToFundaDataThread"};
        }
        
        private Thread GetSubscriptionThread(ForecastEntity forecastEntity)
        {
            return new Thread(delegate() {
                _tortatiaTracer.EnterThread("subscribeToForecastDataThread");
                _tortatiaDataRequester.SubscribeForecast(forecastEntity.SubscriptionGuid, forecastEntity.Symbol, forecastEntity.Fields, forecastEntity.ForecastLength,
                    forecastEntity.SortType);
                _tortatiaTracer.LeaveThread("subscribeToForecastDataThread");
            }){Name = "subscribeToForecastDataThread"};
        }

        /// <summary>
        /// True only when DateTo is set and LastReceivedDate is at or past it. If DateTo and
        /// LastReceivedDate fall on the same instant, the series counts as complete. A null
        /// LastReceivedDate makes the lifted &gt;= false, so a fresh subscription is never
        /// complete.
        /// </summary>
        private bool IsFundaSeriesCompleted(FundaEntity fundaRequestParameters) {
            if (fundaRequestParameters.DateTo!=null) {
                if (fundaRequestParameters.LastReceivedDate >= fundaRequestParameters.DateTo)
                {
                    return true;
                }
            }
            return false;
        }

        public void CancelFundaSubscription(System.Guid subscriptionGuid) {
            // The collection entry is removed synchronously; the requester's unsubscribe follows
            // on its own thread, so this method returns without waiting on it.
            _requestCollection.RemoveFundaSubscription(subscriptionGuid);
            new Thread(delegate () {
                _tortatiaTracer.EnterThread("unsubscribeToPushFundaDataThread");
                _jalnoTix.Info("Unsubribing Funda push data");
                _tortatiaDataRequester.UnsubscribeFunda(subscriptionGuid);
                _tortatiaTracer.LeaveThread("unsubscribeToPushFundaDataThread");
            }){Name = "unsubscribeToPushFundaDataThread"}.Start();
        }

        public void CancelForecastSubscription(System.Guid subscriptionGuid) {
            _requestCollection.RemoveForecastSubscription(subscriptionGuid);
            new Thread(delegate () {
                _tortatiaTracer.EnterThread("unsubscribeToPushForecastDataThread");
                _jalnoTix.Info("Unsubribing Forecast push data");
                _tortatiaDataRequester.UnsubscribeForecast(subscriptionGuid);
                _tortatiaTracer.LeaveThread("unsubscribeToPushForecastDataThread");
            }){Name = "unsubscribeToPushForecastDataThread"}.Start();
        }

        public void UpdateFundaSubscription(FundaEntity fundaRequestParameters) {
            //Unsubscribing before subscribing
            _requestCollection.RemoveFundaSubscription(fundaRequestParameters.SubscriptionGuid);
            // Subscribe stores the mapping details and entity again and, unless the series is
            // already complete, starts a fresh request thread.
            Subscribe(fundaRequestParameters);
        }


    }
}
