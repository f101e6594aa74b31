using System;
using System.Threading.Tasks;
using JalnoTix.Interfaces;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using SOLRIMEX.GlobalSettings;
using ZalriTia;

// ReSharper disable once CheckNamespace
namespace SOLRIMEX.DataAccessLayer.Push
{
    /// <summary>
    /// Holds the one hub connection to ServerURL and its SessionHub proxy. A connection that was
    /// started and has closed is replaced by a new one at the next sign-in.
    /// </summary>
    public class SignalRConnectionHolder : ISignalRConnectionHolder, IDisposable
    {
        private readonly IGlobalSOLRIMEXSettings _globalSOLRIMEXSettings;
        private readonly IJalnoTix _jalnoTix;
        private readonly object _connectionLock = new object();
        private HubConnection _hubConnection;
        private IHubProxy _sessionHubProxy;
        private bool _started;
        private bool _signedIn;
        private bool _disposing;

        public event EventHandler ConnectionReinitialized;
        public event EventHandler ServerAskedClientToDisconnect;

        public SignalRConnectionHolder(IGlobalSOLRIMEXSettings globalSOLRIMEXSettings, IJalnoTix jalnoTix)
        {
            _globalSOLRIMEXSettings = globalSOLRIMEXSettings;
            _jalnoTix = jalnoTix;
        }

        /// <summary>
        /// Signed in on the current connection; it stays set when the connection closes, so the
        /// close is reported as a lost connection.
        /// </summary>
        public bool IsConnectedToSessionHub => _signedIn;

        public CredentialsInput Credentials { get; private set; }

        public HubConnection Get()
        {
            lock (_connectionLock)
            {
                if (_hubConnection == null)
                {
                    Build();
                }
                return _hubConnection;
            }
        }

        private void Build()
        {
            _hubConnection = new HubConnection(_globalSOLRIMEXSettings.ServerURL + "signalr", false);
            // Pushed payloads are handed on as the text the server sent; parsing their dates here
            // would write them back in this machine's time zone, losing the server's offsets.
            _hubConnection.JsonSerializer.DateParseHandling = DateParseHandling.None;
            _sessionHubProxy = _hubConnection.CreateHubProxy("SessionHub");
            _sessionHubProxy.On("Disconnect", OnServerAskedClientToDisconnect);
            _started = false;
            _signedIn = false;
        }

        public LoginResult Login(CredentialsInput credentials)
        {
            lock (_connectionLock)
            {
                if (Get().State == ConnectionState.Disconnected)
                {
                    if (_started)
                    {
                        _jalnoTix.Info("DAL: Building a new hub connection");
                        Build();
                        ConnectionReinitialized?.Invoke(this, EventArgs.Empty);
                    }
                    _started = true;
                    _hubConnection.Start().Wait();
                }
                var result = _sessionHubProxy.Invoke<LoginResult>("Login", "SOLRIMEX", credentials.Username, credentials.Password).Result;
                if (result.Success)
                {
                    Credentials = credentials;
                    _signedIn = true;
                }
                return result;
            }
        }

        /// <summary>
        /// The session is signed out before the connection stops, so the close is not reported as
        /// a lost connection.
        /// </summary>
        private void OnServerAskedClientToDisconnect()
        {
            _jalnoTix.Warning("DAL: The server asked the client to disconnect");
            _signedIn = false;
            var hubConnection = _hubConnection;
            ServerAskedClientToDisconnect?.Invoke(this, EventArgs.Empty);
            Task.Run(() => hubConnection.Stop());
        }

        public bool IsDisposing()
        {
            return _disposing;
        }

        public void Dispose()
        {
            _disposing = true;
            _hubConnection?.Dispose();
        }
    }
}
