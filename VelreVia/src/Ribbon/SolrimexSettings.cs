/*
 * A plain mutable holder for add-in settings that SettingsHandler fills from user settings and
 * appSettings, then shares by reference, so a change made through the handler is seen by every
 * holder.
 */
using System.Drawing;
using VelreVia.Ribbon;

namespace VelreVia.Ribbon
{
    public class SolrimexSettings
    {
        public bool BlinkOnUpdate { get; set; }
        public Color BlinkColor { get; set; }
        public bool MarkSubscriptionCells { get; set; } 
        public bool Autofit { get; set; }
        public bool LogToFile { get; set; } 
        public bool TortatiaSymbols { get; set; } 
        public string Liquidity { get; set; }
        public bool ZeroAsBlank { get; set; }
        public bool RequestOverviewAvailable { get; set; }
        public int PollInterval { get; set; }
        public bool PauseAll { get; set; }
        public string Environment { get; set; }
    }
}
