/*
 * Immutable event data carrying one full set of preference values: the General page's display
 * settings plus the Log page's log-to-file flag. Each value is set once in the constructor and
 * exposed through a read-only property. Color is a System.Drawing.Color, the same type
 * General.SetValues takes, and Liquidity has the comma-separated form that
 * General.GetLiquidityValue returns.
 */
using System.Drawing;

namespace ContractPickerWpf.Windows.Preferences
{
    public class PreferenceCustomEventArgs : System.EventArgs
    {
        private readonly bool _logToFile;
        private readonly bool _autoFit;
        private readonly bool _markSubscriptionCells;
        private readonly bool _blinkOnUpdate;
        private readonly Color _color;
        private readonly bool _tortatiaSymbols;
        private readonly string _liquidity;

        /// <summary>
        /// Callers must follow this parameter order, which differs from General.SetValues. Several
        /// bool parameters sit side by side, so arguments passed in the wrong positions still
        /// compile.
        /// </summary>
        public PreferenceCustomEventArgs(bool autoFit, bool markSubscriptionCells, bool blinkOnUpdate, Color color, bool logToFile, bool tortatiaSymbols, string liquidity)
        {
            _autoFit = autoFit;
            _blinkOnUpdate = blinkOnUpdate;
            _markSubscriptionCells = markSubscriptionCells;
            _color = color;
            _logToFile = logToFile;
            _tortatiaSymbols = tortatiaSymbols;
            _liquidity = liquidity;
        }

        public bool Autofit
        {
            get { return _autoFit; }
        }

        public bool MarkSubscriptionCells
        {
            get { return _markSubscriptionCells; }
        }

        public bool BlinkOnUpdate
        {
            get { return _blinkOnUpdate; }
        }

        public Color Color
        {
            get { return _color; }
        }

        public bool LogToFile
        {
            get { return _logToFile; }
        }

        public bool TortatiaSymbols
        {
            get { return _tortatiaSymbols; }
        }

        public string Liquidity
        {
            get { return _liquidity; }
        }
    }
}
