/*
 * Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which this Linux
 * machine lacks. It reads the one in-process event store, EventStore, that the Task Scheduler and
 * event-logger stand-ins write to. Only the members that TasksController calls, plus the record's
 * id, provider, log, level, time and data. A query's *[EventData[Data='...']] filter is honoured.
 * Dispose does nothing, as no native handle is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1 }

    internal static class EventStore
    {
        private static readonly List<EventRecord> records = new List<EventRecord>();

        internal static void Write(string logName, string providerName, int id, byte level, string[] data)
        {
            lock (records)
            {
                records.Add(new EventRecord
                {
                    LogName = logName,
                    ProviderName = providerName,
                    Id = id,
                    Level = level,
                    TimeCreated = DateTime.Now,
                    Properties = data.Select(d => new EventProperty { Value = d }).ToList()
                });
            }
        }

        internal static List<EventRecord> Read(string logName)
        {
            lock (records)
            {
                return records.Where(r => r.LogName == logName).ToList();
            }
        }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }

        internal string Query { get; }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> matches;

        public EventLogReader(EventLogQuery eventQuery)
        {
            var data = Regex.Match(eventQuery.Query ?? "", @"EventData\[Data='([^']*)'\]");
            matches = new Queue<EventRecord>(EventStore.Read(eventQuery.Path)
                .Where(r => !data.Success || r.Properties.Any(p => p.Value.Equals(data.Groups[1].Value))));
        }

        /// <summary>The next matching record, or null at the end.</summary>
        public EventRecord ReadEvent()
        {
            return matches.Count > 0 ? matches.Dequeue() : null;
        }

        public void Dispose() { }
    }

    public class EventRecord : IDisposable
    {
        public void Dispose() { }

        public int Id { get; internal set; }

        public string ProviderName { get; internal set; }

        public string LogName { get; internal set; }

        public byte? Level { get; internal set; }

        public DateTime? TimeCreated { get; internal set; }

        public IList<EventProperty> Properties { get; internal set; }
    }

    public class EventProperty
    {
        public object Value { get; internal set; }
    }
}
