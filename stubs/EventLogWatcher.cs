// Stand-in for the Windows event log channels (System.Diagnostics.Eventing.Reader) off Windows,
// where Mono's EventLogWatcher throws: the channel is the log of that name in Mono's event log
// store (MONO_EVENTLOG_TYPE=local:DIR), and each entry written to it is raised as an EventRecord
// with the level Windows gives classic entries (2 Error, 3 Warning, 4 Information).
using System;
using System.Diagnostics;

namespace AppAccessLog
{
    class EventLogWatcher
    {
        readonly EventLog log;

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public EventLogWatcher(string path)
        {
            log = new EventLog(path);
            // Mono's EventLog finalizer throws at exit once it has raised events.
            GC.SuppressFinalize(log);
            log.EntryWritten += (sender, e) => EventRecordWritten?.Invoke(this,
                new EventRecordWrittenEventArgs(new EventRecord(path, Level(e.Entry.EntryType),
                    e.Entry.TimeGenerated, (int)e.Entry.InstanceId, e.Entry.Message)));
        }

        public bool Enabled
        {
            get { return log.EnableRaisingEvents; }
            set { log.EnableRaisingEvents = value; }
        }

        static byte Level(EventLogEntryType type)
        {
            switch (type)
            {
                case EventLogEntryType.Error:
                    return 2;
                case EventLogEntryType.Warning:
                    return 3;
                case EventLogEntryType.Information:
                    return 4;
            }
            return 0;
        }
    }

    class EventRecordWrittenEventArgs : EventArgs
    {
        public EventRecordWrittenEventArgs(EventRecord record)
        {
            EventRecord = record;
        }

        public EventRecord EventRecord { get; private set; }
    }

    public class EventRecord
    {
        readonly string description;

        public EventRecord(string logName, byte? level, DateTime? timeCreated, int id, string description)
        {
            LogName = logName;
            Level = level;
            TimeCreated = timeCreated;
            Id = id;
            this.description = description;
        }

        public string LogName { get; private set; }
        public byte? Level { get; private set; }
        public DateTime? TimeCreated { get; private set; }
        public int Id { get; private set; }

        public string FormatDescription()
        {
            return description;
        }
    }
}
