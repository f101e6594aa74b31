/*
 * Starts and cancels quote subscriptions, doing the data requester calls on new threads.
 * Subscribing stores mapping details for the Guid first, then, if any symbols were given, a thread
 * loads metadata and subscribes. Cancelling removes the request on the caller's thread and
 * unsubscribes on another thread. Both threads take _subscriptionLock, and the subscribe thread
 * re-checks the mapping details before it subscribes.
 */
namespace SOLRIMEX.ServiceLayer.Quote
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using IDataAccessLayer;
    using JalnoTix.Interfaces;

    public class QuoteRequestHandler : IQuoteRequestHandler
    {
        private readonly IJalnoTix _jalnoTix;
        private readonly ITortatiaTracer _tortatiaTracer;
        private readonly IRequestCollection _requestCollection;
        private readonly IRequestTortatiaData _tortatiaDataRequester;
        private readonly IRequestMetadata _metadataRequester;
        /// <summary>
        /// A single lock shared by all Guids, so every subscribe and unsubscribe call runs one at a
        /// time.
        /// </summary>
        private readonly object _subscriptionLock = new object();

        public QuoteRequestHandler(IJalnoTix jalnoTix,
            ITortatiaTracer tortatiaTracer,
            IRequestCollection requestCollection,
            IRequestTortatiaData tortatiaDataRequester,
            IRequestMetadata metadataRequester)
        {
            _jalnoTix = jalnoTix;
            _tortatiaTracer = tortatiaTracer;
            _requestCollection = requestCollection;
            _tortatiaDataRequester = tortatiaDataRequester;
            _metadataRequester = metadataRequester;
        }

        public void SubscribeQuoteData(Guid subscriptionGuid, List<string> symbolList, List<string> fieldList)
        {
            // The details are stored before any thread starts, so the mapper can find them at
            // once. With an empty symbol list they are still stored, but nothing is subscribed.
            _requestCollection.SetMappingDetails(subscriptionGuid, new MappingDetails(symbolList, fieldList));

            if (symbolList.Count > 0)
            {
                _jalnoTix.Info("XLL: QuoteRequestHandler: Subscribing. Number of symbols: " + symbolList.Count);

                // The thread is started and never joined, so this call returns before the
                // subscription is made.
                GetSubscriptionThread(subscriptionGuid, symbolList, fieldList).Start();
            }
        }

        private Thread GetSubscriptionThread(Guid subscriptionGuid, List<string> symbols, List<string> fields)
        {
            return new Thread(() =>
            {
                // EnterThread and LeaveThread bracket the thread's work under one name for the
                // tracer.
                this._tortatiaTracer.EnterThread("SubscribeToPushData");
                var result = _metadataRequester.GetMetadata();
                // A subscription cancelled while the metadata loaded is not made; the lock keeps
                // its unsubscribe from running between this check and the subscribe.
                lock (_subscriptionLock)
                {
                    if (_requestCollection.GetRequestMappingDetails(subscriptionGuid) != null)
                    {
                        _tortatiaDataRequester.SubscribeQuotes(subscriptionGuid, symbols, fields, result);
                    }
                }
                this._tortatiaTracer.LeaveThread("SubscribeToPushData");
            })
            { Name = "subscribeToPushQuoteDataThread" };
        }

        public void CancelQuoteSubscription(Guid subscriptionGuid)
        {
            // This runs on the calling thread, before the unsubscribe thread is created.
            _requestCollection.RemoveQuoteSubscription(subscriptionGuid);

            new Thread(() =>
            {
                this._tortatiaTracer.EnterThread("unsubscribeToPushQuoteDataThread");

                this._jalnoTix.Info("Unsubribing push data");

                lock (_subscriptionLock)
                {
                    // Runs under the same lock as the subscribe thread, so it cannot interleave
                    // with a subscribe's check and call.
                    _tortatiaDataRequester.UnsubscribeQuotes(subscriptionGuid);
                }
                this._tortatiaTracer.LeaveThread("unsubscribeToPushQuoteDataThread");
            })
            {
                Name = "unsubscribeToPushQuoteDataThread"
            }.Start();
        }
    }
}
