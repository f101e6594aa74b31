using System;
using IDataAccessLayer;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer
{
    /// <exclude />
    public interface IMaster : IDisposable
    {
        /// <exclude />
        void AddRequest(DataRequest dataRequest,  bool runAsync);

        /// <exclude />
        bool RemoveSubscription(Guid subscriptionGuid);

        /// <exclude />
        void HandleDisconnect();

        /// <exclude />
        void ForceShowLoginWindow();

        /// <exclude />
        void ServerAskedClientToDisconnect();

        /// <exclude />
        event EventHandler Connected;
    }
}
