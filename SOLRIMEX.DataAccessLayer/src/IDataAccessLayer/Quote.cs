/*
 * Data shapes for pushed quote subscriptions: a result naming the subscription by RequestId and
 * holding a list of quote elements, and the receiver that takes each push and subscription status
 * text.
 */
using System;
using System.Collections.Generic;

namespace IDataAccessLayer.Quote
{
    /// <summary>
    /// RequestId is the subscription's Guid.
    /// </summary>
    public class QuoteDataResult
    {
        public Guid RequestId { get; set; }
        public List<QuoteDataElement> Elements { get; set; }
    }

    /// <exclude />
    public class QuoteDataElement
    {
        public string Symbol { get; set; }
        public string RelativeSymbol { get; set; }
        public string PeriodSymbol { get; set; }
        /// <summary>
        /// Every numeric field is nullable, so a push can leave any value unset without it reading
        /// as zero.
        /// </summary>
        public double? Bid { get; set; }
        public double? Ask { get; set; }
        public double? BidSize { get; set; }
        public double? AskSize { get; set; }
        public double? BidFlow { get; set; }
        public double? AskFlow { get; set; }
        public double? BidAskSpread { get; set; }
        public double? Open { get; set; }
        public double? High { get; set; }
        public double? Low { get; set; }
        public double? Last { get; set; }
        public double? LastVol { get; set; }
        public double? LastFlow { get; set; }
        public double? AccVol { get; set; }
        public double? Change { get; set; }
        public double? ChangePercent { get; set; }
        public double? Settlement { get; set; }
        public double? PrevClose { get; set; }
        public double? OpenInterest { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Nullable, so an element can come without an update time.
        /// </summary>
        public DateTime? UpdateTime { get; set; }
    }

    /// <exclude />
    public interface IQuoteReceiver
    {
        void PushedQuoteDataReceived(QuoteDataResult result);
        void SubscriptionStatus(Guid subscriptionGuid, string message);
    }
}
