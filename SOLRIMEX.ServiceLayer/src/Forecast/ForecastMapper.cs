/*
 * Turns forecast results into tables for the receiving side. MapResult matches the result's symbol
 * against funda metadata without regard to case and looks up the stored forecast request for its
 * sort type and length. It then builds a table with one row per element, whose columns come from
 * the subscription's mapping details, and works out the starting row and the oldest date.
 * MapRemoveResult turns a removal result into a list of element IDs plus the date column. Both
 * public methods run under one lock, and each needs mapping details already stored for the
 * subscription.
 */
using System;
using System.Linq;
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using IDataAccessLayer.Metadata;
using JalnoTix.Interfaces;

namespace SOLRIMEX.ServiceLayer.Forecast
{
    public class ForecastMapper : IForecastMapper
    {
        private readonly IRequestCollection _requestCollection;
        private readonly IJalnoTix _jalnoTix;
        private readonly IRequestMetadata _metadataRequester;
        /// <summary>
        /// Shared by both public methods, so only one mapping runs at a time on this instance;
        /// MapResultWhereFieldsKnown is only reached while it is held.
        /// </summary>
        private object _mappingLock;

        public ForecastMapper(IRequestCollection requestCollection,IRequestMetadata metadataRequester, IJalnoTix jalnoTix)
        {
            _requestCollection = requestCollection;
            _jalnoTix = jalnoTix;
            _metadataRequester = metadataRequester;
            _mappingLock = new object();
        }

        public MappedForecastData MapResult(FundaDataResult forecastDataResult)
        {
            lock (_mappingLock)
            {
                // Both sides are upper-cased, so a symbol of "abc" matches a product code of
                // "ABC"; a null Elements list leaves metadata null.
                var metadata = _metadataRequester.GetFundaMetadata().Elements?.FirstOrDefault(element => element.ProductCode.ToUpper() == forecastDataResult.Symbol.ToUpper());
                if (metadata != null)
                {
                    var elementsPerDay = metadata.ExpectedElementsPerDay;
                    // When the metadata has no expected element count, this warning is logged and
                    // control falls through to the second warning below and a null result.
                    if (elementsPerDay == null)
                    {
                        _jalnoTix.Warning("Forecasts with unexpected elements per day are not yet supported");
                    }
                    else
                    {
                        ForecastEntity entity = _requestCollection.GetForecastRequest(forecastDataResult.SubscriptionId);

                        // The stored request's sort type and forecast length decide the starting
                        // row computed in MapResultWhereFieldsKnown.
                        return MapResultWhereFieldsKnown(forecastDataResult, entity.SortType, entity.ForecastLength);
                    }
                }

                _jalnoTix.Warning("ForecastMapper.MapResult: No metadata found for subscription symbol:"+ forecastDataResult.Symbol + " in subscription" + forecastDataResult.SubscriptionId.ToString() + ". ");
                return null;
            }
        }


        public RemovedForecastData MapRemoveResult(ForecastRemoveResult forecastDataResult)
        {
            lock (_mappingLock)
            {
                MappingDetails mappingDetails = _requestCollection.GetRequestMappingDetails(forecastDataResult.SubscriptionGuid);
                int dateCol = mappingDetails.FieldPositions["date"];
                return new RemovedForecastData
                {
                    subscriptionGuid = forecastDataResult.SubscriptionGuid,
                    Elements = forecastDataResult.Elements.Select(e => e.ID).ToList(),
                    DateColumnNumber = dateCol
                };
            }
        }

        private MappedForecastData MapResultWhereFieldsKnown(FundaDataResult fundaDataResult, string sortType, int forecastLength )
        {
            MappingDetails mappingDetails = _requestCollection.GetRequestMappingDetails(fundaDataResult.SubscriptionId);
            if (mappingDetails == null)
            {
                _jalnoTix.Warning("MapResultWhereFieldsKnown: Fields and Symbols not set for requestid=" + fundaDataResult.SubscriptionId.ToString() + ". Could be because request has been deleted");
                return null;
            }

            // Column count is the highest mapped position plus one, so positions date=0 and
            // value=3 give four columns. Unmapped columns stay null, and rows keep the order of
            // Elements.
            object[,] mappedTable = new object[fundaDataResult.Elements.Count, GetIndexOfLastField(mappingDetails)+1];

            DateTime? oldestDateInData = null;
            for (int i = 0; i < fundaDataResult.Elements.Count; i++)
            {
                FundaDataElement element = fundaDataResult.Elements[i];
                mappedTable[i, mappingDetails.FieldPositions["date"]] = element.Date?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                
                if (mappingDetails.FieldPositions.ContainsKey("asofdate"))
                {
                    mappedTable[i, mappingDetails.FieldPositions["asofdate"]] = element.AsOfDate.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                // An element with a null Date never replaces a set value, because comparing with
                // null is false. A leading null is replaced by the next non-null date.
                if(oldestDateInData==null)
                {
                    oldestDateInData = element.Date;
                }
                else if(element.Date<oldestDateInData)
                {
                    oldestDateInData = element.Date;
                }

                // Each mapped field is matched to a value by its upper-cased name; a field with no
                // matching value leaves its cell null.
                foreach (var positionKvp in mappingDetails.FieldPositions)
                {
                    FieldValue fieldValue = element.FundaValues.FirstOrDefault(fundaValue => fundaValue.FieldName == positionKvp.Key.ToUpper());
                    if (fieldValue != null)
                    {
                        mappedTable[i, mappingDetails.FieldPositions[positionKvp.Key.ToLower()]] = fieldValue.Value;
                    }
                }
            }

            // Elements must hold at least one entry, because the first element's DayOffset sets
            // the row. The comparison ignores case. Descending with length 10 and offset 2 gives
            // row 10-1-2=7; any other sort type gives row 2.
            if(sortType.ToLower()=="descending")
            {
                return new MappedForecastData(fundaDataResult.SubscriptionId, mappedTable, forecastLength - 1 - fundaDataResult.Elements[0].DayOffset, oldestDateInData); 
            }
            else
            {
                return new MappedForecastData(fundaDataResult.SubscriptionId, mappedTable, fundaDataResult.Elements[0].DayOffset, oldestDateInData);
            }
           
        }

        private Int32 GetIndexOfLastField(MappingDetails mappingDetails)
        {
            // Max throws on an empty sequence, so the mapping details need at least one field
            // position.
            return mappingDetails.FieldPositions.Values.Max(i => i);
        }

    }
}
