/*
 * Checks that the af event log is read into a queue and then emptied: the test appends two lines
 * and registers the file with a watcher. It then runs one worker pass directly on this thread,
 * checks the queued lines and expects the file to be left at zero length.
 */
using System.IO;
using AppAccessLog.Utils;
using Xunit;
using dorvofen;

namespace AppAccessLog.Tests
{
    public class AfLogTests
    {
        [Fact]
        public void AfEventLogIsQueuedAndEmptiedOnceRead()
        {
            Assert.True(Agent.Reader.Success);
            string path = Agent.AfEventLog;
            Agent.Append(path, "af one\naf two\n");
            var queue = new ConcurrentQueue<LogEvent>();
            var watcher = new DirectoryFileChangeWatcher();
            watcher.AddRunTimeFileEntry(path, "", false, queue, Log.Type.AFEVENT);

            watcher.LogFileWorkerProc(new LogFileInfo(path, 0, "", false, queue, Log.Type.AFEVENT));

            Assert.Equal(new[] { "af one", "af two" }, Agent.Queued(queue, 2));
            Assert.Equal(0, new FileInfo(path).Length);
        }
    }
}
