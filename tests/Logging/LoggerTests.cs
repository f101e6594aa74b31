/*
 * Writes through the two logger types to a file named in a generated configuration, then reads the
 * file back. Each test gets a fresh temporary folder holding the configuration, so the file it
 * reads is its own, and Dispose deletes the folder.
 */
using System;
using System.IO;
using JalnoTix;
using JalnoTix.Interfaces;
using Xunit;

namespace SOLRIMEX.Tests.Logging
{
    [Collection("Logging")]
    public class LoggerTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, named by a GUID without hyphens.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _logFile;
        private readonly string _sicFile;

        public LoggerTests()
        {
            Directory.CreateDirectory(_folder);
            _logFile = Path.Combine(_folder, "log.sil");
            _sicFile = Path.Combine(_folder, "logToFile.sic");
            // Sets up a pipe connection and a file connection to the log file at Debug level, so
            // every level tested is written.
            File.WriteAllText(_sicFile,
                "AppName = SOLRIMEX\n" +
                "Connections = pipe(reconnect=\"true\"), file(filename=" + _logFile + ", maxparts=\"8\", append=\"true\")\n" +
                "Enabled = true\nLevel = Debug\n");
        }

        private string Log()
        {
            // A file never written reads as empty, so a missing line fails an assertion instead of
            // throwing.
            return File.Exists(_logFile) ? File.ReadAllText(_logFile) : "";
        }

        [Fact]
        public void SmartInspectLoggerWritesEachLevelAndExceptionTextToTheConfiguredFile()
        {
            IJalnoTix logger = new SmartInspectLogger(_sicFile);
            logger.Info("info text");
            logger.Warning("warning text");
            logger.Debug("debug text");
            logger.Exception(new SmartInspectLogger.UserException { Username = "anna" });
            logger.Exception(new Exception("outer", new InvalidOperationException("inner cause")));

            var log = Log();
            Assert.Contains("SmartInspectLogger Started", log);
            Assert.Contains("info text", log);
            Assert.Contains("warning text", log);
            Assert.Contains("debug text", log);
            // The function named is the calling test method.
            Assert.Contains("User anna got an exception in function SmartInspectLoggerWritesEachLevelAndExceptionTextToTheConfiguredFile", log);
            Assert.Contains("Exception in function SmartInspectLoggerWritesEachLevelAndExceptionTextToTheConfiguredFile: outer Inner exception: System.InvalidOperationException: inner cause", log);

            logger.Dispose();
            // After Dispose, nothing more reaches the file.
            logger.Info("after dispose");
            Assert.DoesNotContain("after dispose", Log());
        }

        [Fact]
        public void RouterLoggerFormatsCallerAndExceptionParts()
        {
            var logger = new RouterLogger();
            // RouterLogger is set up by Initialize with the configuration path, not by its
            // constructor.
            logger.Initialize(_sicFile);
            IJalnoTix jalnoTix = logger;
            jalnoTix.Info("routed text");
            jalnoTix.Exception(new ArgumentException("bad argument", new TimeoutException("slow")));

            var log = Log();
            // Each line starts with the caller's full type name and method, followed by the text.
            Assert.Contains(typeof(LoggerTests).FullName + ".RouterLoggerFormatsCallerAndExceptionParts - routed text", log);
            Assert.Contains("Exception message: bad argument - Exception type: System.ArgumentException - Inner exception: System.TimeoutException: slow - Inner exception type: System.TimeoutException", log);
            logger.Dispose();
        }

        public void Dispose()
        {
            // Removes the folder and the log in it; each test disposes its logger before this
            // runs.
            Directory.Delete(_folder, true);
        }
    }
}
