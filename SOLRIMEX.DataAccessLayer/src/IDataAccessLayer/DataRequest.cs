using System;

namespace IDataAccessLayer
{
    /// <summary>
    /// A request that IMaster runs once the session hub is connected, or cancels when the login is
    /// cancelled.
    /// </summary>
    public abstract class DataRequest
    {
        public Guid SubscriptionGuid { get; }

        protected DataRequest(Guid subscriptionGuid)
        {
            SubscriptionGuid = subscriptionGuid;
        }

        public abstract void RunRequest();

        public abstract void CancelRequest();

        public abstract event EventHandler OnRunning;
    }

    /// <exclude />
    public class RequestRunningEventArgs : EventArgs
    {
        public Guid SubscriptionGuid { get; }

        public RequestRunningEventArgs(Guid subscriptionGuid)
        {
            SubscriptionGuid = subscriptionGuid;
        }
    }
}
