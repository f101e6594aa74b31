/*
 * Runs OHLC subscriptions the same way FundaRequestHandler runs fundamental ones. It stores
 * mapping details and the entity, posts "Requesting data", and calls the requester on a new named
 * thread unless the series is already complete. A subscription that has received data before
 * resumes from the day after its last received date instead of from DateFrom. Cancelling removes
 * the collection entry and unsubscribes on a separate thread; an update removes the entry and
 * subscribes again.
 */
using System.Collections.Generic;
using System.Threading;
using IDataAccessLayer;
using JalnoTix.Interfaces;

namespace SOLRIMEX.ServiceLayer.Ohlc {
    public class OhlcRequestHandler: IOhlcRequestHandler {

        private readonly IJalnoTix _jalnoTix;
        private readonly ITortatiaTracer _tortatiaTracer;
        private readonly IDataDispatcher _dataDispatcher;
        private readonly IRequestCollection _requestCollection;
        private readonly IRequestTortatiaData _tortatiaDataRequester;
        
        public OhlcRequestHandler(IJalnoTix jalnoTix, ITortatiaTracer tortatiaTracer, IDataDispatcher dataDispatcher, IRequestCollection requestCollection, IRequestTortatiaData tortatiaDataRequester) {
            _jalnoTix = jalnoTix;
            _tortatiaTracer = tortatiaTracer;
            _dataDispatcher = dataDispatcher;
            _requestCollection = requestCollection;
            _tortatiaDataRequester = tortatiaDataRequester;
        }

        public void Subscribe(OhlcEntity ohlcEntity) {

            // Stored before the request thread starts, so results for this Guid can be mapped; the
            // symbol list always has exactly one entry.
            _requestCollection.SetMappingDetails(ohlcEntity.SubscriptionGuid, new MappingDetails(new List<string>(){ ohlcEntity.Symbol}, ohlcEntity.Fields));
            _requestCollection.AddOrUpdateOhlcSubscription(ohlcEntity.SubscriptionGuid, ohlcEntity);
            _dataDispatcher.MessageForRequest(ohlcEntity.SubscriptionGuid, "Requesting data");

            if (!IsOhlcSeriesCompleted(ohlcEntity)) {
                GetSubscriptionThread(ohlcEntity).Start();
            }
            else {
                _dataDispatcher.MessageForRequest(ohlcEntity.SubscriptionGuid, "Series complete");
            }
        }

        /// <summary>
        /// Returns the thread unstarted. The entity is read when the thread runs, so a
        /// LastReceivedDate set in between changes the start date.
        /// </summary>
        private Thread GetSubscriptionThread(OhlcEntity ohlcEntity) {
            return new Thread(delegate() {
                _tortatiaTracer.EnterThread("subscribeToOhlcDataThread");
                // To resume, a LastReceivedDate of 10:00 on day D becomes a start of 10:00 on day
                // D+1, keeping the time of day. DateTo is passed unchanged.
                if (ohlcEntity.LastReceivedDate.HasValue) {
                    _tortatiaDataRequester.SubscribeOhlc(ohlcEntity.SubscriptionGuid, ohlcEntity.Symbol, ohlcEntity.Fields, 
                        ohlcEntity.LastReceivedDate.Value.AddDays(1), ohlcEntity.DateTo, ohlcEntity.SortType,
                        ohlcEntity.MissingValueModel, ohlcEntity.GlueRelative);
                }
                else {
                // No data has been received yet, so the whole range is requested from DateFrom.
                _tortatiaDataRequester.SubscribeOhlc(ohlcEntity.SubscriptionGuid, ohlcEntity.Symbol, ohlcEntity.Fields, 
                    ohlcEntity.DateFrom, ohlcEntity.DateTo, ohlcEntity.SortType,
                    ohlcEntity.MissingValueModel, ohlcEntity.GlueRelative);
                }
                _tortatiaTracer.LeaveThread("subscribeToOhlcDataThread");
            }){Name = "subscribeToOhlcDataThread"};
        }

        public void CancelOhlcSubscription(System.Guid subscriptionGuid) {
            // The OHLC entry is removed before the unsubscribe call runs on its own thread.
            _requestCollection.RemoveOhlcSubscription(subscriptionGuid);
            // This method returns without waiting for the unsubscribe to finish.
            new Thread(delegate () {
                _tortatiaTracer.EnterThread("unsubscribeToPushOHLCDataThread");
                _jalnoTix.Info("Unsubribing OHLC push data");
                _tortatiaDataRequester.UnsubscribeOhlc(subscriptionGuid);
                _tortatiaTracer.LeaveThread("unsubscribeToPushOHLCDataThread");
            }){Name = "unsubscribeToPushOHLCDataThread"}.Start();
        }

        private bool IsOhlcSeriesCompleted(OhlcEntity ohlcRequestParameters) {
            if (ohlcRequestParameters.DateTo!=null) {
                // A null LastReceivedDate makes the comparison false, and a null DateTo never
                // completes. Only data received up to DateTo counts as complete.
                if (ohlcRequestParameters.LastReceivedDate >= ohlcRequestParameters.DateTo)
                {
                    return true;
                }
            }
            return false;
        }

        public void UpdateOhlcSubscription(OhlcEntity ohlcRequestParameters) {
            //Unsubscribing before subscribing
            _requestCollection.RemoveOhlcSubscription(ohlcRequestParameters.SubscriptionGuid);
            // Subscribe then either skips the request or resumes from the stored LastReceivedDate.
            // An entity given a later DateTo therefore continues from where its data stopped.
            Subscribe(ohlcRequestParameters);
        }
    }
}
