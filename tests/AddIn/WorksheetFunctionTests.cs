using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using CompositionRoot;
using ContractPickerWpf;
using ExcelDna.Integration;
using ExcelStandIn;
using Microsoft.Office.Interop.Excel;
using SOLRIMEX.Server;
using VelreVia.Authentication;
using VelreVia.Requests;
using Workbook;
using Xunit;

namespace SOLRIMEX.Tests.AddIn
{
    /// <summary>
    /// The host's part, in the application domain the add-in is loaded into, as Excel-DNA gives it
    /// a domain and its .xll.config: Excel with one workbook, the console stand-ins for the three
    /// WPF windows, the add-in loaded from its .dna.
    /// </summary>
    public class FunctionSheet : MarshalByRefObject
    {
        private ExcelHost _excel;
        private ConsoleLogin _login;

        public void Load(string dnaPath, string username, string password)
        {
            _excel = ExcelHost.Start();
            _login = new ConsoleLogin(username, password);
            NinjectMapper.Kernel.Rebind<ILoginFormHandler>().ToConstant(_login);
            NinjectMapper.Kernel.Rebind<IRequestOverivew>().ToConstant(new ConsoleRequestOverview());
            NinjectMapper.Kernel.Rebind<IContractPicker>().ToConstant(new ConsoleContractPicker());
            _excel.LoadAddIn(dnaPath);
        }

        public void Type(string address, params string[] texts)
        {
            var cell = ((Worksheet)((Application)ExcelDnaUtil.Application).ActiveSheet).Range[address];
            for (var i = 0; i < texts.Length; i++)
            {
                _excel.Type(cell.Offset[i, 0].Address[false, false, XlReferenceStyle.xlA1], texts[i]);
            }
        }

        public void Delete(string address) => _excel.Delete(address);

        public bool LoginAsks => _login.IsAsking;

        public void Answer(string line) => _login.Answer(line);

        public string Value(string address)
        {
            object value = ((Worksheet)((Application)ExcelDnaUtil.Application).ActiveSheet).Range[address].Value2;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>
    /// The data server hosted in process, and the add-in in a domain of its own whose settings
    /// point at it and whose user folders are a temporary folder.
    /// </summary>
    public sealed class FunctionDomain : IDisposable
    {
        private readonly AppDomain _domain;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        public readonly DataServer Server;
        public readonly FunctionSheet Sheet;

        public FunctionDomain(string username, string password)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Server = new DataServer(Path.Combine(bin, "data.json"));
            Server.Start();
            Directory.CreateDirectory(_folder);
            var config = Path.Combine(_folder, "VelreVia.dll.config");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(bin, "VelreVia.dll.config")).Replace("http://localhost:8085/", Server.BaseUrl));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            _domain = AppDomain.CreateDomain("Excel", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = config });
            Sheet = (FunctionSheet)_domain.CreateInstanceAndUnwrap(typeof(FunctionSheet).Assembly.FullName, typeof(FunctionSheet).FullName);
            Sheet.Load(Path.Combine(bin, "VelreVia-AddIn.dna"), username, password);
        }

        public string Until(string address, Func<string, bool> shown)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!shown(Sheet.Value(address)) && DateTime.Now < end) Thread.Sleep(50);
            Assert.True(shown(Sheet.Value(address)), address + " shows " + Sheet.Value(address));
            return Sheet.Value(address);
        }

        public string Until(string address, string text) => Until(address, shown => shown == text);

        public void Post(string kind, string row)
        {
            using (var client = new HttpClient())
            {
                client.PostAsync(Server.BaseUrl + "admin/" + kind, new StringContent(row, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// The server's live subscriptions of the kind.
        /// </summary>
        public int Subscriptions(string kind)
        {
            var hubs = typeof(DataServer).GetField("_hubs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Server);
            var all = (IList)hubs.GetType().GetField("_subscriptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hubs);
            lock (all)
            {
                return all.Cast<object>().Count(s => (string)s.GetType().GetField("Kind").GetValue(s) == kind);
            }
        }

        public void Dispose()
        {
            AppDomain.Unload(_domain);
            Server.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// Signed in as demo through the first formula, a quote of Bid and Ask of two contracts at A2.
    /// </summary>
    public sealed class SignedInSheet : IDisposable
    {
        public readonly FunctionDomain Domain = new FunctionDomain("demo", "demo");

        public SignedInSheet()
        {
            Domain.Sheet.Type("A3", "NPBLJAN-27", "NPBLQ1-27");
            Domain.Sheet.Type("B2", "Bid");
            Domain.Sheet.Type("C2", "Ask");
            Domain.Sheet.Type("A2", "=TortatiaQuote(A3,B2)");
        }

        public void Dispose()
        {
            Domain.Dispose();
        }
    }

    [Collection("Logging")]
    public class WorksheetFunctionTests : IClassFixture<SignedInSheet>
    {
        private readonly FunctionDomain _excel;

        public WorksheetFunctionTests(SignedInSheet signedIn)
        {
            _excel = signedIn.Domain;
        }

        private static string Day(int year, int month, int day) => new DateTime(year, month, day).ToOADate().ToString(CultureInfo.InvariantCulture);

        [Fact]
        public void QuoteFillsSymbolsByFieldsAndShowsAPushedUpdate()
        {
            _excel.Until("C4", "72.05");
            Assert.Equal("78.25", _excel.Sheet.Value("B3"));
            Assert.StartsWith("Last update: ", _excel.Sheet.Value("A2"));

            _excel.Post("quote", "{\"Symbol\":\"NPBLQ1-27\",\"Ask\":70.9}");
            _excel.Until("C4", "70.9");
        }

        [Fact]
        public void OhlcFillsTheDateRangeAndSaysWhenTheSeriesIsComplete()
        {
            _excel.Sheet.Type("F1", "Date");
            _excel.Sheet.Type("G1", "Close");
            _excel.Sheet.Type("E2", "NPBLDEC-26", "2026-11-16", "2026-11-30", "ascending", "skipdays", "none");
            _excel.Sheet.Type("E1", "=TortatiaOHLC(E2,F1,E3,E4,E5,E6,E7)");

            _excel.Until("E1", "Series complete");
            Assert.Equal(Day(2026, 11, 16), _excel.Sheet.Value("F2"));
            Assert.Equal("81.47", _excel.Sheet.Value("G2"));
            Assert.Equal(Day(2026, 11, 30), _excel.Sheet.Value("F12"));
            Assert.Equal("", _excel.Sheet.Value("F13"));
        }

        [Fact]
        public void TradesFillADateRangeAndTheLastTradesByCount()
        {
            _excel.Sheet.Type("J1", "TradeId");
            _excel.Sheet.Type("K1", "TradingTime");
            _excel.Sheet.Type("L1", "LatestModified");
            _excel.Sheet.Type("I2", "NPBLJAN-27", "2026-12-10", "2026-12-10", "ascending");
            _excel.Sheet.Type("I1", "=TortatiaTrades(I2,J1,I3,I4,I5)");
            _excel.Sheet.Type("O1", "TradeId");
            _excel.Sheet.Type("P1", "TradingTime");
            _excel.Sheet.Type("Q1", "LatestModified");
            _excel.Sheet.Type("N2", "NPBLJAN-27", "T5", "", "descending");
            _excel.Sheet.Type("N1", "=TortatiaTrades(N2,O1,N3,N4,N5)");

            _excel.Until("J6", "1005");
            Assert.Equal("1001", _excel.Sheet.Value("J2"));
            Assert.Equal("", _excel.Sheet.Value("J7"));
            _excel.Until("O6", "1004");
            Assert.Equal("1008", _excel.Sheet.Value("O2"));
            Assert.Equal("", _excel.Sheet.Value("O7"));
        }

        [Fact]
        public void SpotFillsTheSeriesInTheAskedDenomination()
        {
            _excel.Sheet.Type("T1", "Date");
            _excel.Sheet.Type("U1", "Base");
            _excel.Sheet.Type("S2", "SYS", "2026-12-01", "2026-12-05", "ascending", "NOK");
            _excel.Sheet.Type("S1", "=TortatiaSpot(S2,T1,S3,S4,S5,S6)");

            _excel.Until("U2", "953.04");
            Assert.Equal(Day(2026, 12, 5), _excel.Sheet.Value("T6"));
        }

        [Fact]
        public void FundaFillsTheRowsOfTheDateRange()
        {
            _excel.Sheet.Type("W3", "NPWIND", "2026-12-01", "2026-12-04", "ascending");
            _excel.Sheet.Type("W1", "Wind");
            _excel.Sheet.Type("X2", "Date");
            _excel.Sheet.Type("W2", "=TortatiaFunda(W1,W3,X2,W4,W5,W6)");

            _excel.Until("X6", Day(2026, 12, 4));
            Assert.Equal(Day(2026, 12, 1), _excel.Sheet.Value("X3"));
            Assert.StartsWith("Last update: ", _excel.Sheet.Value("W2"));
        }

        [Fact]
        public void ForecastFillsItsLengthAndDropsARemovedDay()
        {
            _excel.Sheet.Type("Z3", "NPWINDFC", "7", "ascending");
            _excel.Sheet.Type("Z1", "Wind forecast");
            _excel.Sheet.Type("AA2", "Date");
            _excel.Sheet.Type("Z2", "=TortatiaForecast(Z1,Z3,AA2,Z4,Z5)");

            _excel.Until("AA9", Day(2026, 12, 19));
            Assert.Equal(Day(2026, 12, 15), _excel.Sheet.Value("AA5"));

            _excel.Post("forecast", "{\"Symbol\":\"NPWINDFC\",\"Date\":\"2026-12-15T00:00:00\",\"AsOfDate\":\"2026-12-13T06:00:00\",\"Removed\":true}");
            _excel.Until("AA5", Day(2026, 12, 16));
            Assert.Equal("", _excel.Sheet.Value("AA9"));
        }

        [Fact]
        public void AnEmptySymbolShowsTheValidatorsText()
        {
            _excel.Sheet.Type("AD4", "2026-12-01", "", "ascending");
            _excel.Sheet.Type("AD1", "Wind");
            _excel.Sheet.Type("AE2", "Date");
            _excel.Sheet.Type("AD2", "=TortatiaFunda(AD1,AD3,AE2,AD4,AD5,AD6)");

            _excel.Until("AD2", "Symbol paramter must contain a value");
        }

        [Fact]
        public void DeletingAFormulaEndsItsSubscriptionOnTheServer()
        {
            _excel.Sheet.Type("AH2", "Last");
            _excel.Sheet.Type("AG3", "NPBLJAN-27");
            _excel.Sheet.Type("AG2", "=TortatiaQuote(AG3,AH2)");
            _excel.Until("AH3", "78.4");
            var subscriptions = _excel.Subscriptions("quote");

            _excel.Sheet.Delete("AG2");
            var end = DateTime.Now.AddSeconds(30);
            while (_excel.Subscriptions("quote") == subscriptions && DateTime.Now < end) Thread.Sleep(50);
            Assert.Equal(subscriptions - 1, _excel.Subscriptions("quote"));
        }

        [Fact]
        public void ACancelledLoginShowsNotAuthorized()
        {
            using (var notSignedIn = new FunctionDomain(null, null))
            {
                notSignedIn.Sheet.Type("A3", "NPBLJAN-27");
                notSignedIn.Sheet.Type("B2", "Bid");
                notSignedIn.Sheet.Type("A2", "=TortatiaQuote(A3,B2)");
                var end = DateTime.Now.AddSeconds(30);
                while (!notSignedIn.Sheet.LoginAsks && DateTime.Now < end) Thread.Sleep(50);
                notSignedIn.Sheet.Answer("");

                notSignedIn.Until("A2", "Not authorized");
            }
        }
    }
}
