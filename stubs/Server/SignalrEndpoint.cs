// Stand-in for the SignalR 2 server side of the SOLRIMEX data server: the persistent-connection
// transport that Microsoft.AspNet.SignalR.Client 2.x speaks under {base}signalr (negotiate,
// connect, reconnect, start, send, poll, abort, ping) for the serverSentEvents and longPolling
// transports. Hub invocations go to Hubs; pushes are queued per connection and written as
// frames {"C":cursor,"M":[...]}, with keep-alives while nothing is queued.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLRIMEX.Server
{
    internal class SignalrConnection
    {
        private readonly object _lock = new object();
        private readonly List<JToken> _pending = new List<JToken>();
        private long _cursor;
        private int _generation;

        public SignalrConnection(string id)
        {
            Id = id;
            LastSeen = DateTime.UtcNow;
        }

        public string Id { get; }
        /// <summary>
        /// Set by SessionHub.Login; null while the connection is not signed in.
        /// </summary>
        public string Username { get; set; }
        public DateTime LastSeen { get; set; }
        public int OpenStreams;
        public bool Closed { get; private set; }

        public void Push(JToken message)
        {
            lock (_lock)
            {
                if (Closed) return;
                _pending.Add(message);
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>
        /// Taken by each connect, reconnect and poll, so a transport the client has left stops
        /// taking messages.
        /// </summary>
        public int Attach()
        {
            lock (_lock)
            {
                _generation++;
                Monitor.PulseAll(_lock);
                return _generation;
            }
        }

        public bool Current(int generation)
        {
            return !Closed && generation == _generation;
        }

        /// <summary>
        /// Waits up to the timeout for queued messages and returns them as one frame; null when
        /// nothing came (or the transport was replaced), unless an (empty) frame is always wanted.
        /// </summary>
        public string TakeFrame(int generation, TimeSpan timeout, bool always = false, bool initialized = false)
        {
            lock (_lock)
            {
                if (_pending.Count == 0 && timeout > TimeSpan.Zero && Current(generation)) Monitor.Wait(_lock, timeout);
                if (!Current(generation) || (_pending.Count == 0 && !always)) return null;
                // Cursors here are a plain counter per connection, whereas SignalR's cursors
                // encode message ids per stream.
                var frame = new JObject { ["C"] = (_pending.Count == 0 ? _cursor : ++_cursor).ToString() };
                if (initialized) frame["S"] = 1;
                frame["M"] = new JArray(_pending);
                _pending.Clear();
                return frame.ToString(Formatting.None);
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                Closed = true;
                Monitor.PulseAll(_lock);
            }
        }
    }

    internal class SignalrEndpoint
    {
        /// <summary>
        /// Keep-alives go out every 5 seconds, where SignalR's default is 10, while the negotiated
        /// KeepAliveTimeout stays 20.
        /// </summary>
        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);

        private readonly ConcurrentDictionary<string, SignalrConnection> _connections = new ConcurrentDictionary<string, SignalrConnection>();
        private readonly Hubs _hubs;
        private volatile bool _stopping;

        public SignalrEndpoint(Hubs hubs)
        {
            _hubs = hubs;
        }

        public IEnumerable<SignalrConnection> Connections => _connections.Values;

        public void Handle(HttpListenerContext context, string action)
        {
            var query = context.Request.QueryString;
            if (action == "negotiate")
            {
                var connection = new SignalrConnection(Guid.NewGuid().ToString());
                _connections[connection.Id] = connection;
                var negotiation = new JObject
                {
                    ["Url"] = "/signalr",
                    ["ConnectionToken"] = connection.Id,
                    ["ConnectionId"] = connection.Id,
                    ["KeepAliveTimeout"] = 20.0,
                    ["DisconnectTimeout"] = DisconnectTimeout.TotalSeconds,
                    ["ConnectionTimeout"] = PollTimeout.TotalSeconds,
                    ["TryWebSockets"] = false,
                    ["ProtocolVersion"] = query["clientProtocol"] ?? "1.4",
                    ["TransportConnectTimeout"] = 5.0,
                    ["LongPollDelay"] = 0.0
                };
                DataServer.WriteJson(context, 200, negotiation.ToString(Formatting.None));
                return;
            }
            if (action == "ping")
            {
                DataServer.WriteJson(context, 200, "{\"Response\":\"pong\"}");
                return;
            }

            var token = query["connectionToken"];
            if (token == null || !_connections.TryGetValue(token, out var conn) || conn.Closed)
            {
                DataServer.WriteJson(context, 400, "{\"Error\":\"Unknown connection\"}");
                return;
            }
            conn.LastSeen = DateTime.UtcNow;
            var transport = query["transport"];

            switch (action)
            {
                case "connect":
                case "reconnect":
                    if (transport == "serverSentEvents")
                        Stream(context, conn);
                    else if (transport == "longPolling" && action == "connect")
                        DataServer.WriteJson(context, 200, conn.TakeFrame(conn.Attach(), TimeSpan.Zero, true, true));
                    else if (transport == "longPolling")
                        Poll(context, conn);
                    else
                        DataServer.WriteJson(context, 400, "{\"Error\":\"Unsupported transport\"}");
                    break;
                case "poll":
                    Poll(context, conn);
                    break;
                case "start":
                    DataServer.WriteJson(context, 200, "{\"Response\":\"started\"}");
                    break;
                case "send":
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    var data = body.Split('&').Where(p => p.StartsWith("data=")).Select(p => WebUtility.UrlDecode(p.Substring(5))).FirstOrDefault();
                    DataServer.WriteJson(context, 200, data == null ? "" : _hubs.Invoke(conn, data));
                    break;
                case "abort":
                    Remove(conn);
                    DataServer.WriteJson(context, 200, "");
                    break;
                default:
                    DataServer.WriteJson(context, 404, "{\"Error\":\"Unknown action\"}");
                    break;
            }
        }

        private void Stream(HttpListenerContext context, SignalrConnection conn)
        {
            var response = context.Response;
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            response.AddHeader("Cache-Control", "no-cache");
            var generation = conn.Attach();
            Interlocked.Increment(ref conn.OpenStreams);
            try
            {
                var output = response.OutputStream;
                WriteEvent(output, "initialized");
                WriteEvent(output, conn.TakeFrame(generation, TimeSpan.Zero, true, true));
                while (conn.Current(generation) && !_stopping)
                {
                    WriteEvent(output, conn.TakeFrame(generation, KeepAliveInterval) ?? "{}");
                    conn.LastSeen = DateTime.UtcNow;
                }
            }
            catch (Exception)
            {
                // The client went away; RemoveStale drops the connection if it does not come back.
            }
            finally
            {
                Interlocked.Decrement(ref conn.OpenStreams);
                conn.LastSeen = DateTime.UtcNow;
                try { response.Close(); } catch (Exception) { }
            }
        }

        private static void WriteEvent(Stream output, string data)
        {
            var bytes = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        private void Poll(HttpListenerContext context, SignalrConnection conn)
        {
            Interlocked.Increment(ref conn.OpenStreams);
            try
            {
                DataServer.WriteJson(context, 200, conn.TakeFrame(conn.Attach(), PollTimeout, true) ?? "{}");
            }
            finally
            {
                Interlocked.Decrement(ref conn.OpenStreams);
                conn.LastSeen = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Drops connections whose client has had no transport open for the disconnect timeout
        /// (long polling clients that stopped polling without abort).
        /// </summary>
        public void RemoveStale()
        {
            foreach (var conn in _connections.Values.Where(c => c.OpenStreams == 0 && DateTime.UtcNow - c.LastSeen > DisconnectTimeout).ToList())
            {
                Remove(conn);
            }
        }

        private void Remove(SignalrConnection conn)
        {
            conn.Close();
            if (_connections.TryRemove(conn.Id, out _))
            {
                _hubs.Disconnected(conn);
            }
        }

        public void Stop()
        {
            _stopping = true;
            foreach (var conn in _connections.Values.ToList())
            {
                Remove(conn);
            }
        }
    }
}
