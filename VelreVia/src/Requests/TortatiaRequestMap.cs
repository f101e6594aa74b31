/*
 * Keeps three concurrent dictionaries: requests by id, subscriptions by GUID, and a link from
 * request id to subscription GUID. Multi-step reads and writes take _requestsLock or
 * _subscriptionsLock, so a check and the read that follows it see the same state; the link
 * dictionary is guarded by the subscriptions lock. Lookups return null when nothing matches, or 0
 * for an unknown request id. Methods that touch both sides take the two locks one after the other,
 * never nested.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JalnoTix.Interfaces;

namespace VelreVia.Requests
{
    public class TortatiaRequestMap : IRequestMap
    {
        private readonly IJalnoTix _jalnoTix;
        private readonly ConcurrentDictionary<int, ExcelRequest> _requests;
        private readonly ConcurrentDictionary<Guid, Subscription> _subscriptions;
        /// <summary>
        /// Changed only under _subscriptionsLock, together with _subscriptions, so both stay
        /// consistent for GetSubscriptionForRequest.
        /// </summary>
        private readonly ConcurrentDictionary<int, Guid> _requestSubscriptionRelation;
        private readonly object _requestsLock;
        private readonly object _subscriptionsLock;
        public TortatiaRequestMap(IJalnoTix jalnoTix)
        {
            _requests = new ConcurrentDictionary<int, ExcelRequest>();
            _subscriptions = new ConcurrentDictionary<Guid, Subscription>();
            _requestSubscriptionRelation = new ConcurrentDictionary<int, Guid>();
            _requestsLock = new object();
            _subscriptionsLock = new object();
            _jalnoTix = jalnoTix;
        }

        /// <summary>
        /// Register request in the request map. Only adds the key if it doesn't already exist
        /// </summary>
        /// <param name="request"></param>
        public void AddRequest(ExcelRequest request)
        {
            if (request == null)
                return;

            lock (_requestsLock)
            {
                // TryAdd keeps the first request stored for an id; a later instance with the same
                // id is ignored.
                _requests.TryAdd(request.RequestId, request);
            }
        }

        /// <summary>
        /// Registers a subscription based on an excel request listed in the request map
        /// </summary>
        /// <param name="subscription"></param>
        public void AddSubscription(Subscription subscription)
        {
            if (subscription == null)
                return;

            lock (_subscriptionsLock)
            {
                // Scans every subscription for the same request id, so each request keeps at most
                // one subscription. The call to ReplaceSubscription takes the same lock again,
                // which the C# lock allows on the same thread.
                if (_subscriptions.Any(s => s.Value.RequestId == subscription.RequestId))
                {
                    _jalnoTix.Exception("XLL: Should not happen trying to add a subscription with a requestId that is already in use by another subscription." + 
                                            " RequestId: " + subscription.RequestId + " subscriptioGuid: " + subscription.SubscriptionGuid + ". Trying to replace", new NotSupposeToHappenException());
                    // The lookup relies on the rule above that at most one subscription matches a
                    // request id.
                    var guid = _subscriptions.SingleOrDefault(s => s.Value.RequestId == subscription.RequestId).Key;
                    ReplaceSubscription(guid, subscription);

                    return;
                }

                // The indexer overwrites an existing link, and TryAdd covers a new id.
                if (_requestSubscriptionRelation.ContainsKey(subscription.RequestId))
                {
                    _requestSubscriptionRelation[subscription.RequestId] = subscription.SubscriptionGuid;
                }
                else
                {
                    _requestSubscriptionRelation.TryAdd(subscription.RequestId, subscription.SubscriptionGuid);
                }

                _subscriptions.TryAdd(subscription.SubscriptionGuid, subscription);
            }
        }

        /// <summary>
        /// Both lookups must succeed; a link that points to a GUID no longer in _subscriptions
        /// yields null.
        /// </summary>
        public Subscription GetSubscriptionForRequest(int requestId)
        {
            Subscription subscription = null;

            lock (_subscriptionsLock)
            {
                if (_requestSubscriptionRelation.ContainsKey(requestId))
                {
                    if (_subscriptions.ContainsKey(_requestSubscriptionRelation[requestId]))
                    {
                        subscription = _subscriptions[_requestSubscriptionRelation[requestId]];
                    }
                }
            }

            return subscription;
        }

        public Subscription GetSubscription(Guid subscriptionGuid)
        {
            lock (_subscriptionsLock)
            {
                if (_subscriptions.ContainsKey(subscriptionGuid))
                {
                    return _subscriptions[subscriptionGuid];
                }
                else
                {
                    return null;
                }
            }
        }

        public ExcelRequest GetRequest(int id)
        {
            lock (_requestsLock)
            {
                if (_requests.ContainsKey(id))
                {
                    return _requests[id];
                }
                else
                {
                    return null;
                }
            }

        }

        /// <summary>
        /// The two locks are taken one after the other, so the request may be removed in between,
        /// and the method then returns null.
        /// </summary>
        public ExcelRequest GetRequest(Guid subscriptionGuid)
        {
            Subscription subscription;

            lock (_subscriptionsLock)
            {
                if (!_subscriptions.ContainsKey(subscriptionGuid))
                {
                    return null;
                }
                subscription = _subscriptions[subscriptionGuid];
            }
            lock (_requestsLock)
            {
                if (!_requests.ContainsKey(subscription.RequestId))
                {
                    return null;
                }
                return _requests[subscription.RequestId];
            }
        }

        public void RemoveRequestAndSubscription(int requestId)
        {
            lock (_subscriptionsLock)
            {
                // The subscription is found by scanning for its RequestId rather than through the
                // link dictionary.
                var subscription = _subscriptions.SingleOrDefault(s => s.Value.RequestId == requestId).Value;

                if (subscription != null)
                {
                    _subscriptions.TryRemove(subscription.SubscriptionGuid, out var removedSubscription);
                    _requestSubscriptionRelation.TryRemove(requestId, out Guid removedSubscriptionGuid);
                }
            }

            lock (_requestsLock)
            {
                _requests.TryRemove(requestId, out var removedRequest);
            }
        }

        /// <summary>
        /// Leaves the subscription and the link for this id in place.
        /// </summary>
        public void RemoveRequest(int requestId)
        {
            lock (_requestsLock)
            {
                _requests.TryRemove(requestId, out var request);
            }

        }


        public IEnumerable<int> GetAllRequstIds()
        {
            // Keys of a ConcurrentDictionary is a copy taken at the time of the call, so callers
            // can iterate it while entries change.
            return _requests.Keys;
        }

        public ConcurrentDictionary<Guid, Subscription> GetSubsciptions()
        {
            // The live dictionary is returned, not a copy.
            return _subscriptions;
        }

        public ConcurrentDictionary<int, ExcelRequest>  GetRequests()
        {
            return _requests;
        }

        /// <summary>
        /// For example, with request 7 linked to G1 and a new subscription G2, G1 is removed, G2 is
        /// added, and the link 7 to G1 becomes 7 to G2. A GUID that is not present is a no-op for
        /// the removal.
        /// </summary>
        public void ReplaceSubscription(Guid subscriptionGuid, Subscription newSubscription)
        {
            lock (_subscriptionsLock)
            {
                _subscriptions.TryRemove(subscriptionGuid, out Subscription removedSubscription);
                _subscriptions.TryAdd(newSubscription.SubscriptionGuid, newSubscription);

                _requestSubscriptionRelation.TryRemove(newSubscription.RequestId, out Guid removedSubscriptionGuid);
                _requestSubscriptionRelation.TryAdd(newSubscription.RequestId, newSubscription.SubscriptionGuid);
            }
        }

        public int GetRequestIdBySubscriptionGuid(Guid subscriptionGuid)
        {
            lock (_subscriptionsLock)
            {
                if (_subscriptions.ContainsKey(subscriptionGuid))
                {
                    return _subscriptions[subscriptionGuid].RequestId;
                }
            }

            // 0 is returned when the GUID is unknown.
            return 0;
        }

        /// <summary>
        /// Used only to attach to the log entry when AddSubscription meets a request id that
        /// already has a subscription.
        /// </summary>
        public class NotSupposeToHappenException : Exception
        {
            
        }
    }
}
