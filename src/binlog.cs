/*
 * Collects Windows event log records into per-source in-memory queues and guards the data
 * directory that holds the binary log files. SL_EventWatcher opens one EventLogWatcher per
 * configured log and hands each notification to the thread pool. There the record is formatted
 * into a pipe-separated line, tested against the log's regex filter, and enqueued as a LogEvent in
 * the queue keyed by the log's source. AFUtils supplies Unix timestamps, the registry-backed
 * install path, and timestamped names for log files. It also runs a disk check that refuses
 * writing when the drive is low, the data directory is too large, or it holds too many finished
 * files.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.Eventing.Reader;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ProtoBuf;
using Tracer = AppAccessLog.Logger.Tracer;

namespace AppAccessLog
{
	class AFUtils
	{
		// maximum files allowed in data directory at once
		static readonly uint maxNumFiles = 8640;

		// maximum space allowed in data directory at once
		// 50 MB
		static readonly long collectorDiskLimitKb = 50 * 1024;

		// minimum space required on the drive to start/continue writing
		static readonly long diskSpaceLimitKb = 102410;

		/// <summary>
		/// Returns whole seconds since the Unix epoch. An Unspecified kind is taken as already UTC,
		/// and a Local one is converted first. Example: one day after the epoch gives 86400, and
		/// fractional seconds are truncated by the cast.
		/// </summary>
		public static int ConvertToTimeStamp(DateTime value)
		{
			DateTime check = value.Kind == DateTimeKind.Unspecified
				? DateTime.SpecifyKind(value, DateTimeKind.Utc)
				: value;
			return (Int32)(check.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		public static bool IsFileUpdatedInLast24Hours(string name)
		{
			try {
				FileInfo fi = new FileInfo(name);
				// Both sides go through ConvertToTimeStamp, so the local LastWriteTime and
				// DateTime.Now are compared in UTC seconds. A write time in the future gives a
				// negative difference and fails. The window is half-open, so a file exactly 86400
				// seconds old is already outside.
				int timeSinceUpdated = ( ConvertToTimeStamp(DateTime.Now) - ConvertToTimeStamp(fi.LastWriteTime) );
				if (timeSinceUpdated >= 0 && timeSinceUpdated < 86400)
				{
					return true;
				}
			}
			catch( Exception e)
			{
				Tracer.DbgPrint("Exception e: " + e.GetType().ToString(), 1);
			}
			return false;
		}
		/// <summary>
		/// app_path must end in a backslash. The leading underscore marks a file still being
		/// written, and DataDiskUsage only matches names starting with evlerio-, so such files are
		/// not counted until RenameLogFileName drops it.
		/// </summary>
		public static string GetLogFileName(string app_path)
		{
			// return the file name to store the binary log in, which will be renamed after created
			return app_path + "data\\_evlerio-" + DateTime.UtcNow.ToString("yyyy-MM-dd-'H'HH-'M'mm-'S'ss-'US'ffffff") + ".bin";
		}
		public static void RenameLogFileName(string log_filename)
		{   // rename it away from the temp name. 
			try { 
				// Replace acts on every match, so a folder in the path containing "_evlerio-"
				// would change as well.
				string permanent_fn = log_filename.Replace("_evlerio-", "evlerio-");
				// File.Move throws if the target exists or the source is gone; the file then keeps
				// its underscore name.
				File.Move( log_filename, permanent_fn);
			} catch (Exception e) { Tracer.DbgPrint("File Rename exception: " + e.GetType().ToString(), 1); }
		}
		/// <summary>
		/// A missing key or value gives null, and a non-string value makes the cast throw, which is
		/// also turned into null.
		/// </summary>
		public static string AfGetRegValue(string name)
		{
			try
			{
				return (string)Registry.GetValue(AppAccessStrings.af_reg_path, name, null);
			}
			catch (Exception e)
			{
				Tracer.DbgPrint(e.GetType().Name + "{0}: registry value error", 1);
				return null;
			}
		}
		public static string AfGetAppPath()
		{
			string path = AfGetRegValue("AppPath");
			if (path == null)
			{
				path = AppAccessStrings.default_appPath;
			}
			return path;
		}
		/// <summary>
		/// A null or empty filter accepts everything. Otherwise the pattern is searched anywhere in
		/// input, case-insensitively, with ^ and $ also matching at line breaks. An invalid pattern
		/// throws to the caller.
		/// </summary>
		public static bool DoesStringMatch(String input, String filter)
		{
			if (filter == null || filter == "")
			{
				return true;
			}
			else if (Regex.IsMatch(input, filter,
				RegexOptions.IgnoreCase | RegexOptions.Multiline))
			{
				return true;
			}
			return false;
		}

		// check disk usage: if the disk has less than X KB, return false 
		// disk free space refers to the free space as known by the OS
		public static bool AvailableDiskSpace()
		{
			// Checks run in order: drive free space, data directory size, then file count. The
			// first failure returns false. AvailableFreeSpace counts only space the current user
			// may write under quotas.
			string data_fpath = AfGetAppPath() + "data\\";
			DiskFreeSpace driveSpace;
			DataDiskUsage dataDir;
			try
			{
				DiskFreeSpace.GetForPath(@"C:\");

				driveSpace = DiskFreeSpace.GetForPath(data_fpath);
			}
			catch (Exception e)
			{
				Tracer.LogPrint("GetDiskFreeSpace exception: " + e.GetType().Name, 1);
				Tracer.LogPrint(e.ToString(), 1);
				return false;
			}
			if (driveSpace.FreeKBAvailable < diskSpaceLimitKb)
			{
				Tracer.LogPrint("Not enough disk space: {0} MB",
					driveSpace.FreeKBAvailable / 1024, 1);
				return false;
			}
			else
			{
				Tracer.DbgPrint("Enough space available: {0} MB",
					driveSpace.FreeKBAvailable / 1024, 1);
			}
			// This call is outside the try, so an error listing the data directory, such as the
			// folder not existing, propagates out of this method.
			dataDir = DataDiskUsage.Get();
			// 51200 KB is 50 MB, counting only finished evlerio files.
			if (dataDir.TotalUsageInKB >= collectorDiskLimitKb)
			{
				Tracer.LogPrint("data dir is over allowed maximum size: {0} MB", (dataDir.TotalUsageInKB / 1024), 1);
				return false;
			}
			else
			{
				Tracer.DbgPrint("data dir is not over allowed maximum size: {0} MB", (dataDir.TotalUsageInKB / 1024), 1);
			}
			if (dataDir.NumFiles >= maxNumFiles)
			{
				Tracer.LogPrint("data dir is over the allowed maximum files: {0}", (dataDir.NumFiles), 1);
				return false;
			}
			else
			{
				Tracer.DbgPrint("data dir is not over the allowed maximum files: {0}", (dataDir.NumFiles), 1);
			}			
			return true;
		}
		
		// a helper class for getting disk free space 
		class DiskFreeSpace
		{
			private readonly long lpFreeBytesAvailable;
			private readonly long lpTotalNumberOfBytes;
			private readonly long lpTotalNumberOfFreeBytes;

			public DiskFreeSpace(long lpFreeBytesAvailable, long lpTotalNumberOfBytes, long lpTotalNumberOfFreeBytes)
			{
				this.lpFreeBytesAvailable = lpFreeBytesAvailable;
				this.lpTotalNumberOfBytes = lpTotalNumberOfBytes;
				this.lpTotalNumberOfFreeBytes = lpTotalNumberOfFreeBytes;
			}

			public long FreeKBAvailable
			{
				get { return this.lpFreeBytesAvailable / 1024; }
			}

			public long SizeKB
			{
				get { return this.lpTotalNumberOfBytes / 1024; }
			}

			public long FreeKB
			{
				get { return this.lpTotalNumberOfFreeBytes / 1024; }
			}

			internal static DiskFreeSpace GetForPath(string lpDirectoryName)
			{
				Tracer.DbgPrint(String.Format("Calculating disk free space for {0}", lpDirectoryName), 1);
				DriveInfo diskinfo = new DriveInfo(lpDirectoryName);
				Tracer.DbgPrint(String.Format("DriveInfo: {0:D}, {1:D}, {2:D}",
					diskinfo.AvailableFreeSpace,
					diskinfo.TotalSize,
					diskinfo.TotalFreeSpace), 1);
				return new DiskFreeSpace(diskinfo.AvailableFreeSpace, diskinfo.TotalSize, diskinfo.TotalFreeSpace);
			}
		}

		// a helper class for checking data from the data directory 
		class DataDiskUsage
		{
			private readonly uint numFiles;
			private readonly long totalFileUsageBytes;

			public DataDiskUsage(uint numFiles, long totalFileUsageBytes)
			{
				this.numFiles = numFiles;
				this.totalFileUsageBytes = totalFileUsageBytes;
			}

			public uint NumFiles
			{
				get { return this.numFiles; }
			}

			public long TotalUsageInKB
			{
				get { return this.totalFileUsageBytes / 1024; }
			}

			internal static DataDiskUsage Get()
			{
				string data_fpath = AfGetAppPath() + @"data\";
				// Only names starting with evlerio- in this timestamp shape match, with any
				// extension, so underscore-prefixed temp files are left out.
				string bin_log_filter = "evlerio-????-??-??-H??-M??-S??-US??????.*";
				uint fileCount = 0;
				long totalBytes = 0;
				string[] files = Directory.GetFiles(data_fpath, bin_log_filter, SearchOption.TopDirectoryOnly);
				foreach (string filename in files)
				{
					// A file removed between listing and reading its length is skipped and counts
					// toward neither total.
					try
					{
						FileInfo fi = new FileInfo(filename);
						totalBytes += fi.Length;
						fileCount++;
					}
					catch
					{
					}
				}
				return new DataDiskUsage(fileCount, totalBytes);
			}
		}
	}

	class AppAccessStrings
	{
		// agent private strings
		public static readonly String AppAccessLog = "SiloAgentLog.exe";
		public static readonly String default_appPath = @"C:\Program Files\VellaTia\SiloAgent\";
		public static readonly String af_reg_path = @"HKEY_LOCAL_MACHINE\SOFTWARE\VellaTia\SiloAgent";
	}

	public class SL_EventWatcher
	{
		List<dorvofen.Log> LogList;
		/// <summary>
		/// The same dictionary object as the creator's is held and filled from thread pool threads.
		/// Its keys must cover every log.source, or FilterEvent throws and the event is dropped.
		/// </summary>
		Dictionary<string, Utils.ConcurrentQueue<dorvofen.LogEvent>> EventQueues;

		private static readonly Logger.ILogger Evtlogger = new Logger.EventLogger();
		public SL_EventWatcher(List<dorvofen.Log> iLogList, Dictionary<string, Utils.ConcurrentQueue<dorvofen.LogEvent>> iEventQueues)
		{
			LogList = iLogList;
			EventQueues = iEventQueues;
		}

		// queue it only if it matches the filter
		public bool FilterEvent(dorvofen.Log log, EventRecord er, String msg)
		{
			String severity;
			dorvofen.LogEvent data = new dorvofen.LogEvent();
			data.name = er.LogName;
			// Levels 1 to 3 map to critical, error and warning. Any other value, including 4 for
			// Information, 0, 5 and a missing level, becomes INFO.
			switch (er.Level)
			{
				case 1:
					data.severity = dorvofen.LogEvent.Severity.CRITICAL;
					severity = "CRIT";
					break;
				case 2:
					data.severity = dorvofen.LogEvent.Severity.ERROR;
					severity = "ERR";
					break;
				case 3:
					data.severity = dorvofen.LogEvent.Severity.WARNING;
					severity = "WARN";
					break;
				default:
					data.severity = dorvofen.LogEvent.Severity.INFO;
					severity = "INFO";
					break;
			}
			String datestr = er.TimeCreated.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
			// Gives lines such as time|WARN|Event ID 42: text, keeping the low 16 bits of Id. The
			// filter sees this whole line, so a pattern such as \|ERR\| selects by severity.
			data.data = String.Format("{0}|{1}|Event ID {2}: {3}", datestr, severity, (er.Id & 0xffff), msg);

			// but only queue it if it matches the filter
			if (!AFUtils.DoesStringMatch(data.data, log.filter))
			{
				return false;
			}
			data.time = (UInt32)AFUtils.ConvertToTimeStamp(er.TimeCreated.Value);
			// The queue is picked by the configured source name, which matched LogName
			// case-insensitively and may differ from it in case.
			EventQueues[log.source].Enqueue(data);
			return true;
		}

		public void EventThreadProc(object arg)
		{
			EventRecordWrittenEventArgs evt = (EventRecordWrittenEventArgs)arg;
			String fmt_evt_msg = "";

			// however many logs are filtered to this here event type
			try
			{
				foreach (dorvofen.Log log in LogList)
				{
					if (string.Compare(log.source, evt.EventRecord.LogName, true) == 0)
					{
						// The description is formatted once per event and reused for every log
						// sharing this source.
						if (String.IsNullOrEmpty(fmt_evt_msg))
						{
							fmt_evt_msg = evt.EventRecord.FormatDescription();
						}

						// Returns after the first log whose filter accepts the event, so an event
						// enters at most one queue even when several logs share a source. A
						// rejected event goes on to the next matching log.
						if (FilterEvent(log, evt.EventRecord, fmt_evt_msg))
						{
							return;
						}
					}
				}
			}
			catch (Exception e)
			{
				// An exception here would end the process from this thread pool work item: the
				// event is dropped instead.
				Tracer.DbgPrint("exception: " + e.ToString(), 1);
			}
		}

		/// <summary>
		/// Runs on the watcher's notification thread and passes the work to the thread pool so the
		/// callback returns quickly. EventRecord is null when the watcher reports an error through
		/// EventException instead.
		/// </summary>
		private void OnEntryWritten(Object sender, EventRecordWrittenEventArgs e)
		{
			if (e.EventRecord == null)
			{
				Tracer.DbgPrint("error: null EventRecord", 1);
				return;
			}

			if (!ThreadPool.QueueUserWorkItem(new WaitCallback(this.EventThreadProc), e))
			{
				Evtlogger.EventWarn("QueueUserWorkItem() failed");
			}
		}

		/// <summary>
		/// A log that cannot be opened, such as an unknown name or one without access, produces a
		/// warning, and the other logs are still watched.
		/// </summary>
		private void WatchEventLog(String logname)
		{
			try
			{
				EventLogWatcher watcher = new EventLogWatcher(logname);

				// Subscribe to event notifications. 
				watcher.EventRecordWritten +=
					new EventHandler<EventRecordWrittenEventArgs>(this.OnEntryWritten);

				// Begin listening for events.
				watcher.Enabled = true;

				Tracer.DbgPrint("watching Event [" + logname + "]", 1);
			}
			catch (Exception e)
			{
				Evtlogger.EventWarn(e.GetType().Name + ": could not watch event log " + logname);
			}
		}

		/// <summary>
		/// A source listed twice gets two watchers, and each of its records is then processed once
		/// per watcher.
		/// </summary>
		public void StartWatch()
		{
			foreach (dorvofen.Log log in LogList)
			{
				WatchEventLog(log.source);
			}
		}
	}

	public class LogInfo : dorvofen.Log
	{
		public LogInfo()
		{
		}
		
		public Utils.ConcurrentQueue<dorvofen.LogEvent> Queue
		{
			get { return this.queue; }
			set { this.queue = value; }
		}

		Utils.ConcurrentQueue<dorvofen.LogEvent> queue = null;
	}
}
