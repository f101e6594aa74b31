using System;
using Microsoft.AspNet.SignalR.Client;
using ZalriTia;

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

        /// <summary>
        /// Starts the connection when it is not running (a new one after a close) and signs in on
        /// SessionHub.
        /// </summary>
        LoginResult Login(CredentialsInput credentials);

        /// <summary>
        /// The signed-in user's credentials, which the HTTP calls carry; null before the first
        /// sign-in.
        /// </summary>
        CredentialsInput Credentials { get; }
    }

    /// <summary>
    /// SessionHub.Login's answer; Message is shown in the login window when Success is false.
    /// </summary>
    public class LoginResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
