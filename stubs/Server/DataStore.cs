// Stand-in for the SOLRIMEX data server's market data store: the data lives in one JSON file
// (users, latest version, catalogues, quote fields, OHLC rows, trades, spot rows, fundamental and
// forecast rows) and every answer is computed from it by the request's parameters, as the result
// classes of IDataAccessLayer.*. Posted rows are merged into the data in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using IDataAccessLayer.Metadata;
using IDataAccessLayer.OHLC;
using IDataAccessLayer.Quote;
using IDataAccessLayer.Spot;
using IDataAccessLayer.Trade;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLRIMEX.Server
{
    internal class DataStore
    {
        /// <summary>
        /// Per kind of posted row: the list it goes to and the properties that identify it. A key
        /// ending in "?" is only compared when the posted row has it.
        /// </summary>
        public static readonly Dictionary<string, Tuple<string, string[]>> Kinds = new Dictionary<string, Tuple<string, string[]>>
        {
            { "quote", Tuple.Create("Quotes", new[] { "Symbol" }) },
            { "ohlc", Tuple.Create("Ohlc", new[] { "Symbol", "Date" }) },
            { "trade", Tuple.Create("Trades", new[] { "TradeId" }) },
            { "spot", Tuple.Create("Spot", new[] { "SpotName", "Date" }) },
            { "funda", Tuple.Create("Funda", new[] { "Symbol", "Date", "AsOfDate?" }) },
            { "forecast", Tuple.Create("Forecast", new[] { "Symbol", "Date", "AsOfDate?" }) },
        };

        private static readonly Dictionary<string, string> QuoteAliases = new Dictionary<string, string>
        {
            { "percentchg", "ChangePercent" }, { "lastvolume", "LastVol" }, { "accvolume", "AccVol" }, { "montelsymbol", "PeriodSymbol" }
        };
        private static readonly Dictionary<string, string> TradeAliases = new Dictionary<string, string> { { "latestmodified", "ModifiedTime" } };
        private static readonly Dictionary<string, string> NoAliases = new Dictionary<string, string>();

        public readonly object Sync = new object();
        private readonly JObject _data;

        public DataStore(string path)
        {
            using (var reader = new JsonTextReader(File.OpenText(path)) { DateParseHandling = DateParseHandling.None })
            {
                _data = JObject.Load(reader);
            }
        }

        public static JObject ParseRow(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        private JArray Rows(string name)
        {
            return _data[name] as JArray ?? (JArray)(_data[name] = new JArray());
        }

        private IEnumerable<JObject> Objects(string name)
        {
            return Rows(name).OfType<JObject>();
        }

        public static bool Eq(JToken token, string text)
        {
            return token != null && token.Type != JTokenType.Null && string.Equals(token.ToString(), text, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Is(string text, string other)
        {
            return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime Date(JToken token)
        {
            return token.Type == JTokenType.Date ? (DateTime)token : DateTime.Parse((string)token, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        private static DateTime? OptDate(JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? (DateTime?)null : Date(token);
        }

        private static bool KeyEq(JToken a, JToken b)
        {
            if (a == null || a.Type == JTokenType.Null || b == null || b.Type == JTokenType.Null) return (a == null || a.Type == JTokenType.Null) == (b == null || b.Type == JTokenType.Null);
            if (DateTime.TryParse(a.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var da) && a.ToString().Contains("-")
                && DateTime.TryParse(b.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var db))
                return da == db;
            return Eq(a, b.ToString());
        }

        /// <summary>
        /// A date-only upper bound takes in the whole day.
        /// </summary>
        private static bool InRange(DateTime date, DateTime? from, DateTime? to)
        {
            return (from == null || date >= from.Value)
                   && (to == null || (to.Value.TimeOfDay == TimeSpan.Zero ? date.Date <= to.Value : date <= to.Value));
        }

        private static bool Wanted(string name, List<string> fields, Dictionary<string, string> aliases)
        {
            return fields == null || fields.Count == 0
                   || fields.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase)
                                      || (aliases.TryGetValue(f.ToLowerInvariant(), out var alias) && alias == name));
        }

        /// <summary>
        /// The row's key properties and the requested fields, read into the result element class.
        /// </summary>
        private static T Element<T>(JObject row, List<string> fields, Dictionary<string, string> aliases, params string[] keep)
        {
            var element = new JObject();
            foreach (var property in row.Properties())
            {
                if (keep.Contains(property.Name) || Wanted(property.Name, fields, aliases))
                {
                    element[property.Name] = property.Value.DeepClone();
                }
            }
            return element.ToObject<T>();
        }

        private static List<T> Sort<T>(IEnumerable<T> elements, Func<T, DateTime> date, string sortType)
        {
            return Is(sortType, "ascending")
                ? elements.OrderBy(date).ToList()
                : elements.OrderByDescending(date).ToList();
        }

        private static bool Names(JObject contract, string symbol)
        {
            return Eq(contract["Symbol"], symbol) || Eq(contract["RelativeSymbol"], symbol) || Eq(contract["PeriodSymbol"], symbol);
        }

        /// <summary>
        /// A live contract by any of its symbols, else an expired one.
        /// </summary>
        private JObject Contract(string symbol)
        {
            return Objects("Metadata").FirstOrDefault(c => Names(c, symbol)) ?? Objects("ExpiredMetadata").FirstOrDefault(c => Names(c, symbol));
        }

        public JObject User(string username, string password)
        {
            return Objects("Users").FirstOrDefault(u => Eq(u["Username"], username) && (string)u["Password"] == password);
        }

        public List<string> Roles(JObject user)
        {
            return user["Roles"]?.ToObject<List<string>>() ?? new List<string>();
        }

        public LatestVersionNumber LatestVersion()
        {
            return new LatestVersionNumber { LatestVersion = Version.Parse((string)_data["LatestVersion"]) };
        }

        public MetadataResult Metadata(bool expired)
        {
            return new MetadataResult { Elements = Rows(expired ? "ExpiredMetadata" : "Metadata").ToObject<List<MetadataElement>>() };
        }

        /// <summary>
        /// The spot catalogue goes out as the rows themselves: JsonParser reads SourceId and
        /// MarketName from them by name.
        /// </summary>
        public JArray SpotMetadata()
        {
            return Rows("SpotMetadata");
        }

        public FundaMetadataResult FundaMetadata()
        {
            return new FundaMetadataResult { Elements = Rows("FundaMetadata").ToObject<List<FundaMetadataElement>>() };
        }

        public FundaPropertyResult FundaProperties()
        {
            return new FundaPropertyResult { Properties = Rows("FundaProperties").ToObject<List<string>>() };
        }

        /// <summary>
        /// The quotes of the live contracts named by the symbols; with only set, null unless that
        /// quote row is among them.
        /// </summary>
        public QuoteDataResult Quotes(Guid requestId, List<string> symbols, List<string> fields, JObject only)
        {
            var elements = new List<QuoteDataElement>();
            foreach (var contract in symbols.Select(s => Objects("Metadata").FirstOrDefault(c => Names(c, s))).Where(c => c != null).Distinct())
            {
                var row = Objects("Quotes").FirstOrDefault(q => Eq(q["Symbol"], (string)contract["Symbol"]));
                if (row == null || (only != null && row != only)) continue;
                var element = Element<QuoteDataElement>(row, fields, QuoteAliases, "Symbol");
                element.Symbol = (string)contract["Symbol"];
                element.RelativeSymbol = (string)contract["RelativeSymbol"];
                element.PeriodSymbol = (string)contract["PeriodSymbol"];
                elements.Add(element);
            }
            if (only != null && elements.Count == 0) return null;
            return new QuoteDataResult { RequestId = requestId, Elements = elements };
        }

        public OhlcDataResult Ohlc(Guid subscriptionId, string symbol, List<string> fields, DateTime? from, DateTime? to, string sortType, string missingValueModel, string glueRelative, JObject only)
        {
            var result = new OhlcDataResult { SubscriptionId = subscriptionId, Elements = new List<OhlcDataElement>() };
            var contract = Contract(symbol);
            if (contract == null)
            {
                if (only != null) return null;
                result.ErrorMessage = "Unknown symbol: " + symbol;
                return result;
            }
            var rows = OhlcRows(contract, symbol, glueRelative).Where(r => InRange(Date(r["Date"]), from, to)).ToList();
            if (only != null)
            {
                rows = rows.Where(r => r == only).ToList();
                if (rows.Count == 0) return null;
            }
            var elements = rows.Select(r =>
            {
                var element = Element<OhlcDataElement>(r, fields, NoAliases, "Date");
                if (element.ContractName == null && Wanted("ContractName", fields, NoAliases))
                    element.ContractName = (string)(Contract((string)r["Symbol"]) ?? contract)["ContractName"];
                return element;
            }).OrderBy(e => e.Date).ToList();
            if (only == null && elements.Count > 0 && (Is(missingValueModel, "alldays") || Is(missingValueModel, "allweekdays")))
            {
                var byDate = elements.ToDictionary(e => e.Date.Date);
                var filled = new List<OhlcDataElement>();
                for (var day = elements[0].Date.Date; day <= elements[elements.Count - 1].Date.Date; day = day.AddDays(1))
                {
                    if (byDate.TryGetValue(day, out var element)) filled.Add(element);
                    else if (Is(missingValueModel, "alldays") || (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday))
                        filled.Add(new OhlcDataElement { Date = day });
                }
                elements = filled;
            }
            result.Elements = Sort(elements, e => e.Date, sortType);
            result.LastReceivedDate = rows.Count == 0 ? (DateTime?)null : rows.Max(r => Date(r["Date"]));
            return result;
        }

        /// <summary>
        /// A relative symbol asked for "glued" history chains the contracts that carried it: each
        /// date comes from the contract that was front then (the earliest trading end not before it).
        /// </summary>
        private IEnumerable<JObject> OhlcRows(JObject contract, string symbol, string glueRelative)
        {
            if (!(Eq(contract["RelativeSymbol"], symbol) && Is(glueRelative, "glued")))
            {
                return Objects("Ohlc").Where(r => Eq(r["Symbol"], (string)contract["Symbol"]));
            }
            var chain = Objects("Metadata").Concat(Objects("ExpiredMetadata"))
                .Where(c => Eq(c["RelativeSymbol"], symbol))
                .OrderBy(c => OptDate(c["TradingEnd"]) ?? DateTime.MaxValue).ToList();
            var rows = new List<JObject>();
            var previousEnd = DateTime.MinValue;
            foreach (var link in chain)
            {
                var end = OptDate(link["TradingEnd"]) ?? DateTime.MaxValue;
                var start = previousEnd;
                rows.AddRange(Objects("Ohlc").Where(r => Eq(r["Symbol"], (string)link["Symbol"]) && Date(r["Date"]) > start && Date(r["Date"]) <= end));
                previousEnd = end;
            }
            return rows;
        }

        public SpotDataResult Spot(Guid subscriptionId, string spotName, List<string> fields, DateTime? from, DateTime? to, string denomination, string sortType, JObject only)
        {
            var result = new SpotDataResult { SubscriptionId = subscriptionId, SpotName = spotName, Spots = new List<SpotDataElement>() };
            var series = Objects("SpotMetadata").FirstOrDefault(s => Eq(s["SpotName"], spotName) || Eq(s["SpotId"], spotName));
            if (series == null)
            {
                if (only != null) return null;
                result.ErrorMessage = "Unknown spot: " + spotName;
                return result;
            }
            result.SpotName = (string)series["SpotName"];
            var defaultCurrency = (string)series["DefaultCurrency"];
            var currency = string.IsNullOrEmpty(denomination) ? defaultCurrency : denomination;
            var available = ((string)series["AvailableCurrencies"] ?? "").Split(',').Select(c => c.Trim()).Concat(new[] { defaultCurrency });
            var rates = (JObject)_data["Currencies"];
            var rate = rates?.GetValue(currency, StringComparison.OrdinalIgnoreCase);
            var defaultRate = rates?.GetValue(defaultCurrency, StringComparison.OrdinalIgnoreCase);
            if (!available.Contains(currency, StringComparer.OrdinalIgnoreCase) || rate == null || defaultRate == null)
            {
                if (only != null) return null;
                result.ErrorMessage = "Denomination " + currency + " is not available for " + result.SpotName;
                return result;
            }
            var factor = (double)rate / (double)defaultRate;
            var rows = Objects("Spot").Where(r => Eq(r["SpotName"], result.SpotName) && InRange(Date(r["Date"]), from, to)).ToList();
            if (only != null)
            {
                rows = rows.Where(r => r == only).ToList();
                if (rows.Count == 0) return null;
            }
            result.Spots = Sort(rows.Select(r => new SpotDataElement
            {
                Date = Date(r["Date"]),
                FieldValues = (r["FieldValues"] as JArray ?? new JArray()).OfType<JObject>()
                    .Where(v => Wanted((string)v["Field"], fields, NoAliases))
                    .Select(v => new SpotFieldValue { Field = (string)v["Field"], Value = v["Value"]?.Type == JTokenType.Null ? null : (double?)Math.Round((double)v["Value"] * factor, 2) })
                    .ToList()
            }), e => e.Date, sortType);
            result.LastReceivedDate = rows.Count == 0 ? (DateTime?)null : rows.Max(r => Date(r["Date"]));
            return result;
        }

        /// <summary>
        /// from is a date, or "T" and a count for the last trades; null takes every trade.
        /// </summary>
        public TradeDataResult Trades(Guid subscriptionId, string symbol, List<string> fields, string from, DateTime? to, string sortType, DateTime? lastModifiedTime, JObject only)
        {
            var result = new TradeDataResult { SubscriptionId = subscriptionId, Elements = new List<TradeDataElement>() };
            var contract = Contract(symbol);
            if (contract == null)
            {
                if (only != null) return null;
                result.ErrorMessage = "Unknown symbol: " + symbol;
                return result;
            }
            var rows = Objects("Trades").Where(r => Eq(r["Symbol"], (string)contract["Symbol"]) && InRange(Date(r["TradingTime"]), null, to))
                .OrderBy(r => Date(r["TradingTime"])).ToList();
            if (!string.IsNullOrEmpty(from) && (from[0] == 'T' || from[0] == 't') && int.TryParse(from.Substring(1), out var count))
                rows = rows.Skip(Math.Max(0, rows.Count - count)).ToList();
            else if (!string.IsNullOrEmpty(from))
                rows = rows.Where(r => Date(r["TradingTime"]) >= DateTime.Parse(from, CultureInfo.InvariantCulture)).ToList();
            if (lastModifiedTime != null)
                rows = rows.Where(r => Date(r["ModifiedTime"]) > lastModifiedTime.Value).ToList();
            if (only != null)
            {
                rows = rows.Where(r => r == only).ToList();
                if (rows.Count == 0) return null;
            }
            result.Elements = Sort(rows.Select(r =>
            {
                var element = Element<TradeDataElement>(r, fields, TradeAliases, "TradeId", "TradingTime", "ModifiedTime", "TradeStatus");
                element.TradeStatus = element.TradeStatus ?? "A";
                if (element.ContractName == null && Wanted("ContractName", fields, NoAliases))
                    element.ContractName = (string)contract["ContractName"];
                return element;
            }), e => e.TradingTime, sortType);
            result.LatestModifiedTimeInElements = result.Elements.Count == 0 ? (DateTime?)null : result.Elements.Max(e => e.ModifiedTime);
            return result;
        }

        /// <summary>
        /// A product's rows whose date lies in the range; to null is open-ended.
        /// </summary>
        public FundaDataResult Funda(Guid subscriptionId, string symbol, List<string> fields, DateTime? from, DateTime? to, string sortType, JObject only)
        {
            var result = FundaResult(subscriptionId, symbol, out var product);
            if (product == null) return only != null ? null : result;
            var rows = Objects("Funda").Where(r => Eq(r["Symbol"], result.Symbol) && InRange(FundaDate(r), from, to)).ToList();
            return FundaElements(result, rows, fields, sortType, only);
        }

        /// <summary>
        /// The latest forecast of a product, its first forecastLength days (all when not positive).
        /// </summary>
        public FundaDataResult Forecast(Guid subscriptionId, string symbol, List<string> fields, int forecastLength, string sortType, JObject only)
        {
            var result = FundaResult(subscriptionId, symbol, out var product);
            if (product == null) return only != null ? null : result;
            var rows = Objects("Forecast").Where(r => Eq(r["Symbol"], result.Symbol)).ToList();
            if (rows.Count > 0)
            {
                var latest = rows.Max(r => OptDate(r["AsOfDate"]));
                rows = rows.Where(r => OptDate(r["AsOfDate"]) == latest && (forecastLength <= 0 || ((int?)r["DayOffset"] ?? 0) < forecastLength)).ToList();
            }
            return FundaElements(result, rows, fields, sortType, only);
        }

        private FundaDataResult FundaResult(Guid subscriptionId, string symbol, out JObject product)
        {
            var result = new FundaDataResult { SubscriptionId = subscriptionId, Symbol = symbol, Elements = new List<FundaDataElement>() };
            product = Objects("FundaMetadata").FirstOrDefault(p => Eq(p["ProductCode"], symbol));
            if (product == null) result.ErrorMessage = "Unknown symbol: " + symbol;
            else result.Symbol = (string)product["ProductCode"];
            return result;
        }

        private static DateTime FundaDate(JObject row)
        {
            return OptDate(row["Date"]) ?? Date(row["AsOfDate"]);
        }

        /// <summary>
        /// Values are narrowed to the requested fields only when a requested field names one of
        /// them (the add-in labels values by their interval itself).
        /// </summary>
        private static FundaDataResult FundaElements(FundaDataResult result, List<JObject> rows, List<string> fields, string sortType, JObject only)
        {
            if (only != null)
            {
                rows = rows.Where(r => r == only).ToList();
                if (rows.Count == 0) return null;
            }
            var names = rows.SelectMany(r => (r["FundaValues"] as JArray ?? new JArray()).Select(v => (string)v["FieldName"])).ToList();
            var narrow = fields != null && fields.Any(f => names.Contains(f, StringComparer.OrdinalIgnoreCase));
            result.Elements = Sort(rows.Select(r =>
            {
                var element = (JObject)r.DeepClone();
                if (narrow && element["FundaValues"] is JArray values)
                {
                    foreach (var value in values.Where(v => !Wanted((string)v["FieldName"], fields, NoAliases)).ToList()) value.Remove();
                }
                return Tuple.Create(element.ToObject<FundaDataElement>(), FundaDate(r));
            }), t => t.Item2, sortType).Select(t => t.Item1).ToList();
            result.LastReceivedDate = rows.Count == 0 ? (DateTime?)null : rows.Max(FundaDate);
            return result;
        }

        /// <summary>
        /// The stored row with the posted row's key, or null.
        /// </summary>
        public JObject Find(string kind, JObject posted)
        {
            var keys = Kinds[kind].Item2;
            return Objects(Kinds[kind].Item1).LastOrDefault(r => keys.All(k => k.EndsWith("?")
                ? posted[k.TrimEnd('?')] == null || KeyEq(r[k.TrimEnd('?')], posted[k.TrimEnd('?')])
                : KeyEq(r[k], posted[k])));
        }

        /// <summary>
        /// Merges a posted row into the row with the same key, or adds it; returns the stored row.
        /// </summary>
        public JObject Merge(string kind, JObject posted)
        {
            var row = Find(kind, posted);
            if (row == null)
            {
                row = (JObject)posted.DeepClone();
                Rows(Kinds[kind].Item1).Add(row);
            }
            else
            {
                row.Merge(posted, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            }
            if (kind == "quote" && posted["UpdateTime"] == null)
            {
                row["UpdateTime"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            }
            return row;
        }

        /// <summary>
        /// The text the add-in's date column shows for a forecast row.
        /// </summary>
        public static string ForecastId(JObject row)
        {
            return FundaDate(row).ToString(CultureInfo.InvariantCulture);
        }
    }
}
