/*
 * Stand-in for the vendor's event-logger framework (ToolFrameworkPackage), which this machine
 * lacks. Each entry goes to the in-process event store that the event log reader stand-in reads,
 * under the logger's log name, with the source as its provider.
 */
using System.Diagnostics.Eventing.Reader;

namespace ToolFrameworkPackage
{
    public class EventLogger
    {
        private readonly string logName;

        public EventLogger(string logName)
        {
            this.logName = logName;
        }

        public void Information(string source, long eventId, params string[] data)
        {
            EventStore.Write(logName, source, (int)eventId, 4, data);
        }

        public void Error(string source, long eventId, params string[] data)
        {
            EventStore.Write(logName, source, (int)eventId, 2, data);
        }
    }
}
