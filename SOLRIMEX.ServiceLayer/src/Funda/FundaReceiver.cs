/*
 * Receives fundamental and forecast results and first relabels every value with a time-slot name
 * built from its interval. It then turns each result into a status message or passes its data to
 * the dispatcher. Error text takes precedence over a server message, which takes precedence over
 * an empty result; only a result with elements reaches NewFundaData or NewForecastData.
 * Fundamental and forecast results are serialised by separate locks, so one of each can run at
 * once. Slot names are worked out against the W. Europe Standard Time zone, and DST hours get
 * their own labels.
 */
using System;
using System.Globalization;
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using JalnoTix.Interfaces;

namespace SOLRIMEX.ServiceLayer.Funda {
    public class FundaReceiver : IFundaReceiver {
        private readonly IDataDispatcher _dataDispatcher;
        private readonly IRequestCollection _requestCollection;
        private readonly IJalnoTix _jalnoTix;
        private readonly object _fundaReceiverLock;
        private readonly object _forecastReceiverLock;

        public FundaReceiver(IDataDispatcher dataDispatcher, IRequestCollection requestCollection, IJalnoTix jalnoTix) {
            _dataDispatcher = dataDispatcher;
            _requestCollection = requestCollection;
            _jalnoTix = jalnoTix;
            _fundaReceiverLock = new object();
            _forecastReceiverLock = new object();
            
        }

        public void FundaMessageReceived(FundaDataResult fundaDataResult) {
            lock (_fundaReceiverLock) {
                // Labels are set before any branch, so FundaMapper can match FieldName values once
                // the data is dispatched. A null Elements throws inside that call, is logged
                // there, and the branches below still run.
                SetFieldsInFundaDataResult(fundaDataResult);
                if (!string.IsNullOrEmpty(fundaDataResult.ErrorMessage)) {
                    _dataDispatcher.MessageForRequest(fundaDataResult.SubscriptionId, "Error: " + fundaDataResult.ErrorMessage);
                }
                else if (!string.IsNullOrEmpty(fundaDataResult.MessageFromServer)) {
                    _dataDispatcher.MessageForRequest(fundaDataResult.SubscriptionId,
                        "Server message: " + fundaDataResult.MessageFromServer);
                }
                else if (fundaDataResult.Elements == null || fundaDataResult.Elements.Count == 0) {
                    // For an empty result, only the current local time is reported.
                    _dataDispatcher.MessageForRequest(fundaDataResult.SubscriptionId, "Last update: " + DateTime.Now);
                }
                else {
                    var requestParameters = _requestCollection.GetFundaEntity(fundaDataResult.SubscriptionId);
                    // If the subscription's entity is gone, the data is dropped without any
                    // message.
                    if (requestParameters == null) return;
                    _dataDispatcher.NewFundaData(requestParameters, fundaDataResult);

                    // This check runs only after this batch has been dispatched.
                    if (_requestCollection.IsFundaSeriesComplete(fundaDataResult.SubscriptionId)) {
                        _dataDispatcher.MessageForRequest(fundaDataResult.SubscriptionId, "Series complete");
                    }
                }
            }
        }

        public void ForecastMessageReceived(FundaDataResult fundaDataResult) {
            lock (_forecastReceiverLock) {
                SetFieldsInFundaDataResult(fundaDataResult);
                if (!string.IsNullOrEmpty(fundaDataResult.ErrorMessage)) {
                    _dataDispatcher.MessageForRequest(fundaDataResult.SubscriptionId, "Error: " + fundaDataResult.ErrorMessage);
                }
                else if (!string.IsNullOrEmpty(fundaDataResult.MessageFromServer)) {
                    _dataDispatcher.MessageForRequest(fundaDataResult.SubscriptionId,
                        "Server message: " + fundaDataResult.MessageFromServer);
                }
                else if (fundaDataResult.Elements == null || fundaDataResult.Elements.Count == 0) {
                    _dataDispatcher.MessageForRequest(fundaDataResult.SubscriptionId, "Last update: " + DateTime.Now);
                }
                else {
                    _dataDispatcher.NewForecastData(fundaDataResult);
                }
            }
        }

        /// <summary>
        /// Removals and status messages go straight to the dispatcher without taking either lock.
        /// </summary>
        public void RemoveForecastMessageReceived(ForecastRemoveResult forecastRemoveResult) {
            _dataDispatcher.RemoveForecast(forecastRemoveResult);
        }

        public void SubscriptionStatus(Guid subscriptionId, string message) {
            _dataDispatcher.MessageForRequest(subscriptionId, message);
        }

        /// <summary>
        /// Overwrites FieldName on every value in every element. An exception partway through is
        /// logged, leaving earlier values relabelled and later ones untouched.
        /// </summary>
        public void SetFieldsInFundaDataResult(FundaDataResult fundaDataResult) {
            try {
                foreach (var element in fundaDataResult.Elements) {
                    foreach (var fieldValue in element.FundaValues) {
                        fieldValue.FieldName = GetFieldValue(fieldValue.TimeFrom, fieldValue.TimeTo);
                    }
                }
            } catch (Exception exception) {
                _jalnoTix.Exception(
                    "exception SetFieldsInFundaDataResult for subscription " + fundaDataResult.SubscriptionId,
                    exception);
            }
        }

        /// <summary>
        /// Builds "HH:mm-HH:mm" from the start's and end's wall-clock times. For example,
        /// 13:00+01:00 to 14:00+01:00 gives "13:00-14:00".
        /// </summary>
        public string GetFieldValue(DateTimeOffset fromDateTime, DateTimeOffset toDateTime) {
            try {
                // Throws TimeZoneNotFoundException when the id is not found on the host; the catch
                // then returns "NA".
                var timeZone = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
                var fundaPrefix = "";

                var dstHandler = new DstHandler();
                // When the DstHandler check holds for the start, clock times are not used. An
                // interval whose Hours component is 1 (60 or 90 minutes alike) gives "DLS".
                // Otherwise the label is "DLS:" plus the start minutes, so a 15-minute slot
                // starting at :45 gives "DLS:45".
                if (dstHandler.IsDSTHour(fromDateTime, timeZone)) {
                    var diff = toDateTime - fromDateTime;
                    if (diff.Hours == 1)
                    {
                        return "DLS";
                    }
                    return "DLS:" + fromDateTime.ToString("mm");
                }
                string toTime;
                // When the offset changes within a day, the end is moved back onto the start's
                // clock. For example, 01:00+01:00 to 03:00+02:00 gives an end of 02:00, so the
                // label reads "01:00-02:00".
                if (toDateTime.Date == fromDateTime.Date && toDateTime.Offset > fromDateTime.Offset) {
                    toTime = toDateTime.DateTime.AddHours(-1).ToString("HH:mm", CultureInfo.InvariantCulture);
                } else if (toDateTime.Date == fromDateTime.Date && toDateTime.Offset < fromDateTime.Offset) {
                    // Autumn case: 02:00+02:00 to 02:00+01:00 gives an end of 03:00, so the label
                    // reads "02:00-03:00".
                    toTime = toDateTime.DateTime.AddHours(1).ToString("HH:mm", CultureInfo.InvariantCulture);
                }
                else {
                    toTime = toDateTime.DateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
                }
                // A midnight end reads 24:00, so a day's last slot is "23:00-24:00" rather than
                // "23:00-00:00".
                if (toTime == "00:00") {
                    toTime = "24:00";
                }
                return fundaPrefix + fromDateTime.ToString("HH:mm", CultureInfo.InvariantCulture) + "-" + toTime;
            } catch (Exception e) {
                _jalnoTix.Exception("Error in FundaReceiver.CreateFieldValue", e);
                // Any exception is logged and the value is labelled "NA" instead of propagating.
                return "NA";
            }
        }
    }
}
