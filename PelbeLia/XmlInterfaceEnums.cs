/*
 * Declares two enums of codes with no explicit values, so each member's number is its zero-based
 * declaration position.
 */
namespace PelbeLia
{
    /// <summary>
    /// message is 0 and inactiveReader is 30; inserting or reordering members shifts every later
    /// value.
    /// </summary>
    public enum PipeCodes
    {
        message,
        firstUse,
        startCodeMissing,
        connectionTest,
        selectReader,
        cardReceived,
        settingsChanged,
        chooseConfiguration,
        appInstallPath,
        adminMode,
        reclaim,
        ipswitch,
        file,
        multipleReader,
        configurations,
        readerList,
        readerNotFound,
        availableReader,
        remoteConnected,
        selectedConfig,
        networkConnection,
        connectorLive,
        connectorDev,
        connectorBeta,
        cardActivate,
        imageUpload,
        terminate,
        backend,
        backendLogin,
        autoLoginUrl,
        inactiveReader,
    }

    /// <summary>
    /// Ten values run from CheckConnectedReaders at 0 to Close at 9.
    /// </summary>
    public enum ReaderPipeCodes
    {
        CheckConnectedReaders,
        ReaderList,
        SetReaderInEvents,
        SetReaderOutEvents,
        StopListener,
        CheckInCardId,
        CheckOutCardId,
        GetReaderInfo,
        SetReaderInfo,
        Close,
    }
}
