using System;
using ExcelDna.Integration;

namespace VelreVia
{
    /// <summary>
    /// Loaded into Excel as a COM add-in so the add-in learns when Excel shuts down.
    /// </summary>
    public class MyComAddIn : ExcelComAddIn
    {
        public event EventHandler ExcelClosing;

        public override void OnBeginShutdown(ref Array custom)
        {
            ExcelClosing?.Invoke(this, EventArgs.Empty);
        }
    }
}
