using System;
using System.Collections.Generic;

namespace IDataAccessLayer.Funda
{
    /// <summary>
    /// Fundamental data, and forecasts too.
    /// </summary>
    public class FundaDataResult
    {
        public Guid SubscriptionId { get; set; }
        public string Symbol { get; set; }
        public List<FundaDataElement> Elements { get; set; }
        public string ErrorMessage { get; set; }
        public string MessageFromServer { get; set; }
        public DateTime? LastReceivedDate { get; set; }
    }

    /// <exclude />
    public class FundaDataElement
    {
        public DateTime AsOfDate { get; set; }
        /// <summary>
        /// Null when the product is not a time series.
        /// </summary>
        public DateTime? Date { get; set; }
        /// <summary>
        /// Days from the forecast's start.
        /// </summary>
        public int DayOffset { get; set; }
        public List<FieldValue> FundaValues { get; set; }
    }

    /// <summary>
    /// One value with the interval it covers; FieldName is relabelled by interval on receipt.
    /// </summary>
    public class FieldValue
    {
        public string FieldName { get; set; }
        public double? Value { get; set; }
        public DateTimeOffset TimeFrom { get; set; }
        public DateTimeOffset TimeTo { get; set; }
    }

    /// <summary>
    /// Forecast rows the server withdrew.
    /// </summary>
    public class ForecastRemoveResult
    {
        public Guid SubscriptionGuid { get; set; }
        public List<ForecastRemoveElement> Elements { get; set; }
    }

    /// <summary>
    /// ID is the removed row's date text, as the sheet's date column shows it.
    /// </summary>
    public class ForecastRemoveElement
    {
        public string ID { get; set; }
    }

    /// <exclude />
    public interface IFundaReceiver
    {
        void FundaMessageReceived(FundaDataResult fundaDataResult);
        void ForecastMessageReceived(FundaDataResult fundaDataResult);
        void RemoveForecastMessageReceived(ForecastRemoveResult forecastRemoveResult);
        void SubscriptionStatus(Guid subscriptionId, string message);
    }
}
