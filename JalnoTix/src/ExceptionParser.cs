/*
 * Turns an exception into one log line: a prefix naming the user when the exception is a
 * SmartInspectLogger.UserException, then the function found by walking the call stack, the message
 * and any inner exception.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace JalnoTix
{
    public class ExceptionParser
    {
        public string GetExceptionText(Exception exception)
        {

            StringBuilder stringbuilder = new StringBuilder();
            if (exception is SmartInspectLogger.UserException) 
            {
                SmartInspectLogger.UserException userException = (SmartInspectLogger.UserException)exception;
                stringbuilder.Append(
                    "User " + userException.Username + " got an exception in function " + GetCurrentFunction() +
                    ": "); 
            }
            else
            {
                stringbuilder.Append("Exception in function " + GetCurrentFunction() + ": "); 
            }
            stringbuilder.Append(exception.Message);

            if (exception.InnerException != null)
            {
                stringbuilder.Append(" Inner exception: " + exception.InnerException);
            }
            return stringbuilder.ToString();         
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetCurrentFunction()
        {
            StackTrace st = new StackTrace();
            // Frame 0 is this method, 1 is GetExceptionText, 2 is its caller and 3 is that
            // caller's caller, so the name depends on call depth; NoInlining keeps this method as
            // its own frame.
            StackFrame sf = st.GetFrame(3);
            return sf.GetMethod().Name;
        }
    }
}
