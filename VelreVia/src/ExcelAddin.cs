/*
 * Loads an Excel-DNA add-in and exposes its streaming worksheet functions. AutoOpen runs one fixed
 * sequence: it checks the .NET version, resolves the logger and global settings, and picks the
 * server URL by environment. It then registers a COM add-in for shutdown, writes or refreshes the
 * log configuration, initializes the container and logger, and forces TLS 1.2. After that it hooks
 * sheet activation, starts a background version check and waits for login to fetch roles. Each
 * step overwrites a shared static status string, which TortatiaStatus returns and the failure
 * message shows. ExcelMonitor maps cell paths to request ids and resolves them to subscriptions
 * and requests, FormulaBuilder writes formula text, and TortatiaFunctions turns each formula call
 * into an observable stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ContractPickerWpf;
using ExcelDna.Integration;
using IDataAccessLayer;
using JalnoTix.Interfaces;
using VelreVia.Authentication;
using VelreVia.ContractPicker;
using VelreVia.Excel;
using VelreVia.Observables;
using VelreVia.Requests;
using VelreVia.Ribbon;
using SOLRIMEX.GlobalSettings;
using SOLRIMEX.ServiceLayer.Annotations;
using NinjectMapper = CompositionRoot.NinjectMapper;
using ErrorEventArgs = JalnoTix.Interfaces.ErrorEventArgs;


namespace VelreVia
{
    /// <summary>
    /// Excel-DNA calls AutoOpen when the add-in loads and AutoClose when it unloads. The static
    /// fields are shared with the static entry points OverrideOnSheet and
    /// LaunchContractPickerExcel2003, which Excel calls without an instance.
    /// </summary>
    public class ExcelAddin : IExcelAddIn
    {
        /// <summary>
        /// Set in AutoOpen before OverrideOnSheet is registered with Excel, so sheet activation
        /// never reaches it unset during a normal load. AutoClose or ExcelClosing sets it back to
        /// null.
        /// </summary>
        private static IExcelProxy ExcelProxy;
        /// <summary>
        /// Null until AutoOpen resolves it, and it stays null if the .NET check makes AutoOpen
        /// return early.
        /// </summary>
        private static IJalnoTix JalnoTix;
        private ILoginFormHandler _ILoginFormHandler;

        /// <summary>
        /// Holds only the most recent step message. Each call to LogAddinLoadingStatus replaces it
        /// rather than appending.
        /// </summary>
        private static string _addinLoadingStatus = "";

        public static void LogAddinLoadingStatus(string message)
        {
            _addinLoadingStatus = message;
        }

        /// <summary>
        /// Read by the TortatiaStatus worksheet function, so a user can see in a cell the last step
        /// AutoOpen reached.
        /// </summary>
        public static string GetLoadingAddinStatus()
        {
            return ExcelAddin._addinLoadingStatus;
        }

        public void AutoOpen()
        {
            try
            {
                // Raises the pool's minimum worker and I/O completion thread counts to 200 each,
                // so up to 200 threads start on demand without the pool's gradual injection delay.
                ThreadPool.SetMinThreads(200, 200);
                // Excel-DNA calls this for exceptions that escape a registered function. The text
                // is logged as a warning, and the returned exception text is what Excel receives
                // as the result.
                ExcelIntegration.RegisterUnhandledExceptionHandler(delegate (object ex) {
                    JalnoTix.Warning("XLL: An unhandled exception has occured: " + (ex == null ? null : ex.ToString()));
                    return ex.ToString();
                });

                // Returns before any other setup, so the logger, the static proxy and all
                // registrations are left unset; AutoClose passes over the null logger and proxy.
                if (!DotNetChecker.Is451Installed())
                {
                    MessageBox.Show("Tortatia SOLRIMEX requires .NET Framework 4.5.1 or later to run.", "Missing .NET Framework",
                        MessageBoxButtons.OK);
                    return;
                }

                // From here on, every step records a status first, so a failure message can show
                // how far loading got.
                LogAddinLoadingStatus("AutoOpen started");

                // The error event is hooked before JalnoTix.Initialize further down, so any error
                // the logger reports while initializing already reaches logger_ErrorOccured.
                JalnoTix = NinjectMapper.ResolveDependency<IJalnoTix>();
                LogAddinLoadingStatus("Logger resolved");
                JalnoTix.ErrorOccured += logger_ErrorOccured;
                LogAddinLoadingStatus("Logger resolved with error event");
                // Environment comes from user settings and is compared case-insensitively. For
                // example, "Staging" lowercases to "staging" and selects the _Staging app-setting
                // key, while null, empty or any other value selects the default key.
                IGlobalSOLRIMEXSettings globalSOLRIMEXSettings = NinjectMapper.ResolveDependency<IGlobalSOLRIMEXSettings>();
                globalSOLRIMEXSettings.Environment = VelreVia.Properties.Settings.Default.Environment;
                if (!string.IsNullOrEmpty(globalSOLRIMEXSettings.Environment) && globalSOLRIMEXSettings.Environment.ToLower() == "staging")
                {
                    globalSOLRIMEXSettings.ServerURL = ConfigurationManager.AppSettings["DataAccessLayerTortatiaDataProviderUri_Staging"];
                }
                else
                {
                    globalSOLRIMEXSettings.ServerURL = ConfigurationManager.AppSettings["DataAccessLayerTortatiaDataProviderUri"];
                }
                // Wires up the COM add-in whose ExcelClosing event disposes the proxy and
                // container when Excel shuts down.
                AddComAddinReference();
                LogAddinLoadingStatus("Added reference to ComAddin");
                // Two folders under the roaming application data folder: one holds the logger
                // configuration, the other the log output files.
                var logPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\LogConfiguration\";
                var logFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Tortatia\SOLRIMEX\Logs\";
                LogAddinLoadingStatus("Log folder path set");
                if (!Directory.Exists(logPath))
                {
                    LogAddinLoadingStatus("Creating folder for log configuration");
                    Directory.CreateDirectory(logPath);
                    LogAddinLoadingStatus("Folder for log configuration creaded");
                }

                if (!Directory.Exists(logFilePath))
                {
                    LogAddinLoadingStatus("Creating folder for log configuration");
                    Directory.CreateDirectory(logFilePath);
                    LogAddinLoadingStatus("Folder for log configuration creaded");
                }

                // The configuration file name and the output file name that the configuration's
                // file connection points to.
                var logFile = logPath + "logToFile.sic";
                var logOutPutFile = logFilePath + "log.sil";

                LogAddinLoadingStatus("Log files path set");

                // Written only when the file is missing, so an existing file and any edits to its
                // other lines are kept. Connections sends output both to a pipe and to a file
                // rotated daily with up to 8 parts. The Enabled placeholder is overwritten right
                // after.
                if (!File.Exists(logFile))
                {
                    LogAddinLoadingStatus("Building log configuration file");
                    using (var tw = File.CreateText(logFile))
                    {
                        tw.WriteLine("AppName = SOLRIMEX");
                        tw.WriteLine("Connections = pipe(reconnect=\"true\", backlog.enabled=\"true\", backlog.flushon=\"debug\", backlog.keepopen=\"true\"), file(filename=" + logOutPutFile + ", maxparts=\"8\", append=\"true\", rotate=\"daily\")");
                        tw.WriteLine("DefaultLevel = Debug");
                        tw.WriteLine("Enabled = [enabled_set_at_runtime]");
                        tw.WriteLine("Level = Debug");
                        tw.WriteLine("SessionDefaults.Color = 0x80FF00");
                        tw.Close();
                    }
                    LogAddinLoadingStatus("Log configuration file creaed");
                }

                LogAddinLoadingStatus("Reading configuration file");
                var configurationText = File.ReadAllText(logFile);
                LogAddinLoadingStatus("Configuration file loaded. Setting enabled in configuration file");
                // The Enabled line takes the user's LogToFile setting on every load, so a choice
                // made in the preferences reaches the logger at the next start.
                configurationText = Regex.Replace(configurationText, @"^Enabled = [^\r\n]*", "Enabled = " + VelreVia.Properties.Settings.Default.LogToFile, RegexOptions.Multiline);
                // In Multiline mode ^ matches at every line start, and [^\r\n]* takes the rest of
                // that line, so whatever value Enabled had is replaced by the string form of
                // LogToFile. If the file has no such line, the text is saved unchanged.
                LogAddinLoadingStatus("Saving configuration file");
                File.WriteAllText(logFile, configurationText);

                LogAddinLoadingStatus("Initializing NinjectMapper");
                // The container is initialized only after the configuration file exists, and the
                // logger is then initialized from that file's path.
                NinjectMapper.Initialize();
                LogAddinLoadingStatus("Initializing logger");
                JalnoTix.Initialize(logFile);
                LogAddinLoadingStatus("Writing to log");
                JalnoTix.Info("---------------------SOLRIMEX add-in activated--------------------");
                // The running assembly version is logged here and later compared against the
                // latest server version.
                var assemblyName = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
                JalnoTix.Info("Version:  " + assemblyName.Version);

                LogAddinLoadingStatus("Resolving Excel Proxy");
                ExcelProxy = NinjectMapper.ResolveDependency<IExcelProxy>();
                JalnoTix.Info("XLL: NinjectMapper initialized");
                // The assignment replaces the whole protocol set with TLS 1.2 alone for
                // ServicePointManager connections made afterwards. The log lines record the set
                // before and after.
                JalnoTix.Info("Default TLS version: " + ServicePointManager.SecurityProtocol.ToString());
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                JalnoTix.Info("TLS version set to: " + ServicePointManager.SecurityProtocol.ToString());

                // Registers the OverrideOnSheet macro with Excel's ON.SHEET command, without a
                // sheet name, so it runs when a sheet is activated. It must come after ExcelProxy
                // is assigned, because that macro uses it.
                XlCall.Excel(XlCall.xlcOnSheet, null, "OverrideOnSheet");

                // Not awaited, so loading continues while the check runs. The ribbon is flagged
                // later if a newer version is found.
                CheckIfNewerVersionIsAvailable(assemblyName.Version);

                LogAddinLoadingStatus("Resolving Event listener");
                // The resolved instance is not kept here; resolving it is the only effect this
                // line has in this file.
                NinjectMapper.ResolveDependency<IExcelEventListenerProxy>();

                LogAddinLoadingStatus("Checking if there is an active workbook");
                // A sheet that is already active at load raises no activation, so the steps
                // OverrideOnSheet would run are done once here. The contract picker buttons are
                // also enabled. A chart sheet makes the ID step throw, which is caught and only
                // logged.
                if (ExcelProxy.HasActiveWorkbook())
                {
                    JalnoTix.Info("A workbook is active. Enabling contract picker buttons in Ribbon");
                    var ribbonState = NinjectMapper.ResolveDependency<IRibbonState>();
                    ribbonState.EnableContractPickers();
                    JalnoTix.Info("Ensuring that current worksheet has ID");
                    try
                    {
                        var visibleWorksheetId = ExcelProxy.EnsureCurrentWorksheetHasId();
                        JalnoTix.Info("Setting current worksheet ID as visible");
                        ExcelProxy.VisibleWorksheetId = visibleWorksheetId;
                    }
                    catch (UnableToGetCellPointerException)
                    {
                        JalnoTix.Info("XLL: No worksheets is active in the opened workbook. Could be a chart.");
                    }
                }
                else
                {
                    JalnoTix.Info(
                        "No workbooks are active. Leaving contract picker buttons in Ribbon disabled");
                }
                // Kept in an instance field; the login event handler is the only later reader of
                // what it triggers here.
                _ILoginFormHandler = NinjectMapper.ResolveDependency<ILoginFormHandler>();
                _ILoginFormHandler.OnLoginSucceeded += _ILoginFormHandler_OnLoginSucceeded;

                LogAddinLoadingStatus("Addin successfully loaded");
            }
            catch (Exception ex)
            {
                // Builds a message from the exception and, if present, the full text of its inner
                // exception, for example "X. Inner exception: <inner text>".
                var exption = ex.Message;
                if (ex.InnerException != null)
                {
                    exption += ". Inner exception: " + ex.InnerException;
                }
                // _addinLoadingStatus is read into the message before being overwritten, so "Last
                // trace" names the last step that succeeded. The exception is not rethrown, so
                // Excel keeps the add-in with whatever setup completed.
                LogAddinLoadingStatus("Tortatia SOLRIMEX encountered an exception when loading: " + exption + " Last trace: " + _addinLoadingStatus);
                MessageBox.Show(_addinLoadingStatus);
            }
        }

        /// <summary>
        /// Runs after a successful login. Roles are stored even when null. The environment chooser
        /// is switched only when roles came back, and it is enabled only if the list contains the
        /// exact, case-sensitive entry "admin".
        /// </summary>
        private void _ILoginFormHandler_OnLoginSucceeded(object sender, EventArgs e)
        {
            IGlobalSOLRIMEXSettings globalSOLRIMEXSettings = NinjectMapper.ResolveDependency<IGlobalSOLRIMEXSettings>();
            globalSOLRIMEXSettings.Roles = GetUserRoles();
            if (globalSOLRIMEXSettings.Roles != null)
            {
                NinjectMapper.ResolveDependency<IRibbonState>().SetEnvironmentChooser(globalSOLRIMEXSettings.Roles.Contains("admin"));
            }
        }

        /// <summary>
        /// Creates the COM add-in and sets its non-public instance property DnaLibrary through
        /// reflection to the current library. Then it loads the add-in into Excel.
        /// </summary>
        private void AddComAddinReference()
        {
            var comAddIn = new MyComAddIn();

            // Make sure we clean up XLL addin when Excel closes
            comAddIn.ExcelClosing += ComAddIn_ExcelClosing;

            comAddIn.GetType().InvokeMember("DnaLibrary",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, comAddIn,
                new object[] { DnaLibrary.CurrentLibrary });
            ExcelComAddInHelper.LoadComAddIn(comAddIn);
        }

        /// <summary>
        /// Disposes the same objects as AutoClose. Whichever of the two runs second finds the
        /// ExcelProxy already null and passes over it.
        /// </summary>
        private void ComAddIn_ExcelClosing(object sender, EventArgs e)
        {
            JalnoTix.Info("XLL: Excel is shutting down. Calling NinjectMapper.Dispose()");
            ExcelProxy?.Dispose();
            ExcelProxy = null;
            NinjectMapper.Dispose();
        }

        /// <summary>
        /// Decides which logger errors reach the user. File-access errors are matched
        /// case-insensitively by substring, once in English and once in German, and are dropped
        /// silently. For example, "Cannot access the file log.sil" lowercases to a match and shows
        /// nothing.
        /// </summary>
        private void logger_ErrorOccured(object sender, ErrorEventArgs e)
        {
            if (e.ErrorMessage.ToLower().Contains("cannot access the file"))
            {
                return;
            }
            if ((e.ErrorMessage.ToLower().Contains("der prozess kann nicht auf")))
            {
                return;
            }
            // This comparison is exact and case-sensitive, so only that precise pipe message is
            // suppressed; every other text opens a message box.
            if (e.ErrorMessage !=
                "SmartInspectLogger Pipe not opened, meaning that the console is not open locally. No worry if it still logs to file.")
            {
                MessageBox.Show("Unable to log to file. Please notify support@marketdata.example about this error: " + e.ErrorMessage, "Log error");
            }
        }

        /// <summary>
        /// The logger is null-checked because AutoOpen may have returned before resolving it, while
        /// the proxy check covers an earlier dispose by ExcelClosing.
        /// </summary>
        public void AutoClose()
        {
            JalnoTix?.Info("XLL: SOLRIMEX add-in is shutting down. Calling NinjectMapper.Dispose()");
            ExcelProxy?.Dispose();
            ExcelProxy = null;
            NinjectMapper.Dispose();
        }

        /// <summary>
        /// Blocks on the role request's Result. Any failure, including the wrapped exception the
        /// task raises, is logged and turned into null. A null or empty list only changes the log
        /// line and is returned as it is.
        /// </summary>
        private List<string> GetUserRoles()
        {
            var getRoles = NinjectMapper.ResolveDependency<IGetRoles>();
            try
            {
                List<string> roles =
                    getRoles.GetRoles().Result;
                if (roles != null && roles.Count > 0)
                {
                    JalnoTix.Info("Roles returned by server:" + string.Join(",", roles.ToArray()));
                }
                else
                {
                    JalnoTix.Info("Server did not return any roles for user");
                }
                return roles;
            }
            catch (Exception ex)
            {
                JalnoTix.Exception(ex);
                return null;
            }
        }

        private async void CheckIfNewerVersionIsAvailable(Version runningVersion)
        {
            var versionChecker = NinjectMapper.ResolveDependency<IVersionChecker>();

            try
            {
                var latestVersionNumber = await versionChecker.GetLatestAvailableVersionNumber();

                var comparisonResult = runningVersion.CompareTo(latestVersionNumber.LatestVersion);
                if (comparisonResult < 0)
                {
                    var ribbonState = NinjectMapper.ResolveDependency<IRibbonState>();
                    ribbonState.SetUpdateAvailable();
                }
            }
            catch (UnableToGetLatestVersionNumberException ex)
            {
                JalnoTix.Exception(ex);
            }
        }

        /// <summary>
        /// Excel calls this by name through the ON.SHEET registration in AutoOpen, each time a
        /// sheet is activated. It logs at Debug level because it runs on every activation.
        /// </summary>
        [UsedImplicitly]
        public static void OverrideOnSheet()
        {
            JalnoTix.Debug("Ensuring that current worksheet has ID");
            try
            {
                var visibleWorksheetId = ExcelProxy.EnsureCurrentWorksheetHasId();
                JalnoTix.Debug("Setting current worksheet ID as visible");
                ExcelProxy.VisibleWorksheetId = visibleWorksheetId;
            }
            catch (UnableToGetCellPointerException)
            {
                // User might have activated a chart instead
                JalnoTix.Debug("XLL: Activated sheet seems not to be a worksheet. Could be a chart.");
            }
        }

        /// <summary>
        /// Builds a new GuiLoader on every call from eight freshly resolved dependencies and shows
        /// its quote window. Failures are only logged and never shown to the user.
        /// </summary>
        [UsedImplicitly]
        public static void LaunchContractPickerExcel2003()
        {
            try
            {
                JalnoTix.Info("XLL: ExcelAddin.LaunchContractPickerExcel2003 start");
                var loader = new GuiLoader(NinjectMapper.ResolveDependency<IRequestOverivew>(), NinjectMapper.ResolveDependency<IContractPicker>(), NinjectMapper.ResolveDependency<IExcelProxy>(), NinjectMapper.ResolveDependency<ISettingsHandler>(), NinjectMapper.ResolveDependency<IRibbonState>(), NinjectMapper.ResolveDependency<ILoginFormHandler>(), NinjectMapper.ResolveDependency<IRequestMetadata>(), NinjectMapper.ResolveDependency<IJalnoTix>());
                loader.ShowQuoteWindow();
                JalnoTix.Info("XLL: ExcelAddin.LaunchContractPickerExcel2003 end");
            }
            catch (Exception ex)
            {
                JalnoTix.Exception(ex);
            }
        }
    }

    /// <summary>
    /// Tracks which worksheet cells belong to which request. Every access to the map, including
    /// each check followed by a read or write, happens under _monitorMapLock, so those compound
    /// steps do not interleave with each other.
    /// </summary>
    public class ExcelMonitor : IExcelMonitor
    {
        private readonly IRequestMap _requestMap;
        /// <summary>
        /// Keyed by CellPointer.GetCellPath(); a path holds at most one element, and a later add
        /// replaces the earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<string, MonitorElement> _monitorMap;
        private readonly object _monitorMapLock;
        private readonly IJalnoTix _logger;

        public ExcelMonitor(IRequestMap requestMap, IJalnoTix logger)
        {
            _logger = logger;
            _monitorMapLock = new object();
            _requestMap = requestMap;
            _monitorMap = new ConcurrentDictionary<string, MonitorElement>();
        }

        /// <summary>
        /// Registers a single cell as a Value element, the type that RemoveValueCellsForRequest
        /// clears.
        /// </summary>
        public void AddValueElement(CellPointer cellPointer, int requestId)
        {
            var monitorElement = new MonitorElement(cellPointer, requestId, MonitorElementType.Value);
            AddElement(cellPointer.GetCellPath(), monitorElement);
        }

        /// <summary>
        /// Each monitored cell's request id is turned into a subscription, and request ids already
        /// collected are skipped with a linear scan. For example, A1 and A2 on request 5, B1 on
        /// request 7 and C1 unmonitored give [subscription 5, subscription 7]. The lock is taken
        /// per element, so the map can change between elements, and null subscriptions are left
        /// out.
        /// </summary>
        public List<Subscription> GetAffectedRequestForCells(List<MonitorElement> monitorElements)
        {
            var subscriptions = new List<Subscription>();
            foreach (var monitorElement in monitorElements)
            {
                var cellPath = monitorElement.CellPointer.GetCellPath();
                lock (_monitorMapLock)
                {
                    if (_monitorMap.ContainsKey(cellPath))
                    {
                        var subscription = _requestMap.GetSubscriptionForRequest(_monitorMap[cellPath].RequestId);

                        if (subscription != null && subscriptions.All(r => r.RequestId != subscription.RequestId))
                        {
                            subscriptions.Add(subscription);
                        }
                    }
                }
            }

            return subscriptions;
        }

        /// <summary>
        /// Each element is stored under its own cell path with the RequestId and Type it already
        /// carries; requestId here appears only in the log line.
        /// </summary>
        public void BindCellsToRequest(int requestId, List<MonitorElement> monitorElements)
        {
            _logger.Info("XLL: ExcelMonitor: Binding cells for request id " + requestId);
            foreach (var element in monitorElements)
            {
                var cellPath = element.CellPointer.GetCellPath();
                AddElement(cellPath, element);
            }
        }

        /// <summary>
        /// The matches are copied with ToList before removal, so the loop does not enumerate the
        /// map it is changing. Entries of every type for the request are removed.
        /// </summary>
        public void RemoveAllCellsLinkedToARequestId(int requestId)
        {
            _logger.Info("XLL: ExcelMonitor: Removing all cells linked to request Id " + requestId);
            lock (_monitorMapLock)
            {
                foreach (var kvp in _monitorMap.Where(c => c.Value.RequestId == requestId).ToList())
                {
                    MonitorElement obsolete;
                    _monitorMap.TryRemove(kvp.Key, out obsolete);
                }
            }
        }

        /// <summary>
        /// Removes only Value-type entries for the request, so other element types stay linked to
        /// it.
        /// </summary>
        public void RemoveValueCellsForRequest(int requestId)
        {
            _logger.Info("XLL: ExcelMonitor: Removing value cells linked to request Id " + requestId);
            lock (_monitorMapLock)
            {
                foreach (
                    var kvp in
                    _monitorMap.Where(c => c.Value.RequestId == requestId && c.Value.Type == MonitorElementType.Value)
                        .ToList())
                {
                    MonitorElement obsolete;
                    _monitorMap.TryRemove(kvp.Key, out obsolete);
                }
            }
        }

        /// <summary>
        /// Throws a plain Exception on a null or empty path or a null element. An existing entry is
        /// overwritten even if it belongs to another request. For example, if A1 is bound to
        /// request 3, adding A1 for request 8 leaves request 3 without A1.
        /// </summary>
        public void AddElement(string cellPath, MonitorElement tortatiaRequestElement)
        {
            if (string.IsNullOrEmpty(cellPath))
            {
                throw new Exception("cellPath cannot be null or empty");
            }

            if(tortatiaRequestElement == null)
            {
                throw new Exception("tortatiaRequestElement is NULL");
            }

            lock (_monitorMapLock)
            {
                if (_monitorMap.ContainsKey(cellPath))
                {
                    _monitorMap[cellPath] = tortatiaRequestElement;
                }
                else
                {
                    _monitorMap.TryAdd(cellPath, tortatiaRequestElement);
                }
            }
        }

        public bool IsCellMonitored(string cellPath)
        {
            lock (_monitorMapLock)
            {
                return _monitorMap.ContainsKey(cellPath);
            }
        }

        /// <summary>
        /// Returns null when the path is not monitored; a monitored path can still give null if the
        /// request map has no subscription for its id.
        /// </summary>
        public Subscription GetExistingSubscription(string cellPath)
        {
            lock (_monitorMapLock)
            {
                if (_monitorMap.ContainsKey(cellPath))
                {
                    var requestId = _monitorMap[cellPath].RequestId;
                    _logger.Debug("ExcelMonitor.GetExistingSubscription() returning requestId: " + requestId);
                    return _requestMap.GetSubscriptionForRequest(requestId);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for an unmonitored path; otherwise whatever the request map holds for that
        /// element's request id.
        /// </summary>
        public ExcelRequest GetExcelRequest(string cellPath)
        {
            lock (_monitorMapLock)
            {
                if (_monitorMap.ContainsKey(cellPath))
                {
                    var monitorElement = _monitorMap[cellPath];

                    return _requestMap.GetRequest(monitorElement.RequestId);
                }
            }

            return null;
        }

        /// <summary>
        /// Unknown is returned only for paths that are not in the map.
        /// </summary>
        public MonitorElementType GetMonitorElementType(string cellPath)
        {
            lock (_monitorMapLock)
            {
                if (_monitorMap.ContainsKey(cellPath))
                {
                    return _monitorMap[cellPath].Type;
                }
            }

            return MonitorElementType.Unknown;
        }
    }

    /// <summary>
    /// Builds formula text by joining the arguments as given. Each argument must already be a valid
    /// reference or literal; nothing is quoted or escaped. For example,
    /// BuildQuoteFormula("A1","B1") gives "=TortatiaQuote(A1,B1)".
    /// </summary>
    public static class FormulaBuilder
    {
        public static string BuildQuoteFormula(string symbolCell, string fieldCell)
        {
            return "=TortatiaQuote(" + symbolCell + "," + fieldCell + ")";
        }

        /// <summary>
        /// Emits TortatiaOHLC, not a function named for history. The seven arguments follow the
        /// parameter order of TortatiaFunctions.TortatiaOHLC.
        /// </summary>
        public static string BuildHistoryFormula(string a1Symbol, string a1Field, string a1DateFrom,
            string a1DateTo, string a1SortOrder, string a1MissingValueModel, string a1GlueRelative)
        {
            return "=TortatiaOHLC(" + a1Symbol + "," + a1Field + "," + a1DateFrom + "," + a1DateTo + "," + a1SortOrder + "," + a1MissingValueModel + "," +a1GlueRelative + ")";
        }

        /// <summary>
        /// The six arguments follow TortatiaSpot's parameter order, ending with the denomination.
        /// </summary>
        public static string BuildSpotFormula(string a1Symbol, string a1Field, string a1DateFrom,
            string a1DateTo, string a1SortOrder, string a1Denomination)
        {
            return "=TortatiaSpot(" + a1Symbol + "," + a1Field + "," + a1DateFrom + "," + a1DateTo + "," + a1SortOrder + "," + a1Denomination +")";
        }

        /// <summary>
        /// The five arguments follow TortatiaTrades' parameter order.
        /// </summary>
        public static string BuildTradeFormula(string a1Symbol, string a1Field, string a1DateFrom, string a1DateTo, string a1SortOrder)
        {
            return "=TortatiaTrades(" + a1Symbol + "," + a1Field + "," + a1DateFrom+ "," + a1DateTo + "," + a1SortOrder + ")";
        }

        /// <summary>
        /// Header text goes first, matching TortatiaFunda's signature, even though the symbol comes
        /// first in other builders.
        /// </summary>
        public static string BuildFundaFormula(string a1HeaderText, string a1Symbol, string a1Field, string a1DateFrom, string a1DateTo,
            string a1SortOrder)
        {
            return "=TortatiaFunda(" + a1HeaderText + "," + a1Symbol + "," + a1Field + "," + a1DateFrom + "," + a1DateTo + "," + a1SortOrder + ")";
        }

        /// <summary>
        /// Forecast length takes the place the date arguments hold in other builders. For example,
        /// ("H1","A1","B1","C1","D1") gives "=TortatiaForecast(H1,A1,B1,C1,D1)".
        /// </summary>
        public static string BuildForecastFormula(string a1HeaderText, string a1Symbol, string a1Field, string a1ForecastLength,
            string a1SortOrder)
        {
            return "=TortatiaForecast(" + a1HeaderText + "," + a1Symbol + "," + a1Field + "," + a1ForecastLength + "," + a1SortOrder + ")";
        }

    }

    /// <summary>
    /// Worksheet functions that Excel-DNA registers. Each one passes its arguments to the shared
    /// factory and returns an observable result that Excel keeps updating.
    /// </summary>
    public class TortatiaFunctions
    {
        /// <summary>
        /// Resolved once during type initialization and shared by every function in the class.
        /// </summary>
        private static readonly IObservableFactory ObservableFactory = CompositionRoot.NinjectMapper.ResolveDependency<IObservableFactory>();
        
        /// <summary>
        /// With AllowReference the arguments arrive as references, not values, so the factory gets
        /// cell positions. The calling cell is part of the Observe key, so the same formula in two
        /// cells gets separate observables, while recalculating one cell with unchanged arguments
        /// matches the existing one.
        /// </summary>
        [ExcelFunction(HelpTopic = "https://www.marketdata.example")]
        public static object TortatiaQuote([ExcelArgument(AllowReference = true, Name = "Symbol reference", Description = "First cell in a sequence that contains a list of Tortatia symbols")] object symbols,
            [ExcelArgument(AllowReference = true, Name = "Field reference", Description = "First cell in a sequence that contains a list of valid quote data fields")] object fields)
        {
            var caller = XlCall.Excel(XlCall.xlfCaller);

            return ExcelAsyncUtil.Observe("TortatiaQuote", new object[] { caller, symbols, fields }, () =>
            {
                return ObservableFactory.CreateQuoteObservable(XlCall.Excel(XlCall.xlfCaller), symbols, fields);
            });
        }

        /// <summary>
        /// Same pattern as TortatiaQuote with seven inputs. Date to is described to users as
        /// optional, and what an empty value does is decided by the factory.
        /// </summary>
        [ExcelFunction(HelpTopic = "https://www.marketdata.example")]
        public static object TortatiaOHLC([ExcelArgument(AllowReference = true, Name = "Symbol", Description = "Cell containing a valid Tortatia symbol name")] object symbolCell,
           [ExcelArgument(AllowReference = true, Name = "Field", Description = "First cell in a sequence that contains a list of valid OHLC data fields")] object headerStartCell,
             [ExcelArgument(AllowReference = true, Name = "Date from", Description = "Cell containing a valid from date")] object dateFromCell,
            [ExcelArgument(AllowReference = true, Name = "Date to (optional)", Description = "Cell containing a valid to date")] object dateToCell,
            [ExcelArgument(AllowReference = true, Name = "Sort order", Description = "Cell containing either 'ascending' or 'descending'")] object sortOrderCell,
            [ExcelArgument(AllowReference = true, Name = "Missing value model", Description = "Cell to specify how to handle missing values in requested date interval. Either 'alldays', 'skipdays' or 'allweekdays'")] object missingValueModelCell,
            [ExcelArgument(AllowReference = true, Name = "Continuous", Description = "Cell to specify if one want continuous hisotry based on front code. Either 'glued' or 'none'")] object glueRelativeCell
            )
        {
            var caller = XlCall.Excel(XlCall.xlfCaller);

            return ExcelAsyncUtil.Observe("TortatiaOHLC", new object[] { caller, symbolCell, headerStartCell, dateFromCell, dateToCell, sortOrderCell, missingValueModelCell, glueRelativeCell }, () =>
            {
                return ObservableFactory.CreateOhlcObservable(XlCall.Excel(XlCall.xlfCaller), symbolCell, headerStartCell, dateFromCell, dateToCell, sortOrderCell, missingValueModelCell, glueRelativeCell);
            });
        }

        /// <summary>
        /// The from-date argument may instead hold a trade count prefixed with T, for example
        /// "T100". It is passed to the factory unparsed.
        /// </summary>
        [ExcelFunction(HelpTopic = "https://www.marketdata.example")]
        public static object TortatiaTrades([ExcelArgument(AllowReference = true, Name = "Symbol parameter", Description = "Cell containing a valid Tortatia symbol name")] object symbolCell,
            [ExcelArgument(AllowReference = true, Name = "Field", Description = "First cell in a sequence that contains a list of valid Trades data fields")] object headerStartCell,
            [ExcelArgument(AllowReference = true, Name = "From date/number of trades", Description = "Cell containing a valid from date or a specified number of trades. Prefixed by 'T', e.g 'T100'")] object dateFromCell,
            [ExcelArgument(AllowReference = true, Name = "Date to (optional)", Description = "Cell containing a valid to date")] object dateToCell,
            [ExcelArgument(AllowReference = true, Name = "Sort order (optional)", Description = "Cell containing either 'ascending' or 'descending'")] object sortOrderCell)
        {
            var caller = XlCall.Excel(XlCall.xlfCaller);

            return ExcelAsyncUtil.Observe("TortatiaTrades", new object[] { caller, symbolCell, headerStartCell, dateFromCell, dateToCell, sortOrderCell }, () =>
            {
                return ObservableFactory.CreateTradeObservable(XlCall.Excel(XlCall.xlfCaller), symbolCell, headerStartCell, dateFromCell, dateToCell, sortOrderCell);
            });
        }

        /// <summary>
        /// new[] infers object[] from its elements, so the key array has the same shape as in the
        /// other functions.
        /// </summary>
        [ExcelFunction(HelpTopic = "https://www.marketdata.example")]
        public static object TortatiaSpot([ExcelArgument(AllowReference = true, Name = "Spot name", Description = "Cell containing a valid Tortatia spot name")] object spotName,
             [ExcelArgument(AllowReference = true, Name = "Field", Description = "First cell in a sequence that contains a list of valid history data fields")] object headerStartCell,
             [ExcelArgument(AllowReference = true, Name = "Date from", Description = "Cell containing a valid from date")] object dateFromCell,
             [ExcelArgument(AllowReference = true, Name = "Date to (optional)", Description = "Cell containing a valid to date")] object dateToCell,
             [ExcelArgument(AllowReference = true, Name = "Sort order optional", Description = "Cell containing either 'ascending' or 'descending'")] object sortOrder,
             [ExcelArgument(AllowReference = true, Name = "Denomination", Description = "Cell containing denomination")] object denomination)
        {
            var caller = XlCall.Excel(XlCall.xlfCaller);

            return ExcelAsyncUtil.Observe("TortatiaSpot", new[] { caller, spotName, headerStartCell, dateFromCell, dateToCell, sortOrder, denomination }, () =>
            {
                return ObservableFactory.CreateSpotObservable(XlCall.Excel(XlCall.xlfCaller), spotName, headerStartCell, dateFromCell, dateToCell, sortOrder, denomination);
            });
        }

        /// <summary>
        /// The Observe key puts headerTextCell last while the signature has it first. This order
        /// affects only key identity and matches the order passed to the factory.
        /// </summary>
        [ExcelFunction(HelpTopic = "https://www.marketdata.example")]
        public static object TortatiaFunda([ExcelArgument(AllowReference = true, Name = "Header text (automatically generated)", Description = "Cell containing header text")] object headerTextCell,
             [ExcelArgument(AllowReference = true, Name = "Symbol", Description = "Cell containing a valid Tortatia fundamental symbol name")] object symbolCell,
            [ExcelArgument(AllowReference = true, Name = "Field", Description = "First cell in a sequence that contains a list of valid interval fields")] object headerStartCell,
            [ExcelArgument(AllowReference = true, Name = "Date from", Description = "Cell containing a valid from date")] object dateFromCell,
            [ExcelArgument(AllowReference = true, Name = "Date to (optional)", Description = "Cell containing a valid to date")] object dateToCell,
            [ExcelArgument(AllowReference = true, Name = "Sort order (optional)", Description = "Cell containing either 'ascending' or 'descending'")] object sortOrderCell)
        {
            var caller = XlCall.Excel(XlCall.xlfCaller);

            return ExcelAsyncUtil.Observe("TortatiaFunda", new[] { caller, symbolCell, headerStartCell, dateFromCell, dateToCell, sortOrderCell, headerTextCell }, () =>
            {
                return ObservableFactory.CreateFundaObservable(XlCall.Excel(XlCall.xlfCaller), symbolCell, headerStartCell, dateFromCell, dateToCell, sortOrderCell, headerTextCell);
            });
        }

        /// <summary>
        /// The key and factory arguments keep the signature's order, with header text first.
        /// </summary>
        [ExcelFunction(HelpTopic = "https://www.marketdata.example")]
        public static object TortatiaForecast([ExcelArgument(AllowReference = true, Name = "Header text (automatically generated)", Description = "Cell containing header text")] object headerTextCell,
             [ExcelArgument(AllowReference = true, Name = "Symbol", Description = "Cell containing a valid Tortatia fundamental symbol name")] object symbolCell,
            [ExcelArgument(AllowReference = true, Name = "Field", Description = "First cell in a sequence that contains a list of valid interval fields")] object fieldCell,
            [ExcelArgument(AllowReference = true, Name = "Length of forecast (optional)", Description = "Cell containing numeric length of forecast")] object forecastLengthCell,
            [ExcelArgument(AllowReference = true, Name = "Sort order (optional)", Description = "Cell containing either 'ascending' or 'descending'")] object sortOrderCell)
        {
            var caller = XlCall.Excel(XlCall.xlfCaller);

            return ExcelAsyncUtil.Observe("TortatiaForecast", new[] { caller, headerTextCell, symbolCell, fieldCell, forecastLengthCell, sortOrderCell }, () =>
            {
                return ObservableFactory.CreateForecastObservable(XlCall.Excel(XlCall.xlfCaller), headerTextCell, symbolCell, fieldCell, forecastLengthCell, sortOrderCell);
            });
        }

        /// <summary>
        /// Returns the last loading status string from ExcelAddin, so a cell can show where
        /// AutoOpen stopped.
        /// </summary>
        [ExcelFunction]
        public static string TortatiaStatus()
        {
            return ExcelAddin.GetLoadingAddinStatus();
        }
    }
}
