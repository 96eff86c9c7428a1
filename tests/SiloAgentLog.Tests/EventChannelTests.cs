/*
 * Checks how SL_EventWatcher turns event log entries into queued LogEvents. The first test writes
 * real entries and waits for the watcher's asynchronous delivery. The second calls EventThreadProc
 * directly with a built record, so it needs no waiting. Only entries whose text matches the log's
 * filter are queued, and a filter that is not a valid regex drops the event without throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using AppAccessLog.Utils;
using Xunit;
using dorvofen;

namespace AppAccessLog.Tests
{
    public class EventChannelTests
    {
        [Fact]
        public void EntryWrittenToChannelIsQueuedOnlyWhenItMatchesTheFilter()
        {
            var log = new Log(7, 10, Log.Type.EVENTLOG) { source = "Application", filter = "disk" };
            var queue = new ConcurrentQueue<LogEvent>();
            new SL_EventWatcher(new List<Log> { log },
                new Dictionary<string, ConcurrentQueue<LogEvent>> { { "Application", queue } }).StartWatch();

            EventLog.WriteEntry("SiloAgentLog.Tests", "cpu is hot", EventLogEntryType.Error, 7);
            EventLog.WriteEntry("SiloAgentLog.Tests", "disk is full", EventLogEntryType.Error, 7);

            // Waits up to ten seconds for the first match, then half a second more. This gives a
            // wrongly queued "cpu is hot" entry time to arrive before Assert.Single checks the
            // count.
            Assert.True(SpinWait.SpinUntil(() => queue.Count > 0, 10000));
            Thread.Sleep(500);
            LogEvent queued = Assert.Single(queue);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{6}\|ERR\|Event ID 7: disk is full$", queued.data);
            Assert.Equal(LogEvent.Severity.ERROR, queued.severity);
        }

        [Fact]
        public void EventThatCannotBeFilteredIsDroppedWithoutThrowing()
        {
            // "(" opens a group it never closes, so it cannot be used as a regex.
            var log = new Log(7, 10, Log.Type.EVENTLOG) { source = "Application", filter = "(" };
            var queue = new ConcurrentQueue<LogEvent>();
            var watcher = new SL_EventWatcher(new List<Log> { log },
                new Dictionary<string, ConcurrentQueue<LogEvent>> { { "Application", queue } });

            watcher.EventThreadProc(new EventRecordWrittenEventArgs(new EventRecord("Application", 2, DateTime.UtcNow, 7, "disk is full")));

            Assert.Empty(queue);
        }
    }
}
