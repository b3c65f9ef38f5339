// Stand-in for the device-management server's logging service (namespace IntermecNotifications).
// The real service is a COM server that composes each message from its number and inserts; this
// plain stand-in writes one line to standard output instead.
using System;

namespace IntermecNotifications
{
    public interface IServerEvents
    {
        void LogEventToSmartSystemLogger(int severity, int messageNumber, string functionName, int lineNumber, int systemReturnCode, string[] optArgArray, string[] indArray);
    }

    public class CServerEventsClass : IServerEvents
    {
        public void LogEventToSmartSystemLogger(int severity, int messageNumber, string functionName, int lineNumber, int systemReturnCode, string[] optArgArray, string[] indArray)
        {
            Console.WriteLine("Log severity " + severity + " message " + messageNumber + " in " + functionName + " line " + lineNumber +
                              ": " + String.Join(" | ", optArgArray));
        }
    }
}
