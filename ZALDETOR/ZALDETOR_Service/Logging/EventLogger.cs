/*
 * Writes entries to the Windows event log under a fixed source name and drops messages below a
 * threshold that callers set. Callers set WriteLogLevel and then call Log. The exception overload
 * appends the exception's text and forwards to the filtering overload, which writes the entry with
 * the given entry type.
 */
using System;
using System.Diagnostics;

namespace ZALDETOR_Service.Logging
{
    public class EventLogger : EventLog
    {
        public EventLogger()
        {
            this.Source = "Belleto Check-In Service";
        }

        /// <summary>
        /// Defaults to Debug, the first member, so every message is written until this is set.
        /// </summary>
        public LogLevel WriteLogLevel { get; set; }

        public enum LogLevel
        {
            Debug, Info, Warning, Error
        }

        public void Log(string message, Exception e, LogLevel logLevel, EventLogEntryType logEntryType)
        {
            var messageToPublish = message;
            if (e != null)
                messageToPublish += ":\n " + e.ToString();

            Log(messageToPublish, logLevel, logEntryType);
        }

        public void Log(string message, LogLevel logLevel, EventLogEntryType logEntryType)
        {
            // Each case writes only when the message level is at or above the threshold. With
            // Warning, an Info message is dropped while Warning and Error are written.
            switch (this.WriteLogLevel)//logLevel == 0 debug, logLevel == 1 info, logLevel == 2 warn, logLevel == 3 error
            {
                case LogLevel.Debug:
                    WriteEntry(message, logEntryType);
                    break;
                case LogLevel.Info:
                    if (logLevel >= LogLevel.Info)
                    {
                        WriteEntry(message, logEntryType);
                    }
                    break;
                case LogLevel.Warning:
                    if (logLevel >= LogLevel.Warning)
                    {
                        WriteEntry(message, logEntryType);
                    }
                    break;
                case LogLevel.Error:
                    if (logLevel >= LogLevel.Error)
                    {
                        WriteEntry(message, logEntryType);
                    }
                    break;
            }
        }
    }
}
