/*
 * Loads the add-in in its own domain against a free port where no data server listens, checks the
 * status worksheet function, then reads the log configuration in the temporary folder to find the
 * log file and the activation lines in it. The folder is deleted whether or not the checks pass.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SOLRIMEX.Server;
using Xunit;

namespace SOLRIMEX.Tests.AddIn
{
    [Collection("Logging")]
    public class StartTests
    {
        [Fact]
        public void AutoOpenLoadsTheAddInWhoseStatusFunctionShowsItAndLogsTheActivation()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A failing AutoOpen shows a message box, which nobody closes here.
            var load = Task.Run(() => new AddInDomain(folder, "http://localhost:" + DataServer.FreePort() + "/"));
            // The two-minute limit turns a hung load into a failed assertion instead of a test
            // that never ends.
            Assert.True(load.Wait(TimeSpan.FromMinutes(2)), "AutoOpen did not return");
            try
            {
                using (var addIn = load.Result)
                {
                    addIn.Host.Type("B2", "=TortatiaStatus()");
                    Assert.Equal("Addin successfully loaded", addIn.Host.Value("B2"));
                    addIn.Host.Quit();
                }

                var sic = File.ReadAllText(folder + @"\Tortatia\SOLRIMEX\LogConfiguration\logToFile.sic");
                // The log file's path is taken from the filename entry of the configuration, up to
                // the next comma.
                var log = File.ReadAllText(Regex.Match(sic, @"filename=([^,]+),").Groups[1].Value);
                Assert.Contains("---------------------SOLRIMEX add-in activated--------------------", log);
                Assert.Contains("XLL: NinjectMapper initialized", log);
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
