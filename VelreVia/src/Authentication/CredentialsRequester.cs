/*
 * Adapts the login form handler to IRequestCredentials. Prompts, disconnect notices and success
 * are passed straight to the handler, and credentials the form reports are raised again as this
 * class's own CredentialsEntered event. A status message for a subscription is routed to the
 * observable text handler under the request id that the request map gives for that subscription.
 */
using System;
using IDataAccessLayer;
using ZalriTia;
using VelreVia.Requests;
namespace VelreVia.Authentication
{
    public class CredentialsRequester : IRequestCredentials
    {
        private readonly ILoginFormHandler _loginFormHandler;
        private readonly IObservableTextHandler _observableTextHandler;
        private readonly IRequestMap _requestMap;

        public CredentialsRequester(ILoginFormHandler loginFormHandler, IObservableTextHandler observableTextHandler, IRequestMap requestMap)
        {
            _loginFormHandler = loginFormHandler;
            // Subscribed at construction, so entries are forwarded from the first prompt on.
            _loginFormHandler.CredentialsEntered += _loginFormHandler_CredentialsEntered;
            _observableTextHandler = observableTextHandler;
            _requestMap = requestMap;
        }

        private void _loginFormHandler_CredentialsEntered(object sender, CredentialsInput e)
        { CredentialsEntered?.Invoke(sender,e); }
        public void AskForCredentials(string reasonForRequest)
        { _loginFormHandler.PromptForUsernameAndPassword(reasonForRequest); }
        public void ServerAskedClientToDisconnect()
        { _loginFormHandler.ServerAskedClientToDisconnect(); }
        public event EventHandler<CredentialsInput> CredentialsEntered;
        public void LoginSucceeded()
        { _loginFormHandler.AuthenticationSucceeded(); }
        public void RequestStatus(Guid subscriptionGuid, string statusMessage)
        {
            // The Guid is turned into a request id first, because the text handler is keyed by
            // request id.
            var requestId = _requestMap.GetRequestIdBySubscriptionGuid(subscriptionGuid);
            _observableTextHandler.Set(requestId, statusMessage);
        }
    }
}
