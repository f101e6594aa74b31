/*
 * Declares paired enter and leave calls for tracing method and thread scopes.
 */
namespace JalnoTix.Interfaces {
    public interface ITortatiaTracer {
        void EnterMethod(object reference, string methodname);
        void LeaveMethod(object reference, string methodname);
        void EnterThread(string threadName);
        void LeaveThread(string threadName);
    }
}
