/*
 * Formats log lines and sends them through System.Diagnostics.Trace, so they go wherever the
 * current Trace listeners point. Each line carries a timestamp, the upper-case level and an
 * optional three-digit code. Init points those listeners at a per-day log file and at the event
 * log, and DeleteOldLogFiles removes files by their creation time. The TraceCode values are
 * grouped in hundreds by area.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ZALDETOR_Service.Logging
{
    public enum TraceLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public enum TraceCode
    {
        None = 0,
        Debug = 1,
        Unhandled = 2,

        OnStart = 100,
        RegistryError = 101,

        ServiceStarted = 103,
        ServiceStartedError = 104,
        ServiceStopped = 105,
        ServiceStoppedError = 106,

        NetworkError = 110,
        NetworkConnectionError = 111,

        InitializeOnlineError = 120,

        ConfigurationIncorrect = 130,
        StartCodeMissing = 131,
        ConfigurationRequestFailed = 132,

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

    public static class Logger
    {
        public static void LogInfo(TraceCode code, string text) => WriteLine(TraceLevel.Info, text, code);
        public static void LogDebug(TraceCode code, string text) => WriteLine(TraceLevel.Debug, text, code);
        public static void LogWarn(TraceCode code, string text) => WriteLine(TraceLevel.Warning, text, code);
        public static void LogError(TraceCode code, string text) => WriteLine(TraceLevel.Error, text, code);

        private static void WriteLine(TraceLevel type, string text, TraceCode code = TraceCode.None)
        {
            // None adds no code. Other codes are padded to three digits, so Debug (1) becomes "
            // 001" and OnStart becomes " 100".
            var codeString = code == TraceCode.None ? String.Empty : String.Format(" {0:000}", (int)code);
            // The line has a timestamp, then a bracket such as "[ERROR 104]", then a tab and the
            // text.
            Trace.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}{2}]\t{3}", DateTime.Now, type.ToString().ToUpper(), codeString, text));
        }

        /// <summary>
        /// Closes and removes all existing Trace listeners and installs one file listener and one
        /// event log listener. Logging before this call goes to whatever listeners were there before.
        /// </summary>
        public static void Init(string logFolderPath, string logFileSuffix = null)
        {
            if (!Directory.Exists(logFolderPath))
                Directory.CreateDirectory(logFolderPath);
            var suffix = logFileSuffix == null ? String.Empty : "_" + logFileSuffix;
            // The name is today's date plus the optional suffix, so the suffix "svc" gives
            // "<date>_svc.log". A new day writes to a new file only after Init runs again.
            var logDateFile = Path.Combine(logFolderPath, String.Format("{0:yyyy-MM-dd}{1}.log", DateTime.Today, suffix));
            if (!File.Exists(logDateFile))
                File.Create(logDateFile).Dispose();

            var fileListener = new TextWriterTraceListener(logDateFile) { Name = "BelleToCheckInFileLogger", TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ThreadId };
            // This listener calls the inherited WriteEntry directly rather than Log, so
            // EventLogger's level filter does not apply to traced lines.
            var eventLogger = new EventLogTraceListener(new EventLogger());
            // The new listeners are built first. The old ones are then closed before Clear so
            // their writers are released.
            foreach (TraceListener listener in Trace.Listeners)
                listener.Close();
            Trace.Listeners.Clear();
            Trace.Listeners.Add(fileListener);
            Trace.Listeners.Add(eventLogger);
            // AutoFlush pushes each line to the file as soon as it is written.
            Trace.AutoFlush = true;
        }

        public static void DeleteOldLogFiles(string logPath, int maxDaysToKeepLogs)
        {
            if (!Directory.Exists(logPath))
                Directory.CreateDirectory(logPath);

            // With maxDaysToKeepLogs set to 7, on the 10th any file created before the 3rd is
            // deleted.
            var deleteDate = DateTime.Today.AddDays(-maxDaysToKeepLogs);

            var files = Directory.GetFiles(logPath);
            foreach (var path in files)
            {
                var info = new FileInfo(path);
                // Every file in the folder is checked whatever its extension, and its age comes
                // from its creation time, not from its name.
                if (info != null && info.CreationTime < deleteDate)
                    info.Delete();
            }
        }
    }
}
