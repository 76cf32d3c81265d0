/*
 * Writes entries to the Windows event log under one fixed source, dropping any message whose level
 * is below the WriteLogLevel threshold; the exception overload builds the text and passes it to
 * the filtering overload.
 */
using System;
using System.Diagnostics;

namespace ZALDETOR_Service.Logging
{
    public class EventLogger : EventLog
    {
        public enum LogLevel
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3
        }

        public LogLevel WriteLogLevel { get; set; }


        public EventLogger() :
            base()
        {
            // Every entry this logger writes appears under this one source name.
            Source = @"Belleto Check-In Service";
        }

        public void Log(string message, Exception e, LogLevel logLevel, EventLogEntryType logEntryType)
        {
            string logText = message;
            // For example, "Save failed" with an exception becomes "Save failed:\n " followed by
            // the exception's ToString text.
            if (e != null) logText += $":\n {e?.ToString()}";
            Log(logText, logLevel, logEntryType);
        }

        public void Log(string message, LogLevel logLevel, EventLogEntryType logEntryType)
        {
            // For example, with WriteLogLevel Warning an Info message (1) is dropped and an Error
            // message (3) is written.
            switch (WriteLogLevel)
            {
                case LogLevel.Debug:
                    // A Debug threshold writes every message regardless of its level.
                    WriteEntry(message, logEntryType);
                    break;
                case LogLevel.Info:
                    if (logLevel >= LogLevel.Info) WriteEntry(message, logEntryType);
                    break;
                case LogLevel.Warning:
                    if (logLevel >= LogLevel.Warning) WriteEntry(message, logEntryType);
                    break;
                case LogLevel.Error:
                    if (logLevel >= LogLevel.Error) WriteEntry(message, logEntryType);
                    break;
            }
        }
    }
}
