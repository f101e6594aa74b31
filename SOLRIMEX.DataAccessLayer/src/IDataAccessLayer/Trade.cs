/*
 * Data shapes for trade subscriptions: a result per subscription holding trade rows, error text
 * and a modification time, and the receiver interface. The receiver takes added or changed trades,
 * removed trades and status messages through separate calls.
 */
using System;
using System.Collections.Generic;

namespace IDataAccessLayer.Trade
{
    /// <exclude />
    public class TradeDataResult
    {
        public Guid SubscriptionId { get; set; }
        public List<TradeDataElement> Elements { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime? LatestModifiedTimeInElements { get; set; }
    }

    /// <exclude />
    public class TradeDataElement
    {
        public long TradeId { get; set; }
        public DateTime TradingTime { get; set; }
        public DateTime ModifiedTime { get; set; }
        public double? Price { get; set; }
        public double? Volume { get; set; }
        public string ContractName { get; set; }
        public string TradeType { get; set; }
        /// <summary>
        /// "A" added or changed, "R" removed.
        /// </summary>
        public string TradeStatus { get; set; }
    }

    /// <exclude />
    public interface ITradeReceiver
    {
        void TradeMessageReceived(TradeDataResult result);
        void SubscriptionStatus(Guid subscriptionGuid, string message);
        /// <summary>
        /// Removed trades arrive through this call, not through TradeMessageReceived.
        /// </summary>
        void TradeRemovedMessageReceived(TradeDataResult tradeDataResult);
    }
}
