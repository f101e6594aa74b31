/*
 * Implements IJalnoTix and ITortatiaTracer on top of the process-wide SmartInspect session
 * SiAuto.Main, passing most calls straight through. Initialize validates the configuration path,
 * starts a ConfigurationTimer on it and enables SiAuto.Si; the constructor without a path leaves
 * that call to the caller. Exceptions logged through IJalnoTix are turned into text by
 * ExceptionParser, and SmartInspect's own errors are filtered, expanded with inner exception and
 * stack trace, reworded and raised through ErrorOccured. Dispose disables and disposes the static
 * SiAuto.Si shared by every logger in the process.
 */
using System;
using JalnoTix.Interfaces;


namespace JalnoTix
{
    public class SmartInspectLogger : IJalnoTix, IDisposable, ITortatiaTracer
    {
        /// <summary>
        ///     Fires event when error occurs in logger
        /// </summary>
        public event EventHandler<ErrorEventArgs> ErrorOccured;

        #region Exceptions

        /// <summary>
        /// Carries the Username that ExceptionParser puts in front of the log line.
        /// </summary>
        public class UserException : Exception
        {
            public string Username { get; set; }
        }

        /// <summary>
        /// Thrown when the configuration path is null or empty, or when RouterLogger cannot find
        /// the assembly directory.
        /// </summary>
        public class InvalidSmartInspertConfigurationFilePathException : Exception
        {
        }

        public class AppnameNotSetOrConfigurationFileNotFoundException : Exception
        {
        }

        #endregion

        private readonly ExceptionParser _exceptionParser;

        public SmartInspectLogger()
        {
            _exceptionParser = new ExceptionParser();
        }

        public SmartInspectLogger(string smartInspectConfigurationFilePath)
        {
            _exceptionParser = new ExceptionParser();
            Initialize(smartInspectConfigurationFilePath);
        }

        public void Initialize(string smartInspectConfigurationFilePath)
        {
            // Subscribed before the path check, so the handler stays attached even when the check
            // throws; calling Initialize twice makes every error raise ErrorOccured twice.
            Gurock.SmartInspect.SiAuto.Si.Error += Si_Error;

            if (string.IsNullOrEmpty(smartInspectConfigurationFilePath))
            {
                throw new InvalidSmartInspertConfigurationFilePathException();
            }
            // The timer instance is not stored; it checks the file every 60000 ms, and no
            // LoadConfiguration call is made here, unlike RouterLogger.
            new Gurock.SmartInspect.ConfigurationTimer(Gurock.SmartInspect.SiAuto.Si, smartInspectConfigurationFilePath, 60000);
            Gurock.SmartInspect.SiAuto.Si.Enabled = true;

            Gurock.SmartInspect.SiAuto.Main.LogMessage("SmartInspectLogger Started");
        }

        private void Si_Error(object sender, Gurock.SmartInspect.ErrorEventArgs e)
        {
            string message = e.Exception.Message;
            // The ignore list is checked on the raw message, before the prefix, inner exception
            // and stack trace are added.
            if (InIgnoreList(message)) { return; }
            message = "Logger failed with exception: " + message;
            if (e.Exception.InnerException != null)
            {
                message += "\nInner exception: " + e.Exception.InnerException;
            }
            // The text reads Logger failed with exception: X, a newline, Inner exception: ..., a
            // newline, Stack trace: ...; RewriteMessage then sees all of it, so the token anywhere
            // in the inner exception or stack replaces the whole text.
            message += "\nStack trace: " + e.Exception.StackTrace;
            if (ErrorOccured != null)
            {
                ErrorOccured(this, new ErrorEventArgs(RewriteMessage(message)));
            }
        }

        private bool InIgnoreList(string message)
        {
            if (message.IndexOf("No connection could be made because the target machine actively refused it", StringComparison.Ordinal) > -1) { return true; }
            if (message.Equals("No process is on the other end of the pipe.\r\n")) { return true; }
            if (message.Equals("The connection attempt failed, because the specified timeout has been reached.")) { return true; }

            return false;
        }

        private string RewriteMessage(string message)
        {
            if (message.IndexOf("0x80070002", StringComparison.Ordinal) > -1)
            {
                return "SmartInspectLogger Pipe not opened, meaning that the console is not open locally. No worry if it still logs to file.";
            }

            return message;
        }

        void IJalnoTix.Info(string text)
        {
            Gurock.SmartInspect.SiAuto.Main.LogMessage(text);
        }

        public void Verbose(string text)
        {
            Gurock.SmartInspect.SiAuto.Main.LogVerbose(text);
        }

        void IJalnoTix.Exception(Exception exception)
        {
            // Through ExceptionParser the logged function name comes from frame 3, which is the
            // code that called this method.
            Gurock.SmartInspect.SiAuto.Main.LogError(_exceptionParser.GetExceptionText(exception));
        }

        public void Exception(string title, Exception exception)
        {
            Gurock.SmartInspect.SiAuto.Main.LogException(title, exception);
        }

        void IJalnoTix.Warning(string text)
        {
            Gurock.SmartInspect.SiAuto.Main.LogWarning(text);
        }

        void IJalnoTix.Debug(string text)
        {
            Gurock.SmartInspect.SiAuto.Main.LogDebug(text);
        }
    
        public void LogObject(object reference)
        {
            // The title is the name of Level.Debug.
            Gurock.SmartInspect.SiAuto.Main.LogObject(Gurock.SmartInspect.Level.Debug.ToString(), reference);
        }

        public void LogObject(string title, object reference)
        {
            Gurock.SmartInspect.SiAuto.Main.LogObject(title, reference);
        }

        void ITortatiaTracer.EnterThread(string threadName)
        {
            Gurock.SmartInspect.SiAuto.Main.EnterThread(threadName);
        }

        void ITortatiaTracer.LeaveThread(string threadName)
        {
            Gurock.SmartInspect.SiAuto.Main.LeaveThread(threadName);
        }

        void ITortatiaTracer.EnterMethod(object reference, string methodname)
        {
            // A null reference selects the overload that takes only the method name; LeaveMethod
            // mirrors this so enter and leave entries match.
            if (reference != null)
            {
                Gurock.SmartInspect.SiAuto.Main.EnterMethod(reference, methodname);
            }
            else
            {
                Gurock.SmartInspect.SiAuto.Main.EnterMethod(methodname);
            }
        }

        void ITortatiaTracer.LeaveMethod(object reference, string methodname)
        {
            if (reference != null)
            {
                Gurock.SmartInspect.SiAuto.Main.LeaveMethod(reference, methodname);
            }
            else
            {
                Gurock.SmartInspect.SiAuto.Main.LeaveMethod(methodname);
            }
        }

        public void Dispose()
        {
            Gurock.SmartInspect.SiAuto.Si.Enabled = false;
            Gurock.SmartInspect.SiAuto.Si.Dispose();
        }
    }
}
