/*
 * Bridges Excel interop events to the event listener and records details of the client
 * environment. IgnoreEventList is a process-wide list of external A1 addresses; callers register
 * ranges there so that sheet-change events for exactly those addresses are dropped. The proxy
 * handlers convert Workbook and Range objects into names or RangePointer values and forward them
 * to IExcelEventListener. Change and selection conversions run on a task that the Excel handler
 * waits on for at most 200 ms. SetClientData fills IClientData with the assembly version, OS
 * string, Excel version and bitness, and for Excel 12.0 or older it turns off autofit,
 * subscription marking and blinking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using JalnoTix.Interfaces;
using VelreVia.ContractPicker;
using VelreVia.Excel;
using VelreVia.ExcelStyling;
using VelreVia.Requests;
using VelreVia.Ribbon;
using IDataAccessLayer;
using Range = Microsoft.Office.Interop.Excel.Range;


namespace VelreVia.Excel
{
    public static class IgnoreEventList
    {
        /// <summary>
        /// Keys come from Address[true, true, xlA1, true]: an absolute, external reference that
        /// includes the workbook and sheet, such as "[Book1]Sheet1!$A$1".
        /// </summary>
        private static List<string> Ranges { get; set; }

        static IgnoreEventList()
        {
            Ranges = new List<string>();
        }

        public static void Add(Range range)
        {
            var s = range.Address[true, true, XlReferenceStyle.xlA1, true];
            // Duplicates are skipped, so one Remove clears an address however many times it was
            // added.
            if (!Ranges.Contains(s)) Ranges.Add(s);
        }

        public static void Remove(Range range)
        {
            var s = range.Address[true, true, XlReferenceStyle.xlA1, true];
            if (Ranges.Contains(s)) Ranges.Remove(s);
        }

        /// <summary>
        /// Matching is by exact string, so a registered "$A$1:$B$2" does not match a change to
        /// "$A$1" alone.
        /// </summary>
        public static bool Contains(Range range)
        {
            return Ranges.Contains(range.Address[true, true, XlReferenceStyle.xlA1, true]);
        }
    }

    public partial class ExcelEventListenerProxy : IExcelEventListenerProxy, IDisposable
    {
        private Application _myApplication;
        private readonly IExcelProxy _excelProxy;
        private readonly IExcelEventListener _excelEventListener;
        private readonly IClientData _clientData;
        private readonly IJalnoTix _jalnoTix;
        private readonly IRibbonState _ribbonState;
        private readonly ISettingsHandler _settingsHandler;

        public void PauseAll(bool paused)
        {
            // The flag selects between pausing and resuming; there is no separate toggle state
            // here.
            if (paused) PauseAllUpdates();
            else ResumeAllUpdates();
        }

        private void _myApplication_WorkbookAfterSave(Workbook Wb, bool Success)
        {
            // Only successful saves are forwarded. After a Save As, Wb.Name already holds the new
            // name.
            if (Success) _excelEventListener.OnWorkBookAfterSave(Wb.Name);
        }

        private void SetClientData(Application myApplication)
        {
            _jalnoTix.Debug("XLL: Setting client data");

            // Set SOLRIMEX version
            AssemblyName assemblyName = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
            // The version reported is that of the executing assembly.
            _clientData.SolrimexVersion = assemblyName.Version.ToString();
            _jalnoTix.Debug($"XLL: SOLRIMEX version: {_clientData.SolrimexVersion}");

            //Operating System (OS) information
            _clientData.OS = Environment.OSVersion?.ToString();
            _jalnoTix.Debug($"XLL: OS: {_clientData.OS}");

            // Excel version
            var version = myApplication.Version;
            _jalnoTix.Debug($"XLL: Excel version number: {version}");
            // Versions 14.0 to 16.0 also check bitness. Versions 12.0 and older skip the bitness
            // check, leaving Is64bit unset here, and have coloring options disabled. Any other
            // string, such as "17.0", becomes "Unknown" with settings left unchanged.
            switch (version)
            {
                case "16.0":
                    _clientData.Is64bit = CheckIfExcelIs64Bit(myApplication);
                    _clientData.ExcelVersion = _clientData.Is64bit ? "Excel 2016 (x64)" : "Excel 2016 (x86)";
                    break;

                case "15.0":
                    _clientData.Is64bit = CheckIfExcelIs64Bit(myApplication);
                    _clientData.ExcelVersion = _clientData.Is64bit ? "Excel 2013 (x64)" : "Excel 2013 (x86)";
                    break;

                case "14.0":
                    _clientData.Is64bit = CheckIfExcelIs64Bit(myApplication);
                    _clientData.ExcelVersion = _clientData.Is64bit ? "Excel 2010 (x64)" : "Excel 2010 (x86)";
                    break;

                case "12.0":
                    _clientData.ExcelVersion = "Excel 2007";
                    DisableColoringAndSetNotifyText();
                    break;

                case "11.0":
                    _clientData.ExcelVersion = "Excel 2003";
                    DisableColoringAndSetNotifyText();
                    break;

                case "10.0":
                    _clientData.ExcelVersion = "Excel 2002";
                    DisableColoringAndSetNotifyText();
                    break;

                case "9.0":
                    _clientData.ExcelVersion = "Excel 2000";
                    DisableColoringAndSetNotifyText();
                    break;

                case "8.0":
                    _clientData.ExcelVersion = "Excel 97";
                    DisableColoringAndSetNotifyText();
                    break;

                case "7.0":
                    _clientData.ExcelVersion = "Excel 95";
                    DisableColoringAndSetNotifyText();
                    break;

                default:
                    _clientData.ExcelVersion = "Unknown";
                    break;
            }
            _jalnoTix.Info($"XLL: Excel version: {_clientData.ExcelVersion}");
            _jalnoTix.Info($"XLL: Operating system: {_clientData.OS}");
        }

        private bool CheckIfExcelIs64Bit(Application application)
        {
            try
            {
                // The size of the boxed pointer value decides the result: 8 bytes means 64-bit. A
                // 4-byte size, or any exception, returns false.
                if (Marshal.SizeOf(application.HinstancePtr) == 8) return true;
            }
            catch (Exception e)
            {
                _jalnoTix.Exception("XLL: Unable to determine if Excel is 32bit or 64bit", e);                
            }
            return false;
        }

        private void DisableColoringAndSetNotifyText()
        {
            _settingsHandler.UpdateAutoFit(false);
            _settingsHandler.UpdateMarkSubscriptionCells(false);
            _settingsHandler.UpdateBlink(false);
            // Turns off autofit, subscription-cell marking and blinking, and disables ribbon
            // coloring with a notice.
            _ribbonState.DisableColoringAndSetNotifyText("Some options are disabled in this version of Excel");
        }

        private void MyApplicationOnSheetChange(object sh, Range target)
        {
            // Registered ranges are filtered before logging or starting any task.
            if (IgnoreEventList.Contains(target)) return;

            _jalnoTix.Debug("EVENT: ApplicationOnSheetChange");

            //Run in separate task to handle rapid calls
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var pointer = _excelProxy.ConvertToRangePointer(target);
                    _excelEventListener.OnSheetChange(pointer);
                }
                catch (Exception exception)
                {
                    _jalnoTix.Exception(exception);
                }
            }).Wait(TimeSpan.FromMilliseconds(200));
        }

        private void MyApplicationOnSheetSelectionChange(object sh, Range target)
        {
            _jalnoTix.Debug("EVENT: AppplicationOnSheetSelectionChange");
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var rangePointer = _excelProxy.ConvertToRangePointer(target);
                    _excelEventListener.OnSheetSelectionChange(rangePointer);
                }
                catch (Exception exception)
                {
                    _jalnoTix.Exception(exception);
                }
            }).Wait(TimeSpan.FromMilliseconds(200));
        }

        private void myApplication_WorkbookBeforeClose(Workbook workbook, ref bool cancel)
        {
            // The cancel flag is not changed, so the close always proceeds.
            _excelEventListener.OnWorkbookBeforeClose();
        }

        private void MyApplicationOnWorkbookActivate(Workbook wb)
        {
            // If reading the name throws, "NA" is passed on, so the listener still runs and stores
            // "NA" as the active workbook name.
            var workbookName = "NA";

            try
            {
                workbookName = wb.Name;
            }
            catch (Exception e)
            {
                _jalnoTix.Exception(e);
            }
            _excelEventListener.OnWorkbookActivate(workbookName);
        }

        private void _myApplicationSheetActivate(object sheet)
        {
            _excelEventListener.OnSheetActivate();
        }

        private void MyApplicationOnWorkbookOpen(Workbook wb)
        {
            _excelEventListener.OnWorkbookOpen();
        }
    }
}
