/*
 * Pushes host-loaded catalogues into the window's tab controls, running each update through
 * OnWindowThread so it touches the controls on the window's thread. The last expired-symbol result
 * is kept in one shared field. SetMetadata reads that field after reloading the quote, historic
 * and trade rows, so tabs with expired symbols selected show them again.
 */
using System;
using System.Collections.Generic;
using IDataAccessLayer;
using IDataAccessLayer.Metadata;

namespace ContractPickerWpf.Windows
{
    /// <summary>
    /// Bundles the options of a trade-data request: symbols, fields, a start value, an optional end
    /// date, a sort type and the spacing between formulas.
    /// </summary>
    public class UpdateExcelTradeDataEventArgs : EventArgs
    {
        public bool UpdateExistingRequest { get; set; }
        public IEnumerable<string> Symbols { get; set; }
        public IEnumerable<string> Fields { get; set; }
        public object From { get; set; }
        public DateTime? ToDate { get; set; }
        public string SortType { get; set; }
        public int SpaceBetweenFormulas { get; set; }
    }

    /// <summary>
    /// The rows of the tabs' grids: the catalogues the host loads, set on the window's thread.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Stays null until one of the expired-symbol methods runs. It is read and written only
        /// inside OnWindowThread callbacks, so each access happens on the window's thread.
        /// </summary>
        private MetadataResult _expiredSymbols;

        /// <summary>
        /// Expired symbols set before are shown again with the new rows, and the preferred
        /// liquidity filter is put on the columns the rows bring.
        /// </summary>
        public void SetMetadata(MetadataResult metadata)
        {
            OnWindowThread("set the metadata", () =>
            {
                ucQuote.SetMetadata(metadata.Elements);
                ucHistoric.SetMetadata(metadata.Elements);
                ucTrade.SetMetadata(metadata.Elements);
                // Preferences are applied after the new rows, and the liquidity set below comes
                // after them. On a tab with expired symbols selected, that later value replaces
                // the preferred filter.
                SetPreferences(_preferences);
                // Each tab is checked on its own, so the historic and trade tabs can differ.
                if (_expiredSymbols != null && ucHistoric.IsExpriedSymbolSelected())
                {
                    ucHistoric.ShowExpiredSymbols(_expiredSymbols.Elements);
                    ucHistoric.SetLiquidity("high,medium,low");
                }
                if (_expiredSymbols != null && ucTrade.IsExpriedSymbolSelected())
                {
                    ucTrade.ShowExpiredSymbols(_expiredSymbols.Elements);
                    ucTrade.SetLiquidity("high,medium,low");
                }
            });
        }

        public void SetMetadataForExpiredSymbols(MetadataResult metadata)
        {
            // Only stores the result; it appears on a tab at the next SetMetadata call, if that
            // tab has expired symbols selected.
            OnWindowThread("set the expired symbols", () => _expiredSymbols = metadata);
        }

        public void ShowExpiredSymbolsHistoric(MetadataResult metadata)
        {
            OnWindowThread("show the expired symbols", () =>
            {
                // The historic and trade methods write the same field, so the later call decides
                // what both tabs re-show on the next SetMetadata.
                _expiredSymbols = metadata;
                ucHistoric.ShowExpiredSymbols(metadata.Elements);
            });
        }

        public void ShowExpiredSymbolsTrade(MetadataResult metadata)
        {
            OnWindowThread("show the expired symbols", () =>
            {
                _expiredSymbols = metadata;
                ucTrade.ShowExpiredSymbols(metadata.Elements);
            });
        }

        public void SetSpotMetadata(SpotMetadataResult metadata)
        {
            OnWindowThread("set the spot metadata", () => ucSpot.SetMetadata(metadata.Elements));
        }

        public void SetFundaProperties(List<string> properties)
        {
            OnWindowThread("set the funda properties", () => ucFunda.SetFundaColunlistFromFundaProperties(properties));
        }

        public void SetFundaMetadata(List<IDictionary<string, object>> metadata)
        {
            OnWindowThread("set the funda metadata", () => ucFunda.SetMetadata(metadata));
        }
    }
}
