// Stand-in for Gurock.SmartInspect, the logging library that JalnoTix's loggers call and that no
// package registry serves. It is a small working replacement with only the members that
// SmartInspectLogger and RouterLogger use: it reads a .sic configuration (AppName, Enabled, Level and
// the file(filename=...) part of Connections), appends one text line per log call at or above the
// level to that file while enabled, and raises Error when a line cannot be written. The pipe
// connection (a live viewer) has nothing to reach here and is left alone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Gurock.SmartInspect
{
    public enum Level
    {
        Debug,
        Verbose,
        Message,
        Warning,
        Error,
        Fatal,
        Control
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class SmartInspect : IDisposable
    {
        private readonly object _lock = new object();
        private string _fileName;

        public SmartInspect(string appName)
        {
            AppName = appName;
            Level = Level.Debug;
        }

        public string AppName { get; set; }
        public bool Enabled { get; set; }
        public Level Level { get; set; }

        public event EventHandler<ErrorEventArgs> Error;

        public void LoadConfiguration(string fileName)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(fileName);
            }
            catch (Exception e)
            {
                OnError(e);
                return;
            }

            foreach (var line in lines)
            {
                var equals = line.IndexOf('=');
                if (equals < 0) continue;
                var key = line.Substring(0, equals).Trim();
                var value = line.Substring(equals + 1).Trim();
                switch (key.ToLowerInvariant())
                {
                    case "appname":
                        AppName = value;
                        break;
                    case "enabled":
                        Enabled = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "level":
                        Level level;
                        if (Enum.TryParse(value, true, out level)) Level = level;
                        break;
                    case "connections":
                        lock (_lock) _fileName = FileNameOf(value);
                        break;
                }
            }
        }

        /// <summary>
        /// The filename option of the file(...) connection, with or without quotes; null when the
        /// connections have no file part.
        /// </summary>
        private static string FileNameOf(string connections)
        {
            // A file(...) part without a filename option gives null here, so nothing is written at
            // all, whereas SmartInspect's file protocol falls back to log.sil.
            var start = connections.IndexOf("file(", StringComparison.OrdinalIgnoreCase);
            if (start < 0) return null;
            var end = connections.IndexOf(')', start);
            var options = connections.Substring(start + 5, (end < 0 ? connections.Length : end) - start - 5);
            foreach (var option in options.Split(','))
            {
                var parts = option.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0].Trim().Equals("filename", StringComparison.OrdinalIgnoreCase))
                {
                    return parts[1].Trim().Trim('"');
                }
            }
            return null;
        }

        internal void Write(Level level, string title)
        {
            if (!Enabled || level < Level) return;
            // Each entry is one tab-separated text line; SmartInspect itself writes binary log
            // packets to its .sil files, which these lines do not match.
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}",
                DateTime.Now, level, AppName, Thread.CurrentThread.Name, title);
            try
            {
                lock (_lock)
                {
                    if (_fileName == null) return;
                    File.AppendAllText(_fileName, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception e)
            {
                OnError(e);
            }
        }

        private void OnError(Exception exception)
        {
            var handler = Error;
            if (handler != null) handler(this, new ErrorEventArgs(exception));
        }

        public void Dispose()
        {
            Enabled = false;
            lock (_lock) _fileName = null;
        }
    }

    public class Session
    {
        private readonly SmartInspect _parent;

        public Session(SmartInspect parent)
        {
            _parent = parent;
        }

        public void LogDebug(string title) { _parent.Write(Level.Debug, title); }
        public void LogVerbose(string title) { _parent.Write(Level.Verbose, title); }
        public void LogMessage(string title) { _parent.Write(Level.Message, title); }
        public void LogWarning(string title) { _parent.Write(Level.Warning, title); }
        public void LogError(string title) { _parent.Write(Level.Error, title); }

        public void LogException(string title, Exception exception)
        {
            _parent.Write(Level.Error, title + ": " + exception);
        }

        public void LogObject(string title, object instance)
        {
            // Only the object's ToString goes into the line, where SmartInspect logs the object's
            // fields and properties.
            _parent.Write(Level.Message, title + ": " + instance);
        }

        public void EnterMethod(string methodName) { _parent.Write(Level.Debug, "Enter " + methodName); }
        public void EnterMethod(object instance, string methodName) { EnterMethod(instance.GetType().Name + "." + methodName); }
        public void LeaveMethod(string methodName) { _parent.Write(Level.Debug, "Leave " + methodName); }
        public void LeaveMethod(object instance, string methodName) { LeaveMethod(instance.GetType().Name + "." + methodName); }
        public void EnterThread(string threadName) { _parent.Write(Level.Debug, "Enter thread " + threadName); }
        public void LeaveThread(string threadName) { _parent.Write(Level.Debug, "Leave thread " + threadName); }
    }

    public static class SiAuto
    {
        public static readonly SmartInspect Si = new SmartInspect("Auto");
        public static readonly Session Main = new Session(Si);
    }

    /// <summary>
    /// Loads the configuration file at once and again on each interval.
    /// </summary>
    public class ConfigurationTimer : IDisposable
    {
        private readonly SmartInspect _smartInspect;
        private readonly string _fileName;
        private readonly Timer _timer;

        public ConfigurationTimer(SmartInspect smartInspect, string fileName, int period)
        {
            _smartInspect = smartInspect;
            _fileName = fileName;
            _smartInspect.LoadConfiguration(_fileName);
            // The file is read again on every tick whether or not it changed, unlike
            // SmartInspect's timer, which reloads only after a change.
            _timer = new Timer(state => _smartInspect.LoadConfiguration(_fileName), null, period, period);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
