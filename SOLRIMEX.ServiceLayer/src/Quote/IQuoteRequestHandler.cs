/*
 * Contract for subscribing to quotes for lists of contracts and fields under a GUID the caller
 * supplies, and for cancelling by that ID.
 */
using System;
using System.Collections.Generic;

namespace SOLRIMEX.ServiceLayer.Quote
{
    public interface IQuoteRequestHandler
    {
        void SubscribeQuoteData(Guid subscriptionGuid, List<string> contractList, List<string> fieldList);
        void CancelQuoteSubscription(Guid requestId);
    }
}
