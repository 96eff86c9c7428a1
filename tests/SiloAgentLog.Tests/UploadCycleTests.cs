/*
 * Runs one full cycle of the shared reader on its own thread. Three lines queued on log 1 must
 * yield a single upload holding messages for logs 1 to 5. Log 1's message carries only two of
 * those lines, yet its queue ends empty. No "_evlerio-" temporary file may remain. A folder
 * created before the cycle must then be watched, and the new watcher must still queue app.log
 * lines.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using dorvofen;

namespace AppAccessLog.Tests
{
    public class UploadCycleTests
    {
        [Fact]
        public void OneCycleUploadsQueuedLinesUpToLimitAndWatchesALateFolder()
        {
            LogReader reader = Agent.Reader;
            Directory.CreateDirectory(Agent.Home + "late");
            File.WriteAllText(Agent.Home + "late/late.log", "before\n");
            var app = reader.LogFileList.Single(log => log.id == 1).Queue;
            foreach (var line in new[] { "keep 1", "keep 2", "keep 3" })
            {
                app.Enqueue(new LogEvent { data = line });
            }

            var run = new Thread(reader.Run);
            run.Start();
            string[] uploads = null;
            // Waits up to 90 seconds, because the upload file only appears once the cycle reaches
            // that step.
            Assert.True(SpinWait.SpinUntil(() => (uploads = Directory.GetFiles(Agent.Home + "data", "evlerio-*.bin")).Length > 0, 90000));
            // Setting Agent.Service lets Run return within the ten-second join. Resetting it
            // afterwards restores the shared state for the other tests.
            Agent.Service.Set();
            Assert.True(run.Join(10000));
            Agent.Service.Reset();

            Assert.Empty(Directory.GetFiles(Agent.Home + "data", "_evlerio-*"));
            LogUpload upload;
            using (var fs = File.OpenRead(Assert.Single(uploads)))
            {
                upload = ProtoBuf.Serializer.Deserialize<LogUpload>(fs);
            }
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, upload.messages.Select(m => m.log).OrderBy(id => id));
            Assert.Equal(new[] { "keep 1", "keep 2" }, upload.messages.Single(m => m.log == 1).events.Select(e => e.data));
            Assert.Equal(0, app.Count);

            File.AppendAllText(Agent.Home + "late/late.log", "after\n");
            Assert.Equal(new[] { "after" }, Agent.Queued(reader.LogFileList.Single(log => log.id == 4).Queue, 1));
            // The watcher replaced by the re-monitor no longer queues lines too.
            Agent.Append(Agent.Logs("app.log"), "keep after\n");
            Assert.Equal(new[] { "keep after" }, Agent.Queued(app, 1));
        }
    }
}
