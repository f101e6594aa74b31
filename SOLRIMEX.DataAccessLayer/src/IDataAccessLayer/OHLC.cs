/*
 * Data shapes for daily OHLC bar subscriptions: a result per subscription holding its bars, error
 * and warning text, and the receiver interface that takes results and subscription status
 * messages.
 */
using System;
using System.Collections.Generic;

namespace IDataAccessLayer.OHLC
{
    /// <exclude />
    public class OhlcDataResult
    {
        public Guid SubscriptionId { get; set; }
        public List<OhlcDataElement> Elements { get; set; }
        public string ErrorMessage { get; set; }
        public string Warning { get; set; }
        public DateTime? LastReceivedDate { get; set; }
    }

    /// <summary>
    /// One daily bar.
    /// </summary>
    public class OhlcDataElement
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Price and volume fields are nullable, so a bar can lack any of them while keeping its
        /// Date.
        /// </summary>
        public double? Open { get; set; }
        public double? High { get; set; }
        public double? Low { get; set; }
        public double? Close { get; set; }
        public double? Settlement { get; set; }
        public double? Volume { get; set; }
        public double? OpenInterest { get; set; }
        public double? RelativeFrontValue { get; set; }
        public string ContractName { get; set; }
    }

    /// <exclude />
    public interface IOhlcReceiver
    {
        void OhlcMessageReceived(OhlcDataResult result);
        void SubscriptionStatus(Guid subscriptionGuid, string message);
    }
}
