// Stand-in for the hubs of the SOLRIMEX data server: SessionHub (a plain sign-in over the users of
// the data file) and the six data hubs the add-in's SignalrClient names, with their subscriptions
// and pushes. Every data hub call passes the application ("SOLRIMEX") first and the subscription
// Guid second.
using System;
using System.Collections.Generic;
using System.Linq;
using IDataAccessLayer.Funda;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLRIMEX.Server
{
    internal class Hubs
    {
        private static readonly string[] DataHubs = { "QuoteDataHub", "HistoryDataHub", "SpotDataHub", "FundaDataHub", "ForecastDataHub", "TradeDataHub" };

        private class HubError : Exception
        {
            public HubError(string message) : base(message)
            {
            }
        }

        private class Subscription
        {
            public SignalrConnection Connection;
            public string Hub;
            public Guid Id;
            public string Kind;
            public string Method;
            /// <summary>
            /// The answer for the subscription, narrowed to one data row (null when the row is
            /// not part of it).
            /// </summary>
            public Func<JObject, object> Query;
        }

        private readonly DataStore _store;
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly Func<IEnumerable<SignalrConnection>> _connections;

        public Hubs(DataStore store, Func<IEnumerable<SignalrConnection>> connections)
        {
            _store = store;
            _connections = connections;
        }

        /// <summary>
        /// Runs one hub invocation {"H","M","A","I"} and returns its result {"I","R"} or error {"I","E"}.
        /// </summary>
        public string Invoke(SignalrConnection connection, string data)
        {
            var call = DataStore.ParseRow(data);
            var response = new JObject { ["I"] = call["I"] };
            try
            {
                var result = Dispatch(connection, (string)call["H"] ?? "", (string)call["M"] ?? "", call["A"] as JArray ?? new JArray());
                if (result != null) response["R"] = JToken.FromObject(result);
            }
            catch (HubError e)
            {
                response["E"] = e.Message;
                response["H"] = true;
            }
            catch (Exception e)
            {
                response["E"] = e.Message;
            }
            return response.ToString(Formatting.None);
        }

        private object Dispatch(SignalrConnection connection, string hub, string method, JArray a)
        {
            var unresolved = new HubError("'" + method + "' method could not be resolved.");
            if (string.Equals(hub, "SessionHub", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(method, "Login", StringComparison.OrdinalIgnoreCase) || a.Count != 3) throw unresolved;
                return Login(connection, (string)a[1], (string)a[2]);
            }
            var hubName = DataHubs.FirstOrDefault(h => string.Equals(h, hub, StringComparison.OrdinalIgnoreCase));
            if (hubName == null) throw new HubError("'" + hub + "' Hub could not be resolved.");
            if (connection.Username == null) throw new HubError("Not authorized");
            if (a.Count < 2) throw unresolved;

            var id = a[1].ToObject<Guid>();
            Func<int, List<string>> list = i => a[i].ToObject<List<string>>();
            Func<int, DateTime?> date = i => a[i].ToObject<DateTime?>();
            var store = _store;
            switch (hubName + "." + method.ToLowerInvariant() + "/" + a.Count)
            {
                case "QuoteDataHub.subscribe/4":
                {
                    var symbols = list(2);
                    var fields = list(3);
                    Add(connection, hubName, id, "quote", "NewQuote", only => store.Quotes(id, symbols, fields, only), true);
                    break;
                }
                case "HistoryDataHub.subscribeohlc/8":
                case "HistoryDataHub.subscribeohlcnolimit/7":
                {
                    var symbol = (string)a[2];
                    var fields = list(3);
                    var to = a.Count == 8 ? date(4) : null;
                    var rest = a.Skip(a.Count - 3).Select(t => (string)t).ToArray();
                    Add(connection, hubName, id, "ohlc", "NewOhlc", only => store.Ohlc(id, symbol, fields, null, to, rest[0], rest[1], rest[2], only), false);
                    break;
                }
                case "SpotDataHub.subscribespotdata/7":
                case "SpotDataHub.subscribespotdatanolimit/6":
                {
                    var spotName = (string)a[2];
                    var fields = list(3);
                    var to = a.Count == 7 ? date(4) : null;
                    var denomination = (string)a[a.Count - 2];
                    var sortType = (string)a[a.Count - 1];
                    Add(connection, hubName, id, "spot", "NewSpot", only => store.Spot(id, spotName, fields, null, to, denomination, sortType, only), false);
                    break;
                }
                case "FundaDataHub.subscribefundamental/7":
                case "FundaDataHub.subscribefundamentalnolimit/6":
                {
                    var symbol = (string)a[2];
                    var fields = list(3);
                    var from = date(4);
                    var to = a.Count == 7 ? date(5) : null;
                    var sortType = (string)a[a.Count - 1];
                    Add(connection, hubName, id, "funda", "NewFunda", only => store.Funda(id, symbol, fields, from, to, sortType, only), false);
                    break;
                }
                case "ForecastDataHub.subscribeforecast/6":
                {
                    var symbol = (string)a[2];
                    var fields = list(3);
                    var forecastLength = (int)a[4];
                    var sortType = (string)a[5];
                    Add(connection, hubName, id, "forecast", "NewForecast", only => store.Forecast(id, symbol, fields, forecastLength, sortType, only), true);
                    break;
                }
                case "TradeDataHub.subscribetrades/7":
                case "TradeDataHub.subscribetradesnolimit/6":
                {
                    var symbol = (string)a[2];
                    var fields = list(3);
                    var to = a.Count == 7 ? date(4) : null;
                    var sortType = (string)a[a.Count - 2];
                    var latestModifiedTime = date(a.Count - 1);
                    Add(connection, hubName, id, "trade", "NewTrade", only => store.Trades(id, symbol, fields, null, to, sortType, latestModifiedTime, only), false);
                    break;
                }
                default:
                    if (!string.Equals(method, "Unsubscribe", StringComparison.OrdinalIgnoreCase) || a.Count != 2) throw unresolved;
                    lock (_store.Sync)
                    {
                        _subscriptions.RemoveAll(s => s.Connection == connection && s.Hub == hubName && s.Id == id);
                    }
                    break;
            }
            return null;
        }

        private JObject Login(SignalrConnection connection, string username, string password)
        {
            lock (_store.Sync)
            {
                var user = _store.User(username, password);
                if (user == null)
                {
                    return new JObject { ["Success"] = false, ["Message"] = "No access: unknown user or wrong password" };
                }
                var name = (string)user["Username"];
                foreach (var older in _connections().Where(c => c != connection && c.Username == name))
                {
                    older.Username = null;
                    older.Push(new JObject { ["H"] = "SessionHub", ["M"] = "Disconnect", ["A"] = new JArray() });
                }
                connection.Username = name;
                return new JObject { ["Success"] = true, ["Message"] = "Signed in as " + name };
            }
        }

        /// <summary>
        /// Quote and forecast subscriptions get their current data pushed at once; the others
        /// get what is added later (their history comes over HTTP).
        /// </summary>
        private void Add(SignalrConnection connection, string hub, Guid id, string kind, string method, Func<JObject, object> query, bool pushNow)
        {
            var subscription = new Subscription { Connection = connection, Hub = hub, Id = id, Kind = kind, Method = method, Query = query };
            lock (_store.Sync)
            {
                _subscriptions.RemoveAll(s => s.Connection == connection && s.Hub == hub && s.Id == id);
                _subscriptions.Add(subscription);
                if (pushNow) Push(subscription, method, query(null));
            }
        }

        private static void Push(Subscription subscription, string method, object payload)
        {
            subscription.Connection.Push(new JObject { ["H"] = subscription.Hub, ["M"] = method, ["A"] = new JArray(JToken.FromObject(payload)) });
        }

        /// <summary>
        /// Merges a posted row into the data and pushes it to the subscriptions it belongs to. A
        /// trade with TradeStatus "R" and a forecast row with "Removed": true leave the data.
        /// </summary>
        public void Update(string kind, JObject posted)
        {
            lock (_store.Sync)
            {
                var removed = (kind == "trade" && DataStore.Eq(posted["TradeStatus"], "R")) || (kind == "forecast" && (bool?)posted["Removed"] == true);
                if (removed && _store.Find(kind, posted) == null) return;
                var row = _store.Merge(kind, posted);
                foreach (var subscription in _subscriptions.Where(s => s.Kind == kind).ToList())
                {
                    var result = subscription.Query(row);
                    if (result == null) continue;
                    if (kind == "forecast" && removed)
                    {
                        Push(subscription, "RemovedMessage", new ForecastRemoveResult
                        {
                            SubscriptionGuid = subscription.Id,
                            Elements = new List<ForecastRemoveElement> { new ForecastRemoveElement { ID = DataStore.ForecastId(row) } }
                        });
                        continue;
                    }
                    Push(subscription, kind == "trade" && removed ? "RemovedTradeMessage" : subscription.Method, result);
                }
                if (removed) row.Remove();
            }
        }

        public void Disconnected(SignalrConnection connection)
        {
            lock (_store.Sync)
            {
                _subscriptions.RemoveAll(s => s.Connection == connection);
            }
        }
    }
}
