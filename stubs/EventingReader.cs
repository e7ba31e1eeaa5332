// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which works only on Windows.
// It is an event log of this process: an enabled watcher receives, on the writer's thread, each record
// written to its log whose first data value equals the one that its query *[EventData[Data[1]='...']] names.
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            FirstDataValue = Regex.Match(query, @"Data\[1\]='([^']*)'").Groups[1].Value;
        }

        internal string Path { get; }

        internal string FirstDataValue { get; }
    }

    public class EventRecord
    {
        internal EventRecord(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord eventRecord)
        {
            EventRecord = eventRecord;
        }

        public EventRecord EventRecord { get; }
    }

    public class EventLogWatcher
    {
        private static readonly List<EventLogWatcher> EnabledWatchers = new List<EventLogWatcher>();
        private readonly EventLogQuery _query;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            _query = eventQuery;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get { return EnabledWatchers.Contains(this); }
            set
            {
                EnabledWatchers.Remove(this);
                if (value)
                {
                    EnabledWatchers.Add(this);
                }
            }
        }

        /// <summary>
        /// Writes a record to a log and hands it to the watchers whose query it matches.
        /// </summary>
        internal static void WriteEvent(string logName, int id, string firstDataValue)
        {
            foreach (EventLogWatcher watcher in EnabledWatchers.Where(w => w._query.Path == logName && w._query.FirstDataValue == firstDataValue).ToList())
            {
                watcher.EventRecordWritten?.Invoke(watcher, new EventRecordWrittenEventArgs(new EventRecord(id)));
            }
        }
    }
}
