/*
 * Unit checks of rules the agent relies on: wildcard name matching, case-insensitive filters, Unix
 * time stamps, the 24-hour freshness check, temporary upload names, trace level from the registry,
 * queue enumeration and event severity tags. Most tests call a static AFUtils method. The severity
 * test builds a watcher over one Application log and calls its filter directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using AppAccessLog.Logger;
using AppAccessLog.Utils;
using AppAccessLog.Wildcard;
using Microsoft.Win32;
using Xunit;
using dorvofen;

namespace AppAccessLog.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// "*" matches any run of characters, including none, and "?" matches exactly one. "."
        /// matches only itself. A match may sit anywhere in the name, as "web.log" does inside
        /// "old-web.log.1".
        /// </summary>
        [Theory]
        [InlineData("web*.log", "web1.log", true)]
        [InlineData("web*.log", "web.log", true)]
        [InlineData("web?.log", "web12.log", false)]
        [InlineData("web?.log", "webA.log", true)]
        [InlineData("web.log", "webxlog", false)]
        [InlineData("web.log", "old-web.log.1", true)]
        public void WildcardStarIsAnyRunQuestionIsOneOthersLiteralUnanchored(string pattern, string name, bool match)
        {
            Assert.Equal(match, new AppAccessWildcard(pattern).IsMatch(name));
        }

        /// <summary>
        /// A null or empty filter passes every input; otherwise "disk full" still matches "Disk
        /// FULL now" despite the case difference.
        /// </summary>
        [Theory]
        [InlineData("anything", null, true)]
        [InlineData("anything", "", true)]
        [InlineData("Disk FULL now", "disk full", true)]
        [InlineData("cpu hot", "disk", false)]
        public void FilterPassesWhenEmptyAndMatchesIgnoringCase(string input, string filter, bool match)
        {
            Assert.Equal(match, AFUtils.DoesStringMatch(input, filter));
        }

        [Fact]
        public void TimeStampCountsSecondsSince1970TakingUnspecifiedAsUtc()
        {
            // 86400 is the number of seconds in one day past the epoch. A value of unspecified
            // kind gives the same count as the UTC value, which shows it is taken as UTC, and a
            // value converted to local time maps back to it.
            Assert.Equal(86400, AFUtils.ConvertToTimeStamp(new DateTime(1970, 1, 2)));
            Assert.Equal(86400, AFUtils.ConvertToTimeStamp(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToLocalTime()));
        }

        [Fact]
        public void FileCountsAsUpdatedOnlyWhenWrittenInThePast24Hours()
        {
            string path = Agent.NewHome() + "logs/a.log";
            File.WriteAllText(path, "x");
            Assert.True(AFUtils.IsFileUpdatedInLast24Hours(path));
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-25));
            Assert.False(AFUtils.IsFileUpdatedInLast24Hours(path));
            // A write time one hour in the future also counts as not updated, and so does a
            // missing file.
            File.SetLastWriteTime(path, DateTime.Now.AddHours(1));
            Assert.False(AFUtils.IsFileUpdatedInLast24Hours(path));
            Assert.False(AFUtils.IsFileUpdatedInLast24Hours(path + ".missing"));
        }

        [Fact]
        public void UploadIsWrittenUnderATemporaryNameAndRenamed()
        {
            string home = Agent.NewHome();
            string name = AFUtils.GetLogFileName(home);
            // The name lies under the home's data folder and starts with "_evlerio-", followed by
            // a time stamp down to microseconds.
            Assert.Matches("^" + Regex.Escape(home + @"data\_evlerio-") + @"\d{4}-\d\d-\d\d-H\d\d-M\d\d-S\d\d-US\d{6}\.bin$", name);
            File.WriteAllText(name, "x");

            // Renaming removes the leading underscore; the disk space check ignores names that
            // still carry it.
            AFUtils.RenameLogFileName(name);

            Assert.False(File.Exists(name));
            Assert.True(File.Exists(name.Replace("_evlerio-", "evlerio-")));
        }

        /// <summary>
        /// The registry value must match exactly: "af_log" in lower case gives no tracing, the same
        /// as an absent value.
        /// </summary>
        [Theory]
        [InlineData("AFX_VERBOSE", Tracer.traceLevel.TRACE_LOG_VERBOSE)]
        [InlineData("AF_LOG", Tracer.traceLevel.TRACE_LOG_LOG)]
        [InlineData("af_log", Tracer.traceLevel.TRACE_LOG_NONE)]
        [InlineData(null, Tracer.traceLevel.TRACE_LOG_NONE)]
        internal void TraceLevelComesFromTheRegistryLogLevel(string value, Tracer.traceLevel level)
        {
            try
            {
                if (value != null)
                {
                    Registry.SetValue(AppAccessStrings.af_reg_path, "LogLevel", value);
                }
                Tracer.TraceInit();
                Assert.Equal(level, Tracer.logLevel);
            }
            finally
            {
                // The value is removed and TraceInit runs again, so later tests start with no
                // trace level set.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VellaTia\SiloAgent", true))
                {
                    key.DeleteValue("LogLevel", false);
                }
                Tracer.TraceInit();
            }
        }

        [Fact]
        public void QueueKeepsOrderAndEnumeratesASnapshot()
        {
            var queue = new ConcurrentQueue<int>();
            queue.Enqueue(1);
            queue.Enqueue(2);
            var seen = new List<int>();
            foreach (int item in queue)
            {
                seen.Add(item);
                queue.Enqueue(item * 10);
            }
            Assert.Equal(new[] { 1, 2 }, seen);
            Assert.Equal(new[] { 1, 2, 10, 20 }, new[] { queue.Dequeue(), queue.Dequeue(), queue.Dequeue(), queue.Dequeue() });

            // Items the queue still holds stay usable after a loop over it.
            var streams = new ConcurrentQueue<MemoryStream>();
            streams.Enqueue(new MemoryStream());
            foreach (MemoryStream stream in streams)
            {
            }
            Assert.True(streams.Peek().CanRead);
        }

        [Theory]
        [InlineData(1, LogEvent.Severity.CRITICAL, "CRIT")]
        [InlineData(2, LogEvent.Severity.ERROR, "ERR")]
        [InlineData(3, LogEvent.Severity.WARNING, "WARN")]
        [InlineData(4, LogEvent.Severity.INFO, "INFO")]
        public void EventLevelMapsToSeverity(int level, LogEvent.Severity severity, string tag)
        {
            var log = new Log(1, 10, Log.Type.EVENTLOG) { source = "Application" };
            var queue = new ConcurrentQueue<LogEvent>();
            var watcher = new SL_EventWatcher(new List<Log> { log }, new Dictionary<string, ConcurrentQueue<LogEvent>> { { "Application", queue } });
            // The event id 0x10007 is printed as "Event ID 7", so only its low 16 bits appear. The
            // time is printed with six fractional digits and stored as a whole Unix time stamp.
            var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            Assert.True(watcher.FilterEvent(log, new EventRecord("Application", (byte)level, time, 0x10007, "text"), "text"));

            LogEvent queued = queue.Dequeue();
            Assert.Equal(severity, queued.severity);
            Assert.Equal("2026-01-02 03:04:05.000000|" + tag + "|Event ID 7: text", queued.data);
            Assert.Equal((uint)AFUtils.ConvertToTimeStamp(time), queued.time);
        }
    }
}
