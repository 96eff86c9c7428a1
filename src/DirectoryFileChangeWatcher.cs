using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Text;
using AppAccessLog.Wildcard;
using AppAccessLog.Utils;
using AppAccessLog.Logger;
using System.Security;
using System.Security.Permissions;

namespace AppAccessLog
{

    /// <summary>
    /// Tracks log files and the directory patterns that cover them, keyed by full path, and tails
    /// new lines from each file into the queue of its owning entry.
    /// </summary>
    public class DirectoryFileChangeWatcher
    {
        private System.Collections.Concurrent.ConcurrentDictionary<String, LogFileInfo> LogFileDict;

        private bool remonitor = false;

        private List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        public DirectoryFileChangeWatcher()
            : this(false)
        {
        }

        public DirectoryFileChangeWatcher(bool remonitor)
        {
            this.remonitor = remonitor;
            // Keys compare case-insensitively, so a path raised by an event in a different case
            // still finds the entry made from configuration.
            // Watcher events and file workers use it from other threads, so it is a concurrent one.
            this.LogFileDict = new System.Collections.Concurrent.ConcurrentDictionary<String, LogFileInfo>(StringComparer.OrdinalIgnoreCase);
        }

        public bool FilterFileLog(String filePath, String message)
        {
            // confirm it contains the file path
            // and the filter matches with the file path
            LogFileInfo logFileInfo = null;
            if (this.LogFileDict.TryGetValue(filePath, out logFileInfo))
            {
                // Only paths already in the dictionary are checked; an unknown path drops the line
                // rather than forwarding it unfiltered.
                return AFUtils.DoesStringMatch(message, logFileInfo.Filter);
            }
            else
            {
                Tracer.DbgPrint("could not find the key in the dictionary");
                return false;
            }
        }
        public void EnqueueFileLogMessage(String filePath, String message, DateTime timestamp)
        {
            // Do nothing if the message is not supposed to be logged.
            if (!FilterFileLog(filePath, message))
            {
                return;
            }

            // find the entry using the filepath 
            // pick up the appropriate queue by using the path name and enqueue this message
            // we shouldn't have to match the file path, because there is no directory watch
            // with file watches.

            dorvofen.LogEvent logEvent = new dorvofen.LogEvent();
            // This may seem strange, but we should use the full path of the log
            // file in the name field, else we can't compare total paths of files
            logEvent.data = message;
            // The name holds the full path rather than the file name, so events from same-named
            // files in different folders stay distinguishable.
            logEvent.name = filePath;
            logEvent.severity = dorvofen.LogEvent.Severity.INFO;
            logEvent.time = (uint)AFUtils.ConvertToTimeStamp(timestamp);
            logEvent.classifier = null;

            LogFileInfo logFileInfo = null;
            if (this.LogFileDict.TryGetValue(filePath, out logFileInfo))
            {
                // The lock is on the queue object itself, not on its internal sync object, so it
                // only excludes other code that also locks the queue instance.
                lock (logFileInfo.DataQueue)
                {
                    logFileInfo.DataQueue.Enqueue(logEvent);
                }
            }
            else
            {
                // did not find the entry            
                Tracer.DbgPrint("No entry found for " + filePath);
            }

        }
        /// <summary>
        /// Reads up to four bytes; for a file shorter than that the rest stay zero, and with no
        /// recognised mark the system default code page is used.
        /// </summary>
        public static Encoding GetEncoding(string filename)
        {
            // Read the BOM
            var bom = new byte[4];
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.Read(bom, 0, 4);
            }

            // Analyze the BOM
            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return Encoding.UTF7;
            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return Encoding.UTF8;
            if (bom[0] == 0xff && bom[1] == 0xfe) return Encoding.Unicode; //UTF-16LE
            if (bom[0] == 0xfe && bom[1] == 0xff) return Encoding.BigEndianUnicode; //UTF-16BE
            // Tested after the UTF-16 checks, so a file starting with 0xFF 0xFE is always taken as
            // UTF-16LE.
            if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return new UTF32Encoding(true, true); //UTF-32BE
            return Encoding.Default;
        }
        // ThreadPool via QueueUserWorkItem.
        public void LogFileWorkerProc(Object arg)
        {
            // A locked file is retried up to five times with 50 ms pauses; if every try fails,
            // the saved position is kept for the next event.
            int retry = 0;
            bool success = false;
            long count = 0;

            var lines = "";
            LogFileInfo logFileInfo = (LogFileInfo)arg;

            // First, make sure our info has not changed since the item was
            // queued for processing.
            if (!File.Exists(logFileInfo.FilePath))
            {
                // Clears the in-progress flag so a later event can queue this file again.
                logFileInfo.ResetProcessing();
                return;
            }

            try
            {
                while (retry < 5 && !success)
                {
                    try
                    {
                        if (!logFileInfo.encodingSet)
                        {
                            logFileInfo.encoding = GetEncoding(logFileInfo.FilePath);
                            logFileInfo.encodingSet = true;
                        }
                        using (var fs = System.IO.File.Open(logFileInfo.FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
                        {
                            count = fs.Length;
                            // A shrunken file is treated as truncated; the saved offset would lie
                            // past its end.
                            if (count >= logFileInfo.LastFileSize)
                            {
                                fs.Position = logFileInfo.LastFileSize;
                            }
                            else
                            {
                                Tracer.DbgPrint("Truncated: " + logFileInfo.FilePath + "curpos: " + fs.Position);
                                // The file was truncated. A small file is read again from the
                                // start; for a larger one we skip to its end and tail from there.
                                if (count < Constants.SL_DEFAULT_MAX_NEW_FILE_SIZE_BYTES)
                                {
                                    fs.Position = 0;
                                }
                                else
                                {
                                    fs.Position = count;
                                }
                            }
                            // The detected encoding is passed explicitly; BOM detection may still
                            // override it at position 0.
                            using (StreamReader readFile = new StreamReader(fs, logFileInfo.encoding, true))
                            {
                                lines = readFile.ReadToEnd();
                            }
                        }
                        // If we were able to set the position, the file is not locked
                        // and we've successfully consumed this event.
                        success = true;

                        // Truncate the file, because we've consumed all of the log records
                        if (LogReader.AF_EVENT_LOG == logFileInfo.FilePath ||
                            LogReader.AF_SQL_LOG == logFileInfo.FilePath ||
                            LogReader.AF_URL_LOG == logFileInfo.FilePath)
                        {
                            using (var fs = System.IO.File.Open(logFileInfo.FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Write, FileShare.ReadWrite))
                            {
                                fs.SetLength(0);
                                count = 0;
                            }
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        Tracer.DbgPrint("Sleep for 50 milliseconds");
                        System.Threading.Thread.Sleep(50);
                    }
                    retry++;
                }

                // Save the current file size.
                if (success)
                {
                    logFileInfo.LastFileSize = count;
                }
                using (StringReader reader = new StringReader(lines))
                {
                    String line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Blank lines are skipped; each remaining line gets the time it was read,
                        // not a time from the log.
                        if (line.Length > 0)
                        {
                            EnqueueFileLogMessage(logFileInfo.FilePath, line, DateTime.UtcNow);
                        }
                    }
                }
            }
            finally
            {
                // Always runs, even if reading throws, so the file is never left marked as busy.
                logFileInfo.ResetProcessing();
            }


        }

        private void OnTimerCallback(Object arg)
        {
            // Timer calls pass an empty watcher path, so a file not already tracked cannot be
            // added from here.
            OnLogFileChanged("", (string)arg);
        }

        private void OnLogFileChanged(string watcherpath, string fullPath)
        {
            // A file first seen by a Changed event is added only if it falls under a known watcher
            // pattern.
            if (!LogFileDict.ContainsKey(fullPath))
            {
                if (!LogFileDict.ContainsKey(watcherpath))
                {
                    Tracer.DbgPrint("could not find key " + watcherpath);
                    return;
                }

                Tracer.DbgPrint("Could not find the entry. check and see if we can add it");
                AddDirectoryFileEntry(watcherpath, fullPath);
            }

            LogFileInfo logFileInfo = null;
            if (LogFileDict.TryGetValue(fullPath, out logFileInfo))
            {
                if (File.Exists(logFileInfo.FilePath))
                {
                    // Only one worker per file is queued at a time; events arriving while one runs
                    // are dropped.
                    if (logFileInfo.CanProcessing())
                    {
                        ThreadPool.QueueUserWorkItem(LogFileWorkerProc, logFileInfo);
                    }
                }
                else
                {
                    Tracer.DbgPrint("File does not exist " + logFileInfo.FilePath);
                }
            }
            else
            {
                Tracer.DbgPrint(fullPath + " entry is missing");
            }

        }
        private void CleanupFileList()
        {
            // Examine directory files that are not watched for things to clean up
            List<String> removeKeys = new List<String>();

            foreach (var kv in LogFileDict)
            {
                // Only untracked, non-pattern entries not written to in the last 24 hours are
                // considered for removal.
                if (!kv.Value.Watch && !kv.Key.Contains("*") && !AFUtils.IsFileUpdatedInLast24Hours(kv.Key))
                {
                    // no need to lock here, since a directory watch is required for
                    // this to get called.
                    //
                    // remove things which are no longer valid, log it if we find this condition
                    //
                    if (!File.Exists(kv.Key) && !Directory.Exists(kv.Key))
                    {
                        Tracer.DbgPrint("WARN: removing a key which is no longer valid (did we miss a delete file event?): " + kv.Key);
                        removeKeys.Add(kv.Key);
                    }
                    else if ((File.GetAttributes(kv.Key) & FileAttributes.Directory) != FileAttributes.Directory)
                    {
                        removeKeys.Add(kv.Key);
                    }
                }
            }

            // Keys are collected first, then removed.
            foreach (var key in removeKeys)
            {
                this.LogFileDict.TryRemove(key, out _);
            }
        }

        private void FileCreated(string watcherpath, string fullPath)
        {
            if (LogFileDict.ContainsKey(watcherpath))
            {
                LogFileInfo parentInfo = this.LogFileDict[watcherpath];
                // A new file inherits the filter, queue and log type of the pattern entry that
                // matched it, but is not itself a watch entry.
                AddRunTimeFileEntry(fullPath, parentInfo.Filter, false, parentInfo.DataQueue, parentInfo.LogType);
            }

            // Clean out the file list before processing the event.
            CleanupFileList();
        }

        private void FileChanged(Object sender, FileSystemEventArgs e)
        {
            // Specify what is done when a file is changed, created, or deleted.
            // on shutdown, you will see the delete event for the ISE file
            // because the ISE truncates the file on start up.
            var watcherpath = Path.Combine(((FileSystemWatcher)sender).Path, ((FileSystemWatcher)sender).Filter);

            Tracer.DbgPrint("FileChanged event, watcherpath:" + watcherpath);

            if (e.ChangeType == WatcherChangeTypes.Created)
            {
                if (!File.Exists(e.FullPath))
                {
                    Tracer.DbgPrint("ERROR: Event handler FileChanged() was triggered, but this file does not exist: " + e.FullPath);
                    return;
                }

                Tracer.DbgPrint("Created: " + e.FullPath);
                FileCreated(watcherpath, e.FullPath);
            }
            else if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                if (!File.Exists(e.FullPath))
                {
                    Tracer.DbgPrint("ERROR: Event handler FileChanged() was triggered, but this file does not exist: " + e.FullPath);
                    return;
                }

                Tracer.DbgPrint("Changed: " + e.FullPath);
                OnLogFileChanged(watcherpath, e.FullPath);
            }
            else if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                Tracer.DbgPrint("Delete: " + e.FullPath);
                RemoveFileEntry(e.FullPath);
            }
        }

        private void FileRenamed(Object sender, RenamedEventArgs e)
        {
            // NOTE: If you rename a subdirectory, the event
            // contains only the path of the parent directory
            // and the old path of the subdirectory. You will 
            // not receive an event for each file or subdirectory  
            // that was in the renamed subdirectory.  
            var watcherpath = Path.Combine(((FileSystemWatcher)sender).Path, ((FileSystemWatcher)sender).Filter);

            Tracer.DbgPrint("Rename: " + e.OldFullPath + " --> " + e.FullPath);

            RemoveFileEntry(e.OldFullPath);
            // The new name is added only if it still matches the pattern; the old entry is dropped
            // either way.
            AddDirectoryFileEntry(watcherpath, e.FullPath);
        }

        private void FileError(object source, ErrorEventArgs e)
        {
            if (e.GetException().GetType() == typeof(InternalBufferOverflowException))
            {
                Tracer.DbgPrint("The file system watcher experienced an internal buffer overflow: " + e.GetType().ToString());
            }
        }

        public long GetLastNewLines(string filePath, long filesize)
        {
            try
            {
                using (var fs = System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
                {
                    // A file shorter than 256 bytes gives a negative position, which throws and
                    // leaves filesize unchanged.
                    fs.Position = filesize - 256;
                    using (StreamReader readFile = new StreamReader(fs))
                    {
                        // find the first line break within the last 256 bytes
                        var index = readFile.ReadToEnd().IndexOf('\n');
                        if (index != -1 && index < 256)
                        {
                            // Moves back to just after the first newline in the tail; e.g. a
                            // newline at index 10 of the last 256 bytes gives filesize - 245.
                            filesize -= (256 - (index + 1));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.DbgPrint("Exception getting Last New Lines " + e.GetType().ToString());
            }
            return filesize;
        }

        public void AddInitFileEntry(String filePath, String filter, Boolean watch, ConcurrentQueue<dorvofen.LogEvent> queue, dorvofen.Log.Type logType)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            // Initial files start at their current length, so existing content is not resent at
            // startup.
            var size = fileInfo.Length;

            if (!this.LogFileDict.ContainsKey(filePath))
            {
                LogFileInfo logFileInfo = new LogFileInfo(filePath, size, filter,
                    watch, queue, logType);
                this.LogFileDict.TryAdd(filePath, logFileInfo);
            }
        }
        public void AddRunTimeFileEntry(String filePath, String filter, Boolean watch, ConcurrentQueue<dorvofen.LogEvent> queue, dorvofen.Log.Type logType)
        {
            long size = 0;
            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                // New files under 102400 bytes are read from the start; larger ones are tailed
                // from their current end.
                if (fileInfo.Length < Constants.SL_DEFAULT_MAX_NEW_FILE_SIZE_BYTES)
                {
                    size = 0;
                }
                else
                {
                    size = fileInfo.Length;
                }
            }
            catch (FileNotFoundException e)
            {
                Tracer.DbgPrint("This file does not exist: " + filePath);
                Tracer.DbgPrint(e.ToString());
                return;
            }
            if (!this.LogFileDict.ContainsKey(filePath))
            {
                LogFileInfo logFileInfo = new LogFileInfo(filePath, size, filter,
                    watch, queue, logType);
                this.LogFileDict.TryAdd(filePath, logFileInfo);
            }
            else
            {
                Tracer.DbgPrint(filePath + " is already in the list");
            }
        }
        public void AddDirectoryFileEntry(String watcherpath, String filePath)
        {
            // find out if the watcherpath matches with the filter criteria we are looking for
            // This is because directory watching can be for the whole directory, which does not always
            // work. In these cases, we need to filter for the proper files we are interested in.
            LogFileInfo parentInfo = null;
            if (LogFileDict.TryGetValue(watcherpath, out parentInfo))
            {
                var baseName = Path.GetFileName(parentInfo.FilePath);
                var fileName = Path.GetFileName(filePath);

                // wildcard should be based upon the filter provided in the configuration
                // e.g. ISE* AF_APP_LOG_NAME*       
                Wildcard.AppAccessWildcard regexPath = new Wildcard.AppAccessWildcard(baseName, RegexOptions.IgnoreCase);
                if (regexPath.IsMatch(fileName))
                {
                    AddRunTimeFileEntry(filePath, parentInfo.Filter, false, parentInfo.DataQueue, parentInfo.LogType);
                }
            }
        }
        public void AddDirectoryEntry(String filePath, String directoryPath, String baseName, String filter, ConcurrentQueue<dorvofen.LogEvent> queue, dorvofen.Log.Type logType)
        {
            if (!this.LogFileDict.ContainsKey(filePath))
            {
                // The pattern entry itself has Watch set and a size of 0; StartWatch later creates
                // a watcher only for such entries.
                LogFileInfo logFileInfo = new LogFileInfo(filePath, 0, filter,
                    true, queue, logType);
                Tracer.DbgPrint("AddDirectoryEntry: " + filePath);
                this.LogFileDict.TryAdd(filePath, logFileInfo);
                // find all the files that match the filter
                // bootstrap from files in the directory that match the filter and add them to the file info dictionary
                var matchingFiles = Directory.GetFiles(directoryPath, baseName, SearchOption.TopDirectoryOnly);
                foreach (var file in matchingFiles)
                {
                    // only add it to the list to be watched if it's been updated more recently than 1 day ago
                    if (AFUtils.IsFileUpdatedInLast24Hours(file))
                    {
                        this.AddInitFileEntry(file, this.LogFileDict[filePath].Filter, false, queue, logType);
                    }
                }
            }
        }
        public bool AddFilesToWatchList(List<LogInfo> fileList)
        {
            var ret = true;
            // check the file list, if there is anything in there
            // add it
            foreach (var logInfo in fileList)
            {
                if (!String.IsNullOrEmpty(logInfo.source))
                {
                    var directoryPath = Path.GetDirectoryName(logInfo.source);
                    var baseName = Path.GetFileName(logInfo.source);

                    if (!SetupWatcher(logInfo.source, directoryPath, baseName, logInfo))
                    {
                        ret = false;
                    }
                }
                else
                {
                    // An entry with no source counts as a failure, but the rest of the list is
                    // still processed.
                    ret = false;
                }
            }

            return ret;
        }
        private void RemoveFileEntry(String filePath)
        {
            // remove the file path unless there is a watch behind it
            // if there is a watch behind it, set the tail position to 0 for the next notice.

            LogFileInfo logFileInfo = null;
            if (LogFileDict.TryGetValue(filePath, out logFileInfo))
            {
                // Watch entries survive deletion with their position reset, so a recreated file is
                // read from its start.
                if (logFileInfo.Watch)
                {
                    logFileInfo.LastFileSize = 0;
                }
                else
                {
                    LogFileDict.TryRemove(filePath, out logFileInfo);
                }
            }
        }

        // adds the directory entry and the files to be tracked in the list
        private bool SetupWatcher(string filepath, String directoryPath, String baseName, LogInfo logInfo)
        {
            Tracer.DbgPrint("directoryPath: " + directoryPath);

            if (!Directory.Exists(directoryPath))
            {
                // With remonitor set the warning is suppressed, so repeated attempts do not flood
                // the event log.
                if (!remonitor)
                {
                    LogReader.Evtlogger.EventWarn("Could not find path " + directoryPath);
                }
                return false;
            }

            try
            {
                Tracer.DbgPrint("Add Directory " + directoryPath);
                AddDirectoryEntry(filepath, directoryPath, baseName, logInfo.filter, logInfo.Queue, logInfo.type);
            }
            catch (Exception e)
            {
                LogReader.Evtlogger.EventDebug("SetupWatcher for " + filepath + " exception " + e.GetType().ToString());
                return false;
            }
            return true;
        }

        private void WatchDirectoryFilesSetup(String directoryPath, String baseName)
        {

            // The filter is the configured file-name pattern, so only matching names raise events.
            FileSystemWatcher watcher = new FileSystemWatcher(directoryPath, baseName);
            watcher.IncludeSubdirectories = false;

            // Watch for changes in LastWrite times and file size.
            watcher.NotifyFilter = watcher.NotifyFilter | NotifyFilters.LastWrite | NotifyFilters.Size;

            // Add event handlers.
            FileSystemEventHandler handler = FileChanged;
            watcher.Changed += handler;
            watcher.Created += handler;
            watcher.Deleted += handler;
            watcher.Renamed += new RenamedEventHandler(FileRenamed);
            watcher.Error += new ErrorEventHandler(FileError);

            // Begin watching.
            watcher.EnableRaisingEvents = true;
            watchers.Add(watcher);
        }

        // Begin watching.
        public void StartWatch()
        {
            foreach (var kv in LogFileDict)
            {
                String directoryPath = Path.GetDirectoryName(kv.Value.FilePath);
                String baseName = Path.GetFileName(kv.Value.FilePath);

                if (kv.Value.Watch)
                {
                    Tracer.DbgPrint("Directory: " + directoryPath + ", baseName: " + baseName);
                    WatchDirectoryFilesSetup(directoryPath, baseName);
                }
            }
        }
        // Stop watching, so a watcher that is replaced raises no more events.
        public void StopWatch()
        {
            foreach (var watcher in watchers)
            {
                watcher.Dispose();
            }
            watchers.Clear();
        }
        #region Truncate
        public void TruncateTxnLogs()
        {
            foreach (var kv in LogFileDict)
            {
                if (IsTxnLog(kv.Value.LogType))
                {
                    LogTruncate(kv.Value);
                }
            }
        }
        private void LogTruncate(LogFileInfo fileInfo)
        {
            var f = new FileIOPermission(FileIOPermissionAccess.Write, fileInfo.FilePath);
            try
            {
                f.Demand();
                // FileMode.Truncate empties the file on open; the position is then reset to match.
                using (var fs = System.IO.File.Open(fileInfo.FilePath, System.IO.FileMode.Truncate, System.IO.FileAccess.Write, FileShare.ReadWrite))
                {
                }
                fileInfo.LastFileSize = 0;
            }
            catch (SecurityException)
            {
            }
        }
        private static bool IsTxnLog(dorvofen.Log.Type logType)
        {
            switch (logType)
            {
                case dorvofen.Log.Type.ISE1_TXN_LOG:
                case dorvofen.Log.Type.ISE2_TXN_LOG:
                case dorvofen.Log.Type.ISE3_TXN_LOG:
                    return true;
            }

            return false;
        }
        #endregion
    }
}
