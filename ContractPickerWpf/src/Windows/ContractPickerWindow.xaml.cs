/*
 * Holds a picked symbol and the request settings for loading historic data into Excel.
 * SelectedSymbol wraps one of three metadata kinds plus an editable lookup string that raises
 * change notifications. UpdateExcelHistoricDataEventArgs carries the symbols, fields, date range
 * and layout options of one such request.
 */
using IDataAccessLayer.Metadata;
using JalnoTix.Interfaces;
using Telerik.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Xaml;
using Telerik.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;

namespace ContractPickerWpf.Windows
{
    /// <summary>
    /// Each constructor fills only one of the three metadata properties, so the other two stay
    /// null.
    /// </summary>
    public class SelectedSymbol : INotifyPropertyChanged
    {
        public MetadataElement MetadataElement { get; set; }
        public SpotMetadataElement SpotMetaDataElement { get; set; }
        public FundaMetadataElement FundaMetadataElement { get; set; }

        private string _lookupString;
        public string LookupString
        {
            get { return _lookupString; }
            set
            {
                // The event is raised on every set, even when the value is unchanged.
                _lookupString = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("LookupString"));
            }
        }

        public SelectedSymbol(MetadataElement metaDataElement, string lookupString)
        {
            MetadataElement = metaDataElement;
            LookupString = lookupString;
        }

        public SelectedSymbol(SpotMetadataElement spotMetaDataElement, string lookupString)
        {
            SpotMetaDataElement = spotMetaDataElement;
            LookupString = lookupString;
        }

        /// <summary>
        /// The argument must enumerate as string-keyed pairs; every pair, including the ones
        /// already mapped below, is also copied into Attributes.
        /// </summary>
        public SelectedSymbol(dynamic fundaMetadataElement, string lookupString)
        {
            // HeaderText joins the fields with spaces, e.g. Forecast "A", ProductDescription "B",
            // ProductCountry "C" and ProductSource "D" give "A B C - Source: D". Forecast is true
            // for any value other than "Actual".
            FundaMetadataElement = new FundaMetadataElement()
            {
                ProductCode = (string)fundaMetadataElement.ProductCode,
                ProductDescription = (string)fundaMetadataElement.ProductDescription,
                ExpectedElementsPerDay = (int?)fundaMetadataElement.ExpectedElementsPerDay,
                ExpectedElementNames = (string)fundaMetadataElement.ExpectedElementNames,
                HeaderText = fundaMetadataElement.Forecast + " " + fundaMetadataElement.ProductDescription + " " + fundaMetadataElement.ProductCountry + " - Source: " +
                             fundaMetadataElement.ProductSource,
                Forecast = fundaMetadataElement.Forecast != "Actual"
            };

            foreach (KeyValuePair<string, object> keyValuePair in fundaMetadataElement)
            {
                // Null values are stored as an empty string.
                FundaMetadataElement.Attributes.Add(new FundaMetadataAttribute {AttributeName = keyValuePair.Key, AttributeValue = keyValuePair.Value?.ToString() ?? ""});
            }

            LookupString = lookupString;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class UpdateExcelHistoricDataEventArgs : EventArgs
    {
        public bool UpdateExistingRequest { get; set; }
        public IEnumerable<string> Symbols { get; set; }
        public IEnumerable<string> Fields { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string SortType { get; set; }
        public string MissingValueModel { get; set; }
        public int SpaceBetweenFormulas { get; set; }
        public string GlueRelative { get; set; }
    }
}
