using System;
using System.Collections.Generic;

namespace IDataAccessLayer.Metadata
{
    /// <summary>
    /// One contract of the catalogue. The picker grids make a column of each property.
    /// </summary>
    public class MetadataElement
    {
        public string Symbol { get; set; }
        public string RelativeSymbol { get; set; }
        public string PeriodSymbol { get; set; }
        public string ContractName { get; set; }
        public string MarketName { get; set; }
        public string ProviderCode { get; set; }
        public string CommodityGroup { get; set; }
        public string PeriodType { get; set; }
        public DateTime? TradingStart { get; set; }
        public DateTime? TradingEnd { get; set; }
        public DateTime? DeliveryStart { get; set; }
        public DateTime? DeliveryEnd { get; set; }
        public string Currency { get; set; }
        public string Denomination { get; set; }
        /// <summary>
        /// "high", "medium" or "low".
        /// </summary>
        public string Liquidity { get; set; }
        public bool Otc { get; set; }
        public AccessLevel AccessLevel { get; set; }
        public string SearchSource { get; set; }
        public int MaximumAllowdDayIntervalSizeForTrades { get; set; }
    }

    /// <summary>
    /// Whether the user may request the contract.
    /// </summary>
    public class AccessLevel
    {
        public bool Access { get; set; }
    }

    /// <summary>
    /// One spot series of the spot catalogue, filled member by member by JsonParser.
    /// </summary>
    public class SpotMetadataElement
    {
        public int SpotId { get; set; }
        public string SpotName { get; set; }
        public int SourceID { get; set; }
        public string SourceName { get; set; }
        public string PeakType { get; set; }
        public string TimeZone { get; set; }
        public string Country { get; set; }
        public string DefaultCurrency { get; set; }
        /// <summary>
        /// Comma-separated currency codes.
        /// </summary>
        public string AvailableCurrencies { get; set; }
        public string DataType { get; set; }
        public string SearchSource { get; set; }
    }

    /// <exclude />
    public class SpotMetadataResult
    {
        public List<SpotMetadataElement> Elements { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// One fundamental product. Country, source, group and the forecast flag come as attributes.
    /// </summary>
    public class FundaMetadataElement
    {
        public string ProductCode { get; set; }
        public string ProductDescription { get; set; }
        public int? ExpectedElementsPerDay { get; set; }
        public string ExpectedElementNames { get; set; }
        public string HeaderText { get; set; }
        public bool Forecast { get; set; }
        public List<FundaMetadataAttribute> Attributes { get; set; }

        public FundaMetadataElement()
        {
            Attributes = new List<FundaMetadataAttribute>();
        }
    }

    /// <exclude />
    public class FundaMetadataAttribute
    {
        public string AttributeName { get; set; }
        public string AttributeValue { get; set; }
    }

    /// <exclude />
    public class FundaMetadataResult
    {
        public List<FundaMetadataElement> Elements { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// The property names fundamental columns can be chosen from.
    /// </summary>
    public class FundaPropertyResult
    {
        public List<string> Properties { get; set; }
        public string Error { get; set; }
    }
}
