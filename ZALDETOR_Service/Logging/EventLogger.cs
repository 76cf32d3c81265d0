/*
 * An event log whose source is set in the constructor and which writes an entry only when its
 * level is at or above WriteLogLevel. The overload taking an exception appends the exception's
 * text after the message and a colon.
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
            Error = 3,
        }

        public EventLogger()
        {
            Source = "Belleto Check-In Service";
        }

        /// <summary>
        /// Defaults to Debug, the enum's zero value, so every entry is written until this is
        /// raised.
        /// </summary>
        public LogLevel WriteLogLevel { get; set; }

        public void Log(string message, Exception e, LogLevel logLevel, EventLogEntryType logEntryType)
        {
            Log((e != null) ? (message + ":\n " + e) : message, logLevel, logEntryType);
        }

        public void Log(string message, LogLevel logLevel, EventLogEntryType logEntryType)
        {
            switch (this.WriteLogLevel)
            {
                case LogLevel.Debug:   {WriteEntry(message, logEntryType); break;}
                case LogLevel.Info:    {if(logLevel >= LogLevel.Info)    {WriteEntry(message, logEntryType); }   break;}
                case LogLevel.Warning: {if(logLevel >= LogLevel.Warning) {WriteEntry(message, logEntryType); }   break;}
                case LogLevel.Error:   {if(logLevel >= LogLevel.Error)   {WriteEntry(message, logEntryType); }   break;}
            }
        }
    }
}
