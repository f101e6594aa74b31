/*
 * Data shapes for spot subscriptions: a result per subscription holding its spot name, dated rows
 * and error text, and the receiver that takes results and status messages.
 */
using System;
using System.Collections.Generic;

namespace IDataAccessLayer.Spot
{
    /// <exclude />
    public class SpotDataResult
    {
        public Guid SubscriptionId { get; set; }
        public string SpotName { get; set; }
        public List<SpotDataElement> Spots { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime? LastReceivedDate { get; set; }
    }

    /// <summary>
    /// The values of one date.
    /// </summary>
    public class SpotDataElement
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Each value carries its own Field name, so a row is a list of name and value pairs rather
        /// than fixed columns.
        /// </summary>
        public List<SpotFieldValue> FieldValues { get; set; }
    }

    /// <exclude />
    public class SpotFieldValue
    {
        public string Field { get; set; }
        public double? Value { get; set; }
    }

    /// <exclude />
    public interface ISpotReceiver
    {
        void SpotMessageReceived(SpotDataResult spotDataResult);
        void SubscriptionStatus(Guid subscriptionGuid, string message);
    }
}
