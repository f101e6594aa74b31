/*
 * Turns JSON text from the data layer into result objects, with one static method per result type.
 * Every method first returns null for a null or empty string and otherwise hands the text to
 * Newtonsoft.Json. Most of them deserialize straight into the target type, so field mapping
 * follows that type's property names and attributes. The spot metadata method instead walks a JSON
 * array by hand, building each element field by field and skipping any item that fails to convert.
 */
using IDataAccessLayer;
using IDataAccessLayer.Funda;
using IDataAccessLayer.Metadata;
using IDataAccessLayer.OHLC;
using IDataAccessLayer.Quote;
using IDataAccessLayer.Spot;
using IDataAccessLayer.Trade;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace SOLRIMEX.DataAccessLayer
{
    public static class JsonParser
    {

        /// <summary>
        /// Null or empty input gives null rather than an exception, so callers must check the
        /// result; malformed non-empty JSON still throws from the deserializer.
        /// </summary>
        public static QuoteDataResult ParseJsonToQuoteDataResult(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<QuoteDataResult>(jsonString);
        }

        public static OhlcDataResult ParseJsonToOhlcDataResult(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<OhlcDataResult>(jsonString);
        }

        public static TradeDataResult ParseJsonToTradeDataResult(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<TradeDataResult>(jsonString);
        }
        public static SpotDataResult ParseJsonToSpotDataResult(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<SpotDataResult>(jsonString);
        }

        /// <summary>
        /// The result type is fully qualified, so this call binds to the MetadataResult in the
        /// IDataAccessLayer namespace despite the several metadata namespaces imported above.
        /// </summary>
        public static IDataAccessLayer.MetadataResult ParseJsonToMetdataElement(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<IDataAccessLayer.MetadataResult>(jsonString);
        }
        /// <summary>
        /// Returns an empty list, not null, when the array has no items or when every item fails to
        /// convert.
        /// </summary>
        public static List<SpotMetadataElement> ParseJsonToSpotMetdataElement(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            var spotMetadataElements = new List<SpotMetadataElement>();
            // Parsing happens outside the per-item try, so input that is not a JSON array throws
            // to the caller instead of being skipped.
            dynamic array = JArray.Parse(jsonString);
            foreach (var item in array)
            {
                // Any conversion error for one item, such as a value that cannot become its target
                // property type, silently drops only that item, and the loop goes on.
                try
                {
                    // SearchSource joins spot name, source name, peak type, market name, default
                    // currency and available currencies into one string with no separators;
                    // MarketName is read only here and is not stored in a property of its own.
                    SpotMetadataElement spotMetadataElement = new SpotMetadataElement()
                    {
                        SpotId = item.SpotId,
                        SpotName = item.SpotName,
                        SourceID = item.SourceId,
                        SourceName = item.SourceName,
                        PeakType = item.PeakType,
                        TimeZone = item.TimeZone,
                        Country = item.Country,
                        DefaultCurrency = item.DefaultCurrency,
                        AvailableCurrencies = item.AvailableCurrencies,
                        DataType = item.DataType,
                        SearchSource = item.SpotName + item.SourceName + item.PeakType + item.MarketName + item.DefaultCurrency + item.AvailableCurrencies
                    };
                    spotMetadataElements.Add(spotMetadataElement);
                }
                catch (Exception)
                {
                }
            }

            return spotMetadataElements;
        }
        public static FundaMetadataResult ParseJsonToFundaMetadataResult(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<FundaMetadataResult>(jsonString);
        }


        public static FundaDataResult ParseJsonToFundaDataResult(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<FundaDataResult>(jsonString);
        }

        /// <summary>
        /// Follows the same null-on-empty rule as the other direct deserializers, here for the
        /// result of removing a forecast.
        /// </summary>
        public static ForecastRemoveResult ParseJsonToRemovedForecastResult(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ForecastRemoveResult>(jsonString);
        }

        public static FundaPropertyResult ParseJsonToFundaPropertiesResult(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<FundaPropertyResult>(json);
        }
    }
}
