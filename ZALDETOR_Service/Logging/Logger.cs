using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ZALDETOR_Service.Logging
{
    public static class Logger
    {
        public static void LogInfo(TraceCode code, string text)
        {
            WriteLine(TraceLevel.Info, text, code);
        }

        public static void LogDebug(TraceCode code, string text)
        {
            WriteLine(TraceLevel.Debug, text, code);
        }

        public static void LogWarn(TraceCode code, string text)
        {
            WriteLine(TraceLevel.Warning, text, code);
        }

        public static void LogError(TraceCode code, string text)
        {
            WriteLine(TraceLevel.Error, text, code);
        }

        private static void WriteLine(TraceLevel type, string text, TraceCode code = TraceCode.None)
        {
            var traceCode = code == TraceCode.None ? string.Empty : string.Format(" {0:000}", (int)code);
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss}[{1}{2}]\t{3}", DateTime.Now, type.ToString().ToUpper(), traceCode, text));
        }

        // LogFileSuffix can be any string to be appended to the normal log file names, e.g. "Check-Out".
        // This can be helpful to be able to differentiate the log file of the Service from the ones of the Clients.
        public static void Init(string logFolderPath, string logFileSuffix = null)
        {
            // if folder doesn't exists create it
            if (!Directory.Exists(logFolderPath))
            {
                Directory.CreateDirectory(logFolderPath);
            }

            var fileLogSuffix = logFileSuffix == null ? string.Empty : "_" + logFileSuffix;
            var logFileName = Path.Combine(logFolderPath, string.Format("{0:yyyy-MM-dd}{1}.log", DateTime.Now, fileLogSuffix));

            // if log file does not exist create it
            if (!File.Exists(logFileName))
            {
                File.Create(logFileName).Dispose();
            }

            //file listener
            var fileLogger = new TextWriterTraceListener(logFileName)
            {
                Name = "BelleToCheckInFileLogger",
                TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ThreadId,
            };

            // windows event log listener
            var eventLogger = new EventLogTraceListener(new EventLogger());

            // close and clear default listeners and those of an earlier Init
            foreach (TraceListener listener in Trace.Listeners)
                listener.Close();
            Trace.Listeners.Clear();

            //add listeners
            Trace.Listeners.Add(fileLogger);
            Trace.Listeners.Add(eventLogger);

            // distribute log content to all listeners; automatic flush
            Trace.AutoFlush = true;
        }

        public static void DeleteOldLogFiles(string logPath, int maxDaysToKeepLogs)
        {
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            var currentDateMinusMaxLogDays = DateTime.Today.AddDays(-maxDaysToKeepLogs);
            var allLogFilePaths = Directory.GetFiles(logPath);

            // Delete log files with age greater than maxDaysToKeepLogs
            foreach (var filePath in allLogFilePaths)
            {
                var logFile = new FileInfo(filePath);
                if (logFile.CreationTime < currentDateMinusMaxLogDays)
                {
                    logFile.Delete();
                }
            }
        }
    }
}
