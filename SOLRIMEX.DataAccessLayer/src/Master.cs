/*
 * Gatekeeper for data requests. AddRequest runs a request at once when the session hub is
 * connected; otherwise it parks the request in a shared list and opens the login. The Authorizor's
 * events then drain that list, running each parked request on sign-in or cancelling each one on a
 * cancelled login. RemoveSubscription lets a parked request be withdrawn before that. The list is
 * guarded by a lock on itself, and Dispose detaches from the events and drops anything still
 * parked.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IDataAccessLayer;
using JalnoTix.Interfaces;

namespace SOLRIMEX.DataAccessLayer
{
    /// <summary>
    /// Runs data requests while signed in; keeps them while not, shows the login, and runs them
    /// after sign-in or cancels them when the login is cancelled.
    /// </summary>
    public class Master : IMaster
    {
        private readonly IAuthorizor _authorizor;
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// Requests parked until the login resolves; every access locks on this list.
        /// </summary>
        private readonly List<DataRequest> _waitingRequests = new List<DataRequest>();

        public event EventHandler Connected;

        public Master(IAuthorizor authorizor, IJalnoTix jalnoTix)
        {
            _authorizor = authorizor;
            _jalnoTix = jalnoTix;
            _authorizor.ConnectedToSessionHub += AuthorizorOnConnectedToSessionHub;
            _authorizor.LoginCancelled += AuthorizorOnLoginCancelled;
        }

        public void AddRequest(DataRequest dataRequest, bool runAsync)
        {
            bool waiting;
            lock (_waitingRequests)
            {
                // Checking and parking under one lock keeps a concurrent drain from slipping in
                // between them.
                waiting = !_authorizor.CheckIfConnectedtoSessionHub();
                if (waiting)
                {
                    _waitingRequests.Add(dataRequest);
                }
            }
            // Logging and opening the window happen outside the lock, so the window call doesn't
            // hold up other callers.
            if (waiting)
            {
                _jalnoTix.Info($"DAL: Not signed in. Request {dataRequest.SubscriptionGuid} waits for login");
                _authorizor.ShowLoginWindow();
            }
            else if (runAsync)
            {
                // Runs on the thread pool; Run catches and logs the request's exceptions.
                Task.Run(() => Run(dataRequest));
            }
            else
            {
                Run(dataRequest);
            }
        }

        private void Run(DataRequest dataRequest)
        {
            try
            {
                // Exceptions are logged, not rethrown, so one failing request doesn't stop a drain
                // of the others.
                dataRequest.RunRequest();
            }
            catch (Exception e)
            {
                _jalnoTix.Exception($"DAL: Request {dataRequest.SubscriptionGuid} failed", e);
            }
        }

        /// <summary>
        /// Copies and clears under the lock, so each parked request is handed out once, and callers
        /// loop over the copy outside the lock.
        /// </summary>
        private List<DataRequest> TakeWaitingRequests()
        {
            lock (_waitingRequests)
            {
                var waitingRequests = new List<DataRequest>(_waitingRequests);
                _waitingRequests.Clear();
                return waitingRequests;
            }
        }

        private void AuthorizorOnConnectedToSessionHub(object sender, EventArgs e)
        {
            // Parked requests run one after another on the thread raising the event, the login
            // window's thread per Authorizor, and all of them run before Connected fires.
            foreach (var dataRequest in TakeWaitingRequests())
            {
                Run(dataRequest);
            }
            Connected?.Invoke(this, EventArgs.Empty);
        }

        private void AuthorizorOnLoginCancelled(object sender, EventArgs e)
        {
            // Each CancelRequest is guarded on its own, so one failure doesn't skip the rest.
            foreach (var dataRequest in TakeWaitingRequests())
            {
                try
                {
                    dataRequest.CancelRequest();
                }
                catch (Exception exception)
                {
                    _jalnoTix.Exception($"DAL: Cancelling request {dataRequest.SubscriptionGuid} failed", exception);
                }
            }
        }

        public bool RemoveSubscription(Guid subscriptionGuid)
        {
            lock (_waitingRequests)
            {
                // Only parked requests are searched; returns true when at least one matched. A
                // request that has already run is not affected.
                return _waitingRequests.RemoveAll(r => r.SubscriptionGuid == subscriptionGuid) > 0;
            }
        }

        /// <summary>
        /// The lost connection is set up again through the login, which signs in on a new one.
        /// </summary>
        public void HandleDisconnect()
        {
            // While the window is open, new requests find no connection and are parked for the
            // resulting sign-in.
            _authorizor.ShowLoginWindow();
        }

        public void ForceShowLoginWindow()
        {
            _authorizor.ShowLoginWindow();
        }

        public void ServerAskedClientToDisconnect()
        {
            _authorizor.ServerAskedClientToDisconnect();
        }

        public void Dispose()
        {
            _authorizor.ConnectedToSessionHub -= AuthorizorOnConnectedToSessionHub;
            _authorizor.LoginCancelled -= AuthorizorOnLoginCancelled;
            // The returned list is discarded, so parked requests are neither run nor cancelled.
            TakeWaitingRequests();
        }
    }
}
