using System;
using System.Diagnostics;
using System.IO;

namespace ZALDETOR_Service.Logging
{
    /// <summary>
    /// Simple Logger
    /// Example:
    /// Logger.LogInfo(TraceCode.OnStart, $"Service starting...");
    /// Output: 2013-09-15 05:24:10[INFO OnStart] Service starting...
    /// </summary>
    public static class Logger
    {
        #region Log output methods
        /// <summary>
        /// Write Information trace line
        /// </summary>
        /// <param name="code">Trace code</param>
        /// <param name="text">information text</param>
        public static void LogInfo(TraceCode code, string text)
        {
            WriteLine(TraceLevel.Info, text, code);
        }

        public static void LogDebug(TraceCode code, string text)
        {
            WriteLine(TraceLevel.Debug, text, code);
        }

        /// <summary>
        /// Write Warning trace line
        /// </summary>
        /// <param name="code">Trace code</param>
        /// <param name="text">warning text</param>
        public static void LogWarn(TraceCode code, string text)
        {
            WriteLine(TraceLevel.Warning, text, code);
        }

        /// <summary>
        /// Write Error trace line
        /// </summary>
        /// <param name="code">Trace code</param>
        /// <param name="text">error text</param>
        public static void LogError(TraceCode code, string text)
        {
            WriteLine(TraceLevel.Error, text, code);
        }
        #endregion
        #region Formatted trace output
        /// <summary>
        /// Write formated trace line
        /// </summary>
        /// <param name="type">Trace level</param>
        /// <param name="text">Text</param>
        /// <param name="code">Trace code</param>
        private static void WriteLine(TraceLevel type, string text, TraceCode code = TraceCode.None)
        {
            // TraceCode.None omits the code, giving "[INFO]" instead of "[INFO OnStart]".
            string codeOutput = code == TraceCode.None ? string.Empty : $" {code}";
            // Output is the timestamp, then level and code in brackets, then a tab and the text.
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}" +
                $"[{type.ToString().ToUpper()}{codeOutput}]\t" +
                $"{text}");
        }
        #endregion
        /// <summary>
        /// Creates the Log File path if needed
        /// </summary>
        public static void Init(string logFolderPath, string logFileSuffix = null)
        {
            if (!Directory.Exists(logFolderPath))
            {
                Directory.CreateDirectory(logFolderPath);
            }

            // A null suffix gives "2024-01-31.log"; suffix "svc" gives "2024-01-31_svc.log". The
            // date is fixed at Init, so logging stays in that file until Init runs again.
            string fileSuffix = logFileSuffix == null ? string.Empty : "_" + logFileSuffix;
            string fullFilePath = Path.Combine(logFolderPath,
                $"{DateTime.Now:yyyy-MM-dd}{fileSuffix}.log");
            if (!File.Exists(fullFilePath))
            {
                // Dispose releases the handle so the listener below can open the file.
                File.Create(fullFilePath).Dispose();
            }

            var traceListener = new TextWriterTraceListener(fullFilePath)
            {
                Name = "BelleToCheckInFileLogger",
                TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ThreadId
            };
            EventLogger eventLog = new EventLogger();
            EventLogTraceListener eventLogTraceListener = new EventLogTraceListener(eventLog);

            // Closing and clearing first drops the default listener and any from an earlier Init,
            // releasing its file, so each line goes only to the file and the event log.
            foreach (TraceListener listener in Trace.Listeners)
                listener.Close();
            Trace.Listeners.Clear();
            Trace.Listeners.Add(traceListener);
            Trace.Listeners.Add(eventLogTraceListener);
            // Flushing after every write keeps the file current if the process ends abruptly.
            Trace.AutoFlush = true;
        }

        public static void DeleteOldLogFiles(string logPath, int maxDaysToKeepLogs)
        {
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            // With maxDaysToKeepLogs 7 on the 10th, files created before the 3rd at midnight are
            // deleted. Zero deletes everything created before today.
            DateTime cutoffDate = DateTime.Today.AddDays(-maxDaysToKeepLogs);

            // Every file in the folder is considered, not only .log files, and age is judged by
            // creation time, not by the date in the name.
            foreach (var filePath in Directory.GetFiles(logPath))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo.CreationTime < cutoffDate)
                    fileInfo.Delete();
            }
        }
    }

    #region Trace code and level definition
    /// <summary>
    /// Values are grouped in hundreds by area; an unassigned member takes the previous value plus
    /// one, so RegistryError is 101. Renaming a member changes the text written to the log.
    /// </summary>
    public enum TraceCode
    {
        None,
        Debug, // debugging output
                //start at 100
        OnStart = 100,
        RegistryError,
        ServiceStarted = 103,
        ServiceStartedError,
        ServiceStopped = 105,
        ServiceStoppedError,
        NetworkError = 110,
        NetworkConnectionError,
        InitializeOnlineError = 120,
        ConfigurationIncorrect = 130,
        StartCodeMissing,
        ConfigurationRequestFailed,
        InitializeOfflineError = 140,
        InitSettingsError = 150,
        ReaderEventsError = 160,
        ReaderNotAvailable = 161,
        ReadersSetAvailableError = 163,
        ReaderGetAllowedOfflineError = 165,
        OnCustomCommand = 200,
        OnStopError = 300,
        OnStop = 301,
        OnCardInsertedError = 400,
        CardInserted = 401,
        AuthorizationError = 402,
        MessageReceive = 500,
        Updates = 600,
        Remote = 700,
        Updater = 800,
        UpdaterFilesAccessDenied = 801,
        UpdaterFilesCopied = 802,
        UpdaterFilesCopiedError = 803,
        PipeServer = 900,
        PipeServerError = 901,
        PipeMessage = 902,
        PipeMessageError = 903,
    }

    /// <summary>
    /// Member names are written upper-cased as the level tag, such as "WARNING".
    /// </summary>
    public enum TraceLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
    #endregion
}
