/*
 * Carries an error message as event data; the message is set once in the constructor and is
 * read-only afterward.
 */
using System;

namespace JalnoTix.Interfaces {
    public class ErrorEventArgs : EventArgs {
        private readonly string _errorMessage;
    
        public string ErrorMessage {
            get { return _errorMessage; }
        }
    
        public ErrorEventArgs(string errorMessage) {
            _errorMessage = errorMessage;
        }
    }
}
