/*
 * Reads a protobuf list of log settings, sorts its entries into event-log sources and file
 * sources, and starts watchers that fill one queue per source. Every 60 seconds Run drains each
 * queue into a LogUpload up to that source's limit, drops the rest, writes the upload to a new
 * file and renames it. The constructor needs this order: load settings, open the named service
 * event, check for a second instance, then start the monitors. Success is set only when all of
 * these pass. Run needs AppSvcEvent from ConnectToAppAccessSvc, so it must only be called after a
 * successful construction.
 */
using dorvofen;
using AppAccessLog.Logger;
using AppAccessLog.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

namespace AppAccessLog
{
    // Collect all our event and file logs and write them out for upload
    class LogReader
    {
        // Interval to check files stats, in seconds
        const int sleep_period = 60 * 1;

        const string AppAccessEvent = "SiloAgentLogEvent";
        const string DefConfigPath = @"conf\scilog_log.conf";
        const string TestPath = @"conf\scilog_test.conf";

        /// <summary>
        /// Fixed paths used in place of the configured source for AFEVENT, AFSQL and AFURL entries;
        /// they are resolved once, when the type is first used.
        /// </summary>
        public static string AF_EVENT_LOG = Path.Combine(AFUtils.AfGetAppPath(), @"logs\af_event.log");
        public static string AF_SQL_LOG = Path.Combine(AFUtils.AfGetAppPath(), @"logs\af_sql.log");
        public static string AF_URL_LOG = Path.Combine(AFUtils.AfGetAppPath(), @"logs\af_url.log");

        public static readonly ILogger Evtlogger = new EventLogger();

        private EventWaitHandle gAppInstanceEvent;
        private EventWaitHandle AppSvcEvent;

        public List<Log> EventList = new List<Log>();
        public List<LogInfo> LogFileList = new List<LogInfo>();

        // Event queue for each log
        private Dictionary<string, ConcurrentQueue<LogEvent>> EventQueueDict;

        private bool success;
        private bool remonitor;
        private string configPath;
        private string appPath;

        // File watcher
        DirectoryFileChangeWatcher fileWatcher = null;

        public bool Success
        {
            get
            {
                return success;
            }
            set
            {
                success = value;
            }
        }
        public bool Remonitor
        {
            get
            {
                return remonitor;
            }
            set
            {
                remonitor = value;
            }
        }
        public string ConfigPath
        {
            get
            {
                return configPath;
            }
            set
            {
                configPath = value;
            }
        }
        public string AppPath
        {
            get
            {
                return appPath;
            }
            set
            {
                appPath = value;
            }
        }
        private void InitConfigPath()
        {
            // The default is built by plain concatenation, so AppPath must end with a directory
            // separator.
            ConfigPath = AppPath + DefConfigPath;
            try
            {
                string test_config = File.ReadAllText(AppPath + TestPath);
                // Captures the quoted value that follows the "log_config" key in the test config;
                // that value overrides the default config path.
                Regex test_regex = new Regex("\"log_config\" : \"([^\"]+)\"");
                int[] groupNumbers = test_regex.GetGroupNumbers();
                Match match = test_regex.Match(test_config);
                if (match.Success)
                {
                    // groupNumbers holds 0 (the whole match) and then 1, so the last assignment
                    // wins and ConfigPath ends up as group 1. For the text "log_config" :
                    // "a.conf", the result is a.conf.
                    foreach (int gn in groupNumbers)
                    {
                        ConfigPath = match.Groups[gn].Value;
                    }
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (IOException)
            {
                // Other IO errors, including a missing conf directory, reach GetConfigList's
                // IOException handler, which returns false.
                throw;
            }

            Tracer.DbgPrint(string.Format("log config path {0}", ConfigPath));
        }
        private bool GetConfigList(ref List<Log> config_list)
        {
            // determine the config path and read it in
            AppPath = AFUtils.AfGetAppPath();

            try
            {
                InitConfigPath();
                // A missing config becomes a FileNotFoundException, so it is logged as a warning
                // below rather than escaping from File.Open.
                if (!File.Exists(ConfigPath))
                {
                    throw new FileNotFoundException("log config doesn't exist: " + ConfigPath);
                }

                using (FileStream fs = File.Open(ConfigPath, FileMode.Open, FileAccess.Read))
                {
                    config_list = ProtoBuf.Serializer.Deserialize<List<Log>>(fs);
                }
            }
            catch (FileNotFoundException e)
            {
                Evtlogger.EventWarn(e.GetType().Name + ": config file missing: " + ConfigPath);
                return false;
            }
            catch (IOException e)
            {
                Evtlogger.EventWarn(e.GetType().Name + ": config file issue: " + ConfigPath);
                return false;
            }

            return true;
        }
        private string TransferToWildcards(string filter)
        {
            return filter;
        }
        private void CreateEventEntry(Log logfile)
        {
            Log logEntry = new Log();
            logEntry.id = logfile.id;
            logEntry.limit = logfile.limit;
            logEntry.source = logfile.source;    // expects single channel
            logEntry.type = logfile.type;

            try
            {
                // The Regex is built only to validate the pattern; ToString gives back the same
                // pattern text. An invalid pattern logs a warning and drops the entry.
                Regex f = new Regex(logfile.filter);
                logEntry.filter = f.ToString();
            }
            catch (Exception e)
            {
                Evtlogger.EventWarn(e.GetType().Name + ": Bad regex for event entry");
                return;
            }

            // If we already read this, we don't need to duplicate reading it
            foreach (var x in EventList)
            {
                // Duplicate sources are matched case-insensitively and the first entry wins. This
                // keeps keys unique for the case-insensitive EventQueueDict, whose Add would throw
                // on a repeat.
                if (string.Compare(x.source, logEntry.source, true) == 0)
                {
                    return;
                }
            }

            EventList.Add(logEntry);
        }
        private void CreateLogFileEntry(Log logfile)
        {
            LogInfo LogEntry = new LogInfo();

            // Replace '/' with Windows supported '\'
            string s = logfile.source.Replace('/', '\\');
            // Collapses any run of two or more backslashes into one, so "logs//app.log" becomes
            // "logs\\app.log" after the Replace and then "logs\app.log".
            LogEntry.source = System.Text.RegularExpressions.Regex.Replace(s, @"\\{2,}", @"\");

            Tracer.DbgPrint("logFileEntry.source: " + LogEntry.source);
            LogEntry.id = logfile.id;
            LogEntry.limit = logfile.limit;
            LogEntry.type = logfile.type;

            try
            {
                Regex f = new Regex(logfile.filter);
                LogEntry.filter = f.ToString();
            }
            catch (Exception e)
            {
                Evtlogger.EventWarn(e.GetType().Name + ": Bad regex for logfile entry");
                return;
            }

            // Each file entry owns its own queue, which ReadFileLogQueue drains every cycle.
            LogEntry.Queue = new ConcurrentQueue<LogEvent>();
            LogFileList.Add(LogEntry);
        }

        private void CreateTxnLogFile(string path)
        {
            // Create an empty log if the log doesn't exist
            if (!File.Exists(path))
            {
                Tracer.DbgPrint(string.Format("Creating empty log for {0}", path));
                FileSecurity logFileSecurity = new FileSecurity();

                // The created log grants full control to the current user and write access to
                // Everyone.
                logFileSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
                logFileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.Write, AccessControlType.Allow));
                try
                {
                    // The empty using block only creates the file with the ACL and closes it. A
                    // failure is traced only, and the entry is still added.
                    using (FileStream fs = File.Create(path, 4096, FileOptions.None, logFileSecurity))
                    {
                    }
                }
                catch (Exception e)
                {
                    Tracer.DbgPrint(e.ToString());
                }
            }
        }

        private void CreateTxnLogFileEntry(Log logfile, string path)
        {
            CreateTxnLogFile(path);
            // Works on a clone so that overwriting source does not change the entry in
            // config_list.
            logfile = (Log)logfile.Clone();
            logfile.source = path;
            CreateLogFileEntry(logfile);
        }

        private void CreateLogList(List<Log> config_list)
        {
            foreach (var logfile in config_list)
            {
                // Create the appropriate source log
                switch (logfile.type)
                {
                    case Log.Type.EVENTLOG:
                        CreateEventEntry(logfile);
                        break;
                    case Log.Type.AFEVENT:
                        CreateTxnLogFileEntry(logfile, AF_EVENT_LOG);
                        break;
                    case Log.Type.AFSQL:
                        CreateTxnLogFileEntry(logfile, AF_SQL_LOG);
                        break;
                    case Log.Type.AFURL:
                        CreateTxnLogFileEntry(logfile, AF_URL_LOG);
                        break;
                    case Log.Type.FILE:
                    case Log.Type.ISE1_TXN_LOG:
                    case Log.Type.ISE2_TXN_LOG:
                    case Log.Type.ISE3_TXN_LOG:
                        CreateLogFileEntry(logfile);
                        break;
                }
            }
        }

        private bool LoadInitialSettings()
        {
            // load config
            List<Log> config_list = new List<Log>();
            if (!GetConfigList(ref config_list))
            {
                Tracer.DbgPrint("GetConfigList failed");
                return false;
            }

            if (config_list == null)
            {
                Tracer.DbgPrint("GetConfigList no logs configured");
                return false;
            }

            if (config_list.Count == 0)
            {
                Tracer.DbgPrint("no files/events configured to watch");
                return false;
            }
            // create event and file entries
            CreateLogList(config_list);
            // Entries can all be dropped by bad regexes or duplicates, so a non-empty config can
            // still leave nothing to monitor.
            if (EventList.Count == 0 && LogFileList.Count == 0)
            {
                Evtlogger.EventDebug("No files or events to monitor.");
                return false;
            }
            Tracer.DbgPrint("Initialized all the settings");
            return true;
        }

        /// <summary>
        /// Create threads to monitor event logs
        /// </summary>
        /// <param name="EventQueueDict"></param>
        private void StartMonitorEvents(Dictionary<string, ConcurrentQueue<LogEvent>> EventQueueDict)
        {
            // Create event log threads
            if (EventList.Count > 0)
            {
                foreach (var log in EventList)
                {
                    // Keys are unique because EventList was deduplicated with the same
                    // case-insensitive rule the dictionary uses.
                    EventQueueDict.Add(log.source, new ConcurrentQueue<LogEvent>());
                }

                // setup event handler/listener
                SL_EventWatcher watcher = new SL_EventWatcher(EventList, EventQueueDict);
                watcher.StartWatch();
            }
        }
        private bool StartMonitorFiles()
        {
            return StartMonitorFiles(false);
        }

        /// <summary>
        /// Returns true when AddFilesToWatchList reports a failure, so Run rebuilds the watcher on
        /// every cycle until it succeeds. The old watcher is stopped first so two watchers are
        /// never active at once.
        /// </summary>
        private bool StartMonitorFiles(bool remonitor)
        {
            // Watch for file changes - only if we have file(s) to watch
            if (LogFileList.Count > 0)
            {
                if (fileWatcher != null)
                {
                    fileWatcher.StopWatch();
                }
                fileWatcher = new DirectoryFileChangeWatcher(remonitor);
                if (!fileWatcher.AddFilesToWatchList(LogFileList))
                {
                    remonitor = true;
                }
                else
                {
                    remonitor = false;
                }
                fileWatcher.StartWatch();
            }

            return remonitor;
        }
        private void ReadEventQueue(Dictionary<string, ConcurrentQueue<LogEvent>> EventQueueDict, LogUpload log_upload)
        {
            // Obtain event log messages
            foreach (var EventQueue in EventQueueDict)
            {
                int dequeue_cnt = 0;
                string source = EventQueue.Key;
                Queue<LogEvent> queue = EventQueue.Value;
                LogMessage logMessage = new LogMessage();

                // The key came from EventList itself, so the exact-case Find always locates its
                // entry.
                Log eventLog = EventList.Find(lg => lg.source == source);
                int queue_limit = eventLog.limit;

                Tracer.DbgPrint("Event queue count " + queue.Count);
                logMessage.log = eventLog.id;

                // Dequeue up to queue_limit, or until we've depleted the queue
                while ((queue.Count != 0) && (queue_limit > dequeue_cnt++))
                {
                    LogEvent logEvent = queue.Dequeue();
                    logMessage.events.Add(logEvent);
                }
                log_upload.messages.Add(logMessage);

                // Queue limit reached, discard the rest to prevent excessive backup/memory use
                if (queue.Count > 0)
                {
                    Tracer.DbgPrint("Event queue discarded " + queue.Count);
                    queue.Clear();
                }
            }
        }
        private void ReadFileLogQueue(LogUpload log_upload)
        {
            foreach (LogInfo logInfo in LogFileList)
            {
                int dequeue_cnt = 0;
                ConcurrentQueue<LogEvent> queue = logInfo.Queue;
                LogMessage logMessage = new LogMessage();
                int queue_limit = logInfo.limit;

                Tracer.DbgPrint("File " + logInfo.source + " queue.count " + queue.Count);

                logMessage.log = logInfo.id;

                // Dequeue up to queue_limit, until we've depleted the queue
                while ((queue.Count != 0) && (queue_limit > dequeue_cnt++))
                {
                    LogEvent logEvent = queue.Dequeue();
                    logMessage.events.Add(logEvent);
                }
                log_upload.messages.Add(logMessage);

                // Queue limit reached, discard the rest to prevent excessive backup/memory use
                if (queue.Count > 0)
                {
                    Tracer.DbgPrint("File " + logInfo.source + " queue discarded" + queue.Count);
                    queue.Clear();
                }
            }
        }
        private bool ConnectToAppAccessSvc()
        {
            bool created = false;
            try
            {
                // If this call created the named event, no service was holding it, which is read
                // as the service not running. The event is manual-reset, so once it is signalled
                // every later WaitOne in Run returns at once.
                AppSvcEvent = new EventWaitHandle(false, EventResetMode.ManualReset, AppAccessEvent, out created);
                if (created)
                {
                    Evtlogger.EventDebug("SiloAgent Service is not running.");
                    return false;
                }
            }
            catch (Exception e)
            {
                Evtlogger.EventDebug("Failed to connect to SiloAgent Service - exception: " + e.GetType().ToString());
                return false;
            }
            return true;
        }
        private bool IsAppAccessLogReaderRunning()
        {
            bool created = false;
            try
            {
                // Acts as a single-instance check: created is false when another reader already
                // holds the name. The handle stays in a field so the name stays held for the life
                // of the process.
                gAppInstanceEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "SiloAgentLogReaderEvt", out created);
            }
            catch (Exception e)
            {
                // Failing to open the event is treated as another instance running, so
                // construction stops.
                Evtlogger.EventWarn("SiloAgentLogReader is already running: " + e.GetType().ToString());
                return true;
            }
            if (!created)
            {
                Tracer.LogPrint("SiloAgentLogReader is already running.");
                return true;
            }

            return false;
        }
        private void SetupMonitorLogs()
        {
            // Uses a case-insensitive comparer to match the case-insensitive deduplication in
            // CreateEventEntry.
            EventQueueDict = new Dictionary<string, ConcurrentQueue<LogEvent>>(StringComparer.OrdinalIgnoreCase);

            StartMonitorEvents(EventQueueDict);

            // Watch for file changes
            remonitor = StartMonitorFiles();
        }

        private void CreateLogFile(LogUpload log_upload, string log_filename)
        {
            /*
             * Create File with a Serialized message
             */
            try
            {
                // CreateNew throws if the name already exists. That IOException is only traced, so
                // that cycle's upload is lost.
                using (FileStream fs = File.Open(log_filename, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
                {
                    ProtoBuf.Serializer.Serialize(fs, log_upload);
                }
            }
            catch (System.IO.IOException e)
            {
                Tracer.LogPrint(e.GetType().Name + ": occured for log output file");
            }
        }

        // Gather all configuration data/files, start watching them,
        // dequeue them regularly and create a file to upload.
        public void Run()
        {
            Tracer.LogPrint("SiloAgentLog starting");

            while (true)
            {
                LogUpload log_upload = new LogUpload();
                /*
                 * Wait up to 60 seconds; an event from SiloAgent ends the loop,
                 * otherwise we flush our logs.
                 */
                if (AppSvcEvent.WaitOne(sleep_period * 1000, false))
                {
                    Tracer.LogPrint("Received TERM Event from SiloAgent");
                    return;
                }

                // Retries the file watcher setup after an earlier AddFilesToWatchList failure.
                if (remonitor)
                {
                    remonitor = StartMonitorFiles(remonitor);
                }

                string logFilename = AFUtils.GetLogFileName(AppPath);
                ReadEventQueue(EventQueueDict, log_upload);
                ReadFileLogQueue(log_upload);

                // The queues have already been drained at this point, so when disk space is short
                // that cycle's events are dropped.
                if (AFUtils.AvailableDiskSpace())
                {
                    CreateLogFile(log_upload, logFilename);
                    Tracer.LogPrint("Created log file " + logFilename);
                }
                else
                {
                    Tracer.LogPrint("log file skipped, no available disk space");
                }

                // The rename runs only when a file was actually written.
                if (File.Exists(logFilename))
                {
                    AFUtils.RenameLogFileName(logFilename);
                }

                if (fileWatcher != null)
                {
                    // Runs after every flush, once the cycle's lines have been queued and written.
                    fileWatcher.TruncateTxnLogs();
                }
            }
        }

        public LogReader()
        {
            // Success stays false on every early return below, so callers must check it before
            // calling Run.
            Success = false;
            Tracer.TraceInit();
            // Load config, events, files, start watching for changes
            if (!LoadInitialSettings())
            {
                return;
            }

            // See if we can connect to our silo agent service
            if (!ConnectToAppAccessSvc())
            {
                return;
            }

            // Already running?
            if (IsAppAccessLogReaderRunning())
            {
                return;
            }

            SetupMonitorLogs();

            Success = true;
        }

        // Test constructor: only initializes tracing
        public LogReader(bool testFlag)
        {
            // Only tracing is set up; the lists stay empty and AppSvcEvent stays null, so Run must
            // not be called on this instance.
            Tracer.TraceInit();

        }
    }
}
