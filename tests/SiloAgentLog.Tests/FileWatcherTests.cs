/*
 * Exercises DirectoryFileChangeWatcher against files in a fresh home. Each test registers one
 * wildcard source with a filter, starts watching, then changes files and reads what reached the
 * shared queue. The cases cover appends to a file present at start, a file created after watching
 * began, a file shortened below its read position, and a file deleted and recreated. Lines present
 * before watching starts are never queued, and the filter ignores case.
 */
using System.Collections.Generic;
using System.IO;
using AppAccessLog.Utils;
using Xunit;
using dorvofen;

namespace AppAccessLog.Tests
{
    // DirectoryFileChangeWatcher on this machine's own paths.
    public class FileWatcherTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own home and never sees
        /// another test's files.
        /// </summary>
        readonly string dir = Agent.NewHome() + "logs/";
        readonly ConcurrentQueue<LogEvent> queue = new ConcurrentQueue<LogEvent>();

        void Watch(string pattern, string filter = "keep")
        {
            var watcher = new DirectoryFileChangeWatcher();
            Assert.True(watcher.AddFilesToWatchList(new List<LogInfo>
            {
                new LogInfo { id = 1, limit = 10, type = Log.Type.FILE, source = dir + pattern, filter = filter, Queue = queue }
            }));
            watcher.StartWatch();
        }

        [Fact]
        public void AppendedLinesAreQueuedWhenTheyMatchTheFilterAndBlankOnesSkipped()
        {
            File.WriteAllText(dir + "web1.log", "keep old\n");
            // A blank line would pass this filter.
            Watch("web*.log", "keep|^$");

            File.AppendAllText(dir + "web1.log", "keep one\n\ndrop two\nKEEP three\n");

            Assert.Equal(new[] { "keep one", "KEEP three" }, Agent.Queued(queue, 2));
        }

        [Fact]
        public void FileCreatedUnderThePatternIsPickedUp()
        {
            Watch("web*.log");

            File.WriteAllText(dir + "web2.log", "keep new\n");

            Assert.Equal(new[] { "keep new" }, Agent.Queued(queue, 1));
        }

        [Fact]
        public void TruncatedFileIsReadAgainFromItsStart()
        {
            File.WriteAllText(dir + "web1.log", "keep a long first line\n");
            Watch("web*.log");

            // The new text is shorter than the old, so it is only seen if reading restarts at
            // offset zero.
            File.WriteAllText(dir + "web1.log", "keep short\n");

            Assert.Equal(new[] { "keep short" }, Agent.Queued(queue, 1));
        }

        [Fact]
        public void DeletedWatchedFileIsReadFromItsStartWhenItComesBack()
        {
            File.WriteAllText(dir + "single.log", "");
            Watch("single.log");
            File.AppendAllText(dir + "single.log", "keep a\n");
            Agent.Queued(queue, 1);
            queue.Clear();

            File.Delete(dir + "single.log");
            // The pause lets the deletion be noticed as its own change before the file reappears.
            System.Threading.Thread.Sleep(500);
            File.WriteAllText(dir + "single.log", "keep back again\n");

            Assert.Equal(new[] { "keep back again" }, Agent.Queued(queue, 1));
        }
    }
}
