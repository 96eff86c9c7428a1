/*
 * Checks how LogReader starts. The shared reader must succeed and create an empty af_event.log. A
 * start is refused without a config file, when a reader already runs, or when the service is
 * absent. The service case runs the agent in a separate mono process and expects a clean exit
 * after it logs the refusal. The last test shows that scilog_test.conf can point to another
 * config, and that entries with invalid regex filters or a repeated event source are skipped.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;
using dorvofen;

namespace AppAccessLog.Tests
{
    public class StartTests
    {
        [Fact]
        public void ReaderStartsAndCreatesMissingAfLogEmpty()
        {
            Assert.True(Agent.Reader.Success);
            Assert.True(File.Exists(Agent.Logs("af_event.log")));
            Assert.Equal(0, new FileInfo(Agent.Logs("af_event.log")).Length);
        }

        [Fact]
        public void StartIsRefusedWithoutConfigAndForASecondReader()
        {
            // The log search starts one second before the test, so messages written during it fall
            // within range.
            DateTime since = DateTime.Now.AddSeconds(-1);
            string home = Agent.NewHome();
            LogReader noConfig = Agent.SecondReaderAt(home);
            Assert.False(noConfig.Success);
            Assert.True(Agent.Logged("config file missing: " + home + @"conf\scilog_log.conf", since));

            LogReader second = Agent.SecondReaderAt(Agent.Home);
            Assert.False(second.Success);
            // Even though it is refused, the second reader has still loaded its file list.
            Assert.NotEmpty(second.LogFileList);
        }

        [Fact]
        public void StartIsRefusedWithoutTheService()
        {
            // Mono shares named events only within one process: the program run in another has no
            // service.
            Assert.True(Agent.Reader.Success);
            DateTime since = DateTime.Now.AddSeconds(-1);
            // Mono writes a registry change to disk seconds later; the other process reads it now.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VellaTia\SiloAgent"))
            {
                key.Flush();
            }
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiloAgentLog.exe") + "\"") { UseShellExecute = false };
            using (Process agent = Process.Start(start))
            {
                // On timeout the process is killed so it does not outlive the test, and the
                // assertion then fails.
                bool exited = agent.WaitForExit(30000);
                if (!exited)
                {
                    agent.Kill();
                }
                Assert.True(exited);
                Assert.Equal(0, agent.ExitCode);
            }
            Assert.True(Agent.Logged("SiloAgent Service is not running.", since));
        }

        [Fact]
        public void TestConfRedirectsTheConfigAndBadRegexOrRepeatedEventEntriesAreSkipped()
        {
            string home = Agent.NewHome();
            string config = home + "other.conf";
            File.WriteAllText(home + "conf/scilog_test.conf", "{ \"log_config\" : \"" + config + "\" }");
            Agent.WriteConfig(config,
                new Log(1, 10, Log.Type.FILE) { source = home + "logs/bad.log", filter = "(" },
                new Log(2, 10, Log.Type.EVENTLOG) { source = "System", filter = "[" },
                new Log(3, 10, Log.Type.FILE) { source = home + "logs/good.log", filter = "ok" },
                new Log(4, 10, Log.Type.EVENTLOG) { source = "Application" },
                new Log(5, 10, Log.Type.EVENTLOG) { source = "application" });

            LogReader reader = Agent.SecondReaderAt(home);

            Assert.Equal(config, reader.ConfigPath);
            Assert.Equal(3, Assert.Single(reader.LogFileList).id);
            Assert.Equal(4, Assert.Single(reader.EventList).id);
        }
    }
}
