/*
 * Writes messages to the Windows event log, and also to the console when running interactively.
 * Every public method funnels into the private Log method with an entry type. The event source is
 * taken from the caller, else the static Source, else an assembly name. Messages are cut to fit a
 * fixed size limit before they reach the event log.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SchemaplicSrvSr
{
    public static class Logger
    {
        private const int MaxEventLogEntryLength = 30000;
        /// <summary>
        /// Backing field for Source; when it is blank, GetSource falls back to an assembly name.
        /// </summary>
        private static string m_Source;

        public static string Source
        {
            get { return m_Source; }
            set { m_Source = value; }
        }

        public static void LogDebug(string message, bool debugLoggingEnabled, string source = "")
        {
            // With debug logging off, nothing is written to either the event log or the console.
            if (!debugLoggingEnabled) return;

            Log(message, EventLogEntryType.Information, source);
        }

        public static void LogInformation(string message, string source = "")
        {
            Log(message, EventLogEntryType.Information, source);
        }

        public static void LogWarning(string message, string source = "")
        {
            Log(message, EventLogEntryType.Warning, source);
        }

        public static void LogException(Exception ex, string msg = "", string source = "")
        {
            // Null is rejected here because ex.ToString below would otherwise fail with a less
            // clear error.
            if (ex == null) throw new ArgumentNullException("ex");

            string log;

            if (string.IsNullOrWhiteSpace(msg))
            {
                log = ex.ToString();
            }
            else
            {
                log = msg + Environment.NewLine + ex.ToString();
            }

            Log(log, EventLogEntryType.Error, source);
        }

        public static void LogObjectDump(object theObject, string objectName, string source = "")
        {
            string log = JsonConvert.SerializeObject(theObject, formatting: Formatting.Indented);
            // Object dumps are logged as warnings, as indented JSON prefixed by the object name
            // and a line break.
            Log(string.Format(CultureInfo.CurrentCulture, "{0} object dump:{1}", objectName, Environment.NewLine) + log, EventLogEntryType.Warning, source);
        }

        private static void Log(string message, EventLogEntryType entryType, string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                source = GetSource();
            }

            // Only the event log copy is truncated; the console receives the full message.
            EventLog.WriteEntry(source, EnsureLogMessageLimit(message), entryType);

            if (Environment.UserInteractive)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Falls back from the entry assembly to the executing assembly, and then to the method of
        /// the last stack frame; any exception along the way yields Unknown.
        /// </summary>
        private static string GetSource()
        {
            if (!string.IsNullOrWhiteSpace(m_Source))
            {
                return m_Source;
            }

            try
            {
                Assembly callingAssembly = Assembly.GetEntryAssembly();
                if (callingAssembly == null)
                {
                    callingAssembly = Assembly.GetExecutingAssembly();
                }
                if (callingAssembly == null)
                {
                    callingAssembly = new StackTrace().GetFrames().Last().GetMethod().Module.Assembly;
                }
                if (callingAssembly == null)
                {
                    return "Unknown";
                }

                return callingAssembly.GetName().Name;
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Example: the warning suffix is 44 characters for the 30000 limit, so a 35000-character
        /// message keeps its first 29956 characters plus the suffix, exactly 30000 in total.
        /// </summary>
        private static string EnsureLogMessageLimit(string logMessage)
        {
            if (logMessage.Length > MaxEventLogEntryLength)
            {
                var truncationWarning = string.Format(CultureInfo.CurrentCulture, "... | Log Message Truncated [ Limit: {0} ]", MaxEventLogEntryLength);
                logMessage = logMessage.Substring(0, MaxEventLogEntryLength - truncationWarning.Length);
                logMessage = string.Format(CultureInfo.CurrentCulture, "{0}{1}", logMessage, truncationWarning);
            }
            return logMessage;
        }
    }
}
