using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CompositionRoot;
using ContractPickerWpf;
using ExcelDna.Integration;
using ExcelStandIn;
using Microsoft.Office.Interop.Excel;
using VelreVia.Authentication;
using VelreVia.Requests;
using Workbook;
using Xunit;

namespace SOLRIMEX.Tests.AddIn
{
    [Collection("Logging")]
    public class StartTests
    {
        /// <summary>
        /// The host's part, run in an application domain of its own that has the add-in's
        /// configuration, as Excel-DNA gives an add-in its domain and its .xll.config.
        /// </summary>
        public class Start : MarshalByRefObject
        {
            public string Run(string dnaPath)
            {
                var excel = ExcelHost.Start();
                NinjectMapper.Kernel.Rebind<ILoginFormHandler>().ToConstant(new ConsoleLogin());
                NinjectMapper.Kernel.Rebind<IRequestOverivew>().ToConstant(new ConsoleRequestOverview());
                NinjectMapper.Kernel.Rebind<IContractPicker>().ToConstant(new ConsoleContractPicker());
                excel.LoadAddIn(dnaPath);
                excel.Type("B2", "=TortatiaStatus()");
                var status = ((Worksheet)((Application)ExcelDnaUtil.Application).ActiveSheet).Range["B2"].Value2;
                excel.Close();
                return status;
            }
        }

        [Fact]
        public void AutoOpenLoadsTheAddInWhoseStatusFunctionShowsItAndLogsTheActivation()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var domain = AppDomain.CreateDomain("Excel", null,
                new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = Path.Combine(bin, "VelreVia.dll.config") });
            try
            {
                var start = (Start)domain.CreateInstanceAndUnwrap(typeof(Start).Assembly.FullName, typeof(Start).FullName);
                // A failing AutoOpen shows a message box, which nobody closes here.
                var run = Task.Run(() => start.Run(Path.Combine(bin, "VelreVia-AddIn.dna")));
                Assert.True(run.Wait(TimeSpan.FromMinutes(2)), "AutoOpen did not return");
                Assert.Equal("Addin successfully loaded", run.Result);

                var sic = File.ReadAllText(folder + @"\Tortatia\SOLRIMEX\LogConfiguration\logToFile.sic");
                var log = File.ReadAllText(Regex.Match(sic, @"filename=([^,]+),").Groups[1].Value);
                Assert.Contains("---------------------SOLRIMEX add-in activated--------------------", log);
                Assert.Contains("XLL: NinjectMapper initialized", log);
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
