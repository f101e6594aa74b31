using System;
using Microsoft.AspNet.SignalR.Client;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Push
{
    /// <summary>
    /// Owns the one hub connection every hub proxy is built on.
    /// </summary>
    public interface ISignalRConnectionHolder
    {
        HubConnection Get();

        /// <summary>
        /// Raised when Get returns a new connection.
        /// </summary>
        event EventHandler ConnectionReinitialized;

        event EventHandler ServerAskedClientToDisconnect;

        bool IsConnectedToSessionHub { get; }

        bool IsDisposing();
    }
}
