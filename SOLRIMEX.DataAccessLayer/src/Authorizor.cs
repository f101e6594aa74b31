/*
 * Drives the sign-in loop. The constructor subscribes to the credentials requester's
 * CredentialsEntered event, and ShowLoginWindow asks for credentials. Each answer is either a
 * cancel, which raises LoginCancelled, or a login attempt on the connection holder. A successful
 * login tells the requester and then raises ConnectedToSessionHub. A failed or throwing attempt
 * asks for credentials again with the server's message or the exception's base message, so the
 * loop repeats until success or cancel.
 */
using System;
using IDataAccessLayer;
using JalnoTix.Interfaces;
using Microsoft.AspNet.SignalR.Client;
using SOLRIMEX.DataAccessLayer.Push;
using ZalriTia;

namespace SOLRIMEX.DataAccessLayer
{
    /// <summary>
    /// Signs in on SessionHub with what the login window hands back, and asks again with the
    /// server's answer until the user gets in or cancels.
    /// </summary>
    public class Authorizor : IAuthorizor
    {
        private readonly ISignalRConnectionHolder _signalRConnectionHolder;
        private readonly IRequestCredentials _credentialsRequester;
        private readonly IJalnoTix _jalnoTix;

        public event EventHandler ConnectedToSessionHub;
        public event EventHandler LoginCancelled;

        public Authorizor(ISignalRConnectionHolder signalRConnectionHolder, IRequestCredentials credentialsRequester, IJalnoTix jalnoTix)
        {
            _signalRConnectionHolder = signalRConnectionHolder;
            _credentialsRequester = credentialsRequester;
            _jalnoTix = jalnoTix;
            // Every answer the requester raises lands in the handler below, whoever called
            // AskForCredentials.
            _credentialsRequester.CredentialsEntered += CredentialsRequesterOnCredentialsEntered;
        }

        public bool CheckIfConnectedtoSessionHub()
        {
            // Both must hold: a flag still set after the live connection has dropped counts as not
            // connected.
            return _signalRConnectionHolder.IsConnectedToSessionHub && _signalRConnectionHolder.Get().State == ConnectionState.Connected;
        }

        public void ShowLoginWindow()
        {
            _credentialsRequester.AskForCredentials("Please log in");
        }

        public void ServerAskedClientToDisconnect()
        {
            _credentialsRequester.ServerAskedClientToDisconnect();
        }

        /// <summary>
        /// Raised on the login window's own thread, so nothing may escape it.
        /// </summary>
        private void CredentialsRequesterOnCredentialsEntered(object sender, CredentialsInput credentialsInput)
        {
            if (credentialsInput.Canceled)
            {
                _jalnoTix.Info("DAL: Login cancelled");
                LoginCancelled?.Invoke(this, EventArgs.Empty);
                return;
            }
            string message;
            try
            {
                // Login may throw; the catch turns that into a message so no exception reaches the
                // window's thread.
                var loginResult = _signalRConnectionHolder.Login(credentialsInput);
                message = loginResult.Message;
                if (loginResult.Success)
                {
                    _jalnoTix.Info("DAL: Signed in as " + credentialsInput.Username);
                    _credentialsRequester.LoginSucceeded();
                    // Raised after LoginSucceeded, so the window is told before listeners such as
                    // Master start running parked requests.
                    ConnectedToSessionHub?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
            catch (Exception e)
            {
                _jalnoTix.Exception("DAL: Sign-in failed", e);
                message = "Unable to reach the server: " + e.GetBaseException().Message;
            }
            // Reached on a false Success or on an exception; the window reopens showing that
            // reason.
            _credentialsRequester.AskForCredentials(message);
        }
    }
}
