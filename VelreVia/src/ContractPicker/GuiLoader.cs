/*
 * Opens the contract picker and request overview windows for the Excel add-in, and passes a
 * selected existing formula back into the picker for editing. Each Show method first checks that a
 * workbook is active, then starts a fresh thread that reads the current settings and hands them to
 * the picker. SelectedRequest checks the runtime type of the argument strings, switches the ribbon
 * into the matching edit mode, turns Excel date numbers into DateTime values with fallbacks, and
 * calls the picker's edit method. The login form's visibility events hide the picker and release
 * it again, so the two windows are not shown at once.
 */
using ContractPickerWpf;
using static ContractPickerWpf.ContractPicker;
using ContractPickerWpf.Windows.Preferences;
using JalnoTix.Interfaces;
using VelreVia.Authentication;
using VelreVia.Excel;
using VelreVia.Forecast;
using VelreVia.Funda;
using VelreVia.Ohlc;
using VelreVia.Quote;
using VelreVia.Requests;
using VelreVia.Ribbon;
using VelreVia.Spot;
using VelreVia.Trade;
using System;
using System.Linq;
using System.Threading;
using IDataAccessLayer;

namespace VelreVia.ContractPicker
{
    /// <summary>
    /// Coordinates the ribbon, the Excel proxy and the WPF picker; it holds no data of its own
    /// beyond the injected services and the thread references.
    /// </summary>
    public class GuiLoader : IGuiLoader, IDisposable
    {
        private readonly IRequestOverivew _requestOverivew;
        private readonly IContractPicker _contractPicker;
        private readonly IExcelProxy _excelProxy;
        private readonly ISettingsHandler _settingsHandler;
        private readonly IRibbonState _ribbonState;
        private readonly ILoginFormHandler _loginFormHandler;
        private readonly IRequestMetadata _metadataRequester;
        private readonly IJalnoTix _jalnoTix;
        

        /// <summary>
        /// The type last asked for by the Show* methods; each new thread is handed its own type.
        /// </summary>
        private ContractPickerWpf.ContractPicker.ContractPickerType _requestedContractPickerType;
        /// <summary>
        /// Assigned in the constructor but never locked anywhere in this class.
        /// </summary>
        private object _showContractPickerLock;
        /// <summary>
        /// Overwritten on every Show call, so only the most recent launch thread is referenced,
        /// while earlier threads keep running.
        /// </summary>
        private Thread _launchContractPickerThread;
        private Thread _launchRequestWindowThread;

        /// <summary>
        /// The login-form subscriptions made here last for the object's lifetime, because Dispose
        /// disposes only the picker and never unsubscribes them.
        /// </summary>
        public GuiLoader(
            IRequestOverivew requestOverivew,
            IContractPicker contractPicker,
            IExcelProxy excelProxy,
            ISettingsHandler settingsHandler,
            IRibbonState ribbonState,
            ILoginFormHandler loginFormHandler,
            IRequestMetadata metadataRequester,
            IJalnoTix jalnoTix)
        {
            _requestOverivew = requestOverivew;
            _contractPicker = contractPicker;
            _excelProxy = excelProxy;
            _settingsHandler = settingsHandler;
            _ribbonState = ribbonState;
            _loginFormHandler = loginFormHandler;
            _metadataRequester = metadataRequester;
            _jalnoTix = jalnoTix;

            // While the login form is visible the picker is hidden; once the form is hidden again,
            // StopHide lets the picker reappear.
            _loginFormHandler.OnVissible += _loginFormHandler_OnVissible;
            _loginFormHandler.OnHidden += _loginFormHandler_OnHidden;
            
            _showContractPickerLock = new object();
        }

        private void _loginFormHandler_OnHidden(object sender, EventArgs e)
        {
            _contractPicker.StopHide();
        }

        private void _loginFormHandler_OnVissible(object sender, EventArgs e)
        {
            _contractPicker.Hide();
        }

        public void ShowQuoteWindow()
        {
            // With no active workbook the contract picker buttons are disabled and the call
            // returns without logging or opening anything; the other Show methods follow the same
            // pattern.
            if (!_excelProxy.HasActiveWorkbook())
            {
                _ribbonState.DisableContractPickers();
                return;
            }
            _jalnoTix.Info("XLL: Show quote window requested");
            ShowContractPickerInNewThread(ContractPickerType.Quote);
        }

        public void ShowHistoryWindow()
        {
            if (!_excelProxy.HasActiveWorkbook())
            {
                _ribbonState.DisableContractPickers();
                return;
            }
            _jalnoTix.Info("XLL: Show history window requested");
            ShowContractPickerInNewThread(ContractPickerType.Ohlc);
        }
        public void ShowSpotWindow()
        {
            if (!_excelProxy.HasActiveWorkbook())
            {
                _ribbonState.DisableContractPickers();
                return;
            }
            _jalnoTix.Info("XLL: Show spot window requested");
            ShowContractPickerInNewThread(ContractPickerType.Spot);
        }

        public void ShowTradeWindow()
        {
            if (!_excelProxy.HasActiveWorkbook())
            {
                _ribbonState.DisableContractPickers();
                return;
            }
            _jalnoTix.Info("XLL: Show spot window requested");
            ShowContractPickerInNewThread(ContractPickerType.Trade);
        }

        public void ShowFundaWindow()
        {
            if (!_excelProxy.HasActiveWorkbook())
            {
                _ribbonState.DisableContractPickers();
                return;
            }
            _jalnoTix.Info("XLL: Show funda window requested");
            ShowContractPickerInNewThread(ContractPickerType.Funda);
        }
        

        /// <summary>
        /// The caller returns at once and the window is opened on a separate thread; the type is
        /// captured in the lambda, so a later call that overwrites the field does not change what
        /// this thread shows.
        /// </summary>
        private void ShowContractPickerInNewThread(ContractPickerWpf.ContractPicker.ContractPickerType contractPickerType)
        {
            _requestedContractPickerType = contractPickerType;
            _launchContractPickerThread = new Thread(() => ShowContractPicker(contractPickerType));
            _launchContractPickerThread.Start();
        }

        private void ShowContractPicker(ContractPickerWpf.ContractPicker.ContractPickerType contractPickerType)
        {
            _jalnoTix.Info("XLL: Showing contract picker for " + contractPickerType.ToString());
            // Settings are read on every launch, so preference changes made between two openings
            // are passed to the picker.
            var sendConfigToArgs = convertSolrimexSettingsToPreferenceCustomEventArgs(_settingsHandler.GetSettings());
            _contractPicker.Show(contractPickerType, sendConfigToArgs);
        }
        

        public void ShowRequestOverviewWindow()
        {
            if (!_excelProxy.HasActiveWorkbook())
            {
                _ribbonState.DisableContractPickers();
                return;
            }
            _jalnoTix.Info("XLL: Show request overview");
            ShowRequestOverviewInNewThread();
        }

        private void ShowRequestOverviewInNewThread()
        {
            // The same pattern as the picker launch: each call starts a new thread and replaces
            // the stored reference.
            _launchRequestWindowThread = new Thread(ShowRequestWindow);
            _launchRequestWindowThread.Start();
        }

        private void ShowRequestWindow()
        {
            _jalnoTix.Info("XLL: Showing Request overview window");
            _requestOverivew.Show();
        }

        /// <summary>
        /// Copies seven settings, in this order, into the preferences event arguments expected by
        /// the WPF picker.
        /// </summary>
        private PreferenceCustomEventArgs convertSolrimexSettingsToPreferenceCustomEventArgs(SolrimexSettings solrimexSettings)
        {
            return new ContractPickerWpf.Windows.Preferences.PreferenceCustomEventArgs(
                solrimexSettings.Autofit,
                solrimexSettings.MarkSubscriptionCells,
                solrimexSettings.BlinkOnUpdate,
                solrimexSettings.BlinkColor,
                solrimexSettings.LogToFile,
                solrimexSettings.TortatiaSymbols,
                solrimexSettings.Liquidity);
        }

        /// <summary>
        /// Dispatches on the runtime type of the argument strings; if none of the listed types
        /// match, neither the ribbon nor the picker is touched. In each branch the ribbon is
        /// switched before the editor is opened.
        /// </summary>
        public void SelectedRequest(int requestId, ArgumentValueStrings argumentValueStrings)
        {
            if (argumentValueStrings is QuoteArgumentValueStrings)
            {
                _ribbonState.QuoteEdit();
                var quoteArgs = (QuoteArgumentValueStrings) argumentValueStrings;
                _contractPicker.EditExistingQuoteFormula(quoteArgs.Symbols, quoteArgs.Fields, requestId);
            }
            else if (argumentValueStrings is OhlcArgumentValueStrings)
            {
                _ribbonState.HistoryEdit();
                OhlcArgumentValueStrings ohlcArgs = (OhlcArgumentValueStrings) argumentValueStrings;
                DateTime fromTime;
                DateTime? toTime = null;//workaround. When selecting a minute bar like "Daily", the "To date" column is set to empty string. When parsing it to a nullable double
                                        //you get a null value.
                try
                {
                    // Date strings hold Excel OLE Automation day numbers, so "2.5" means noon two
                    // days after the base date. A null or unparsable FromDate throws, and the
                    // catch below falls back to the fixed default start.
                    fromTime = DateTime.FromOADate(double.Parse(ohlcArgs.FromDate));
                }
                catch (Exception)
                {
                    fromTime = new DateTime(1990, 1, 1);
                }
                try
                {
                    // Without this guard double.Parse would throw on null; the catch would still
                    // give a null end time.
                    if (ohlcArgs.ToDate != null)
                    {
                        // A non-numeric ToDate is caught below and leaves the end open (null), so
                        // the editor opens with no end date.
                        toTime = DateTime.FromOADate(double.Parse(ohlcArgs.ToDate));
                    }
                
                }
                catch (Exception)
                {
                    toTime = null;
                }
                _contractPicker.EditExistingHistoryFormula(ohlcArgs.Symbol, ohlcArgs.Fields, fromTime, toTime, ohlcArgs.SortOrder, ohlcArgs.MissingValuesModel, requestId, ohlcArgs.GlueRelative);
            }
            else if (argumentValueStrings is SpotArgumentValueStrings)
            {
                _ribbonState.SpotEdit();
                var spotArgs = (SpotArgumentValueStrings) argumentValueStrings;

                // The default start is set before parsing, so a null FromDate skips the parse and
                // keeps it, and a failed parse restores it in the catch.
                var fromTime = new DateTime(1990, 1, 1);
                DateTime? toTime = null;
                try
                {
                    if (spotArgs.FromDate != null) fromTime = DateTime.FromOADate(double.Parse(spotArgs.FromDate));
                }
                catch (Exception)
                {
                    fromTime = new DateTime(1990, 1, 1);
                }

                try
                {
                    if (spotArgs.ToDate != null) toTime = DateTime.FromOADate(double.Parse(spotArgs.ToDate));
                }
                catch (Exception)
                {
                    toTime = null;
                }

                _contractPicker.EditExistingSpotFormula(spotArgs.SpotName, spotArgs.Fields, fromTime, toTime, spotArgs.SortOrder, spotArgs.Denomination, requestId);
            }
            else if (argumentValueStrings is TradeArgumentValueStrings)
            {
                _ribbonState.TradeEdit();
                var tradeArgs = (TradeArgumentValueStrings) argumentValueStrings;
                // The trade start is passed through as it stands, with no date conversion, unlike
                // the end date below.
                var from = tradeArgs.From;

                DateTime? toTime;
                try
                {
                    // There is no null guard here; a null or non-numeric ToDate throws, and the
                    // catch turns it into an open end.
                    toTime = DateTime.FromOADate(double.Parse(tradeArgs.ToDate));
                }
                catch (Exception)
                {
                    toTime = null;
                }

                _contractPicker.EditExistingTradeFormula(tradeArgs.Symbol, tradeArgs.Fields, from, toTime, tradeArgs.SortOrder, requestId, tradeArgs.GlueRelative);
            }
            else if (argumentValueStrings is FundaArgumentValueStrings)
            {
                _ribbonState.FundaEdit();
                var fundaArgs = (FundaArgumentValueStrings) argumentValueStrings;
                // The same defaults as the spot branch: the fixed start and an open end whenever a
                // value is null or fails to parse.
                var fromTime = new DateTime(1990, 1, 1);
                DateTime? toTime = null;

                try
                {
                    if (fundaArgs.FromDate != null) fromTime = DateTime.FromOADate(double.Parse(fundaArgs.FromDate));
                }
                catch (Exception)
                {
                    fromTime = new DateTime(1990, 1, 1);
                }

                try
                {
                    if (fundaArgs.ToDate != null) toTime = DateTime.FromOADate(double.Parse(fundaArgs.ToDate));
                }
                catch (Exception)
                {
                    toTime = null;
                }

                _contractPicker.EditExistingFundaFormula(fundaArgs.Symbol, fundaArgs.Fields, fromTime, toTime, fundaArgs.SortOrder, requestId);
            }
            else if (argumentValueStrings is ForecastArgumentValueStrings)
            {
                _ribbonState.FundaEdit();
                var forecastArgs = (ForecastArgumentValueStrings) argumentValueStrings;
                // The length stays null unless the text is a valid integer; for example "12" gives
                // 12, while "", null or "abc" give null.
                int? forecastLength = null;
                int parseLenth;
                if(!string.IsNullOrEmpty(forecastArgs.ForecastLength)){
                    {
                        if (int.TryParse(forecastArgs.ForecastLength, out parseLenth))
                        {
                            forecastLength = parseLenth;
                        }
                    }
                }
                
                _contractPicker.EditExistingFundaForecastFormula(forecastArgs.Symbol, forecastArgs.Fields, forecastArgs.SortOrder, requestId, forecastLength);
            }
        }

        /// <summary>
        /// Clearing the selection takes the ribbon out of every edit mode and tells the picker no
        /// formula is being edited.
        /// </summary>
        public void NoRequestsSelected()
        {
            _ribbonState.NoEdit();
            _contractPicker.NoRequestsSelected();
        }

        /// <summary>
        /// Passes the host window handle on to the picker unchanged.
        /// </summary>
        public void SetOwnerProcess(IntPtr ownerWindowHandle)
        {
            _contractPicker.SetOwnerProcess(ownerWindowHandle);
        }

        public void HideMainWindow()
        {
            _contractPicker.Hide();
        }

        public void GetMetadataAfterReconnect()
        {
            _contractPicker.GetMetadataAfterReconnect();
        }

        /// <summary>
        /// Only the picker is disposed; the running threads and the event subscriptions made in the
        /// constructor are left as they are.
        /// </summary>
        public void Dispose()
        {
            _contractPicker.Dispose();
        }
    }
}
