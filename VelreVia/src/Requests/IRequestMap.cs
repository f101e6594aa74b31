/*
 * Declares a store that pairs Excel requests, keyed by int id, with subscriptions, keyed by Guid.
 * Lookups work in both directions: from a request id to its subscription, and from a subscription
 * Guid to its request or request id. Both collections can be fetched as concurrent dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace VelreVia.Requests
{
    public interface IRequestMap
    {
        void AddRequest(ExcelRequest request);
        void AddSubscription(Subscription subscription);
        void RemoveRequestAndSubscription(int requestId);
        Subscription GetSubscriptionForRequest(int requestId);
        Subscription GetSubscription(Guid subscriptionGuid);
        ExcelRequest GetRequest(int id);
        ExcelRequest GetRequest(Guid subscriptionGuid);
        IEnumerable<int> GetAllRequstIds();
        ConcurrentDictionary<Guid, Subscription> GetSubsciptions();
        ConcurrentDictionary<int, ExcelRequest> GetRequests();
        void ReplaceSubscription(Guid subscriptionGuid, Subscription newSubscription);
        int GetRequestIdBySubscriptionGuid(Guid subscriptionGuid);
        void RemoveRequest(int requestId);
    }
}
