/*
 * Runs a card-reader check-in service. It loads settings from the registry, keeps a check-in
 * reader and an optional check-out reader, exchanges serialized Zaldetor messages with a remote
 * connector over HTTP, and reports state to a client through the pipe. Client commands arrive in
 * EvaluatePipeMessage as serialized request batches and are dispatched by pipe code.
 * InitZaldetorService pings a host to pick online or offline mode. Online startup checks the start
 * code and configuration and applies the server's config keys; offline startup restores allowed
 * readers from the registry. Card insertions go to the server when online, or are read from and
 * written back to the card through OfflineLogger when offline. Many methods replace the shared
 * _zaldetor field, so the order of calls matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Xml.Serialization;
using ZALDETOR_Service.Logging;
using PelbeLia;
using CardReaderLib;
using static CardReaderLib.Cards.MifareClassic;
using Microsoft.Win32;
using ICardReader = CardReaderLib.ICardReader;

namespace ZALDETOR_Service
{
    /// <summary>
    /// Holds all mutable service state in protected fields, so subclasses can override the virtual
    /// steps (InitReader, AuthenticateCard, SetConnectionTest, the Configure methods) and still see
    /// the same readers, settings and pipe.
    /// </summary>
    public class ZaldetorLogic
    {
        /// <summary>
        /// Set only by ConfigureAdminMode from the "admin_mode" config key ("1" means on). It is
        /// reported to the client as text in InitZaldetorService.
        /// </summary>
        protected bool AdminMode;
        /// <summary>
        /// Names of connected readers the server accepted. Online, SetAllowedAndNotAllowedReaders
        /// fills it by serial, VID and PID. Offline, GetAllowedReaderOffline fills it from the
        /// registry serial list. It is sent to the client under selectReader or readerList.
        /// </summary>
        protected List<string> AllowedReader = new List<string>();

        /// <summary>
        /// Last connection-test block returned by the server. It is sent to the client when the
        /// client asks for a connection test.
        /// </summary>
        private PelbeLia.ConnectionTest _zaldetorConnection;

        /// <summary>
        /// Shared working message. GetNewZaldetor replaces it on every call, and the parameterless
        /// SendRequestToServer replaces it with the deserialized response. Code reading it must run
        /// right after the call that filled it.
        /// </summary>
        private PelbeLia.Zaldetor _zaldetor = new Zaldetor();

        /// <summary>
        /// Key A used both to read the offline record in AuthenticateCard and to write it in
        /// WriteOfflineDataToCard, so reading and writing always use the same key.
        /// </summary>
        private readonly byte[] _key =
        {
            255, 255, 255, 255, 255, 255
        };

        /// <summary>
        /// Keeps the decrypted last authorization and the list of offline check-ins between card
        /// events, so offline check-in and check-out decisions can see earlier ones.
        /// </summary>
        private readonly OfflineLogger _offlineLogger = new OfflineLogger();

        private char _sEnd = Convert.ToChar(255);

        /// <summary>
        /// Field separator placed between the values of the offline card record built in
        /// WriteOfflineDataToCard.
        /// </summary>
        private readonly char _sTrim = Convert.ToChar(254);
        /// <summary>
        /// The check-in manager also supplies the reader list for connection tests and offline
        /// lookups. GetAvailableReader and the ReaderConnected handler can replace it.
        /// </summary>
        protected CardReaderLib.ICardReaderManager CardReaderManagerIn;
        /// <summary>
        /// Used only when check-in and check-out happen on separate readers.
        /// </summary>
        protected CardReaderLib.ICardReaderManager CardReaderManagerOut;

        protected PelbeLia.ObjectToXmlSerializer Serializer = new ObjectToXmlSerializer();
        protected FileCreator FileCreator = new FileCreator();
        protected HTTP Http = new HTTP();
        protected IpSwitch IpSwitch = new IpSwitch();
        /// <summary>
        /// Starts as true, so cards are handled online until InitZaldetorService has run
        /// CheckNetwork. AuthenticateCard chooses its branch from this flag.
        /// </summary>
        protected bool OnlineMode = true;
        /// <summary>
        /// Connected readers whose serial does not appear in the server's reader list. It is sent
        /// to the client under inactiveReader.
        /// </summary>
        protected List<string> NotAllowedReader = new List<string>();
        /// <summary>
        /// Cleared by CheckStartCodeFromRegistry only when both the client hash and the stored
        /// start code are empty strings.
        /// </summary>
        protected bool StartCode;

        protected RegistrySetter RegistrySetter = new RegistrySetter();
        /// <summary>
        /// Effective connector address. A registry override wins over the settings value, and
        /// SetConnectionType or SetConnUrl can change it later.
        /// </summary>
        public string ConnectorUrl { get; protected set; }
        /// <summary>
        /// Admin-granted permission from "admin_mode.card_reclaim". It is only reported to the
        /// client; OnCardInserted looks at Settings.ReclaimMode instead.
        /// </summary>
        protected bool Reclaim;
        public Settings Settings { get; set; } = new Settings();
        protected EventLogger EventLogger = new EventLogger();
        protected string FilePath = "";

        /// <summary>
        /// The reader whose events are currently wired. CheckSeperateReaders compares the sending
        /// reader against it to tell check-in from check-out.
        /// </summary>
        protected CardReaderLib.ICardReader CardReaderIn;
        protected CardReaderLib.ICardReader CardReaderOut;

        /// <summary>
        /// Live is fixed in the constructor. Dev and Beta come only from admin config keys and stay
        /// null until then; SetConnectionType keeps the current URL while they are null.
        /// </summary>
        protected string ConnectorLive;
        protected string ConnectorDev;
        protected string ConnectorBeta;
        protected string Backend;
        protected ZaldetorPipe Pipe;
        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE that SetReaderEvents opens for writing to store the
        /// chosen reader names.
        /// </summary>
        protected string RegistryRoot;

        /// <summary>
        /// Startup order: settings, connector URL, pipe and HTTP target first, then the reader
        /// managers, a first connection test, and finally the reader listener and its events.
        /// </summary>
        public ZaldetorLogic(ZaldetorPipe pipe)
        {
            // Any failure is only logged, so the object can be left partly built. For example,
            // Pipe stays null if the registry read throws before it is assigned.
            try
            {
                // Must come first, because every later step reads Settings or RegistryRoot.
                Settings = RegistrySetter.GetValuesFromRegistry();
                RegistryRoot = Settings.RegistryRoot;
                // A non-empty "connectorUrl" registry value overrides the URL from the settings.
                ConnectorUrl = RegistrySetter.GetStringValueFromRegistry("connectorUrl");
                if (string.IsNullOrEmpty(ConnectorUrl))
                    ConnectorUrl = Settings.ConnectorUrl;
                Backend = Settings.Backend;
                EventLogger.WriteLogLevel = EventLogger.LogLevel.Debug;
                Pipe = pipe;
                Http.Url = ConnectorUrl;
                // With ConType "Live" this keeps the effective URL, including any registry
                // override; otherwise it keeps the plain settings URL. SetConnUrl and
                // SetConnectionType later use it for the Live choice.
                ConnectorLive = Settings.ConType == "Live" ? ConnectorUrl : Settings.ConnectorUrl;
              
                CardReaderManagerIn = new CardReaderLib.CardReaderManager();
                CardReaderManagerOut = new CardReaderLib.CardReaderManager();
                // Runs before the reader events are wired, so readers found here are handled only
                // through this test and not through ReaderConnected.
                ConnectionTest();
                CardReaderManagerIn.StartReaderListener();
                CardReaderManagerIn.ReaderConnected += CardReaderManagerIn_ReaderConnected;
                CardReaderManagerIn.ReaderRemoved += CardReaderManagerIn_ReaderRemoved;
                Logger.LogDebug(TraceCode.Debug, "Step 2:");
                Logger.LogInfo(TraceCode.OnStart, "Reader listener started, check-in reader: " + CardReaderManagerIn.SelectedCardReader?.Name);

            }
            catch (Exception e)
            {
                Logger.LogError(TraceCode.InitSettingsError, "ZaldetorLogic Constructor: " + e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// When a reader is unplugged, reruns the connection test, which rebuilds both reader lists
        /// from the server reply. It then drops the removed name in case it is still listed and
        /// sends both lists to the client. Errors are ignored.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void CardReaderManagerIn_ReaderRemoved(object sender, CardReader e)
        {
            try
            {
                ConnectionTest();
                // Needed when the connection test failed and left the old allowed list in place.
                if (e.ReaderName != null && AllowedReader.Contains(e.ReaderName))
                {
                    AllowedReader.Remove(e.ReaderName);
                }
                Pipe.SendMessage(PipeCodes.selectReader, AllowedReader);
                Pipe.SendMessage(PipeCodes.inactiveReader, NotAllowedReader);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// When a reader is plugged in, adopts the raising manager as the check-in manager. It then
        /// selects the configured readers only for roles that have no selection yet, so a reader
        /// already chosen is never replaced. Errors are ignored.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private void CardReaderManagerIn_ReaderConnected(object sender, CardReader e)
        {
            try
            {
                // If the sender is not a CardReaderManager, this becomes null and the following
                // call fails inside SetReaderEvents, which logs the error.
                CardReaderManagerIn = sender as CardReaderManager;
                
                if (CardReaderManagerIn == null || CardReaderManagerIn.SelectedCardReader == null)
                {
                    SetReaderEvents(Settings.CardReaderCheckIn, CardReaderManagerIn);
                }
                // A check-out reader is selected only when separate readers are configured.
                if (CardReaderManagerOut.SelectedCardReader == null && Settings.SeperateReaders)
                {
                    SetReaderEvents(Settings.CardReaderCheckOut, CardReaderManagerOut);
                }

                ConnectionTest();
                Pipe.SendMessage(PelbeLia.PipeCodes.selectReader, this.AllowedReader);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// A single pipe message can hold several requests, handled in order. messageRequest tracks
        /// the one being handled so the log can name its code. An exception stops the rest of the
        /// batch and is logged at debug level.
        /// </summary>
        public virtual void EvaluatePipeMessage(string message)
        {
            Request messageRequest = new Request();

            try
            {
                PipeRequests messages = Serializer.DeserializeToRequests(message);

                foreach (Request request in messages.Requests)
                {
                    messageRequest = request;
                    switch (request.PipeCode)
                    {
                        case PipeCodes.startCodeMissing:
                            // The start code is stored before the full init runs again, so
                            // CheckConfig finds it in the registry.
                            SetStartCode(request.Message);
                            InitZaldetorService();
                            break;
                        case PipeCodes.selectReader:
                            // A reader chosen by the client always becomes the check-in reader.
                            SetReader(false, request.Message);
                            break;
                        case PipeCodes.settingsChanged:
                        {
                            SetChangingSettings(request.Message);
                        }
                            break;
                        case PipeCodes.chooseConfiguration:
                        {
                            // The chosen client hash is stored before re-initializing, so
                            // CheckClientHash finds it and selects that configuration.
                            SetChoosenConfig(request.Message);
                            InitZaldetorService();
                        }
                            break;
                        case PipeCodes.connectionTest:
                        {
                            // On success the client gets the inactive readers and the stored
                            // connection block. On failure it gets a system message instead.
                            if (ConnectionTest())
                            {
                                Pipe.SendMessage(PipeCodes.inactiveReader, NotAllowedReader);
                                Pipe.SendMessage(PipeCodes.connectionTest, _zaldetorConnection);
                            }
                            else
                            {
                                Messages testFailedMessages = new Messages();
                                Message testFailed = new Message
                                {
                                    Title = "Verbindungstest Fehler",
                                    Description = "Fehler in der internen Serververbindung."
                                };
                                testFailedMessages.SystemMessages.Add(testFailed);
                                Pipe.SendMessage(PipeCodes.message, testFailedMessages);
                            }
                            break;
                        }
                        case PipeCodes.connectorLive:
                        {
                            // ConnectorBeta and ConnectorDev can still be null here unless admin
                            // config keys supplied them.
                            SetConnUrl(ConnectorLive, "Live");
                            break;
                        }

                        case PipeCodes.connectorBeta:
                        {
                            SetConnUrl(ConnectorBeta, "Beta");
                            break;
                        }

                        case PipeCodes.connectorDev:
                        {
                            SetConnUrl(ConnectorDev, "Dev");
                            break;
                        }
                        // Accepted but has no effect.
                        case PipeCodes.backend:
                        {
                            break;
                        }
                        case PipeCodes.reclaim:
                        {
                            // Lower-cased so that "True" from the client also enables reclaim
                            // mode.
                            SetReclaim(request.Message.ToLower());
                            break;
                        }
                        case PipeCodes.availableReader:
                        {
                            GetAvailableReader(request.Message);
                            break;
                        }
                        // Handled exactly like availableReader: the payload is a list of reader
                        // names.
                        case PipeCodes.inactiveReader:
                        {
                            GetAvailableReader(request.Message);
                            break;
                        }
                        case PipeCodes.cardActivate:
                        {
                            ActivateCard();
                            break;
                        }
                        case PipeCodes.backendLogin:
                        {
                            GetBackendLoginSession();
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogDebug(TraceCode.PipeMessageError, $"MessageReceived - {messageRequest.PipeCode}:\n{e}");

            }

        }
        
        /// <summary>
        /// Runs the full init and then pushes settings and both reader lists to the client.
        /// InitZaldetorService rethrows its errors, and they are turned into false here.
        /// </summary>
        public bool Connect()
        {
            try
            {
                InitZaldetorService();
                Pipe.SendMessage(PelbeLia.PipeCodes.settingsChanged, Settings);
                Pipe.SendMessage(PelbeLia.PipeCodes.readerList, AllowedReader);
                Pipe.SendMessage(PelbeLia.PipeCodes.inactiveReader, NotAllowedReader);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds both reader lists from the server's reader list. A connected reader is allowed
        /// only if some server entry has the same serial and both VID and PID are present and
        /// equal. It is not allowed only if no server entry has its serial at all. So a reader
        /// whose serial matches but whose VID or PID differs ends up in neither list.
        /// </summary>
        private void SetAllowedAndNotAllowedReaders(Readers readers)
        {
            try
            {
                AllowedReader.Clear();
                NotAllowedReader.Clear();
                List<ICardReader> readerList = CardReaderManagerIn.GetReaderList;
                // Collects the allowed serials, each followed by ';'. For example, readers S1 and
                // S2 give "S1;S2;". This is what offline mode reads back.
                string readerString = "";
                if (readers?.Reader != null)
                {
                    foreach (Reader reader in readers.Reader)
                    {
                        ICardReader cardReader = readerList.FirstOrDefault(x => x.DeviceInfo.SerialNumber == reader.SerialNumber);
                        if (cardReader != null && (cardReader.DeviceInfo.Vid != null && cardReader.DeviceInfo.Pid != null) && (cardReader.DeviceInfo.Vid == reader.Vid && cardReader.DeviceInfo.Pid == reader.Pid))
                        {
                            AllowedReader.Add(cardReader.Name);
                            readerString += cardReader.DeviceInfo.SerialNumber + ";";
                        }
                    }

                    foreach (ICardReader cardReader in readerList)
                    {
                        if (readers.Reader.FirstOrDefault(x => x.SerialNumber == cardReader.DeviceInfo.SerialNumber) == null)
                        {
                            NotAllowedReader.Add(cardReader.Name);
                        }
                    }
                }
                // Written even when the server sent no readers, in which case the stored offline
                // list becomes empty.
                RegistrySetter.SetValueToRegistry("allowedOfflineReader", readerString);
                
            }
            catch (Exception e)
            {
                Logger.LogError(TraceCode.ReadersSetAvailableError, $"SetAllowedAndNotAllowedReaders: {e}");
            }
        }

        /// <summary>
        /// Offline version of the allowed list: keeps connected readers whose serial is stored in
        /// "allowedOfflineReader" and whose SCardFriendlyName contains "CL". NotAllowedReader is
        /// left unchanged.
        /// </summary>
        private void GetAllowedReaderOffline()
        {
            try
            {
                // The trailing ';' written by SetAllowedAndNotAllowedReaders yields a last empty
                // entry. For "S1;S2;" the entries are "S1", "S2" and "", and the empty one matches
                // only a reader whose serial is itself empty.
                string[] readerSerials = RegistrySetter.GetStringValueFromRegistry("allowedOfflineReader").Split(';');
                AllowedReader.Clear();
                List<ICardReader> readerList = CardReaderManagerIn.GetReaderList;

                foreach (string serial in readerSerials)
                {
                    ICardReader cardReader = readerList.FirstOrDefault(x => x.DeviceInfo.SerialNumber == serial);
                    if (cardReader != null)
                        if (cardReader.DeviceInfo.SCardFriendlyName.Contains("CL"))
                            AllowedReader.Add(cardReader.Name);
                }
                    

            }
            catch(Exception e)
            {
                Logger.LogError(TraceCode.ReaderGetAllowedOfflineError, $"GetAllowedReaderOffline: {e}");
            }
        }

        public void ResetRelais()
        {
            IpSwitch.ResetRelais();
        }

        /// <summary>
        /// Full (re)initialization: reload the registry, probe the network, then run the online or
        /// offline setup, and finally send the feature flags to the client in one batch. Errors are
        /// rethrown as a plain Exception that carries only the message.
        /// </summary>
        public bool InitZaldetorService()
        {
            try
            {
                // Must run before CheckNetwork, because the ping target comes from the Settings
                // that CheckRegistry reloads.
                CheckRegistry();

                OnlineMode = CheckNetwork(); 

                // Online with a failed CheckConfig runs neither the connection test nor the
                // offline setup; the flags below are still sent.
                if (OnlineMode && CheckConfig())
                {
                    ConnectionTest();
                }
                else if (!OnlineMode)
                {
                    InitializeOffline();
                }

                Request adminModeRequest = new Request(PipeCodes.adminMode, AdminMode.ToString());
                Request reclaimRequest = new Request(PipeCodes.reclaim, Reclaim.ToString());
                Request cardActivateRequest = new Request(PipeCodes.cardActivate, Settings.CardActivation.ToString());
                Request imageUploadRequest = new Request(PipeCodes.imageUpload, Settings.ImageUpload.ToString());
                Request multipleReaderRequest;
                if (Settings != null)
                    multipleReaderRequest = new Request(PipeCodes.multipleReader, Settings.MultipleReaderAllowed.ToString());
                else
                    multipleReaderRequest = new Request(PipeCodes.multipleReader, "false");

                // The five flags go in a single batch, which arrives at the client as one
                // PipeRequests message.
                PipeRequests requests = new PipeRequests();
                requests.Add(adminModeRequest);
                requests.Add(reclaimRequest);
                requests.Add(multipleReaderRequest);
                requests.Add(cardActivateRequest);
                requests.Add(imageUploadRequest);
                Pipe.SendMessage(requests);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Round trip to the server: build a fresh message, attach client, OS and reader details,
        /// and send it. The response replaces _zaldetor. Any server messages then trigger reader
        /// setup and are forwarded, and the returned connection block updates the reader lists.
        /// Returns false when the reply has no connection block or on any error.
        /// </summary>
        private bool ConnectionTest()
        {
            try
            {
                // GetNewZaldetor also writes _zaldetor; the assignment keeps the field and the
                // local view the same.
                _zaldetor = GetNewZaldetor();
                SetConnectionTest(_zaldetor);
                // Keeps the block as sent. CheckConnectionTest later replaces it with the server's
                // version.
                _zaldetorConnection = _zaldetor.ConnectionTest;


                _zaldetor.SetMessage();
                // Catches its own errors and returns false. On a failed request _zaldetor still
                // holds the outgoing message, so the checks below look at the request's own
                // connection block.
                SendRequestToServer();

                EventLogger.Log($"ConnectionTest: {_zaldetor.ConnectionTest}", null, EventLogger.LogLevel.Error, EventLogEntryType.Error);
                if (_zaldetor?.Messages != null)
                {
                    // Reader setup runs only when the reply carries a messages block.
                    InitReader();
                    SendMessagesToClient();
                }
                if (_zaldetor?.ConnectionTest != null)
                {
                    CheckConnectionTest();
                }
                else
                {
                    return false;
                }

                // Cleared after use; _zaldetorConnection still keeps the block.
                _zaldetor.ConnectionTest = null;
                return true;
            }
            catch (WebException)
            {
                Pipe.SendMessage(PipeCodes.networkConnection, "error");
                return false;
            }
            catch (Exception e)
            {
                EventLogger.Log("InitializeOnline: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Wires card events for the configured readers. With no check-in reader name, it only
        /// reports the reader lists and logs a warning. A check-out reader is wired only when both
        /// multiple readers and separate readers are enabled.
        /// </summary>
        protected virtual void InitReader()
        {
            try
            {
                if (string.IsNullOrEmpty(Settings.CardReaderCheckIn))
                {
                    Pipe.SendMessage(PipeCodes.inactiveReader, NotAllowedReader);
                    Pipe.SendMessage(PipeCodes.selectReader, AllowedReader);
                    EventLogger.Log($"No card reader selected", EventLogger.LogLevel.Warning, EventLogEntryType.Warning);
                }
                else
                {
                    SetReaderEvents(Settings.CardReaderCheckIn, CardReaderManagerIn);
                    CardReaderIn = CardReaderManagerIn.SelectedCardReader;
                    if (Settings.MultipleReaderAllowed && Settings.SeperateReaders)
                    {
                        SetReaderEvents(Settings.CardReaderCheckOut, CardReaderManagerOut);
                        CardReaderOut = CardReaderManagerOut.SelectedCardReader;
                    }
                        
                }
            }
            catch (Exception e)
            {
                EventLogger.Log("InitReader: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Selects the named reader on the check-out manager (true) or the check-in manager (false)
        /// and updates the matching reader field. Errors are ignored.
        /// </summary>
        private void SetReader(bool readerCheckout, string reader)
        {
            try
            {
                if (readerCheckout)
                {
                    List<ICardReader> readerList = CardReaderManagerOut.GetReaderList;
                    SetReaderEvents(reader, CardReaderManagerOut);
                    CardReaderOut = CardReaderManagerOut.SelectedCardReader;
                }
                else
                {
                    SetReaderEvents(reader, CardReaderManagerIn);
                    CardReaderIn = CardReaderManagerIn.SelectedCardReader;
                }
                    

            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Builds the activation URL for the card currently on the check-in reader by replacing
        /// !identifier! and !cardUid! in the template. For example,
        /// ".../activate/!identifier!/!cardUid!" with identifier "abc" and UID "04A1" becomes
        /// ".../activate/abc/04A1". The client receives "noCard" when the UID is empty.
        /// </summary>
        private void ActivateCard()
        {
            if (!Settings.CardActivation)
            {
                return;
            }
            else
            {
                
                string cardUid = CardReaderIn.Card.CardUid;
                if (!string.IsNullOrEmpty(cardUid))
                {
                    // Needs its own login round trip. When login is not granted, the text "error"
                    // is inserted into the URL.
                    string identifier = GetIdentifier();
                    string response = Settings.CardActivationUrl.Replace("!identifier!", identifier)
                        .Replace("!cardUid!", cardUid);
                    Pipe.SendMessage(PipeCodes.cardActivate, response);
                }
                else
                {
                    Pipe.SendMessage(PipeCodes.cardActivate, "noCard");
                }
            }
        }

        /// <summary>
        /// Sends the client the login identifier, or "error" when login was not granted.
        /// </summary>
        private void GetBackendLoginSession()
        {
            string identifier = GetIdentifier();
            Pipe.SendMessage(PipeCodes.backendLogin, identifier);
        }

        /// <summary>
        /// Sends a separate login request built on the stored hash or start code and returns the
        /// identifier only when the status is "granted".
        /// </summary>
        private string GetIdentifier()
        {
            Zaldetor zaldetor = GetNewZaldetor();
            zaldetor.SetLogin();
            zaldetor = SendRequestToServer(zaldetor);
            if (zaldetor.Login.Status == "granted")
            {
                return zaldetor.Login.Identifier;
            }
            else
            {
                return "error";
            }
        }

        public string GetAsXml(PelbeLia.Zaldetor zaldetor)
        {
            return Serializer.SerializeZaldetor(zaldetor);
        }

        /// <summary>
        /// Starts a new message and also stores it in _zaldetor, so every call resets the shared
        /// message. The stored client hash wins over the start code; with neither, the message
        /// carries no identity.
        /// </summary>
        protected Zaldetor GetNewZaldetor()
        {
            _zaldetor = new Zaldetor();

            string clientHash = RegistrySetter.GetStringValueFromRegistry("clientHash");
            string startCode = RegistrySetter.GetStringValueFromRegistry("startCode");
            if (!string.IsNullOrEmpty(clientHash))
            {
                _zaldetor.Hash = clientHash;
            }
            else if (!string.IsNullOrEmpty(startCode))
            {
                _zaldetor.SetConfiguration(startCode);
            }
                
            return _zaldetor;
        }

        /// <summary>
        /// Treats the payload as a list of reader names. If it cannot be read as a list, the
        /// current lists are sent again. Otherwise the check-in manager is replaced by a new one
        /// holding only these names, and Connect runs the full init against it.
        /// </summary>
        private void GetAvailableReader(string message)
        {
            List<string> data = Serializer.DeserializeToStringList(message);
            if (data == null)
            {
                Pipe.SendMessage(PipeCodes.readerList, AllowedReader);
                Pipe.SendMessage(PipeCodes.inactiveReader, NotAllowedReader);
                return;
            }

            CardReaderManagerIn = new CardReaderManager();
            foreach (string item in data)
            {
                CardReaderManagerIn.AddReader(new CardReader(item, 0));
            }
            
            Connect();
        }

        /// <summary>
        /// Enables reclaim mode only for the exact text "true". EvaluatePipeMessage lower-cases it
        /// beforehand.
        /// </summary>
        private void SetReclaim(string message)
        {
            Settings.ReclaimMode = message == "true";
        }
        
        /// <summary>
        /// Switches the connector: rewrite the activation URL's host first, store the URL and its
        /// type, point HTTP at it, then fetch the configuration again. SetUrls inside CheckConfig
        /// can still change Http.Url to Settings.ConnectorUrl.
        /// </summary>
        private void SetConnUrl(string url, string type)
        {
            SetActivationUrlHostToCurrentHost(url);
            ConnectorUrl = url;
            RegistrySetter.SetValueToRegistry("connectorUrl", ConnectorUrl);
            RegistrySetter.SetValueToRegistry("conType", type);
            Http.Url = url;
            CheckConfig();

        }

        private void SetActivationUrlHostToCurrentHost(string url)
        {
            try
            {
                char[] urlArray = Settings.CardActivationUrl.ToArray();
                int slashCount = 0;
                int startIndex = 0;
                for (int i = 0; i < urlArray.Length; i++)
                {
                    if (urlArray[i] == '/')
                    {
                        slashCount++;
                    }

                    if (slashCount == 3)
                    {
                        startIndex = i;
                        break;
                    }
                }

                url = url.Replace("/connector/xml/", "");
                Settings.CardActivationUrl = url + Settings.CardActivationUrl.Substring(startIndex, Settings.CardActivationUrl.Length - startIndex);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Reads a full Settings object from the client's XML, copies over only the fields the
        /// client may edit, and then applies them. Errors are logged at debug level.
        /// </summary>
        protected void SetChangingSettings(string message)
        {
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(Settings));
                Settings setting;
                using (var textReader = new StringReader(message))
                {
                    setting =  (Settings) xmlSerializer.Deserialize(textReader);
                }
                MergeSettings(setting);
                SetChangingSettings();
            }
            catch (Exception e)
            {
                EventLogger.Log("SetChangingSettings: ", e, EventLogger.LogLevel.Debug, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Copies only reader, timeout, sound, proxy, reclaim and connection-type fields. Connector
        /// URLs, client hash and feature flags keep their current values.
        /// </summary>
        protected void MergeSettings(Settings setting)
        {
            Settings.CardReaderCheckIn = setting.CardReaderCheckIn;
            Settings.CardReaderCheckOut = setting.CardReaderCheckOut;
            Settings.TimeoutWindow = setting.TimeoutWindow;
            Settings.SeperateReaders = setting.SeperateReaders;
            Settings.PlaySound = setting.PlaySound;
            Settings.SoundTheme = setting.SoundTheme;
            Settings.UseProxy = setting.UseProxy;
            Settings.ProxyUrl = setting.ProxyUrl;
            Settings.ProxyPort = setting.ProxyPort;
            Settings.ProxyUserName = setting.ProxyUserName;
            Settings.ProxyPassword = setting.ProxyPassword;
            Settings.ReclaimMode = setting.ReclaimMode;
            Settings.ConType = setting.ConType;
        }

        /// <summary>
        /// Applies changed settings: reselects the check-in reader if its name changed, and starts
        /// or stops the check-out reader depending on SeperateReaders. It then stores the
        /// separate-reader flag, the proxy flag and every proxy value that is not null. The new
        /// proxy reaches Http only on the next CheckRegistry, through SetProxy.
        /// </summary>
        protected virtual void SetChangingSettings()
        {
            if (Settings == null)
                return;

            if (CardReaderIn == null || CardReaderIn.Name != Settings.CardReaderCheckIn)
            {
                RegistrySetter.SetValueToRegistry("cardReaderIn", Settings.CardReaderCheckIn);
                SetReader(false, Settings.CardReaderCheckIn);
            }
            
            if (Settings.SeperateReaders)
            {
                // The out manager is created in the constructor, so it is null here only if
                // construction stopped early. In that case a new one is built and connected.
                if (CardReaderManagerOut == null)
                {
                    CardReaderManagerOut = new CardReaderManager();
                    CardReaderManagerOut.ConnectToReaders();
                    CardReaderOut = CardReaderManagerOut.SelectDevice(Settings.CardReaderCheckOut);
                    RegistrySetter.SetValueToRegistry("cardReaderOut", Settings.CardReaderCheckOut);
                    SetReader(true, Settings.CardReaderCheckOut);
                }
                else if (CardReaderOut == null || CardReaderOut.Name != Settings.CardReaderCheckOut)
                {
                    RegistrySetter.SetValueToRegistry("cardReaderOut", Settings.CardReaderCheckOut);
                    SetReader(true, Settings.CardReaderCheckOut);
                }
            }
            else
            {
                // With a single reader, the stored check-out name is cleared and any selected
                // check-out reader stops listening.
                RegistrySetter.SetValueToRegistry("cardReaderOut", "");
                if (CardReaderManagerOut.SelectedCardReader != null)
                {
                    
                    CardReaderManagerOut.SelectedCardReader.StopCardListener();
                    CardReaderOut = null;
                }
                    
            }

            RegistrySetter.SetValueToRegistry("seperateReaders", Settings.SeperateReaders);
            RegistrySetter.SetValueToRegistry("useproxy", Settings.UseProxy);
            // Null values are skipped so that a missing field does not erase a stored proxy value.
            if (Settings.ProxyUserName != null)
                RegistrySetter.SetValueToRegistry("prxuser", Settings.ProxyUserName);
            if (Settings.ProxyPassword != null)
                RegistrySetter.SetValueToRegistry("prxpw", Settings.ProxyPassword);
            if (Settings.ProxyPort != null)
                RegistrySetter.SetValueToRegistry("prxport", Settings.ProxyPort);
            if (Settings.ProxyUrl != null)
                RegistrySetter.SetValueToRegistry("prxurl", Settings.ProxyUrl);
        }

        /// <summary>
        /// Stops the card listeners before their reader managers, then the pipe and its server.
        /// Returns true whenever no exception is thrown.
        /// </summary>
        public virtual bool StopConnection()
        {
            CardReaderIn?.StopCardListener();
            CardReaderManagerIn?.StopReaderListener();

            CardReaderOut?.StopCardListener();
            CardReaderManagerOut?.StopReaderListener();
            Pipe.Stop();
            Pipe.PipeServer.Stop();

            return true;
        }

        protected void SetStartCode(string code)
        {
            try
            {
                RegistrySetter.SetValueToRegistry("startCode", code);
            }
            catch (Exception e)
            {
                EventLogger.Log("SetStartCode: " + e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Stores the chosen configuration hash. Only a WebException is caught here; other errors
        /// reach the caller.
        /// </summary>
        protected void SetChoosenConfig(string hash)
        {
            try
            {
                RegistrySetter.SetValueToRegistry("clientHash", hash);
            }
            catch (WebException)
            {
                Pipe.SendMessage(PipeCodes.networkConnection, "error");
            }
        }

        /// <summary>
        /// Sends _zaldetor and, when a response arrives, replaces _zaldetor with it. Returns true
        /// even when the request itself fails and false only when something throws, so callers must
        /// check _zaldetor rather than the result. Only the sizes of request and response are
        /// logged.
        /// </summary>
        private bool SendRequestToServer()
        {
            try
            {
                string request = GetAsXml(_zaldetor);
                EventLogger.Log("request:  " + request?.Length + " characters", EventLogger.LogLevel.Info,
                    EventLogEntryType.Information);
                if (Http.Request(request))
                {
                    string response = Http.GetResponse();
                    if (response != null) _zaldetor = Serializer.DeserializeZaldetor(response);
                    EventLogger.Log("response:  " + response?.Length + " characters", EventLogger.LogLevel.Info,
                        EventLogEntryType.Information);
                    return true;
                }

                EventLogger.Log("response:  " + Http.GetResponse()?.Length + " characters", EventLogger.LogLevel.Info,
                    EventLogEntryType.Information);
                return true;
            }
            catch (Exception e)
            {
                EventLogger.Log("response:  " + e.Message, EventLogger.LogLevel.Info,
                    EventLogEntryType.Information);
                return false;
            }
        }

        /// <summary>
        /// Sends the given message and returns the deserialized response. A null response returns
        /// the original message unchanged, and a failed request returns null. Exceptions are not
        /// caught here.
        /// </summary>
        private Zaldetor SendRequestToServer(Zaldetor zaldetor)
        {
            string request = GetAsXml(zaldetor);

            EventLogger.Log("request:  " + request?.Length + " characters", EventLogger.LogLevel.Info, EventLogEntryType.Information);
            if (Http.Request(request))
            {
                string response = Http.GetResponse();
                if (response != null) zaldetor = Serializer.DeserializeZaldetor(response);
                EventLogger.Log("response:  " + response?.Length + " characters", EventLogger.LogLevel.Info, EventLogEntryType.Information);
                return zaldetor;
            }

            return null;
        }

        /// <summary>
        /// Writes registry defaults first so the reload below finds every value. It then reloads
        /// Settings and applies proxy, start-code state and connection type. Errors are logged and
        /// the older Settings are kept.
        /// </summary>
        private void CheckRegistry()
        {
            try
            {
                RegistrySetter.SetDefaultValuesToRegistry();
                // Saved across the reload because the reload would otherwise replace the reclaim
                // mode the client set through the pipe.
                bool reclaimMode = Settings.ReclaimMode;
                Settings = RegistrySetter.GetValuesFromRegistry();
                Settings.ReclaimMode = reclaimMode;
                SetProxy();
                CheckStartCodeFromRegistry();
                SetConnectionType();
            }
            catch (Exception e)
            {
                EventLogger.Log("CheckRegistry: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        private void SetProxy()
        {
            if (Settings.UseProxy)
            {
                Http.SetProxy(Settings.ProxyUrl, Settings.ProxyPort,
                    Settings.ProxyUserName, Settings.ProxyPassword);
            }
        }

        private void CheckStartCodeFromRegistry()
        {
            StartCode = true;
            // Only exact empty strings clear the flag; a null registry value leaves StartCode
            // true.
            if (Settings.ClientHash == "" && RegistrySetter.GetStringValueFromRegistry("startCode") == "")
                StartCode = false;
        }

        /// <summary>
        /// Chooses the connector from ConType. For "Live", "Beta" and "Dev" it uses the stored URL
        /// when known; otherwise the break leaves ConnectorUrl as it was. Any other type falls back
        /// to the settings URL. Http.Url is not changed here.
        /// </summary>
        private void SetConnectionType()
        {
            switch (Settings.ConType)
            {
                case "Live":
                    if (ConnectorLive != null)
                    {
                        ConnectorUrl = ConnectorLive;
                        return;
                    }
                    break;
                case "Beta":
                    if (ConnectorBeta != null)
                    {
                        ConnectorUrl = ConnectorBeta;
                        return;
                    }
                    break;
                case "Dev":
                    if (ConnectorDev != null)
                    {
                        ConnectorUrl = ConnectorDev;
                        return;
                    }
                    break;
                default:
                    ConnectorUrl = Settings.ConnectorUrl;
                    break;
            }
        }

        /// <summary>
        /// Attaches a connection-test block with client name, version and loaded modules, the
        /// operating system, and the reader list (only when at least one reader qualifies). Returns
        /// false and logs on error.
        /// </summary>
        protected virtual bool SetConnectionTest(Zaldetor zaldetor)
        {
            try
            {
                ConnectionTest conTest = new ConnectionTest();
                Client client = new Client
                {
                    Name = "Belleto Check-In Service",
                    Version = GetVersion(),
                    Modules = GetModules()
                };

                conTest.Client = client;

                PelbeLia.OperatingSystem opSystem = GetOperatingSystem();
                if (opSystem != null)
                    conTest.OpSystem = opSystem;

                Readers readers = GetReadersInformation();
                if (readers.Reader.Count > 0)
                    conTest.Readers = readers;

                zaldetor.ConnectionTest = conTest;

                return true;
            }
            catch (Exception e)
            {
                EventLogger.Log("Error setting Connection test:  ", e, EventLogger.LogLevel.Error,
                    EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Describes every check-in reader that has DeviceInfo with at least one of DeviceID,
        /// driver provider, driver version or manufacturer; other readers are left out. The name
        /// falls back from SCardFriendlyName to FriendlyName to the reader name. VID and PID are
        /// set only together with DeviceID, and Selected marks the manager's current reader. If
        /// reading details fails partway, the reader is still added with what was filled.
        /// </summary>
        private PelbeLia.Readers GetReadersInformation()
        {
            PelbeLia.Readers readers = new PelbeLia.Readers();
            for (int i = 0; i < CardReaderManagerIn.GetReaderList.Count; i++)
            {
                Reader reader = new Reader();
                reader.Selected = CardReaderManagerIn.GetReaderList[i] == CardReaderManagerIn.SelectedCardReader;
                ICardReader readerItem = CardReaderManagerIn.GetReaderList[i];
                if (readerItem.DeviceInfo != null)
                {
                    if (readerItem.DeviceInfo.DeviceID != null || readerItem.DeviceInfo.DriverProviderName != null || readerItem.DeviceInfo.DriverVersion != null || readerItem.DeviceInfo.Manufacturer != null)
                    {
                        USBDeviceInfo deviceInfo = readerItem.DeviceInfo;
                        try
                        {
                            reader.Name = deviceInfo.SCardFriendlyName ?? deviceInfo.FriendlyName ?? readerItem.Name;
                            if (deviceInfo.DeviceID != null)
                            {
                                reader.DeviceId = deviceInfo.DeviceID;
                                reader.Vid = deviceInfo.Vid;
                                reader.Pid = deviceInfo.Pid;
                            }
                            if (deviceInfo.DriverProviderName != null)
                            {
                                reader.Driver = new Driver();
                                reader.Driver.Name = deviceInfo.DriverProviderName;
                            }

                            if (readerItem.DeviceInfo.DriverVersion != null)
                            {
                                if (reader.Driver == null)
                                {
                                    reader.Driver = new Driver();
                                }
                                reader.Driver.Version = deviceInfo.DriverVersion;
                            }

                            if (readerItem.DeviceInfo.Manufacturer != null)
                            {
                                reader.Manufacturer = readerItem.DeviceInfo.Manufacturer;
                            }

                            if (readerItem.DeviceInfo.SerialNumber != null)
                            {
                                reader.SerialNumber = readerItem.DeviceInfo.SerialNumber;
                            }
                        }
                        catch
                        {
                            // ignored
                        }

                        readers.Reader.Add(reader);
                    }
                }
            }

            return readers;
        }

        private static PelbeLia.OperatingSystem GetOperatingSystem()
        {
            PelbeLia.OperatingSystem opSystem = new PelbeLia.OperatingSystem();
            OperatingSystemInformation systemInfo = new OperatingSystemInformation();
            opSystem.Name = systemInfo.GetOsName();
            opSystem.Version = systemInfo.GetVersion();
            opSystem.Arch = systemInfo.GetArchitecture();
            return opSystem;
        }

        /// <summary>
        /// Reports the name and version of ZALDETOR.exe, if it is in the service's directory,
        /// followed by every DLL there that loads. DLLs that fail to load are skipped.
        /// </summary>
        private static Modules GetModules()
        {
            Modules modules = new Modules();
            List<Assembly> assemblyList = new List<Assembly>();
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (path != null)
            {
                string[] projectNames = Directory.GetFiles(path, "ZALDETOR.exe");
                if (projectNames.Length >= 1)
                {
                    assemblyList.Add(Assembly.LoadFile(projectNames[0]));
                }

                string[] dllFiles = Directory.GetFiles(path, "*.dll");
                foreach (string dllFile in dllFiles)
                {
                    try
                    {
                        assemblyList.Add(Assembly.LoadFrom(dllFile));
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }

            foreach (Assembly module in assemblyList)
            {
                PelbeLia.Module m = new PelbeLia.Module();
                string version = module.GetName().Version.ToString();
                m.Name = module.GetName().Name;
                m.Version = version;

                modules.Module.Add(m);
            }

            return modules;
        }


        /// <summary>
        /// Version of the entry assembly, or an empty string when there is none or it cannot be
        /// read.
        /// </summary>
        private static string GetVersion()
        {
            try
            {
                return Assembly.GetEntryAssembly()?.GetName().Version.ToString() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Sends the partner details to the client only on first use, clearing the "firstUse" flag
        /// so this happens once. It then rebuilds the reader lists from the server's reader data
        /// and keeps the returned block.
        /// </summary>
        private void CheckConnectionTest()
        {
            if (_zaldetor.ConnectionTest.Partner != null && RegistrySetter.GetBoolValueFromRegistry("firstUse"))
            {
                ConnectionTest con = _zaldetor.ConnectionTest;
                RegistrySetter.SetValueToRegistry("firstUse", "false");
                Pipe.SendMessage(PipeCodes.connectionTest, con);
            }
            SetAllowedAndNotAllowedReaders(_zaldetor.ConnectionTest.Readers);
            this._zaldetorConnection = _zaldetor.ConnectionTest;
        }

        /// <summary>
        /// Forwards server system messages to the client and then clears them, so each batch is
        /// sent only once. Errors are ignored.
        /// </summary>
        private void SendMessagesToClient()
        {
            try
            {
                if (_zaldetor.Messages.SystemMessages != null)
                {
                    Pipe.SendMessage(PipeCodes.message, _zaldetor.Messages);
                }

                _zaldetor.Messages = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Offline setup only restores the allowed readers. GetAllowedReaderOffline catches its own
        /// errors, so this always returns true.
        /// </summary>
        private bool InitializeOffline()
        {
            try
            {
                GetAllowedReaderOffline();
                
                return true;
            }
            catch (Exception e)
            {
                EventLogger.Log("InitializeOffline: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Online only when a ping with a 32-byte buffer to the configured host succeeds within
        /// 1000 ms. A failed ping sends the client a no-connection message. An exception, such as
        /// an empty host, only logs and returns false.
        /// </summary>
        private bool CheckNetwork()
        {
            try
            {
                var ping = new System.Net.NetworkInformation.Ping();
                string host = Settings.NetworkCheckHost;
                byte[] buffer = new byte[32];
                int timeout = 1000;
                var pingOptions = new PingOptions();

                PingReply reply = ping.Send(host, timeout, buffer, pingOptions);

                if (reply != null && reply.Status == IPStatus.Success)
                {
                    return true;
                }
                Pipe.SendMessage(PipeCodes.networkConnection, "Keine bestehende Internetverbindung.");
                EventLogger.Log("No network connection", EventLogger.LogLevel.Warning, EventLogEntryType.Warning);

                return false;

            }
            catch (Exception e)
            {
                EventLogger.Log("CheckNetwork: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Online configuration step. Without a stored start code it asks the client for one and
        /// stops. Otherwise it requests the configurations for that code, picks one by client hash,
        /// and for a selection with a non-empty hash applies its URLs and config keys. Returns
        /// false at the first missing piece or on error.
        /// </summary>
        private bool CheckConfig()
        {
            try
            {
                string startCode = RegistrySetter.GetStringValueFromRegistry("startCode");
                if (string.IsNullOrEmpty(startCode))
                {
                    Pipe.SendMessage(PipeCodes.startCodeMissing, "");
                    EventLogger.Log("CheckConfig - StartCode missing", EventLogger.LogLevel.Debug, EventLogEntryType.Warning);
                    return false;
                }

                Zaldetor zaldetor = SetConfiguration(startCode);
                if (zaldetor == null)
                    return false;

                Configuration selectedConfiguration = CheckClientHash(zaldetor);
                if (selectedConfiguration == null)
                    return false;

                if (selectedConfiguration.ClientHash != "")
                {
                    SetUrls(zaldetor, selectedConfiguration);
                    CheckConfigurationKeys(selectedConfiguration.ConfSettings);
                }

                // Clears the config list on the shared message; the response object used above is
                // separate.
                _zaldetor.Config = null;
                return true;
            }
            catch (WebException)
            {
                Pipe.SendMessage(PipeCodes.networkConnection, "error");
                return false;
            }
            catch (Exception e)
            {
                EventLogger.Log("Error in CheckConfig: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
                return false;
            }
        }

        /// <summary>
        /// Applies the selected configuration's hash and named URLs. For "connector" the registry
        /// override wins: if it equals the settings URL, the override is cleared; if it differs, it
        /// becomes the settings URL. Without an override, a server URL that differs from the
        /// settings is stored in both places. Unknown names are ignored. An error stops the loop
        /// silently, leaving earlier entries applied.
        /// </summary>
        private void SetUrls(Zaldetor zaldetor, Configuration selectedConfiguration)
        {
            try
            {
                zaldetor.Hash = selectedConfiguration.ClientHash;
                var urls = selectedConfiguration.ServerUrl.Url;
                string registryConnectorUrl = RegistrySetter.GetStringValueFromRegistry("connectorUrl");
                string registryBackendUrl = RegistrySetter.GetStringValueFromRegistry("backendUrl");
                for (int i = 0; i < urls.Count; i++)
                {
                    switch (urls[i].Name)
                    {
                        case "connector":
                            if (!string.IsNullOrEmpty(registryConnectorUrl))
                            {
                                if (registryConnectorUrl == Settings.ConnectorUrl)
                                {
                                    RegistrySetter.SetValueToRegistry("connectorUrl", "");
                                }
                                else
                                {
                                    Settings.ConnectorUrl = registryConnectorUrl;
                                }
                            }
                            else
                            {
                                // For example, with no override, settings "U1" and server "U2",
                                // both the registry and the settings become "U2".
                                string url = urls[i].Value;
                                if (url != Settings.ConnectorUrl)
                                {
                                    RegistrySetter.SetValueToRegistry("connectorUrl", url);
                                    Settings.ConnectorUrl = url;
                                }
                            }

                            break;
                        case "auto_login":
                            {
                                string value = urls[i].Value;
                                // An empty auto-login URL is neither stored nor sent.
                                if (string.IsNullOrEmpty(value))
                                    break;

                                RegistrySetter.SetValueToRegistry("auto_login", value);
                                Pipe.SendMessage(PipeCodes.autoLoginUrl, value);
                            }
                            break;
                        case "card_activate":
                            Settings.CardActivationUrl = urls[i].Value;
                            break;
                        case "image_upload":
                            Settings.ImageUploadUrl = urls[i].Value;
                            break;
                        case "backend":
                            Settings.Backend = urls[i].Value;
                            Pipe.SendMessage(PipeCodes.backend, Settings.Backend);
                            break;
                    }
                }
                // HTTP follows the settings URL only after every entry has been handled.
                Http.Url = Settings.ConnectorUrl;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns null when there are no configurations. With no stored hash, a single
        /// configuration is selected and its hash stored, while several make the client choose and
        /// return null. With a stored hash, the matching configuration's index is recorded and
        /// sent. If no configuration matches, the new empty Configuration is returned. The full
        /// list is always sent before a non-null result is returned.
        /// </summary>
        private Configuration CheckClientHash(Zaldetor zaldetor)
        {
            string clientHash = RegistrySetter.GetStringValueFromRegistry("clientHash");
            Configuration selectedConfiguration = new Configuration();

            if (zaldetor.Config == null || zaldetor.Config.Length == 0)
                return null;

            if (string.IsNullOrEmpty(clientHash))
            {
                if (zaldetor.Config.Length == 1)
                {
                    selectedConfiguration = zaldetor.Config[0];
                    Settings.ClientHash = zaldetor.Config[0].ClientHash;
                    RegistrySetter.SetValueToRegistry("clientHash", Settings.ClientHash);
                }
                else if(zaldetor.Config.Length > 1)
                {
                    EventLogger.Log("ConfigKey missing.", EventLogger.LogLevel.Debug, EventLogEntryType.Warning);
                    Pipe.SendMessage(PipeCodes.chooseConfiguration, zaldetor.Config);
                    return null;
                }
            }
            else
            {
                for (int i = 0; i < zaldetor.Config.Length; i++)
                {
                    Configuration configuration = zaldetor.Config[i];
                    if (configuration.ClientHash == clientHash)
                    {
                        Settings.SelectedConfig = i;
                        Pipe.SendMessage(PipeCodes.selectedConfig, i.ToString());
                        selectedConfiguration = configuration;
                        break;
                    }
                }
            }
            Pipe.SendMessage(PipeCodes.configurations, zaldetor.Config);
            return selectedConfiguration;
        }

        /// <summary>
        /// Sends a request built from the start code, with the hash removed so the server answers
        /// with the configurations for that code. Returns null when the request fails.
        /// </summary>
        private Zaldetor SetConfiguration(string startCode)
        {
            Zaldetor zaldetor = GetNewZaldetor();
            zaldetor.SetConfiguration(startCode);
            zaldetor.Hash = null;

            zaldetor = SendRequestToServer(zaldetor);

            return zaldetor;
        }

        /// <summary>
        /// Applies each feature from the configuration's key list in turn. Each step catches its
        /// own errors, so a failure in one does not stop the others.
        /// </summary>
        public void CheckConfigurationKeys(ConfigSettings configSettings)
        {
            ConfigureClientSettings(configSettings.KeySetting);
            ConfigureFileSystem(configSettings.KeySetting);
            ConfigureIpSwitch(configSettings.KeySetting);
            ConfigureAdminMode(configSettings.KeySetting);
            ConfigureMultipleReader(configSettings.KeySetting);
        }

        /// <summary>
        /// Card activation and image upload are enabled only by the value "1"; a missing key or any
        /// other value disables them.
        /// </summary>
        private void ConfigureClientSettings(List<Setting> configurationKey)
        {
            try
            {
                Setting setting = configurationKey.FirstOrDefault(x => x.Name == "client.card_activate");
                if (setting == null)
                {
                    Settings.CardActivation = false;
                }
                else if (setting.Value == "1")
                {
                    Settings.CardActivation = true;
                }
                else
                {
                    Settings.CardActivation = false;
                }

                Setting imageSetting = configurationKey.FirstOrDefault(x => x.Name == "client.image_upload");
                if (imageSetting == null)
                    Settings.ImageUpload = false;
                else if (imageSetting.Value == "1")
                    Settings.ImageUpload = true;
                else
                    Settings.ImageUpload = false;
            }
            catch (Exception e)
            {
                EventLogger.Log("ConfigureClientSettings: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Multiple readers are allowed only for the value "1"; a missing key or any other value
        /// turns it off.
        /// </summary>
        protected virtual void ConfigureMultipleReader(List<Setting> configurationKey)
        {
            try
            {
                Setting setting = configurationKey.FirstOrDefault(x => x.Name == "service.multiple_cardreader");
                if (setting == null)
                {
                    Settings.MultipleReaderAllowed = false;
                }
                else if (setting.Value == "1")
                {
                    Settings.MultipleReaderAllowed = true;
                }
                else
                {
                    Settings.MultipleReaderAllowed = false;
                }
            }
            catch (Exception e)
            {
                EventLogger.Log("ConfigureMultipleReader: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Admin mode is on only for "1". Reclaim and the debug connector URLs are read only then.
        /// A dev or beta key that is absent leaves the previous URL in place. When "admin_mode" is
        /// present with another value, Reclaim keeps its earlier value.
        /// </summary>
        private void ConfigureAdminMode(List<Setting> configurationKey)
        {
            try
            {
                Setting setting = configurationKey.FirstOrDefault(x => x.Name == "admin_mode");
                if (setting == null)
                {
                    AdminMode = false;
                    Reclaim = false;
                }
                else if (setting.Value == "1")
                {
                    AdminMode = true;
                    Setting reclaimSetting = configurationKey.FirstOrDefault(x => x.Name == "admin_mode.card_reclaim");
                    if (reclaimSetting != null)
                    {
                        Reclaim = reclaimSetting.Value == "1";
                    }
                    else
                    {
                        Reclaim = false;
                    }

                    Setting devConnection = configurationKey.FirstOrDefault(x => x.Name == "admin_mode.debug.connector.devel");
                    if (devConnection != null)
                    {
                        ConnectorDev = devConnection.Value;
                    }

                    Setting betaConnection = configurationKey.FirstOrDefault(x => x.Name == "admin_mode.debug.connector.beta");
                    if (betaConnection != null)
                    {
                        ConnectorBeta = betaConnection.Value;
                    }

                }
                else
                {
                    AdminMode = false;
                }

            }
            catch (Exception e)
            {
                EventLogger.Log("ConfigureAdminMode: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// File creation is on only for "1". A missing "file.path" key then throws after CreateFile
        /// is already true, and the error is logged.
        /// </summary>
        protected virtual void ConfigureFileSystem(List<Setting> configurationKey)
        {
            try
            {
                Setting setting = configurationKey.FirstOrDefault(x => x.Name == "file");
                if (setting == null)
                {
                    FileCreator.CreateFile = false;
                }
                else if (setting.Value == "1")
                {
                    FileCreator.CreateFile = true;
                    Setting filePath = configurationKey.FirstOrDefault(x => x.Name == "file.path");
                    FileCreator.FilePath = filePath.Value;
                }
                else
                {
                    FileCreator.CreateFile = false;
                }
            }
            catch (Exception e)
            {
                EventLogger.Log("ConfigureFileSystem: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The relay switch is on only for "1", and every sub-key is then read. A missing sub-key
        /// throws at its Value, leaving Check true and earlier fields set. A timeout that is not a
        /// number throws in Convert.ToInt32. Both cases are logged.
        /// </summary>
        private void ConfigureIpSwitch(List<Setting> configurationKeys)
        {
            try
            {
                Setting setting = configurationKeys.FirstOrDefault(x => x.Name == "ipswitch");
                if (setting == null)
                {
                    IpSwitch.Check = false;
                }
                else if (setting.Value == "1")
                {
                    IpSwitch.Check = true;
                    Setting url = configurationKeys.FirstOrDefault(x => x.Name == "ipswitch.url");
                    IpSwitch.Url = url.Value;
                    Setting login = configurationKeys.FirstOrDefault(x => x.Name == "ipswitch.channel_login");
                    IpSwitch.Login = login.Value;
                    Setting logout = configurationKeys.FirstOrDefault(x => x.Name == "ipswitch.channel_logout");
                    IpSwitch.Logout = logout.Value;
                    Setting turnOn = configurationKeys.FirstOrDefault(x => x.Name == "ipswitch.switch_on");
                    IpSwitch.SwitchOn = turnOn.Value;
                    Setting turnOff = configurationKeys.FirstOrDefault(x => x.Name == "ipswitch.switch_off");
                    IpSwitch.SwitchOff = turnOff.Value;
                    Setting timeOut = configurationKeys.FirstOrDefault(x => x.Name == "ipswitch.switch_timeout");
                    IpSwitch.Timout = Convert.ToInt32(timeOut.Value);
                    Setting username = configurationKeys.FirstOrDefault(x => x.Name == "ipswitch.http_user");
                    IpSwitch.Username = username.Value;
                    Setting password = configurationKeys.FirstOrDefault(x => x.Name == "ipswitch.http_password");
                    IpSwitch.Password = password.Value;
                }
                else
                {
                    IpSwitch.Check = false;
                }
            }
            catch (Exception e)
            {
                EventLogger.Log("ConfigureIpSwitch: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Moves the card handler to the named reader. It unsubscribes the previously selected
        /// reader first so the handler is never attached twice. It records the name under
        /// cardReaderIn or cardReaderOut, chosen by whether the manager is the check-in instance,
        /// and then selects and subscribes the new reader. A null manager throws at once and is
        /// logged.
        /// </summary>
        private void SetReaderEvents(string readername, ICardReaderManager readerManager)
        {
            try
            {
                ICardReader reader = readerManager.SelectedCardReader;
                if (reader != null)
                {
                    reader.CardInserted -= OnCardInserted;    
                }

                // Settings and registry are updated only when the key opens for writing; otherwise
                // the selection still happens without being saved.
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(RegistryRoot, true);
                if (regkey != null)
                {
                    if (readerManager == CardReaderManagerIn)
                    {
                        Settings.CardReaderCheckIn = readername;
                        regkey.SetValue("cardReaderIn", readername);
                    }
                    else
                    {
                        Settings.CardReaderCheckOut = readername;
                        regkey.SetValue("cardReaderOut", readername);
                    }
                }
                ICardReader newReader = readerManager.SelectDevice(readername);
                if (newReader != null)
                {
                    newReader.CardInserted += OnCardInserted;
                }
                

            }
            catch (Exception e)
            {
                EventLogger.Log("SetReaderEvents: ", e, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }

        }

        /// <summary>
        /// Handles a card on any wired reader. It builds a new message stamped with the current
        /// Unix time and either reclaims the card (when reclaim mode is set) or asks for an
        /// implicit authorization of its UID. Errors are logged.
        /// </summary>
        public void OnCardInserted(object sender, CardReader e)
        {
            try
            {
                ICardReader reader = sender as CardReader;
                string uid = reader?.UID;

                var zaldetor = GetNewZaldetor();
                zaldetor.Request = zaldetor.ConvertToUnixTimestamp(DateTime.Now).ToString();
                if (Settings.ReclaimMode)
                {
                    zaldetor.SetReclaim(uid);
                    ReclaimCard(zaldetor);
                }
                else
                {
                    zaldetor.SetAuthorize(uid, null);
                    zaldetor.Authorize.Mode = "implicit";
                    AuthenticateCard(sender as CardReader, zaldetor);
                }
            }
            catch (Exception exception)
            {
                EventLogger.Log("OnCardInserted: ", exception, EventLogger.LogLevel.Error, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Online, the message is marked as check-in or check-out from the reader, sent to the
        /// server, and the reply evaluated. No reply, or a failed HTTP result, ends without telling
        /// the client. Offline, the encrypted record is read from the card and decrypted, the
        /// user's packages are checked, and the check-in or check-out is written back to the card.
        /// In both modes the final authorization goes to the client. Only a WebException is caught
        /// here; other errors reach OnCardInserted.
        /// </summary>
        protected virtual void AuthenticateCard(CardReader reader, Zaldetor zaldetor)
        {
            try
            {
                if (OnlineMode)
                {
                    CheckSeperateReaders(reader, zaldetor);
                    zaldetor = SendRequestToServer(zaldetor);
                    if (zaldetor == null)
                        return;

                    if (!Http.Result)
                    {
                        EventLogger.Log("Authorization failed! ", EventLogger.LogLevel.Error,
                            EventLogEntryType.Error);
                        return;
                    }
                    else
                    {
                        EvaluateZaldetorAuthorization(reader, zaldetor);
                    }
                }
                else //OFFLINE MODE
                {
                    // Reads the encrypted record starting at block 1, possibly spanning several
                    // blocks, with the shared key. WriteOfflineDataToCard writes to the same
                    // place.
                    byte[] encryptedBytes = reader.MifareClassic.ReadBytesFromCardWithOverflow(1, KeyType.KeyA, _key);
                    string decryptedJson = _offlineLogger.DecryptOfflineData(encryptedBytes);

                    //LAST AUTHORIZATION FROM CARD
                    _offlineLogger.GetNewOfflineAuthorization(decryptedJson, zaldetor.Authorize);

                    string studio = Settings.Studio;

                    // The packages this studio accepts are stored as one semicolon-separated
                    // setting.
                    string[] packages = Settings.StudioPackages.Split(';');


                    if (_offlineLogger.CheckPackagesFromUser(packages))
                    {
                        // Whether this card event counts as a check-in or a check-out for this
                        // studio is decided by the logger from the card's last authorization.
                        bool checkIn = _offlineLogger.IsCheckIn(studio);

                        _offlineLogger.LastAuthorization.CheckedInStudio = studio;

                        _offlineLogger.LastAuthorization.Authorize.State = "granted";
                        //Card Valid in this studio
                        
                        if (checkIn)
                        {
                            // A refused check-in changes nothing on the card, and the message
                            // tells the user the next allowed time: the last check-in plus 10
                            // hours.
                            if (_offlineLogger.IsCheckInAllowed())
                            {
                                _offlineLogger.LastAuthorization.Authorize.Type = "checkIn";
                                _offlineLogger.LastAuthorization.LastCheckIn = DateTime.Now;
                                _offlineLogger.GetNewID();
                                WriteOfflineDataToCard(reader, _offlineLogger.LastAuthorization);
                            }
                            else
                            {
                                _offlineLogger.LastAuthorization.Authorize.State = "denied";
                                _offlineLogger.LastAuthorization.Authorize.Message += " Nächste Einbuchung erst wieder am " +
                                                             _offlineLogger.LastAuthorization.LastCheckIn.AddHours(10) + " möglich.";
                            }
                        }
                        else
                        {
                            _offlineLogger.LastAuthorization.Authorize.Type = "checkOut";
                            _offlineLogger.LastAuthorization.LastCheckOut = DateTime.Now;
                            // A check-out is written to the card even when the visit was too short
                            // to count; only the message text changes.
                            _offlineLogger.GetCurrentID();
                            WriteOfflineDataToCard(reader, _offlineLogger.LastAuthorization);
                            if (!_offlineLogger.IsCheckinValid())
                            {
                                _offlineLogger.LastAuthorization.Authorize.Message += " Die Einbuchung war kürzer als 5 Minuten und wird daher nicht gewertet.";
                            }
                        }
                    }
                    else
                    {
                        // Expired packages produce state "error", and nothing is written to the
                        // card.
                        _offlineLogger.LastAuthorization.Authorize.Message += " Die Gültigkeit ihre Pakete ist abgelaufen. Bitte in einem Studio mit online Verbindung aktualisieren.";
                        _offlineLogger.LastAuthorization.Authorize.State = "error";
                    }

                    _offlineLogger.RefreshOfflineCheckins();
                    

                    // Relays are switched only for granted check-ins and check-outs.
                    SetCheckInOut(zaldetor);

                    zaldetor.Authorize = _offlineLogger.LastAuthorization.Authorize;
                }
                Pipe.SendMessage(PipeCodes.cardReceived, zaldetor.Authorize);
            }
            catch (WebException)
            {
                Pipe.SendMessage(PipeCodes.networkConnection, "error");
            }
        }

        /// <summary>
        /// Builds the offline record as fields joined by _sTrim: last name, first name, packages,
        /// expiry month "." (year minus 2000), studio, last check-in, last check-out. It encrypts
        /// the record and writes it to the card from block 1. Check-ins are also added to the
        /// logger's list. Returns whether the write succeeded.
        /// </summary>
        private bool WriteOfflineDataToCard(CardReader reader, OfflineAuthorization authorization)
        {
            string package = "";
            // Packages are joined with ';' and no trailing separator; for example, ["A", "B"]
            // gives "A;B".
            for (int i = 0; i < authorization.Packages.Length; i++)
            {
                package += authorization.Packages[i];
                if (i < authorization.Packages.Length-1)
                {
                    package += ";";
                }
            }
            string dataString =
                authorization.Authorize.User.Lastname + _sTrim + authorization.Authorize.User.Firstname + _sTrim +
                 package + _sTrim +
                 authorization.ExpireDate.Month + "." + (authorization.ExpireDate.Year - 2000) + _sTrim + authorization.CheckedInStudio + _sTrim +
                 authorization.LastCheckIn + _sTrim +
                 authorization.LastCheckOut;

            if (authorization.Authorize.Type != null && authorization.Authorize.Type.ToLower() == "checkin")
            {
                _offlineLogger.Authorizations.Add(authorization);
            }

            byte[] encryptedBytes = _offlineLogger.EncryptOfflineData(dataString);

            bool success = reader.MifareClassic.WriteToCardWithOverflow(encryptedBytes, 1, KeyType.KeyA, _key);
            return success;
        }

        /// <summary>
        /// Only a first, non-repeated authorization that carries a user is evaluated. It writes
        /// offline data to the card unless the state is "unknown", offers an image upload, and
        /// switches the relays.
        /// </summary>
        private void EvaluateZaldetorAuthorization(CardReader reader, Zaldetor zaldetor)
        {
            if (zaldetor.Authorize.Repeated == null && zaldetor.Authorize.User != null)
            {
                if (zaldetor.Authorize.State != "unknown") WriteOfflineData(reader, zaldetor.Authorize);
                CheckImageUpload(reader, zaldetor.Authorize.User);
                SetCheckInOut(zaldetor);
            }
        }

        /// <summary>
        /// A granted check-in switches the login relay and creates a new file; a granted check-out
        /// switches the logout relay. Other states and types do nothing.
        /// </summary>
        private void SetCheckInOut(Zaldetor zaldetor)
        {
            if (zaldetor.Authorize.State == "granted")
            {
                if (zaldetor.Authorize.Type == "checkIn")
                {
                    IpSwitch.SetRelaisLogin();
                    FileCreator.SetNewFile();
                }
                else if (zaldetor.Authorize.Type == "checkOut")
                {
                    IpSwitch.SetRelaisLogout();
                }
            }
        }

        /// <summary>
        /// With separate readers, a card on the check-in reader becomes a check-in and a card on
        /// any other reader a check-out. With a single reader, the type is left for the server to
        /// decide.
        /// </summary>
        private void CheckSeperateReaders(CardReader reader, Zaldetor zaldetor)
        {
            if (Settings.SeperateReaders)
            {
                if (reader.Equals(CardReaderIn))
                {
                    zaldetor.Authorize.Type = "checkIn";
                }
                else
                {
                    zaldetor.Authorize.Type = "checkOut";
                }
            }
        }

        /// <summary>
        /// Builds an offline record from the server-authorized user's name, with fixed package and
        /// expiry values, this studio and the current time as last check-in, and writes it to the
        /// card.
        /// </summary>
        private void WriteOfflineData(CardReader reader, Authorize authorize)
        {
            OfflineAuthorization authorization = new OfflineAuthorization();

            authorization.Authorize = new Authorize();
            authorization.Authorize.User = new User();
            authorization.Authorize.User.Company = new Company() {name = ""};
            authorization.Authorize.User.Lastname = authorize.User.Lastname;
            authorization.Authorize.User.Firstname = authorize.User.Firstname;
            authorization.Packages = new[] {"2"};
            authorization.ExpireDate = new DateTime(2018, 11, 01);
            authorization.CheckedInStudio = Settings.Studio;
            authorization.LastCheckIn = DateTime.Now;

            WriteOfflineDataToCard(reader, authorization);
        }

        /// <summary>
        /// Sends the client an image-upload URL only when the server asks for a new image, image
        /// upload is enabled, and a card UID is present. The placeholders are filled the same way
        /// as for card activation, using a separate login. Errors, such as a user without image
        /// data, are ignored.
        /// </summary>
        private void CheckImageUpload(CardReader reader, User user)
        {
            try
            {
                if (user.Image.Renew == "true")
                {
                    if (Settings.ImageUpload)
                    {
                        string cardUid = reader.Card.CardUid;
                        if (!string.IsNullOrEmpty(cardUid))
                        {
                            string url = Settings.ImageUploadUrl;
                            string identifier = GetIdentifier();
                            url = url.Replace("!identifier!", identifier);
                            url = url.Replace("!cardUid!", cardUid);
                            Pipe.SendMessage(PipeCodes.imageUpload, url);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the reclaim request and reports "failed" to the client when there is no reply or
        /// the HTTP result failed. Otherwise it forwards the server's reclaim data, if any.
        /// </summary>
        private void ReclaimCard(Zaldetor zaldetor)
        {
            zaldetor = SendRequestToServer(zaldetor);

            if (zaldetor == null || !Http.Result)
            {
                EventLogger.Log("Reclaim failed! ", EventLogger.LogLevel.Error,
                    EventLogEntryType.Error);
                Pipe.SendMessage(PipeCodes.reclaim, "failed");
            }
            else
            {
                if (zaldetor.Reclaim != null) Pipe.SendMessage(PipeCodes.reclaim, zaldetor.Reclaim);
            }
        }
    }
}
