/*
 * Watches how often Excel reports being busy and, past a threshold, turns off autofit,
 * subscription-cell marking and blinking through the settings handler and posts a notice on the
 * ribbon. Once disabled, busy counting stops for good, and DisableColoring reaches that same state
 * directly. A separate flag pairs NotifyUserAboutSlowPerformance with RemoveSlowPerformanceText so
 * the tip is shown once until it is removed.
 */
using System;
using VelreVia.Ribbon;

namespace VelreVia.Excel
{
    public class ExcelPerformanceHandler : IExcelPerformanceHandler
    {
        readonly ISettingsHandler _settingsHandler;
        readonly IRibbonState _ribbonState;

        DateTime LastReset { get; set; }
        int ExcelBusyCounter { get; set; }
        private bool HasBeenDisabled { get; set; }
        private bool HasBeenNotifiedAboutSlowPerformance { get; set; }

        public ExcelPerformanceHandler(ISettingsHandler settingsHandler, IRibbonState ribbonState)
        {
            _settingsHandler = settingsHandler;
            _ribbonState = ribbonState;
            ExcelBusyCounter = 0;
            LastReset = DateTime.Now;
            HasBeenDisabled = false;
            HasBeenNotifiedAboutSlowPerformance = false;
        }

        public bool HandleDisableColorsAutofitIfNeeded() //returns true if something was disabled else false
        {
            // After any disabling, including DisableColoring, further busy events are ignored and
            // false is returned.
            if (HasBeenDisabled)
            {
                return false;
            }

            var somethingWasDisabled = false;

            // The window is judged only on the first call after half a minute has passed: e.g. 30
            // calls by second 35 disable everything, while 12 calls by then restart the count at
            // zero.
            ExcelBusyCounter++;
            var timeSinceLastReset = DateTime.Now - LastReset;
            // 30 busy events counted over more than half a minute disable autofit, marking and
            // blinking.
            if (ExcelBusyCounter >= 30 && timeSinceLastReset.TotalMinutes > 0.5)
            {
                HasBeenDisabled = true;
                _settingsHandler.UpdateAutoFit(false);
                _settingsHandler.UpdateMarkSubscriptionCells(false);
                _settingsHandler.UpdateBlink(false);
                _ribbonState.DisableColoringAndSetNotifyText("Due to slow performance, visual styling has been disabled"); 
                somethingWasDisabled = true;
            }
            else if(timeSinceLastReset.TotalMinutes > 0.5)
            {
                LastReset = DateTime.Now;
                ExcelBusyCounter = 0;
            }

            return somethingWasDisabled;
        }

        public void NotifyUserAboutSlowPerformance()
        {
            if (!HasBeenNotifiedAboutSlowPerformance)
            {
                HasBeenNotifiedAboutSlowPerformance = true;
                _ribbonState.SlowPerformanceNotifyText("Tip: reduce number of formulas or the size of heavy reqests to improve performance.");
            }
        }

        public void RemoveSlowPerformanceText()
        {
            if (HasBeenNotifiedAboutSlowPerformance)
            {
                HasBeenNotifiedAboutSlowPerformance = false;
                // The tip text is overwritten with a single space.
                _ribbonState.SlowPerformanceNotifyText(" ");
            }
        }

        public void DisableColoring(string reason)
        {
            // Unlike the automatic path, autofit is not turned off here.
            HasBeenDisabled = true;
            _settingsHandler.UpdateMarkSubscriptionCells(false);
            _settingsHandler.UpdateBlink(false);
            _ribbonState.DisableColoringAndSetNotifyText(reason);
        }
    }
}
