/*
 * Filters a Telerik RadGridView, passed in at construction, by commodity group, and shows which of
 * its columns are filtered. A commodity button makes its Tag the only distinct value of the
 * CommodityGroup column filter, and the All button clears that filter. Both turn the clicked
 * button orange, raise FilterPickerChangeEvent and collapse the grid's hierarchy rows and groups.
 * ClearGridFilter removes active filters except on Category and Liquidity, then resets the label
 * and the All highlight.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace ContractPickerWpf.Windows
{
    /// <summary>
    /// Interaction logic for ContractPickerFilter.xaml
    /// </summary>
    public partial class ContractPickerFilter
    {
        /// <summary>
        /// The All handler indexes this grid's CommodityGroup column without a null check, so the
        /// grid needs that column.
        /// </summary>
        private readonly RadGridView _radGridViewToBeControlled;
        public event EventHandler FilterPickerChangeEvent;

        public ContractPickerFilter(RadGridView radGridViewToBeControlled)
        {
            this._radGridViewToBeControlled = radGridViewToBeControlled;
            InitializeComponent();
            // All starts highlighted, to match a grid that has no commodity filter.
            BtnAllFilter.Background = Brushes.Orange;
        }

        /// <summary>
        /// Joins the UniqueName of each column with an active filter, e.g. "Category,
        /// CommodityGroup". The label is left empty when no filter is active.
        /// </summary>
        public void SetLblFilters()
        {
            lblFilters.Content = "";
            bool first = true;
            foreach (var column in _radGridViewToBeControlled.Columns)
                if (column.ColumnFilterDescriptor.IsActive == true)
                {
                    if (first)
                    {
                        lblFilters.Content += column.UniqueName;
                        first = false;
                    }
                    else
                    {
                        lblFilters.Content += ", " + column.UniqueName;
                    }
                }
        }

        public void ForceAllBut_click()
        {
            // Raising Click runs the full All handler, so the filter is cleared, the buttons
            // recoloured, the event raised and the rows collapsed, just as for a user click.
            BtnAllFilter.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        
        public void ClearGridFilter()
        {
            // Change notifications are deferred until ResumeNotifications, so the column clears
            // reach the grid as one batch.
            _radGridViewToBeControlled.FilterDescriptors.SuspendNotifications();
            foreach (var column in _radGridViewToBeControlled.Columns)
            {
                if (column.ColumnFilterDescriptor.IsActive == true)
                {
                    // Columns are matched on header text here, not UniqueName. Filters on Category
                    // and Liquidity survive a clear.
                    if (column.Header.ToString() != "Category" && column.Header.ToString() != "Liquidity")
                    {
                        column.ClearFilters();    
                    }
                }
            }
            _radGridViewToBeControlled.FilterDescriptors.ResumeNotifications();
            SetLblFilters();
            // The CommodityGroup filter is cleared above, so All is highlighted again.
            SetAllButtonSelected();
        }

        private void BtnAllFilter_Click(object sender, RoutedEventArgs e)
        {
            _radGridViewToBeControlled.Columns["CommodityGroup"].ColumnFilterDescriptor.Clear();
            _radGridViewToBeControlled.SelectedItem = null;
            SetButtonColor(sender);

            // Subscribers are notified after the commodity filter is already cleared.
            FilterPickerChangeEvent?.Invoke(sender, e);
            _radGridViewToBeControlled.CollapseAllHierarchyItems();
            _radGridViewToBeControlled.CollapseAllGroups();
        }

        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            // Here subscribers are notified before the new group filter is applied.
            FilterPickerChangeEvent?.Invoke(sender, e);
            SetButtonColor(sender);
            var filterColumn = _radGridViewToBeControlled.Columns["CommodityGroup"];
            if (filterColumn != null)
            {
                var filterDescriptor = filterColumn.ColumnFilterDescriptor;
                // Clearing first makes a button replace the current group rather than add to it.
                filterDescriptor.DistinctFilter.Clear();
                filterDescriptor.DistinctFilter.AddDistinctValue(((Button)sender).Tag);
                SetLblFilters();
            }
            _radGridViewToBeControlled.CollapseAllHierarchyItems();
            _radGridViewToBeControlled.CollapseAllGroups();
        }

        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            ClearGridFilter();
        }
        
        /// <summary>
        /// The sender must be a Button. Every filter button is reset to white before the clicked
        /// one turns orange.
        /// </summary>
        private void SetButtonColor(object sender)
        {
            BtnFilterPower.Background = Brushes.White;
            BtnFilterCoal.Background = Brushes.White;
            BtnFilterGas.Background = Brushes.White;
            BtnFilterOil.Background = Brushes.White;
            BtnFilterGreen.Background = Brushes.White;
            BtnFilterFinancial.Background = Brushes.White;
            BtnAllFilter.Background = Brushes.White;

            ((Button)sender).Background = Brushes.Orange;
        }

        /// <summary>
        /// Same reset as SetButtonColor, but with All fixed as the highlight, for callers that have
        /// no Button sender.
        /// </summary>
        private void SetAllButtonSelected()
        {
            BtnFilterPower.Background = Brushes.White;
            BtnFilterCoal.Background = Brushes.White;
            BtnFilterGas.Background = Brushes.White;
            BtnFilterOil.Background = Brushes.White;
            BtnFilterGreen.Background = Brushes.White;
            BtnFilterFinancial.Background = Brushes.White;

            BtnAllFilter.Background = Brushes.Orange;
        }
    }
}
