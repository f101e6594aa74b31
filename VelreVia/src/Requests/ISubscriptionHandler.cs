/*
 * Declares the request lifecycle: adding, editing, deleting, forced refresh of all or the selected
 * request, and cancelling on the server by type, id and Guid.
 */
using System;

namespace VelreVia.Requests
{
    public interface ISubscriptionHandler
    {
        void NewRequest(ExcelRequest newRequest);
        void CancelExcelRequestAndSubscriptionOnServer(string subscriptionType, int requestId, Guid subscriptionGuid);
        void ForceRefreshAllRequests();
        void ForceRefreshOfSelectedRequest();
        void EditRequest(ExcelRequest request);
        void DeleteRequest(int requestId);
        void StopSelectedSubscription();
    }
}
