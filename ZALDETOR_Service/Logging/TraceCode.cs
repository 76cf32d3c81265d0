/*
 * Numeric codes that Logger prints after the level in each trace line, grouped in hundreds by area
 * such as start, stop, card handling, updater and pipe server.
 */
namespace ZALDETOR_Service.Logging
{
    public enum TraceCode
    {
        /// <summary>
        /// None makes Logger omit the code. Any other value is printed as three digits, so Debug
        /// appears as 001.
        /// </summary>
        None = 0,

        Debug = 1,

        /// <summary>
        /// Values within a block have gaps, so adding one to a member need not give another member.
        /// </summary>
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
}
