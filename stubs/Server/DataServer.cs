// Stand-in for the SOLRIMEX data server that the add-in reaches at its ServerURL: one HttpListener
// on a loopback port serving the SignalR 2 endpoint ({base}signalr), the HTTP API (GET api/...,
// HTTP Basic authorization of a user of the data file) and the updates (POST admin/<kind> with a
// data row, merged and pushed). Tests host it in process; Program runs it from a command line.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLRIMEX.Server
{
    public class DataServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly DataStore _store;
        private readonly Hubs _hubs;
        private readonly SignalrEndpoint _signalr;
        private Timer _staleTimer;
        private Thread _acceptThread;

        /// <summary>
        /// Port 0 takes a free loopback port.
        /// </summary>
        public DataServer(string dataFile, int port = 0)
        {
            DataFile = dataFile;
            Port = port == 0 ? FreePort() : port;
            _store = new DataStore(dataFile);
            SignalrEndpoint signalr = null;
            _hubs = new Hubs(_store, () => signalr.Connections);
            _signalr = signalr = new SignalrEndpoint(_hubs);
            _listener.Prefixes.Add(BaseUrl);
        }

        public string DataFile { get; }
        public int Port { get; }
        public string BaseUrl => "http://localhost:" + Port + "/";

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            _listener.Start();
            _acceptThread = new Thread(Accept) { IsBackground = true, Name = "DataServer" };
            _acceptThread.Start();
            _staleTimer = new Timer(_ => _signalr.RemoveStale(), null, 10000, 10000);
        }

        public void Stop()
        {
            if (!_listener.IsListening) return;
            _staleTimer?.Dispose();
            _signalr.Stop();
            _listener.Stop();
            _listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Accept()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Streams and polls stay open, so every request gets its own thread.
                new Thread(() => Handle(context)) { IsBackground = true }.Start();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var path = context.Request.Url.AbsolutePath.Trim('/');
                var method = context.Request.HttpMethod;
                if (path == "signalr" || path.StartsWith("signalr/"))
                {
                    _signalr.Handle(context, path == "signalr" ? "" : path.Substring("signalr/".Length));
                }
                else if (path.StartsWith("api/") && method == "GET")
                {
                    var user = Authorize(context.Request);
                    // The add-in asks for the latest version at start, before anyone signs in.
                    if (user == null && path != "api/version")
                    {
                        context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"SOLRIMEX\"");
                        WriteJson(context, 401, "{\"Error\":\"Not authorized\"}");
                        return;
                    }
                    var answer = Api(path.Substring("api/".Length), context.Request.QueryString, user);
                    if (answer == null) WriteJson(context, 404, "{\"Error\":\"Unknown path\"}");
                    else WriteJson(context, 200, answer as string ?? JsonConvert.SerializeObject(answer));
                }
                else if (path.StartsWith("admin/") && method == "POST" && DataStore.Kinds.ContainsKey(path.Substring("admin/".Length)))
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    _hubs.Update(path.Substring("admin/".Length), DataStore.ParseRow(body));
                    WriteJson(context, 200, "{\"Response\":\"ok\"}");
                }
                else
                {
                    WriteJson(context, 404, "{\"Error\":\"Unknown path\"}");
                }
            }
            catch (Exception e)
            {
                try
                {
                    WriteJson(context, 400, new JObject { ["Error"] = e.Message }.ToString(Formatting.None));
                }
                catch (Exception)
                {
                }
            }
        }

        private JObject Authorize(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            var colon = pair.IndexOf(':');
            if (colon < 0) return null;
            lock (_store.Sync)
            {
                return _store.User(pair.Substring(0, colon), pair.Substring(colon + 1));
            }
        }

        private object Api(string path, NameValueCollection q, JObject user)
        {
            var id = string.IsNullOrEmpty(q["subscriptionId"]) ? Guid.Empty : Guid.Parse(q["subscriptionId"]);
            var fields = (q["fields"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).ToList();
            Func<string, DateTime?> date = name => string.IsNullOrEmpty(q[name]) ? (DateTime?)null : DateTime.Parse(q[name], CultureInfo.InvariantCulture, DateTimeStyles.None);
            lock (_store.Sync)
            {
                switch (path)
                {
                    case "metadata": return _store.Metadata(false);
                    case "metadata/expired": return _store.Metadata(true);
                    case "metadata/spot": return _store.SpotMetadata().ToString(Formatting.None);
                    case "metadata/funda": return _store.FundaMetadata();
                    case "metadata/fundaproperties": return _store.FundaProperties();
                    case "roles": return _store.Roles(user);
                    case "version": return _store.LatestVersion();
                    case "ohlc":
                        return _store.Ohlc(id, q["symbol"], fields, date("from"), date("to"), q["sortType"], q["missingValueModel"], q["glueRelative"], null);
                    case "spot":
                        return _store.Spot(id, q["spotName"], fields, date("from"), date("to"), q["denomination"], q["sortType"], null);
                    case "trades":
                        return _store.Trades(id, q["symbol"], fields, q["from"], date("to"), q["sortType"], date("lastModifiedTime"), null);
                    case "funda":
                        return _store.Funda(id, q["symbol"], fields, date("from"), date("to"), q["sortType"], null);
                    default: return null;
                }
            }
        }

        internal static void WriteJson(HttpListenerContext context, int status, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
