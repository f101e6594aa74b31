/*
 * Works as a preferences page that loads display settings into check boxes, radio buttons and a
 * color selector, then reads them back as plain values. SetValues pushes a stored set of settings
 * in, and the Get methods return them, with an unset (null) check state read as false. Liquidity
 * travels as a comma-separated list that maps to one of three radio buttons, and GetLiquidityValue
 * rebuilds that list from the checked button. The update color is mirrored into lblColor's
 * background whenever it is set from code or picked in the selector.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace ContractPickerWpf.Windows.Preferences
{
    /// <summary>
    /// Interaction logic for General.xaml
    /// </summary>
    public partial class General : UserControl
    {
        public General()
        {
            InitializeComponent();
            var paletteItems = new System.Collections.ObjectModel.Collection<Color>();

            paletteItems.Add(Colors.Red);
            paletteItems.Add(Colors.Orange);
            paletteItems.Add(Colors.RoyalBlue);
            paletteItems.Add(Colors.Yellow);
           

            // The selector offers only these four colors in its main palette.
            Selector.MainPaletteItemsSource = paletteItems;

            // Index 3 is Yellow, so lblColor starts with a yellow background but stays hidden
            // until code makes it visible.
            var brush = new SolidColorBrush(paletteItems[3]);
            lblColor.Background = brush;
            lblColor.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The brush is built from the selector's value after assignment, so the label and the
        /// selector show the same color.
        /// </summary>
        public void SetUpdateColor(Color color)
        {
            Selector.SelectedColor = color;
            var brush = new SolidColorBrush(Selector.SelectedColor);
            lblColor.Background = brush;
        }

        void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }

        void CheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Selection changes made by the user take this path, and SetUpdateColor covers changes
        /// made from code.
        /// </summary>
        private void Selector_OnSelectedItemChanged(object sender, System.EventArgs e)
        {
            var brush = new SolidColorBrush((sender as RadColorSelector).SelectedColor);
            lblColor.Background = brush;
        }

        public void SetValues(bool tortatiaSymbols, bool autofit, bool blinkOnUpdate, System.Drawing.Color color, string liquidity, bool markSubscriptionCells)
        {
            if (tortatiaSymbols)
            {
                RbTortatiaSymbols.IsChecked = true;
            }
            else
            {
                RbSourceSymbols.IsChecked = true;
            }
            cbxAutoFit.IsChecked = autofit;
            cbxBlinkOnUpdate.IsChecked = blinkOnUpdate;
            // Converts the System.Drawing color to a WPF color, keeping alpha, so a
            // semi-transparent stored color stays semi-transparent.
            SetUpdateColor(Color.FromArgb(color.A, color.R, color.G, color.B));
            // Lowercasing makes matching case-insensitive. Entries are not trimmed, so "high,
            // medium" yields " medium", which does not match "medium".
            var liquidityList = liquidity.ToLower().Split(',');
            // Medium is the fallback. Any list outside the three exact combinations below, such as
            // "low", "high,low" or an empty string, leaves Medium checked.
            RbLiquidMed.IsChecked = true;
            //high
            if (liquidityList.Contains("high") && !liquidityList.Contains("medium") && !liquidityList.Contains("low"))
            {
                RbLiquidHigh.IsChecked = true;
            }
            //high+medium
            if (liquidityList.Contains("high") && liquidityList.Contains("medium") && !liquidityList.Contains("low"))
            {
                RbLiquidMed.IsChecked = true;
            }
            //high+medium+low
            if (liquidityList.Contains("high") && liquidityList.Contains("medium") && liquidityList.Contains("low"))
            {
                RbLiquidLow.IsChecked = true;
            }
            cbxMarkSubscriptionCells.IsChecked = markSubscriptionCells;
        }

        public bool GetTortatiaSymbolsValue()
        {
            if (RbTortatiaSymbols.IsChecked != null) return RbTortatiaSymbols.IsChecked.Value;
            return false;
        }
        public bool GetAutoFit()
        {
            if (cbxAutoFit.IsChecked != null) return cbxAutoFit.IsChecked.Value;
            return false;
        }

        public bool GetMarkSubscriptionCells()
        {
            if (cbxMarkSubscriptionCells.IsChecked != null) return cbxMarkSubscriptionCells.IsChecked.Value;
            return false;
        }

        public bool GetBlinkOnUpdate()
        {
            if (cbxBlinkOnUpdate.IsChecked != null) return cbxBlinkOnUpdate.IsChecked.Value;
            return false;
        }

        /// <summary>
        /// Reverses the mapping in SetValues: High gives "high", Medium gives "high,medium", and
        /// anything else, including Low, gives the full three-value list.
        /// </summary>
        public string GetLiquidityValue()
        {
            if (RbLiquidHigh.IsChecked != null
                && (bool) RbLiquidHigh.IsChecked)
                return "high";
            if (RbLiquidMed.IsChecked != null
                && (bool) RbLiquidMed.IsChecked)
                return "high,medium";

            return "high,medium,low";
        }
    }
}
