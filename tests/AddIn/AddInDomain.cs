using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using CompositionRoot;
using ContractPickerWpf;
using ContractPickerWpf.Requests;
using ContractPickerWpf.Windows;
using ContractPickerWpf.Windows.Preferences;
using ExcelDna.Integration;
using ExcelStandIn;
using Microsoft.Office.Interop.Excel;
using SOLRIMEX.Server;
using VelreVia.Excel;
using VelreVia.Requests;
using VelreVia.Ribbon;
using Workbook;
using Xunit;

namespace SOLRIMEX.Tests.AddIn
{
    /// <summary>
    /// The host's part as examples/Workbook does it, in the application domain the add-in is loaded
    /// into (it keeps its state in statics); what the console stand-ins say is kept.
    /// </summary>
    public class AddInHost : MarshalByRefObject
    {
        /// <summary>
        /// Collects all the add-in domain writes to the console once Load has redirected it; Said
        /// returns the whole text so far.
        /// </summary>
        private readonly StringWriter _said = new StringWriter();
        private TextWriter _out;
        private ExcelHost _excel;
        private ConsoleLogin _login;

        public void Load(string dnaPath, string username, string password)
        {
            // The synchronized wrapper serializes writes from the add-in's threads; Said locks the
            // same wrapper so it reads between writes, not during one.
            _out = TextWriter.Synchronized(_said);
            // Console is static per application domain, so this redirects output only inside the
            // add-in's domain where this host runs, not in the test's.
            Console.SetOut(_out);
            _excel = ExcelHost.Start();
            _login = new ConsoleLogin(username, password);
            ConsoleStandIns.Bind(_login);
            _excel.LoadAddIn(dnaPath);
        }

        public string Said()
        {
            lock (_out)
            {
                return _said.ToString();
            }
        }

        public void Type(string address, string text) => _excel.Type(address, text);

        public bool LoginAsks => _login.IsAsking;
        public void Answer(string line) => _login.Answer(line);
        public void Select(string address) => _excel.Select(address);
        public void Delete(string address) => _excel.Delete(address);
        public void Macro(string name) => _excel.RunMacro(name);
        public void Open(string name) => _excel.Open(name);
        public void AddSheet(string name) => _excel.AddSheet(name);
        public void SaveAs(string name) => _excel.SaveAs(name);
        public void CloseWorkbook() => _excel.CloseWorkbook();
        public void Quit() => _excel.Close();
        public string Ribbon() => _excel.DescribeRibbon();

        /// <summary>Clicks the control; what its callback throws comes back as its message.</summary>
        public string Ribbon(string controlId, string itemId = null)
        {
            try
            {
                return _excel.Ribbon(controlId, itemId);
            }
            catch (Exception e)
            {
                // A callback throwing with message "no sheet" gives "error: no sheet", so the test
                // sees the failure as text rather than an exception crossing domains.
                return "error: " + e.Message;
            }
        }

        /// <summary>
        /// An address with a sheet, as "Sheet2!B3", gives bang 6, sheet Sheet2 and range B3;
        /// without one, as "C4", bang is -1, the active sheet is used and Substring(0) keeps "C4"
        /// whole.
        /// </summary>
        private static Range Range(string address)
        {
            var application = (Application)ExcelDnaUtil.Application;
            var bang = address.IndexOf('!');
            Worksheet sheet = bang < 0 ? application.ActiveSheet : application.ActiveWorkbook.Worksheets[address.Substring(0, bang)];
            return sheet.Range[address.Substring(bang + 1)];
        }

        /// <summary>
        /// Value2 gives numbers as doubles, and invariant formatting makes them read as "72.05" in
        /// any culture; an empty cell reads "".
        /// </summary>
        public string Value(string address) => Convert.ToString((object)Range(address).Value2, CultureInfo.InvariantCulture) ?? "";
        public string Formula(string address) => Range(address).Formula;
        /// <summary>
        /// True as soon as the range has any conditional format, whatever its rule.
        /// </summary>
        public bool Marked(string address) => Range(address).FormatConditions.Count > 0;

        public string SheetId(string sheetName)
        {
            Worksheet sheet = ((Application)ExcelDnaUtil.Application).ActiveWorkbook.Worksheets[sheetName];
            // Reads the sheet's custom property named ID; null when the sheet has none.
            return sheet.CustomProperties.Cast<CustomProperty>().FirstOrDefault(p => p.Name == "ID")?.Value;
        }

        /// <summary>
        /// Resolved in the add-in's domain, so this is the add-in's own proxy and what it takes as
        /// the visible sheet.
        /// </summary>
        public string VisibleWorksheetId => NinjectMapper.ResolveDependency<IExcelProxy>().VisibleWorksheetId;

        /// <summary>
        /// Resolved afresh on each use from the add-in's container in this domain.
        /// </summary>
        private static IUserInputReceiver Receiver => NinjectMapper.ResolveDependency<IUserInputReceiver>();

        /// <summary>What the contract picker hands over when the user has picked a formula of the kind.</summary>
        public void Picked(string kind, bool change, string symbol, string field)
        {
            var from = new DateTime(2026, 11, 16);
            // Fields come comma-separated, so "Bid,Ask" gives two fields.
            var fields = field.Split(',');
            switch (kind)
            {
                case "Quote":
                    var quote = new QuoteDataContractPickerParameters { Symbols = new[] { symbol }, Fields = fields };
                    // Only Quote and Ohlc honour change and go to ChangeRequest; Spot, Trade and
                    // Funda are always new requests, and an unknown kind does nothing.
                    if (change) Receiver.ChangeRequest(quote); else Receiver.NewDataRequest(quote);
                    break;
                case "Ohlc":
                    // The Ohlc request carries fixed sort, missing-value and glue settings, so
                    // tests vary only symbol and fields.
                    var ohlc = new HistoricDataContractPickerParameters { Symbols = new[] { symbol }, Fields = fields, FromDate = from, SortType = "descending", MissingValueModel = "skipdays", GlueRelative = "none" };
                    if (change) Receiver.ChangeRequest(ohlc); else Receiver.NewDataRequest(ohlc);
                    break;
                case "Spot":
                    Receiver.NewDataRequest(new SpotDataContractPickerParameters
                    {
                        ListOfSymbolSpecificData = new List<SymbolSpecificData> { new SymbolSpecificData { Symbol = symbol, Fields = fields, Denomination = "EUR" } },
                        FromDate = from, SortType = "descending"
                    });
                    break;
                case "Trade":
                    Receiver.NewDataRequest(new TradeDataContractPickerParameters { Symbols = new[] { symbol }, Fields = fields, From = "T5", SortType = "descending" });
                    break;
                case "Funda":
                    var funda = new FundaDataContractPickerParameters { FromDate = from, SortType = "descending" };
                    funda.FundaSymbols.Add(new SymbolMetadata(symbol, fields, "Wind", false, true));
                    Receiver.NewDataRequest(funda);
                    break;
            }
        }

        /// <summary>
        /// Hands the counts over as the picker does while an Ohlc formula is being put together.
        /// </summary>
        public void PickingOhlc(int symbols, int fields, int space) => Receiver.NewFormulaSymbolsAndFieldsChanged(symbols, fields, space, ContractPicker.ContractPickerType.Ohlc);
        public void PickerClosed() => Receiver.ContractPickerClosed();

        public void PreferencesSaved(bool logToFile, string color)
        {
            // Only logToFile and the color vary; the color is looked up by name, as "Red", and
            // every other preference is fixed.
            Receiver.GeneralPreferencesSaved(new PreferenceCustomEventArgs(true, true, true, Color.FromName(color), logToFile, true, "high"));
        }

        /// <summary>What the login window hands the settings at a sign-in with "remember" ticked or not.</summary>
        public void SignedInRemembering(string username, string password, bool remember)
        {
            var settings = NinjectMapper.ResolveDependency<ISettingsHandler>();
            // Ticking remember saves both values; unticking forgets them, as the login window
            // does.
            if (remember) settings.SaveUsernameAndPassword(username, password, false); else settings.ForgetUsernameAndPassword();
        }

        public string SavedLogin()
        {
            var settings = NinjectMapper.ResolveDependency<ISettingsHandler>();
            // Username and password joined by "/", as "admin/admin" after a remembered sign-in.
            return settings.GetSavedUsername() + "/" + settings.GetSavedPassword();
        }
    }

    /// <summary>
    /// An application domain with the add-in's configuration pointed at the given data server, as
    /// Excel-DNA gives an add-in its domain and its .xll.config, and the add-in loaded in it. The
    /// user's folders are those of the given folder.
    /// </summary>
    public sealed class AddInDomain : IDisposable
    {
        private readonly AppDomain _domain;
        /// <summary>
        /// Field initializers run before the constructor sets these variables, so the values kept
        /// here are those from before, which Dispose puts back.
        /// </summary>
        private readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        public readonly AddInHost Host;

        public AddInDomain(string folder, string serverUrl, string username = null, string password = null)
        {
            // The test's own folder is also the new domain's ApplicationBase, so both domains load
            // the same assemblies.
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var config = XDocument.Load(Path.Combine(bin, "VelreVia.dll.config"));
            foreach (var setting in config.Root.Element("appSettings").Elements("add"))
            {
                var key = (string)setting.Attribute("key");
                // Every setting whose key starts with this prefix gets the server URL; all other
                // settings keep their values.
                if (key.StartsWith("DataAccessLayerTortatiaDataProviderUri")) setting.SetAttributeValue("value", serverUrl);
            }
            Directory.CreateDirectory(folder);
            var configFile = Path.Combine(folder, "VelreVia.dll.config");
            // The rewritten config goes into the given folder, leaving the one in bin as it was.
            config.Save(configFile);
            // Environment variables belong to the process, so setting them before the domain is
            // created makes the add-in take the folder as its user config and data home.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            // ConfigurationFile makes the rewritten file the configuration the add-in reads in its
            // domain, as an .xll.config would be.
            _domain = AppDomain.CreateDomain("Excel", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = configFile });
            // AddInHost derives from MarshalByRefObject, so Host is a proxy and each call on it
            // runs in the new domain.
            Host = (AddInHost)_domain.CreateInstanceAndUnwrap(typeof(AddInHost).Assembly.FullName, typeof(AddInHost).FullName);
            Host.Load(Path.Combine(bin, "VelreVia-AddIn.dna"), username, password);
        }

        /// <summary>Waits, at most the given seconds, until the condition holds.</summary>
        public static bool Until(Func<bool> condition, double seconds = 15)
        {
            // Polls every 50 ms; the condition is tested before the deadline, so one true result
            // just after the deadline still counts, and with 15 seconds it gets about 300 tries.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // The domain is unloaded before the variables are restored, so the add-in never runs
            // under the restored folders.
            AppDomain.Unload(_domain);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }
    }

    /// <summary>
    /// The data server hosted in process, and the add-in in a domain of its own whose settings
    /// point at it and whose user folders are a temporary folder.
    /// </summary>
    public class FunctionDomain : IDisposable
    {
        /// <summary>
        /// A new folder name for each instance, so parallel or repeated runs keep separate settings
        /// and logs.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly AddInDomain _addIn;
        public readonly DataServer Server;
        public readonly AddInHost Sheet;

        public FunctionDomain(string username, string password)
        {
            Server = new DataServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            // The server starts first because the add-in's config needs its BaseUrl.
            Server.Start();
            _addIn = new AddInDomain(Folder, Server.BaseUrl, username, password);
            Sheet = _addIn.Host;
        }

        /// <summary>Types the texts into the cell, as "E2", and the cells below it.</summary>
        public void Type(string address, params string[] texts)
        {
            // Takes only a plain address such as "E2"; with texts "a" and "b" it types "a" into E2
            // and "b" into E3.
            var cell = Regex.Match(address, @"^([A-Z]+)(\d+)$");
            for (var i = 0; i < texts.Length; i++)
            {
                Sheet.Type(cell.Groups[1].Value + (int.Parse(cell.Groups[2].Value) + i), texts[i]);
            }
        }

        public string Until(string address, Func<string, bool> shown)
        {
            // Waits up to 30 seconds; the message is built after the wait, so a failure shows the
            // cell's last value.
            Assert.True(AddInDomain.Until(() => shown(Sheet.Value(address)), 30), address + " shows " + Sheet.Value(address));
            return Sheet.Value(address);
        }

        public string Until(string address, string text) => Until(address, shown => shown == text);

        public string Log()
        {
            // Opened with FileShare.ReadWrite so the read works while the add-in still holds the
            // log open for writing.
            using (var log = new FileStream(Folder + @"\Tortatia\SOLRIMEX\Logs\log.sil", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(log).ReadToEnd();
            }
        }

        /// <summary>
        /// The server's live subscriptions of the kind.
        /// </summary>
        public int Subscriptions(string kind)
        {
            // Reads the server's private fields _hubs, _subscriptions and _store and the public
            // fields Sync and Kind by name; renaming any of them in the server makes this throw.
            var hubs = typeof(DataServer).GetField("_hubs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Server);
            var all = (IList)hubs.GetType().GetField("_subscriptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hubs);
            // The server changes the list under its store's lock.
            var store = hubs.GetType().GetField("_store", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hubs);
            lock (store.GetType().GetField("Sync").GetValue(store))
            {
                // The count is taken while the lock is held, so a subscription added or removed
                // meanwhile cannot change the list under it.
                return all.Cast<object>().Count(s => (string)s.GetType().GetField("Kind").GetValue(s) == kind);
            }
        }

        public void Dispose()
        {
            // The add-in domain goes first, so nothing there still talks to the server or writes
            // into the folder when those are removed.
            _addIn.Dispose();
            Server.Dispose();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Signed in as admin through the first formula, a quote of Bid and Ask of NPBLJAN-27 and
    /// NPBLQ1-27 at A2 on Sheet1.
    /// </summary>
    public sealed class SignedInAddIn : FunctionDomain
    {
        public readonly string RibbonBeforeSignIn;

        public SignedInAddIn() : base("admin", "admin")
        {
            // Kept before any formula is entered, so tests can compare the ribbon before and after
            // sign-in.
            RibbonBeforeSignIn = Sheet.Ribbon();
            // The symbols go into A3 and A4 and the fields into B2 and C2, the cells the formula
            // in A2 names.
            Type("A3", "NPBLJAN-27", "NPBLQ1-27");
            Type("B2", "Bid");
            Type("C2", "Ask");
            Type("A2", "=TortatiaQuote(A3,B2)");
            // Waits up to 30 seconds for C4 to show 72.05; when no quote comes, the add-in's
            // console output goes into the failure message.
            Assert.True(AddInDomain.Until(() => Sheet.Value("C4") == "72.05", 30), "No quote came: " + Sheet.Said());
        }
    }
}
