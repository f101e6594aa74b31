/*
 * Declares the login form's visibility and login events, an awaitable prompt and an event that
 * give the entered credentials, and calls that report login success or a server disconnect.
 */
using System;
using System.Threading.Tasks;
using ZalriTia;

namespace VelreVia.Authentication
{
    public interface ILoginFormHandler
    {
        event EventHandler OnVissible;
        event EventHandler OnHidden;
        event EventHandler OnLoginSucceeded;
        event EventHandler<CredentialsInput> CredentialsEntered;
        Task<CredentialsInput> PromptForUsernameAndPassword(string reasonForRequest);
        void AuthenticationSucceeded();
        void ServerAskedClientToDisconnect();
    }
}
