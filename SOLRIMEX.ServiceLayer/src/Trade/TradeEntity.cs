/*
 * Holds a trade subscription's symbol, fields, start value, optional end date, sort type,
 * last-modified time and TradeCache. GetFromAsNumber turns the start value into an int by keeping
 * only its digits.
 */
namespace SOLRIMEX.ServiceLayer.Trade
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public class TradeEntity : DataEntity
    {
        public String Symbol { get; private set; }

        public List<string> Fields { get; private set; }

        public object From { get; private set; }

        public DateTime? DateTo { get; private set; }

        public string SortType { get; private set; }

        public DateTime? LastModifiedTime { get; set; }

        public TradeCache Cache { get; set; }

        public TradeEntity(Guid subscriptionGuid, String symbol, List<string> tradeFields, object from, DateTime? toDate, string sortType, DateTime? lastModifiedTime, TradeCache tradeCache)
            : base(subscriptionGuid)
        {
            Symbol = symbol;
            Fields = tradeFields;
            From = from;
            DateTo = toDate;
            LastModifiedTime = lastModifiedTime;
            SortType = sortType;
            Cache = tradeCache;
        }

        public int GetFromAsNumber()
        {
            // Every non-digit character is removed before parsing. For example, "last 50" becomes
            // "50" and returns 50, "-5" returns 5, and text with no digits returns 0.
            var r = new Regex("[^\\d]+");
            var fromAsNumber = r.Replace(From.ToString(), "");
            if (string.IsNullOrEmpty(fromAsNumber))
            {
                return 0;
            }

            return Convert.ToInt32(fromAsNumber);
        }
    }
}
