using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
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
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "SiloAgentLog.Tests", Guid.NewGuid().ToString("N")) + "/";
        public static readonly EventWaitHandle Service;
        static LogReader reader;

        static Agent()
        {
            foreach (var dir in new[] { "conf", "data", "logs" })
            {
                Directory.CreateDirectory(Home + dir);
            }
            Registry.SetValue(AppAccessStrings.af_reg_path, "AppPath", Home);
            Service = new EventWaitHandle(false, EventResetMode.ManualReset, "SiloAgentLogEvent");
        }

        public static string Logs(string name)
        {
            return Home + "logs/" + name;
        }

        public static void WriteConfig(string path, params Log[] logs)
        {
            using (var fs = File.Create(path))
            {
                ProtoBuf.Serializer.Serialize(fs, new List<Log>(logs));
            }
        }

        // The one running reader, started on the default config.
        public static LogReader Reader
        {
            get
            {
                if (reader == null)
                {
                    File.WriteAllText(Logs("app.log"), "old\n");
                    File.WriteAllText(Logs("ise1.log"), "old\n");
                    WriteConfig(Home + "conf/scilog_log.conf",
                        new Log(1, 10, Log.Type.FILE) { source = Logs("app*.log"), filter = "keep" },
                        new Log(2, 10, Log.Type.ISE1_TXN_LOG) { source = Logs("ise1.log") },
                        new Log(3, 10, Log.Type.AFEVENT));
                    reader = new LogReader();
                    Assert.True(reader.Success);
                }
                return reader;
            }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
