using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AppAccessLog.Utils;
using Microsoft.Win32;
using Xunit;
using dorvofen;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppAccessLog.Tests
{
    // The agent's home folder, registry values and SiloAgent service event, shared by all tests:
    // LogReader fixes its AF log paths when it first loads, and one process runs one reader.
    static class Agent
    {
        public static readonly string Home = NewHome();
        public static readonly EventWaitHandle Service;
        static LogReader reader;

        static Agent()
        {
            Registry.SetValue(AppAccessStrings.af_reg_path, "AppPath", Home);
            Service = new EventWaitHandle(false, EventResetMode.ManualReset, "SiloAgentLogEvent");
        }

        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "SiloAgentLog.Tests", Guid.NewGuid().ToString("N")) + "/";
            foreach (var dir in new[] { "conf", "data", "logs" })
            {
                Directory.CreateDirectory(home + dir);
            }
            return home;
        }

        public static string Logs(string name)
        {
            return Home + "logs/" + name;
        }

        // Read in a lambda: Mono sets LogReader's statics up when it compiles a method that reads
        // one, which must come after the registry holds Home.
        public static string AfEventLog
        {
            get { return At(Home, () => LogReader.AF_EVENT_LOG); }
        }

        // Appends as the log's own writer would. Mono keeps the sharing of a file's first opener for
        // as long as any handle stays open, so File.AppendAllText's FileShare.Read, met by a watcher
        // still reading, would refuse the reader its own truncation.
        public static void Append(string path, string text)
        {
            using (var log = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
            {
                log.Write(text);
            }
        }

        public static void WriteConfig(string path, params Log[] logs)
        {
            using (var fs = File.Create(path))
            {
                ProtoBuf.Serializer.Serialize(fs, new List<Log>(logs));
            }
        }

        // The one running reader, started on the default config; the folder late/ appears later.
        public static LogReader Reader
        {
            get
            {
                if (reader == null)
                {
                    File.WriteAllText(Logs("app.log"), "old\n");
                    File.WriteAllText(Logs("ise1.log"), "old\n");
                    WriteConfig(Home + "conf/scilog_log.conf",
                        new Log(1, 2, Log.Type.FILE) { source = Logs("app*.log"), filter = "keep" },
                        new Log(2, 10, Log.Type.ISE1_TXN_LOG) { source = Logs("ise1.log") },
                        new Log(3, 10, Log.Type.AFEVENT),
                        new Log(4, 10, Log.Type.FILE) { source = Home + "late/late.log" },
                        new Log(5, 10, Log.Type.EVENTLOG) { source = "Application" });
                    reader = new LogReader();
                    Assert.True(reader.Success);
                }
                return reader;
            }
        }

        // Runs job with the registry's AppPath at home.
        public static T At<T>(string home, Func<T> job)
        {
            Registry.SetValue(AppAccessStrings.af_reg_path, "AppPath", home);
            try
            {
                return job();
            }
            finally
            {
                Registry.SetValue(AppAccessStrings.af_reg_path, "AppPath", Home);
            }
        }

        // A reader started at home while the shared one runs.
        public static LogReader SecondReaderAt(string home)
        {
            Assert.True(Reader.Success);
            return At(home, () => new LogReader());
        }

        public static bool Logged(string text, DateTime since)
        {
            using (var log = new EventLog("Application"))
            {
                return log.Entries.Cast<EventLogEntry>().Any(e => e.TimeGenerated >= since && e.Message.Contains(text));
            }
        }

        // The queue's lines once it holds count of them and nothing more arrives for a moment.
        public static List<string> Queued(ConcurrentQueue<LogEvent> queue, int count)
        {
            Assert.True(SpinWait.SpinUntil(() => queue.Count >= count, 10000));
            Thread.Sleep(500);
            return queue.Select(e => e.data).ToList();
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
