/*
 * Holds one size constant and two ways of logging. EventLogger writes entries to the Windows event
 * log under a single source name, and its debug and warning calls also pass the text to Tracer.
 * Tracer writes lines to System.Diagnostics.Trace, each tagged with the calling method and line,
 * and a level read from the registry gates them. Until TraceInit runs, logLevel keeps its default
 * of TRACE_LOG_NONE, so nothing is traced.
 */
using System;
namespace AppAccessLog
{
    static class Constants
    {
        /// <summary>
        /// 102400 bytes. The watcher reads a truncated or newly found file from its start only when
        /// it is smaller than this.
        /// </summary>
        public const int SL_DEFAULT_MAX_NEW_FILE_SIZE_BYTES = 102400;
    }
}

namespace AppAccessLog.Logger
{
    using System;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Xml.Serialization;

    interface ILogger
    {
        void EventDebug(String text);
        void EventWarn(String text);
        void EventError(String text);
        void EventError(String text, Exception ex);
    }

    class EventLogger : ILogger
    {
        public void EventDebug(
            String text
            )
        {
            // Frame 2 skips DbgPrint and EventDebug, so the trace names whoever called EventDebug.
            Tracer.DbgPrint(text, 2);
            System.Diagnostics.EventLog.WriteEntry(AppAccessStrings.AppAccessLog, text, EventLogEntryType.Information);
        }

        public void EventWarn(
            String text
            )
        {
            Tracer.DbgPrint(text, 2);
            System.Diagnostics.EventLog.WriteEntry(AppAccessStrings.AppAccessLog, text, EventLogEntryType.Warning);
        }

        public void EventError(
            String text
            )
        {
            System.Diagnostics.EventLog.WriteEntry(AppAccessStrings.AppAccessLog, text, EventLogEntryType.Error);
        }

        public void EventError(
            String text,
            Exception ex
            )
        {
            // This writes two separate error entries: the text first, then the stack trace.
            EventError(text);
            EventError(ex.StackTrace);
        }
    }

    class Tracer
    {
        public static traceLevel logLevel;

        public static void TraceInit()
        {
            string logValue = AFUtils.AfGetRegValue("LogLevel");
            // Only the exact, case-sensitive strings below pick a level; a missing or unknown
            // value ends as TRACE_LOG_NONE.
            if (logValue == null) logValue = "AF_NONE";
            try
            {
                if (logValue.Equals("AFX_VERBOSE"))
                {
                    logLevel = traceLevel.TRACE_LOG_VERBOSE;
                }
                else if (logValue.Equals("AF_LOG"))
                {
                    logLevel = traceLevel.TRACE_LOG_LOG;
                }
                else
                {
                    logLevel = traceLevel.TRACE_LOG_NONE;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("exception: {0}", ex.ToString());
            }
        }

        public static void DbgPrint(String msg, object arg0, int frame = 1)
        {
            // frame + 1 covers this extra overload. With the default of 1 the inner call looks at
            // frame 2, which is still the original caller.
            DbgPrint(String.Format(msg, arg0), frame + 1);
        }
        public static void DbgPrint(String msg, int frame = 1)
        {
            // Levels compare by their enum order, so DbgPrint prints only at VERBOSE, while
            // LogPrint prints at LOG or VERBOSE.
            if (logLevel < traceLevel.TRACE_LOG_VERBOSE) return;

            StackFrame callStack = new StackTrace(true).GetFrame(frame);
            // The line number comes from debug symbols and reads 0 when there are none.
            Trace.WriteLine("(" + callStack.GetMethod().Name + " " + callStack.GetFileLineNumber() + ") " + msg);
        }

        public static void LogPrint(String msg, object arg0, int frame = 1)
        {
            LogPrint(String.Format(msg, arg0), frame + 1);
        }
        public static void LogPrint(String msg, int frame = 1)
        {
            if (logLevel < traceLevel.TRACE_LOG_LOG) return;

            StackFrame callStack = new StackTrace(true).GetFrame(frame);
            Trace.WriteLine("(" + callStack.GetMethod().Name + " " + callStack.GetFileLineNumber() + ") " + msg);
        }

        /// <summary>
        /// The order of these members is what the level checks compare, so keep NONE &lt; LOG &lt;
        /// VERBOSE.
        /// </summary>
        public enum traceLevel
        {
            TRACE_LOG_NONE,
            TRACE_LOG_LOG,
            TRACE_LOG_VERBOSE
        };
    }

}
