/*
 * Sends log calls to the process-wide SmartInspect session SiAuto.Main, using a configuration file
 * found beside the assembly and polled for changes. Text logged through the IJalnoTix members is
 * prefixed with the thread name and the calling method, taken from the stack. SmartInspect's own
 * errors are filtered by InIgnoreList, reworded by RewriteMessage and passed on through
 * ErrorOccured. SiAuto.Si is static and shared, so Dispose switches off logging for every user of
 * it in the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Gurock.SmartInspect;
using JalnoTix.Interfaces;

namespace JalnoTix
{
    public class RouterLogger : IJalnoTix, IDisposable
    {
        public RouterLogger()
        {
            string currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            if (currentDirectory == null)
            {
                throw new SmartInspectLogger.InvalidSmartInspertConfigurationFilePathException();
            }
            currentDirectory = currentDirectory.Substring(6); //remove the file part of string (file:\\)
            Initialize(Path.GetFullPath(currentDirectory + "\\LogConfiguration\\LogToRouter.sic"));
        }

        public void Initialize(string smartInspectConfigurationFilePath)
        {
            if (string.IsNullOrEmpty(smartInspectConfigurationFilePath))
            {
                throw new SmartInspectLogger.InvalidSmartInspertConfigurationFilePathException();
            }
            
            Gurock.SmartInspect.SiAuto.Si.LoadConfiguration(smartInspectConfigurationFilePath);

            // The timer instance is not kept; it rechecks the file every 60000 ms (one minute) so
            // configuration edits take effect while running.
            new ConfigurationTimer(Gurock.SmartInspect.SiAuto.Si, smartInspectConfigurationFilePath, 60000);

            // Subscribed after LoadConfiguration, so errors raised while loading are not routed
            // through Si_Error; each Initialize call adds another subscription.
            Gurock.SmartInspect.SiAuto.Si.Error += Si_Error;
            Gurock.SmartInspect.SiAuto.Si.Enabled = true;
            Gurock.SmartInspect.SiAuto.Main.LogMessage("SmartInspectLogger Started");
        }

        private void Si_Error(object sender, Gurock.SmartInspect.ErrorEventArgs e)
        {
            var message = e.Exception.Message;
            // Ignored messages end here and never reach ErrorOccured; only the message text is
            // forwarded, without inner exception or stack trace.
            if (InIgnoreList(message)) { return; }


            if (ErrorOccured != null)
            {
                ErrorOccured(this, new JalnoTix.Interfaces.ErrorEventArgs(RewriteMessage(message)));
            }
        }

        private bool InIgnoreList(string message)
        {
            // The first check matches anywhere in the message; the other two need the whole
            // message to equal the text, including the trailing CRLF on the pipe message.
            if (message.IndexOf("No connection could be made because the target machine actively refused it", StringComparison.Ordinal) > -1) { return true; }
            if (message.Equals("No process is on the other end of the pipe.\r\n")) { return true; }
            if (message.Equals("The connection attempt failed, because the specified timeout has been reached.")) { return true; }

            return false;
        }

        private string RewriteMessage(string message)
        {
            // Any message containing this token is replaced by the fixed explanation; all other
            // messages pass through unchanged.
            if (message.IndexOf("0x80070002", StringComparison.Ordinal) > -1)
            {
                return "SmartInspectLogger Pipe not opened, meaning that the console is not open locally. No worry if it still logs to file.";
            }

            return message;
        }

        void IJalnoTix.Debug(string text)
        {
            Gurock.SmartInspect.SiAuto.Main.LogDebug(GetFormattedText(text));
        }

        public event EventHandler<JalnoTix.Interfaces.ErrorEventArgs> ErrorOccured;
        
        
        void IJalnoTix.Exception(Exception exception)
        {
            var exceptionText = new StringBuilder();

            // Produces for example Exception message: boom - Exception type:
            // System.InvalidOperationException - and, when there is an inner exception, its full
            // ToString and its type follow.
            exceptionText.Append("Exception message: " + exception.Message);
            exceptionText.Append(" - ");
            
            exceptionText.Append("Exception type: " + exception.GetType());
            exceptionText.Append(" - ");

            if (exception.InnerException != null)
            {
                exceptionText.Append("Inner exception: " + exception.InnerException);
                exceptionText.Append(" - ");
                exceptionText.Append("Inner exception type: " + exception.InnerException.GetType());
            }
            
            Gurock.SmartInspect.SiAuto.Main.LogError(GetFormattedText(exceptionText.ToString()));
        }

        public void Exception(string title, Exception exception)
        {
            Gurock.SmartInspect.SiAuto.Main.LogException(title, exception);
        }

        void IJalnoTix.Info(string text)
        {
            Gurock.SmartInspect.SiAuto.Main.LogMessage(GetFormattedText(text));
        }

        /// <summary>
        /// Unlike the IJalnoTix members, Verbose and the Exception overload above log the text
        /// without the thread and caller prefix.
        /// </summary>
        public void Verbose(string text)
        {
            Gurock.SmartInspect.SiAuto.Main.LogVerbose(text);
        }

        void IJalnoTix.Warning(string text)
        {
            Gurock.SmartInspect.SiAuto.Main.LogWarning(GetFormattedText(text));
        }

        public void LogObject(object reference)
        {
            Gurock.SmartInspect.SiAuto.Main.LogObject(Gurock.SmartInspect.Level.Debug.ToString(), reference);
        }

        public void LogObject(string title, object reference)
        {
            Gurock.SmartInspect.SiAuto.Main.LogObject(title, reference);
        }

        private string GetFormattedText(string text)
        {
            StackFrame[] frames = new StackTrace().GetFrames();
            string methodname = "InvalidCallStack";
            // Frame 0 is this method, 1 the IJalnoTix method and 2 its caller, so this must be
            // called directly from those methods.
            if (frames != null && frames.Length > 2)
            {
                var sf = frames[2];
                var mbase = sf.GetMethod();
                var type = mbase.ReflectedType;

                methodname = string.Format("{0}.{1}", type.FullName, mbase.Name);
                
            }

            // The result looks like Worker MyApp.Orders.Save - saved; an unnamed thread leaves the
            // first part empty.
            return string.Format("{0} {1} - {2}", Thread.CurrentThread.Name, methodname , text);
        }

        public void Dispose()
        {
            Gurock.SmartInspect.SiAuto.Si.Enabled = false;
            Gurock.SmartInspect.SiAuto.Si.Dispose();
        }
    }
}
