/*
 * Backs an Excel-DNA ribbon: Excel calls these public methods by name to load the ribbon, to ask
 * for enabled, visible, label and toggle states, and to handle clicks. RibbonOnLoad resolves the
 * services through NinjectMapper and subscribes to ribbon state and settings changes; both events
 * call Invalidate, so Excel asks every getter again. A click opens a window through the GUI
 * loader, writes a setting through the settings handler, or starts refresh or stop work on a
 * background task. Pausing passes one flag to the settings, the event listener, the table buffer
 * and the data dispatcher.
 */
#region

using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelDna.Integration.CustomUI;
using IDataAccessLayer;
using JalnoTix.Interfaces;
using VelreVia.Annotations;
using VelreVia.ContractPicker;
using VelreVia.Excel;
using VelreVia.Properties;
using VelreVia.Requests;
using VelreVia.TableBuffer;
using SOLRIMEX.GlobalSettings;
using SOLRIMEX.ServiceLayer;
using Environment = System.Environment;
using NinjectMapper = CompositionRoot.NinjectMapper;

#endregion

namespace VelreVia.Ribbon
{
    [ComVisible(true)]
    [UsedImplicitly]
    public class TortatiaRibbon : ExcelRibbon
    {
        private IRibbonUI _ribbonUi;
        private IRibbonState _ribbonState;
        private ISettingsHandler _settingsHandler;
        private IJalnoTix _jalnoTix;
        private IExcelEventListenerProxy _excelEventListenerProxy;
        private IGlobalSOLRIMEXSettings _globalSOLRIMEXSettings;
        /// <summary>
        /// Counts failed Invalidate attempts made after settings changes; once it passes 30, it is
        /// set back to zero when the error is logged.
        /// </summary>
        private int _retryInvalidateCounter;

        [UsedImplicitly]
        public void RibbonOnLoad(IRibbonUI ribbonUi)
        {
            // If the .NET check fails, nothing is resolved or subscribed and the ribbon UI is not
            // stored.
            if (!DotNetChecker.Is451Installed())
            {
                return;
            }

            _globalSOLRIMEXSettings = NinjectMapper.ResolveDependency<IGlobalSOLRIMEXSettings>();
            _ribbonState = NinjectMapper.ResolveDependency<IRibbonState>();
            // Both event subscriptions last as long as this object, and each handler ends in an
            // Invalidate call.
            _ribbonState.StateChanged += RibbonStateOnStateChanged;
            _settingsHandler = NinjectMapper.ResolveDependency<ISettingsHandler>();
            _settingsHandler.SettingsChanged += _settingsHandler_SettingsChanged;

            _jalnoTix = NinjectMapper.ResolveDependency<IJalnoTix>();
            _excelEventListenerProxy = NinjectMapper.ResolveDependency<IExcelEventListenerProxy>();

            _ribbonUi = ribbonUi;
            // A saved PauseAll is applied again at load by calling TogglePauseAll with a null
            // control. The listener, buffer and dispatcher then start paused, and the setting is
            // written back with the same value.
            if (_settingsHandler.GetSettings().PauseAll)
            {
                TogglePauseAll(null, true);
            }
        }

        #region [Events and actions based on event]

        private void RibbonStateOnStateChanged([NotNull] object sender, [NotNull] EventArgs eventArgs)
        {
            try
            {
                // Invalidate makes Excel call all the get callbacks again, so enabled states and
                // texts follow the ribbon state; a failure here is only logged, with no retry.
                _ribbonUi.Invalidate();
            }
            catch (Exception e)
            {
                _jalnoTix.Exception(e);
            }
        }

        private void _settingsHandler_SettingsChanged(object sender, EventArgs e)
        {
            try
            {
                _ribbonUi.Invalidate();
            }
            catch (Exception ex)
            {
                // Each failure raises the counter; on the 31st failure in a row the counter
                // resets, the exception is logged once, and retrying stops.
                _retryInvalidateCounter++;

                if (_retryInvalidateCounter > 30)
                {
                    _retryInvalidateCounter = 0;
                    _jalnoTix.Exception("XLL: Error when calling ribbon.Invalidate. Failed with exception", ex);
                    return;
                }
                // Joining the current thread can never finish, so this simply blocks the calling
                // thread for 100 ms before the handler calls itself again.
                Thread.CurrentThread.Join(100);
                _settingsHandler_SettingsChanged(sender, e);
            }
        }
        #endregion

        #region [Ribbon Dropdowns]
        /// <summary>
        ///     Start a picker
        /// </summary>
        /// <param name="control">The referered ribbon control</param>

        [UsedImplicitly]
        public void LaunchContractPicker(IRibbonControl control)
        {
            _jalnoTix.Debug("XLL: Quote ribbon ButtonUpdate clicked");
            // The GUI loader is resolved on each click before the quote window opens; the other
            // picker launchers below follow the same pattern for their windows.
            var guiLoader = NinjectMapper.ResolveDependency<IGuiLoader>();
            guiLoader.ShowQuoteWindow();
        }

        public void OpenLogFolder(IRibbonControl control)
        {
            // Opens Explorer on the Logs folder under the roaming application data folder; the log
            // path getters below build the same path.
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var logFolder = appDataFolder + "\\Tortatia\\SOLRIMEX\\Logs\\";
            Process.Start("Explorer.exe", logFolder);
        }

        [UsedImplicitly]
        public void LaunchHistoryPicker(IRibbonControl control)
        {
            var guiLoader = NinjectMapper.ResolveDependency<IGuiLoader>();
            guiLoader.ShowHistoryWindow();
        }

        [UsedImplicitly]
        public void LaunchSpotPicker(IRibbonControl control)
        {
            var guiLoader = NinjectMapper.ResolveDependency<IGuiLoader>();
            guiLoader.ShowSpotWindow();
        }

        [UsedImplicitly]
        public void LaunchFundaPicker(IRibbonControl control)
        {
            var guiLoader = NinjectMapper.ResolveDependency<IGuiLoader>();
            guiLoader.ShowFundaWindow();
        }


        [UsedImplicitly]
        public void LaunchTradePicker(IRibbonControl control)
        {
            var guiLoader = NinjectMapper.ResolveDependency<IGuiLoader>();
            guiLoader.ShowTradeWindow();
        }
        #endregion


        #region [Get enabled state of ribbon buttons]
        /// <summary>
        ///     Gets if the Quote button should be enabled
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <returns>True for enabled</returns>
        [UsedImplicitly]
        public bool GetEnabledStateQuote(IRibbonControl control)
        {
            // Enabled states come entirely from the ribbon state service, and Excel asks for them
            // again after each Invalidate.
            return _ribbonState.IsQuoteEnabled();
        }

        /// <summary>
        ///     Gets if the history button should be enabled
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <returns>True for enabled</returns>
        [UsedImplicitly]
        public bool GetEnabledStateHistory(IRibbonControl control)
        {
            return _ribbonState.IsHistoryEnabled();
        }

        /// <summary>
        ///     Gets if the spot button should be enabled
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <returns>True for enabled</returns>
        [UsedImplicitly]
        public bool GetEnabledStateSpot(IRibbonControl control)
        {
            return _ribbonState.IsSpotEnabled();
        }

        /// <summary>
        ///     Gets if the funda button should be enabled
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <returns>True for enabled</returns>
        [UsedImplicitly]
        public bool GetEnabledStateFunda(IRibbonControl control)
        {
            return _ribbonState.IsFundaEnabled();
        }

        /// <summary>
        ///     Gets if the trade button should be enabled
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <returns>True for enabled</returns>
        [UsedImplicitly]
        public bool GetEnabledStateTrade(IRibbonControl control)
        {
            return _ribbonState.IsTradeEnabled();
        }

        public bool GetEnabledStateVisual(IRibbonControl control)
        {
            return _ribbonState.IsVisualEnabled();
        }

        #endregion

        [UsedImplicitly]
        public void LaunchRequestOverview(IRibbonControl control)
        {
            var guiLoader = NinjectMapper.ResolveDependency<IGuiLoader>();
            guiLoader.ShowRequestOverviewWindow();
        }

        /// <summary>
        ///     Enables buttons for force and stop if selector cell is positioned inside an excel request.
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <returns>True for enabled</returns>
        [UsedImplicitly]
        public bool GetEnabledForceButtons(IRibbonControl control)
        {
            return _ribbonState.IsForceButtonEnabled();
        }

        /// <summary>
        ///     Enables the Force refresh all button
        /// </summary>
        [UsedImplicitly]
        public bool GetEnabledForceRefreshAll(IRibbonControl control)
        {
            // Refresh all stays enabled in every state.
            return true;
        }

        /// <summary>
        ///     Forces one excel request to update
        /// </summary>
        [UsedImplicitly]
        public void ForceUpdate(IRibbonControl control)
        {
            // The work runs on a thread-pool task so the ribbon click returns at once; the
            // subscription handler is resolved inside the task.
            Task.Factory.StartNew(() =>
            {
                NinjectMapper.ResolveDependency<ISubscriptionHandler>().ForceRefreshOfSelectedRequest();
            });
        }

        [UsedImplicitly]
        public void ForceRefreshAll(IRibbonControl control)
        {
            Task.Factory.StartNew(() =>
            {
                NinjectMapper.ResolveDependency<ISubscriptionHandler>().ForceRefreshAllRequests();
            });
        }

        [UsedImplicitly]
        public void StopRequest(IRibbonControl control)
        {
            Task.Factory.StartNew(() =>
            {
                // Stops the selected request's subscription in the background, like ForceUpdate.
                NinjectMapper.ResolveDependency<ISubscriptionHandler>().StopSelectedSubscription();
            });
        }

        /// <summary>
        ///     Gets if the BlinkOnUpdate button should be enabled
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <returns>True for enabled</returns>
        [UsedImplicitly]
        public bool GetDefaultValueForBlinkOnUpdate(IRibbonControl control)
        {
            // Toggle buttons read their pressed state from the saved settings each time Excel
            // asks. The toggle handlers write back through the settings handler, whose
            // SettingsChanged event, when raised, invalidates the ribbon.
            return _settingsHandler.GetSettings().BlinkOnUpdate;
        }

        /// <summary>
        ///     Toggles the blink setting on or off.
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <param name="pressed">True when toggle button are clicked.</param>
        [UsedImplicitly]
        public void ToggleBlinkOnUpdate([NotNull] IRibbonControl control, bool pressed)
        {
            _settingsHandler.UpdateBlink(pressed);
        }

        [UsedImplicitly]
        public void ToggleAutofit(IRibbonControl control, bool pressed)
        {
            _settingsHandler.UpdateAutoFit(pressed);
        }

        [UsedImplicitly]
        public bool GetDefualtValueForAutofit(IRibbonControl control)
        {
            return _settingsHandler.GetSettings().Autofit;
        }

        [UsedImplicitly]
        public void ToggleMarkSubscriptionCells([NotNull] IRibbonControl control, bool pressed)
        {
            _settingsHandler.UpdateMarkSubscriptionCells(pressed);
        }

        [UsedImplicitly]
        public bool GetDefualtValueForMarkSubscriptionCells(IRibbonControl control)
        {
            return _settingsHandler.GetSettings().MarkSubscriptionCells;
        }

        [UsedImplicitly]
        public void TogglePauseAll(IRibbonControl control, bool pressed)
        {
            // The order is: save the setting, then pause or resume the event listener, the table
            // buffer and the data dispatcher with the same flag.
            _settingsHandler.UpdatePauseAll(pressed);
            _excelEventListenerProxy.PauseAll(pressed);
            NinjectMapper.ResolveDependency<ITableBufferHandler>().Pause(pressed);
            var dataDispatcher = NinjectMapper.ResolveDependency<IDataDispatcher>();
            if (pressed)
            {
                dataDispatcher.Pause();
            }
            else
            {
                dataDispatcher.Resume();
            }

            // All requests are force-refreshed on a background task only on resume; pausing
            // triggers no refresh.
            if (!pressed)
            {
                Task.Factory.StartNew(() =>
                {
                    NinjectMapper.ResolveDependency<ISubscriptionHandler>().ForceRefreshAllRequests();
                });
            }
        }

        [UsedImplicitly]
        public bool GetDefualtValueForPauseAll(IRibbonControl control)
        {
            return _settingsHandler.GetSettings().PauseAll;
        }

        /// <summary>
        ///     Gets the color combobox index.
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <returns>color index.</returns>
        [UsedImplicitly]
        public int GetSelectedColorIndex(IRibbonControl control)
        {
            // Maps the saved blink color name to a combobox index: Red 0, Yellow 1, Orange 2,
            // RoyalBlue 3. Any other name falls back to 0, the same as Red, and the settings are
            // read again for each comparison.
            if (_settingsHandler.GetSettings().BlinkColor.Name == "Red")
            {
                return 0;
            }
            else if (_settingsHandler.GetSettings().BlinkColor.Name == "Yellow")
            {
                return 1;
            }
            else if (_settingsHandler.GetSettings().BlinkColor.Name == "Orange")
            {
                return 2;
            }
            else if (_settingsHandler.GetSettings().BlinkColor.Name == "RoyalBlue")
            {
                return 3;
            }

            return 0;
        }

        /// <summary>
        ///     Gets the formatted version number.
        /// </summary>
        /// <param name="control">The state of the ribbon button</param>
        /// <returns>The formatted version number as a string.</returns>
        [UsedImplicitly]
        public string GetVersionLabel(IRibbonControl control)
        {
            // Shows the executing assembly's version, as "Version: " followed by its dotted
            // version numbers.
            var assemblyName = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
            return "Version: " + assemblyName.Version;
        }

        [UsedImplicitly]
        public string GetLogFolderPath(IRibbonControl control)
        {
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return appDataFolder + "\\Tortatia\\SOLRIMEX\\Logs\\";
        }

        [UsedImplicitly]
        public string GetLogFolderPathFirstHalf(IRibbonControl control)
        {
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var logFolder = appDataFolder + "\\Tortatia\\SOLRIMEX\\Logs\\";
            // The path is split at half its length by integer division, so an odd length puts the
            // extra character in the second half; a 41-character path gives 20 characters here and
            // 21 in the second getter.
            var midIndex = logFolder.Length / 2;
            return "Log file: " + logFolder.Substring(0, midIndex);
        }

        [UsedImplicitly]
        public string GetLogFolderPathSecondHalf(IRibbonControl control)
        {
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var logFolder = appDataFolder + "\\Tortatia\\SOLRIMEX\\Logs\\";
            var midIndex = logFolder.Length / 2;
            // The leading spaces pad the second label line, and the Substring takes everything
            // from midIndex to the end of the path.
            return "          " + logFolder.Substring(midIndex, logFolder.Length - midIndex);
        }

        [UsedImplicitly]
        public string GetNotifyText(IRibbonControl control)
        {
            // Notification texts come straight from the ribbon state service.
            return _ribbonState.GetNotifyText();
        }

        [UsedImplicitly]
        public string GetSlowPwerformcaNotifyText(IRibbonControl control)
        {
            return _ribbonState.GetSlowPerformanceNotifyTxt();
        }

        [UsedImplicitly]
        public string GetUserName(IRibbonControl control)
        {
            return _settingsHandler.GetCurrentUsername();
        }

        [UsedImplicitly]
        public bool GetVisibleStatusButton(IRibbonControl control)
        {
            // The settings handler decides whether the status button is visible; update and
            // environment visibility come from the ribbon state.
            return _settingsHandler.IsRequestOverviewAvailable();
        }

        [UsedImplicitly]
        public bool GetVisibleUpdateButton(IRibbonControl control)
        {
            return _ribbonState.IsUpdateAvailable();
        }

        public bool GetVisibleEnvironment(IRibbonControl control)
        {
            return _ribbonState.GetShowEnvironmentChooser();
        }

        public string OnEnvironmentGetSelectedItemId(IRibbonControl control)
        {
            // The stored value is returned only when it is "production" or "staging"; an empty or
            // any other stored value selects "production".
            if (!string.IsNullOrEmpty(Settings.Default.Environment))
            {
                if (Settings.Default.Environment == "production" || Settings.Default.Environment == "staging")
                {
                    return Settings.Default.Environment;
                }

                return "production";
            }

            return "production";
        }

        public void OnEnvironmentSelectionChanged(IRibbonControl control, string selectedId, int selectedIndex)
        {
            var filePath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;

            // The selected id is saved to the user settings as given, and the user is asked to
            // restart Excel for it to apply.
            Settings.Default.Environment = selectedId;
            Settings.Default.Save();
            MessageBox.Show("Please restart Excel to use the new Environment setting.");
        }

        [UsedImplicitly]
        public void LaunchUpdate(IRibbonControl control)
        {
            var result = MessageBox.Show("A new version of Tortatia SOLRIMEX is available. Do you want to update to the latest version now?",
                "New version available",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Asterisk,
                MessageBoxDefaultButton.Button1);

            // Only a Yes answer starts the update; the download and launch run on a background
            // task.
            if (result == DialogResult.Yes)
            {
                Task.Factory.StartNew(() =>
                {
                    var clientData = NinjectMapper.ResolveDependency<IClientData>();
                    using (var client = new WebClient())
                    {
                        FileInfo fi;
                        // Both installer variants are saved under the same file name, resolved
                        // against the current working directory; the 64-bit flag from client data
                        // only chooses which one is downloaded.
                        if (clientData.Is64bit)
                        {
                            fi = new FileInfo("SolrimexInstaller.xll");
                            client.DownloadFile("ftp://ftp.downloads.example/solrimex/SolrimexInstaller64.xll", fi.FullName);
                        }
                        else
                        {
                            fi = new FileInfo("SolrimexInstaller.xll");
                            client.DownloadFile("ftp://ftp.downloads.example/solrimex/SolrimexInstaller.xll", fi.FullName);
                        }
                        // The downloaded file is then started through the shell, which opens it
                        // with the program registered for its file type.
                        Process.Start(fi.FullName);
                        return;
                    }
                });
            }
        }
    }
}
