/*
 * Holds the polling state for one monitored log file: its path, log type, line filter, size seen
 * at the last poll, a byte range, the queue that read lines are pushed to, and the encoding chosen
 * for it. LastFileSize goes through Interlocked so other threads never see a half-written 64-bit
 * value. The processing field acts as a non-blocking lock: a worker calls CanProcessing and only
 * reads the file when it gets true, then must call ResetProcessing. If ResetProcessing is skipped,
 * every later CanProcessing returns false and the file is never read again.
 */
using AppAccessLog.Utils;
using AppAccessLog.Logger;
using System;
using System.Text;
using System.Threading;

namespace AppAccessLog
{
    /*
 * Shorter poll tuples.
 * encoding - If label exist, we don't need to detect the encoding again.
 * If we haven't had data since our last poll, we don't need to execute
 * ReadNewFileContents, so we don't need to re-do the encoding detection
 * every time.
 * LastFileSize - Keep track of the last file size which determines the last
 * addition/modifications to the file. If the file hasn't been modified, we
 * won't bother to read it.
*/
    public class LogFileInfo
    {
        dorvofen.Log.Type logType;
        readonly string filePath;
        long lastFileSize;
        long range;
        /// <summary>
        /// 0 means idle and 1 means a read job is active; it is an int because
        /// Interlocked.CompareExchange needs one.
        /// </summary>
        volatile int processing;
        bool watch;
        // Every line must match this filter to be logged/monitored
        string filter;
        ConcurrentQueue<dorvofen.LogEvent> dataQueue;
        public Encoding encoding;
        public bool encodingSet;

        public dorvofen.Log.Type LogType
        {
            get
            {
                return logType;
            }
        }

        public string FilePath
        {
            get
            {
                return filePath;
            }
        }

        public long LastFileSize
        {
            get
            {
                return Interlocked.Read(ref lastFileSize);
            }
            set
            {
                Interlocked.Exchange(ref lastFileSize, value);
            }
        }

        /// <summary>
        /// Plain get and set with no Interlocked, unlike LastFileSize, so callers must not depend
        /// on atomic updates here.
        /// </summary>
        public long Range
        {
            get
            {
                return range;
            }
            set
            {
                range = value;
            }
        }

        public int Processing
        {
            get
            {
                return processing;
            }
            set
            {
                processing = value;
            }
        }

        public bool Watch
        {
            get
            {
                return watch;
            }
            set
            {
                watch = value;
            }
        }

        public string Filter
        {
            get
            {
                return filter;
            }
            set
            {
                filter = value;
            }
        }

        public ConcurrentQueue<dorvofen.LogEvent> DataQueue
        {
            get
            {
                return dataQueue;
            }
            set
            {
                dataQueue = value;
            }
        }

        // bool true if job started, false if one is already active
        public bool CanProcessing()
        {
            // CompareExchange writes 1 only while the value is still 0 and returns the old value,
            // so when several threads race here exactly one sees 0 and gets true.
            if (Interlocked.CompareExchange(ref processing, 1, 0) == 0)
            {
                return true;
            }

            return false;
        }

        public void ResetProcessing()
        {
            // Writes 0 atomically, so the next CanProcessing call can succeed.
            Interlocked.Exchange(ref processing, 0);
        }

        public LogFileInfo(string filePath, long lastFileSize,
                           string filter, bool watch,
                           ConcurrentQueue<dorvofen.LogEvent> queue,
                           dorvofen.Log.Type logType)
        {
            this.filePath = filePath;
            this.lastFileSize = lastFileSize;
            this.watch = watch;
            this.dataQueue = queue;
            this.filter = filter;
            this.logType = logType;
            // encodingSet starts false so the encoding is still to be detected; Encoding.Default
            // only fills the gap until then.
            this.encoding = Encoding.Default;
            this.encodingSet = false;
        }

        /// <summary>
        /// Leaves every field at its default: null path, filter, queue and encoding, and zero
        /// sizes.
        /// </summary>
        public LogFileInfo()
        {

        }
    }
}
