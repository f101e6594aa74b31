/*
 * Shows the current preferences in two user controls. On confirmation it gathers their values into
 * a new PreferenceCustomEventArgs, raises RaisePreferenceCustomEventArgs with it and closes; the
 * other button closes without raising anything.
 */
using System;
using System.Drawing;
using System.Windows;

namespace ContractPickerWpf.Windows.Preferences
{
    /// <summary>
    /// Interaction logic for PreferenceWindow.xaml
    /// </summary>
    public partial class PreferenceWindow
    {
        public static readonly DependencyProperty LogToFileProperty =
           DependencyProperty.Register("LogToFile", typeof(bool), typeof(PreferenceWindow),
           new UIPropertyMetadata(defaultValue: false));


        public event EventHandler<PreferenceCustomEventArgs> RaisePreferenceCustomEventArgs;
        public PreferenceWindow(PreferenceCustomEventArgs preferenceCustomEventArgs)
        {
            InitializeComponent();
            // This runs after InitializeComponent, which creates UCGeneral and UCLog, so the
            // controls open showing the settings passed in.
            UCGeneral.SetValues(preferenceCustomEventArgs.TortatiaSymbols,preferenceCustomEventArgs.Autofit, preferenceCustomEventArgs.BlinkOnUpdate, preferenceCustomEventArgs.Color, preferenceCustomEventArgs.Liquidity, preferenceCustomEventArgs.MarkSubscriptionCells);
            UCLog.SetValues(preferenceCustomEventArgs.LogToFile);
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // The colour sent is the one chosen in the selector, as the named colour the settings
            // and the ribbon know it by. Subscribers get the new settings before the window closes.
            var color = Color.FromArgb(UCGeneral.Selector.SelectedColor.A, UCGeneral.Selector.SelectedColor.R, UCGeneral.Selector.SelectedColor.G, UCGeneral.Selector.SelectedColor.B);
            // Color.FromArgb yields an unnamed colour that does not equal Color.Red even with the
            // same ARGB. A selector value of FF FF 00 00 is replaced by Color.Red here, while any
            // other value stays unnamed.
            foreach (var namedColor in new[] { Color.Red, Color.Yellow, Color.Orange, Color.RoyalBlue })
            {
                if (namedColor.ToArgb() == color.ToArgb()) color = namedColor;
            }
            // The argument order differs from SetValues and must match the
            // PreferenceCustomEventArgs constructor. With no subscribers nothing is sent, but the
            // window still closes.
            RaisePreferenceCustomEventArgs?.Invoke(this, new PreferenceCustomEventArgs(UCGeneral.GetAutoFit(), UCGeneral.GetMarkSubscriptionCells(), UCGeneral.GetBlinkOnUpdate(), color, UCLog.GetLogToFile(), UCGeneral.GetTortatiaSymbolsValue(), UCGeneral.GetLiquidityValue()));
            Close();
        }
    }
}
