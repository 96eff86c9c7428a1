/*
 * Checks TruncateTxnLogs on the shared reader, reaching its private fileWatcher and LogFileDict
 * fields. The test writes to ise1.log and marks its entries as five bytes read. It then expects
 * that file emptied, every read position reset to zero, and app.log, which is not a transaction
 * log, left unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using dorvofen;

namespace AppAccessLog.Tests
{
    public class TxnLogTests
    {
        [Fact]
        public void IseTxnLogIsWatchedAndEmptiedByTruncate()
        {
            LogReader reader = Agent.Reader;
            Assert.Contains(reader.LogFileList, log => log.type == Log.Type.ISE1_TXN_LOG);

            var watcher = Agent.Field<DirectoryFileChangeWatcher>(reader, "fileWatcher");
            var ise = Agent.Field<IDictionary<string, LogFileInfo>>(watcher, "LogFileDict").Values
                .Where(info => info.LogType == Log.Type.ISE1_TXN_LOG).ToList();
            Assert.NotEmpty(ise);
            Agent.Append(Agent.Logs("ise1.log"), "read\n");
            ise.ForEach(info => info.LastFileSize = 5);
            string app = File.ReadAllText(Agent.Logs("app.log"));

            watcher.TruncateTxnLogs();

            Assert.Equal(0, new FileInfo(Agent.Logs("ise1.log")).Length);
            Assert.All(ise, info => Assert.Equal(0, info.LastFileSize));
            Assert.Equal(app, File.ReadAllText(Agent.Logs("app.log")));
        }
    }
}
