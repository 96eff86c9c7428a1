/*
 * Checks when AvailableDiskSpace refuses an upload, each case in a fresh home whose data folder is
 * filled by a callback before the check runs. A name with a leading underscore is not counted even
 * at 50 MB. A file 1 KB under 50 MB passes, but one of exactly 50 MB, or 8640 files, is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AppAccessLog.Tests
{
    public class DiskSpaceTests
    {
        const string Stamp = "2026-01-01-H00-M00-S00-US{0:D6}.bin";

        static bool Available(Action<string> fill)
        {
            string home = Agent.NewHome();
            fill(home + "data/");
            return Agent.At(home, AFUtils.AvailableDiskSpace);
        }

        /// <summary>
        /// SetLength gives the file its full size at once, without writing its contents from this
        /// code.
        /// </summary>
        static void Sized(string path, long length)
        {
            using (var fs = File.Create(path))
            {
                fs.SetLength(length);
            }
        }

        [Fact]
        public void UploadIsRefusedWhenTheDataFolderHolds50MBOr8640Files()
        {
            // 50L << 20 is 52,428,800 bytes, which is 50 MB.
            Assert.True(Available(data => Sized(data + "_evlerio-" + string.Format(Stamp, 0), 50L << 20)));
            Assert.True(Available(data => Sized(data + "evlerio-" + string.Format(Stamp, 0), (50L << 20) - 1024)));
            Assert.False(Available(data => Sized(data + "evlerio-" + string.Format(Stamp, 0), 50L << 20)));
            // touch makes the 8640 files in a moment; MONO_IOMAP slows each File.Create.
            Assert.False(Available(data => Process.Start("bash",
                "-c 'touch " + data + "evlerio-2026-01-01-H00-M00-S00-US00{0000..8639}.bin'").WaitForExit()));
        }
    }
}
