/*
 * Declares a disposable logging contract: setup from a configuration file path, four text message
 * levels, exception and object logging, and an error event.
 */
using System;

namespace JalnoTix.Interfaces {
    public interface IJalnoTix : IDisposable {
        void Initialize(string smartInspectConfigurationFilePath);
        void Debug(string text);
        void Info(string text);
        void Verbose(string text);
        void Warning(string text);
        void Exception(Exception exception);
        void Exception(string title, Exception exception);
        void LogObject(object reference);
        void LogObject(string title, object reference);
        /// <summary>
        /// Subscribers receive only a message string through ErrorEventArgs.
        /// </summary>
        event EventHandler<ErrorEventArgs> ErrorOccured;
    }
}
