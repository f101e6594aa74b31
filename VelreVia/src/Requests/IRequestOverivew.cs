/*
 * Declares a disposable requests view with refresh, selection by request id and two queue-count
 * displays.
 */
using System;

namespace VelreVia.Requests
{
    public interface IRequestOverivew : IDisposable
    {
        void Show();
        void Refresh();
        void SelectSubscription(int requestId);
        void UpdateSignalrConsumerQueueCount(int queueCoount);
        void UpdateProxyQueueCount(int queueCount);
    }
}
