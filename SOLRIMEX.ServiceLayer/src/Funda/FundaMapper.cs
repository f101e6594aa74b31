/*
 * Turns one received fundamental element into an object[] row laid out by the field positions
 * stored for its subscription in the request collection. MapResult fills date, as-of date and
 * every requested field whose name matches a value's FieldName. MapResultForSpecificField builds a
 * four-slot row for a single value. Both log a warning and return null when the collection has no
 * mapping details for the subscription.
 */
using System;
using System.Globalization;
using System.Linq;
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using JalnoTix.Interfaces;

namespace SOLRIMEX.ServiceLayer.Funda {
    public class FundaMapper : IFundaMapper {
        
        private readonly IRequestCollection _requestCollection;
        private readonly IJalnoTix _jalnoTix;
        private readonly IRequestMetadata _metadataRequester;

        private object _mappingLock;

        public FundaMapper(IRequestCollection requestCollection, IRequestMetadata metadataRequester, IJalnoTix jalnoTix) {
            _requestCollection = requestCollection;
            _jalnoTix = jalnoTix;
            _metadataRequester = metadataRequester;
            _mappingLock = new object();
        }

        public object[] MapResult(Guid subscriptionId, FundaDataElement element) {
            var mappingDetails = _requestCollection.GetRequestMappingDetails(subscriptionId);

            if (mappingDetails== null) {
                _jalnoTix.Warning("MapResultWhereFieldsKnown: Fields and Symbols not set for requestid=" + subscriptionId + ". Could be because request has been deleted");
                return null;
            }

            // The array is sized to the highest position plus one. Positions {date:0, x:2} give
            // three slots, and slot 1 stays null.
            var fieldsValuesArray = new object[GetIndexOfLastField(mappingDetails) + 1];
            if (mappingDetails.FieldPositions.ContainsKey("date")) {
                // Date is nullable, so a missing date leaves its slot null; both dates are
                // formatted with the invariant culture.
                fieldsValuesArray[mappingDetails.FieldPositions["date"]] = element.Date?.ToString(CultureInfo.InvariantCulture);
            }
            if (mappingDetails.FieldPositions.ContainsKey("asofdate")) {
                fieldsValuesArray[mappingDetails.FieldPositions["asofdate"]] = element.AsOfDate.ToString(CultureInfo.InvariantCulture);
            }

            foreach (var keyValuePair in mappingDetails.FieldPositions) {
                // FundaReceiver labels values with names such as "13:00-14:00", and the key is
                // upper-cased before comparing. If an element holds the same name twice, the first
                // match wins.
                var fieldValue = element.FundaValues.FirstOrDefault(fundaValue =>
                        fundaValue.FieldName == keyValuePair.Key.ToUpper());
                // The value is written only when the lower-cased key is itself a position key,
                // which holds for every all-lower-case key.
                if (fieldValue != null && mappingDetails.FieldPositions.ContainsKey(keyValuePair.Key.ToLower()))
                    fieldsValuesArray[mappingDetails.FieldPositions[keyValuePair.Key.ToLower()]] = fieldValue.Value;
            }

            return fieldsValuesArray;
        }
        public object[] MapResultForSpecificField(Guid subscriptionId, FundaDataElement element, FieldValue fieldValue) {
            var mappingDetails = _requestCollection.GetRequestMappingDetails(subscriptionId);

            if (mappingDetails== null) {
                _jalnoTix.Warning("MapResultWhereFieldsKnown: Fields and Symbols not set for requestid=" + subscriptionId + ". Could be because request has been deleted");
                return null;
            }

            // The row always has four slots, so the asofdate, fromtime, totime and value positions
            // must lie in 0..3. A position of 4 throws IndexOutOfRangeException.
            var fieldsValuesArray = new object[4];
            if (mappingDetails.FieldPositions.ContainsKey("asofdate")) {
                fieldsValuesArray[mappingDetails.FieldPositions["asofdate"]] = element.AsOfDate.ToString(CultureInfo.InvariantCulture);
            }
            if (mappingDetails.FieldPositions.ContainsKey("fromtime")) {
                // .DateTime drops the offset, so the slot shows the value's wall-clock time.
                fieldsValuesArray[mappingDetails.FieldPositions["fromtime"]] = fieldValue.TimeFrom.DateTime.ToString(CultureInfo.InvariantCulture);
            }
            if (mappingDetails.FieldPositions.ContainsKey("totime")) {
                fieldsValuesArray[mappingDetails.FieldPositions["totime"]] = fieldValue.TimeTo.DateTime.ToString(CultureInfo.InvariantCulture);
            }
            if (mappingDetails.FieldPositions.ContainsKey("value")) {
                fieldsValuesArray[mappingDetails.FieldPositions["value"]] = fieldValue.Value;
            }
            return fieldsValuesArray;
        }

        private int GetIndexOfLastField(MappingDetails mappingDetails) {
            // Max throws InvalidOperationException when FieldPositions is empty.
            return mappingDetails.FieldPositions.Values.Max(i => i);
        }
    }
}
