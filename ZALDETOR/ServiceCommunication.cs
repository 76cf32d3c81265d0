/*
 * Links the tray application to the check-in service through ZaldetorPipe, which has a client end
 * for sending and a server end for receiving. Outgoing requests go through SendMessage, which
 * starts the client when needed and shows an error tip on failure. Incoming pipe events are moved
 * to the UI dispatcher. Each message is deserialized into a batch of requests, and ReceivedMessage
 * routes each by its PipeCode: it updates the shared Settings object or the reader lists,
 * refreshes the tray icon, or shows a dialog whose answer is sent back. TrayIcon must be set
 * before messages arrive, since most handlers call into it.
 */
using ZALDETOR.Service;
using ZALDETOR.TrayIconMenu.Windows;
using ZALDETOR_Service;
using ZALDETOR_Themes;
using PelbeLia;
using IPC_Pipe.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.ServiceProcess;
using System.Windows;
using System.Xml.Serialization;
using MessageBox = System.Windows.MessageBox;

namespace ZALDETOR
{
    public class ServiceCommunication : IServiceCommunication
    {
        /// <summary>
        /// Carries both directions: its client sends requests to the service, and its PipeServer
        /// raises events for incoming ones.
        /// </summary>
        private readonly ZaldetorPipe zaldetorPipe = new ZaldetorPipe();
        private IDialog dialog = new DialogControl();
        /// <summary>
        /// Controls the Windows service named in the constructor. It stays null when the
        /// parameterless constructor is used or construction fails early, and then CheckService
        /// returns false.
        /// </summary>
        private IServiceController sc;
        private SelectCardReader selectCardReaderWnd;
        /// <summary>
        /// Replaced by each card result in CardInserted and passed to themeManager for display.
        /// </summary>
        private Authorize authorize = new Authorize();
        /// <summary>
        /// Shows card results; its Countdown is reset from TimeoutWindow before each card.
        /// </summary>
        private ThemeManager themeManager = new ThemeManager();
        private Settings settings;
        private Tray notifyIcon;
        /// <summary>
        /// readers and inactiveReaders hold the latest lists from the service. They are always
        /// passed together to the tray so it can mark the inactive ones.
        /// </summary>
        private List<string> readers = new List<string>();
        private List<string> inactiveReaders = new List<string>();
        private string backendUrl;
        private ObjectToXmlSerializer serializer = new ObjectToXmlSerializer();
        private ConfigKey confkey;
        private ChooseConfiguration chooseConf;


        public ServiceCommunication(string backendUrl, Settings settings)
        {
            try
            {
                this.backendUrl = backendUrl;

                // These events are subscribed before the catch below, so they stay active even if
                // a later step fails. The pipe raises them on its own thread; they are handled in
                // turn on the windows' thread.
                zaldetorPipe.PipeServer.ClientConnectedEvent += (s, e) => Application.Current.Dispatcher.Invoke(() => PipeServer_ClientConnectedEvent(s, e));
                // Marshalling onto the dispatcher lets the handlers touch windows and the tray
                // icon, which belong to the UI thread.
                zaldetorPipe.PipeServer.MessageReceivedEvent += (s, e) => Application.Current.Dispatcher.Invoke(() => PipeServer_MessageReceivedEvent(s, e));
                zaldetorPipe.PipeServer.ClientDisconnectedEvent += (s, e) => Application.Current.Dispatcher.Invoke(() => PipeServer_ClientDisconnectedEvent(s, e));

                // The same Settings instance the caller passed is kept and changed in place, so
                // the caller sees every update. If it is null, the next line throws and sc stays
                // null.
                this.settings = settings;
                themeManager.Countdown = this.settings.TimeoutWindow;
                // The service is addressed by its display name on the local machine.
                sc = new InternalServiceController("Belleto Check-In Service", Environment.MachineName);


            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Subscribes to no pipe events and leaves settings and sc null.
        /// </summary>
        public ServiceCommunication()
        {
        }

        public Tray TrayIcon
        {
            get { return notifyIcon; }
            set { notifyIcon = value; }
        }

        /// <summary>
        /// The getter only asks the service for the reader list and returns the list it has now.
        /// The fresh list comes later as readerList.
        /// </summary>
        public List<string> Readers
        {
            get
            {
                try
                {
                    // Send failures are ignored here, unlike in SendMessage, so no tip is shown.
                    zaldetorPipe.SendMessage(PipeCodes.availableReader, "");
                }
                catch
                {

                }

                return readers;
            }
            set { readers = value; }
        }

        /// <summary>
        /// Works like Readers: the reply arrives as inactiveReader and replaces the list
        /// later.
        /// </summary>
        public List<string> InactiveReaders
        {
            get
            {
                try
                {
                    // As in Readers, a failed request is ignored and the current list is returned
                    // unchanged.
                    zaldetorPipe.SendMessage(PipeCodes.inactiveReader, "");
                }
                catch
                {

                }

                return inactiveReaders;
            }
            set { inactiveReaders = value; }
        }

        /// <summary>
        /// Starts the client on first use. A null or empty message is sent as "", so null never
        /// reaches the pipe.
        /// </summary>
        public virtual bool SendMessage(PipeCodes code, string message = "")
        {
            if (!zaldetorPipe.ClientIsStarted)
            {
                zaldetorPipe.StartClient();
            }
            bool result;
            if (string.IsNullOrEmpty(message))
            {
                result = zaldetorPipe.SendMessage(code, "");
            }
            else
            {
                result = zaldetorPipe.SendMessage(code, message);
            }

            // A failed send shows an error tip for 200, so notifyIcon must already be set.
            if (!result)
            {
                notifyIcon.ShowTip(200, "Verbindung", "Keine Verbindung zum Dienst.", System.Windows.Forms.ToolTipIcon.Error);
            }
            return result;
        }

        /// <summary>
        /// Unlike the string overload, this one does not start the client before sending.
        /// </summary>
        public virtual bool SendMessage(PipeCodes code, object obj)
        {
            bool result = zaldetorPipe.SendMessage(code, obj);

            if (result != true)
            {
                notifyIcon.ShowTip(200, "Verbindung", "Keine Verbindung zum Dienst.", System.Windows.Forms.ToolTipIcon.Error);
            }
            return result;
        }

        /// <summary>
        /// Returns true whether or not StartClient managed to start the client.
        /// </summary>
        public bool StartPipeClient()
        {
            //wenn der Client noch nicht gestartet ist, den Client starten.
            if (!zaldetorPipe.ClientIsStarted)
            {
                zaldetorPipe.StartClient();
            }
            return true;
        }

        public virtual Settings GetCurrentSettings()
            => settings;

        /// <summary>
        /// Requests control permission for the check-in service on this machine, then returns
        /// whatever StartService reports.
        /// </summary>
        public bool CheckService()
        {
            if (sc != null)
            {
                sc.GetServiceControllerPermission(ServiceControllerPermissionAccess.Control, Environment.MachineName, "Belleto Check-In Service");
                return sc.StartService();
            }

            return false;
        }

        public void PipeServer_ClientDisconnectedEvent(object sender, ClientDisconnectedEventArgs e)
        {
            ClientDisconnected();
        }

        public bool ReconnectToService()
        {
            return true;
        }

        /// <summary>
        /// Closes the tray's windows before the tip and the stop, and only then shows the denied
        /// icon, so no open window is left working against a stopped pipe.
        /// </summary>
        private void ClientDisconnected()
        {
            notifyIcon.CloseWindows();
            notifyIcon.ShowTip(500, "Verbindung unterbrochen", "Keine Verbindung mehr zum Dienst.", System.Windows.Forms.ToolTipIcon.Error);
            zaldetorPipe.Stop();
            notifyIcon.SetTrayIconDenied();
        }

        /// <summary>
        /// Runs when the service connects to this server end. It makes sure the client end is
        /// running so replies can be sent, and it updates the icon and the tips to match.
        /// </summary>
        public void PipeServer_ClientConnectedEvent(object sender, ClientConnectedEventArgs e)
        {
            notifyIcon.SetTrayIconDefault();
            notifyIcon.ShowTip(100, "Verbindungsaufbau", "Die Verbindung zum Dienst wird hergestellt.", System.Windows.Forms.ToolTipIcon.Info);
            if (zaldetorPipe.PipeClient == null || !zaldetorPipe.ClientIsStarted)
            {
                zaldetorPipe.StartClient();

                //Überprüfen, ob der Client gestartet wurde.
                if (zaldetorPipe.ClientIsStarted)
                {
                    notifyIcon.ShowTip(100, "Verbindungsaufbau", "Die Verbindung zum Dienst wurde hergestellt.", System.Windows.Forms.ToolTipIcon.Info);
                }
                else
                {
                    notifyIcon.SetTrayIconDenied();
                    notifyIcon.ShowTip(100, "Verbindungsaufbau", "Die Verbindung zum Dienst konnte nicht hergestellt werden.", System.Windows.Forms.ToolTipIcon.Info);
                }

            }
            else
            {
                notifyIcon.ShowTip(100, "Verbindungsaufbau", "Die Verbindung zum Dienst wurde hergestellt.", System.Windows.Forms.ToolTipIcon.Info);
            }
            // Sent whether or not the client could be started. Without a running client, this send
            // cannot reach the service.
            zaldetorPipe.SendMessage(PipeCodes.remoteConnected, "INITTEST");
        }

        public void PipeServer_MessageReceivedEvent(object sender, MessageReceivedEventArgs e)
        {
            //Nachricht aus Event holen.
            string message = e.Message;
            ReceivedMessage(message);
        }

        /// <summary>
        /// One message can hold several requests, and they run in order. An exception stops the
        /// rest of the batch and is logged.
        /// </summary>
        private void ReceivedMessage(string message)
        {
            //Überprüfen auf welchen Code man reagieren muss.
            //Ausführen der jeweiligen Methode.

            try
            {
                // If this returns null, the foreach throws and the catch logs it, so nothing in
                // the message is handled.
                PipeRequests receivedMessage = serializer.DeserializeToRequests(message);

                foreach (Request r in receivedMessage.Requests)
                {
                    switch (r.PipeCode)
                    {
                        case PipeCodes.startCodeMissing:
                            //Code 2
                            ShowMissingStartCode();
                            break;
                        case PipeCodes.connectionTest:
                            //Code 3
                            ShowConnectionTest(r.Message);
                            break;
                        case PipeCodes.selectReader:
                            //Code 4
                            ShowSelectCardReader(r.Message);
                            break;
                        // Only the text "error" shows a tip. Any other text for this code is
                        // ignored.
                        case PipeCodes.networkConnection:
                            //Code 20
                            if (r.Message == "error")
                            {
                                notifyIcon.ShowTip(200, "Verbindungsfehler",
                                   "Verbindung zum Server konnte nicht hergestellt werden. Überprüfen sie ihre Interneteinstellungen oder wenden sie sich an den Administrator.",
                                   System.Windows.Forms.ToolTipIcon.Error);
                            }
                            break;
                        case PipeCodes.cardReceived:
                            //Code 5
                            CardInserted(r.Message);
                            break;
                        case PipeCodes.chooseConfiguration:
                            //Code 7
                            Configuration[] conf = serializer.DeserializeToConfigurations(r.Message);
                            // Configurations sent under this code open the choice dialog, and the
                            // user's pick is sent back.
                            SetConfiguration(conf);
                            break;
                        case PipeCodes.message:
                            //Code 0;
                            SetMessages(r.Message);
                            break;
                        case PipeCodes.configurations:
                            //Code 14
                            Configuration[] cs = serializer.DeserializeToConfigurations(r.Message);
                            // This replaces the configuration list without showing a dialog;
                            // chooseConfiguration is the code that asks the user.
                            settings.Configurations = cs;
                            break;
                        case PipeCodes.selectedConfig:
                            //Code 19: 
                            try
                            {
                                // A non-numeric message leaves SelectedConfig unchanged.
                                int index = Convert.ToInt32(r.Message);
                                settings.SelectedConfig = index;
                            }
                            catch
                            {

                            }
                            break;
                        // "true" in any letter case turns admin mode on; any other text turns it
                        // off. A null message throws and ends the batch.
                        case PipeCodes.adminMode:
                            //Code 9: 
                            if (r.Message.ToLower() == "true")
                            {
                                settings.AdminMode = true;
                            }
                            else
                            {
                                settings.AdminMode = false;
                            }
                            break;
                        case PipeCodes.reclaim:
                            //Code 10
                            SetReclaim(r.Message);
                            break;
                        case PipeCodes.connectorLive:
                            //Code 21
                            TrayIcon.SetConnUrl("Live");
                            break;
                        case PipeCodes.connectorDev:
                            //Code 22
                            TrayIcon.SetConnUrl("Dev");
                            break;
                        case PipeCodes.connectorBeta:
                            //Code 23
                            TrayIcon.SetConnUrl("Beta");
                            break;
                        // Parsed like adminMode: "true" in any letter case allows multiple
                        // readers, anything else forbids them.
                        case PipeCodes.multipleReader:
                            //Code 13
                            if (r.Message.ToLower() == "true")
                            {
                                settings.MultipleReaderAllowed = true;
                            }
                            else
                            {
                                settings.MultipleReaderAllowed = false;
                            }
                            break;
                        // Replaces the active list and redraws the tray menu with the inactive
                        // list it already holds.
                        case PipeCodes.readerList:
                            //Code 15 schreibt die CardReader in den Setting
                            readers = serializer.DeserializeToStringList(r.Message);
                            notifyIcon.SetReaders(readers, inactiveReaders);
                            break;
                        case PipeCodes.inactiveReader:
                            //Code 30: inaktive Kartenleser
                            inactiveReaders = serializer.DeserializeToStringList(r.Message).Distinct().ToList();
                            notifyIcon.SetReaders(readers, inactiveReaders);
                            break;
                        case PipeCodes.settingsChanged:
                            //Code 6: holt sich vom Service die Einstellungen
                            SetSettingsFromService(r.Message);
                            break;
                        case PipeCodes.cardActivate:
                            ActivateCard(r.Message);
                            break;
                        case PipeCodes.imageUpload:
                            ImageUpload(r.Message);
                            break;
                        case PipeCodes.terminate:
                            // Asks the tray to end the program. Requests after this one in the
                            // same batch still run if the call returns.
                            this.TrayIcon.ExitProgram();
                            break;
                        case PipeCodes.backend:
                            // Backend auswählen
                            this.TrayIcon.Backend = r.Message;
                            break;
                        case PipeCodes.backendLogin:
                            // Backend öffnen
                            this.TrayIcon.OpenBackend(r.Message);
                            break;
                        case PipeCodes.autoLoginUrl:
                            // Autologin URL
                            this.TrayIcon.AutoLoginUrl = r.Message;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the whole exception, including its stack trace. The requests after the
                // failing one are not handled.
                ZALDETOR_Service.Logging.Logger.LogError(ZALDETOR_Service.Logging.TraceCode.PipeMessageError, ex.ToString());
            }
        }

        /// <summary>
        /// "true" or "false", in any letter case, sets whether image upload is allowed. Any other
        /// text is taken as an address, which the tray's browser loads and shows.
        /// </summary>
        private void ImageUpload(string message)
        {
            //Wenn die message true ist, soll das upload erlaubt sein.
            if (message.ToLower() == "true")
            {
                settings.ImageUploadAllowed = true;
            }
            else if (message.ToLower() == "false")
            {
                settings.ImageUploadAllowed = false;
            }
            else
            {
                TrayIcon.GetBrowser.Address = message;
                // Unlike ShowBrowser, this neither restores a minimized window nor catches errors.
                TrayIcon.GetBrowser.Show();
            }
        }

        /// <summary>
        /// "true" and "false" in any letter case set the activation flag. "noCard", matched
        /// exactly, opens the tray's card activation. Any other text is a browser address.
        /// </summary>
        private void ActivateCard(string message)
        {
            if (message.ToLower() == "true")
            {
                settings.CardActivationAllowed = true;
            }
            else if (message.ToLower() == "false")
            {
                settings.CardActivationAllowed = false;
            }
            else if (message == "noCard")
            {
                TrayIcon.ShowCardActivation();
            }
            else
            {
                TrayIcon.GetBrowser.Address = message;
                ShowBrowser();
            }
        }

        /// <summary>
        /// Shows the tray's browser and restores it if it is minimized, so the loaded page is
        /// visible. Errors are ignored.
        /// </summary>
        private void ShowBrowser()
        {
            try
            {
                TrayIcon.GetBrowser.Show();

                if (TrayIcon.GetBrowser.WindowState == WindowState.Minimized)
                {
                    TrayIcon.GetBrowser.WindowState = WindowState.Normal;
                }
            }
            catch (Exception)
            {


            }
        }

        /// <summary>
        /// Replaces the reader list with the one sent. With an empty list, the user is warned and
        /// the check-in reader is cleared; SelectCardReader then returns false without opening a
        /// dialog.
        /// </summary>
        private void ShowSelectCardReader(string message)
        {
            readers = serializer.DeserializeToStringList(message);
            if (readers != null)
            {
                if (readers.Count == 0)
                {
                    MessageBox.Show("Es ist kein erkanntes Lesegerät angeschlossen.", "Kartenlesegerät", MessageBoxButton.OK, MessageBoxImage.Warning);
                    settings.CardReaderCheckIn = "";
                }

                SelectCardReader();
            }
        }

        /// <summary>
        /// Opens the connection test result as a modal dialog. Nothing is sent back afterwards.
        /// </summary>
        private void ShowConnectionTest(string message)
        {
            var ct = serializer.DeserializeToConnectionTest(message);
            ZALDETOR.TrayIconMenu.Windows.ConnectionTest ctw = new ZALDETOR.TrayIconMenu.Windows.ConnectionTest(ct);
            dialog.ShowDialog(ctw);
        }

        /// <summary>
        /// Copies only the reader, proxy, configuration and connection fields from the service's
        /// settings. Local fields such as themes, timeout and window position keep their values.
        /// Invalid XML throws, and ReceivedMessage logs it.
        /// </summary>
        private void SetSettingsFromService(string message)
        {
            Settings newSettings = null;
            XmlSerializer serializer = new XmlSerializer(typeof(Settings));

            using (StringReader reader = new StringReader(message))
            {
                newSettings = (Settings)serializer.Deserialize(reader);
            }

            settings.CardReaderCheckIn = newSettings.CardReaderCheckIn;
            settings.CardReaderCheckOut = newSettings.CardReaderCheckOut;
            settings.ProxyPassword = newSettings.ProxyPassword;
            settings.ProxyPort = newSettings.ProxyPort;
            settings.ProxyUrl = newSettings.ProxyUrl;
            settings.ProxyUserName = newSettings.ProxyUserName;
            settings.SelectedConfig = newSettings.SelectedConfig;
            settings.SeperateReaders = newSettings.SeperateReaders;
            settings.UseProxy = newSettings.UseProxy;
            settings.ConType = newSettings.ConType;

            // A null ConType leaves the tray's connection label as it was.
            if (settings.ConType != null)
            {
                this.TrayIcon.SetConnUrl(settings.ConType);
            }

            // Passes the whole updated object to the tray so it can refresh its view.
            notifyIcon.SetSettings(settings);
        }

        /// <summary>
        /// Opens the choice dialog only for a non-empty list. Only a true DialogResult sends the
        /// chosen configuration's ClientHash back under the same code.
        /// </summary>
        private void SetConfiguration(Configuration[] configurations)
        {
            // A closed window cannot be shown again, so each request gets a new dialog.
            chooseConf = new ChooseConfiguration();

            chooseConf.Configurations = configurations;
            if (configurations != null && configurations.Length > 0)
            {
                if (dialog.ShowDialog(chooseConf) == true)
                {
                    zaldetorPipe.SendMessage(PipeCodes.chooseConfiguration, chooseConf.SelectedConfig.ClientHash);
                }
            }
        }

        private void SetMessages(string message)
        {
            Messages messages = new Messages();
            messages = serializer.DeserializeMessages(message);

            if (messages != null)
            {
                // A null result shows nothing. Each message gets its own tip, with a default time
                // of 200 when it has no Display.
                foreach (Message m in messages.SystemMessages)
                {
                    if (m.Display != null)
                    {
                        // Example: FromTimestamp 1000 and ToTimestamp 1060 give a tip time of 60.
                        int timeout = Convert.ToInt32(m.Display.ToTimestamp) - Convert.ToInt32(m.Display.FromTimestamp);
                        notifyIcon.ShowTip(timeout, m.Title, m.Description, System.Windows.Forms.ToolTipIcon.Info);
                    }
                    else
                    {
                        notifyIcon.ShowTip(200, m.Title, m.Description, System.Windows.Forms.ToolTipIcon.Info);
                    }
                }
            }
        }

        /// <summary>
        /// "true" and "false" in any letter case set the reclaim flag. Any other message is a
        /// reclaim result to show; "failed" (the service did not reach the server) shows as a
        /// failed row.
        /// </summary>
        private void SetReclaim(string message)
        {
            if (message.ToLower() == "false")
            {
                settings.Reclaim = false;
            }
            else if (message.ToLower() == "true")
            {
                settings.Reclaim = true;
            }
            else
            {
                //evaluate Reclaim and show message
                Reclaim reclaim = serializer.DeserializeToReclaim(message) ?? new Reclaim
                {
                    State = "failed",
                    Message = "Der Server ist nicht erreichbar. Die Karte wurde nicht deregistriert."
                };
                notifyIcon.SetReclaimedCard(reclaim);
            }
        }


        /// <summary>
        /// Does nothing when the sound theme is Off. For Classic, it plays Sounds\Classic\title, a
        /// path relative to the working directory. Play does not wait for the sound to finish, and
        /// any error is ignored.
        /// </summary>
        private void PlaySound(string title)
        {
            if (settings.SoundTheme != Settings.SoundThemeKey.Off)
            {
                try
                {
                    string sName = "";
                    //Überprüft welches Theme angewählt wurde und setzt den Sound-Pfad
                    switch (settings.SoundTheme)
                    {
                        case Settings.SoundThemeKey.Classic:
                            sName = $"Sounds\\Classic\\{title}";
                            break;
                    }

                    SoundPlayer player = new SoundPlayer(sName);
                    player.Play();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Handles the result of a card read. A null result returns before the offline check-ins
        /// are refreshed. "unknown" shows nothing but still refreshes them. "error" is shown with
        /// the error sound. Other states are shown, with a sound chosen by Type: checkIn or
        /// checkOut. Any other Type plays nothing.
        /// </summary>
        private void CardInserted(string message)
        {
            //dieser Part wird ausgeführt, wenn die Karte per RFID-Leser eingelesen wurde.
            try
            {
                authorize = serializer.DeserializeToAuthorization(message);
                // Reset before the null check, so every card read restarts the countdown from the
                // configured timeout.
                themeManager.Countdown = settings.TimeoutWindow;
                if (authorize == null)
                {
                    return;
                }

                if (authorize.State != "unknown")
                {
                    if (authorize.State == "error")
                    {
                        if (authorize.State == "error")
                        {
                            themeManager.Show(authorize);
                            PlaySound("error.wav");
                        }
                    }
                    else
                    {
                        themeManager.Show(authorize);
                        if (authorize.Type == "checkIn")
                        {
                            PlaySound("cardbookin.wav");
                        }
                        else if (authorize.Type == "checkOut")
                        {
                            PlaySound("cardbookout.wav");
                        }
                    }
                }

                // Runs for every non-null result, whether or not anything was shown.
                TrayIcon.RefreshOfflineCheckins();
            }
            catch (Exception ex)
            {
                string m = ex.Message;
            }
        }

        /// <summary>
        /// Asks the user for the start code in a modal dialog. A code equal to "" sends nothing
        /// back.
        /// </summary>
        private void ShowMissingStartCode()
        {
            // A closed window cannot be shown again, so each request gets a new dialog.
            confkey = new ConfigKey();
            dialog.ShowDialog(confkey);

            string cs = confkey.StartCode;
            if (cs != "")
            {
                zaldetorPipe.SendMessage(PipeCodes.startCodeMissing, cs);
            }
        }

        /// <summary>
        /// Opens the reader choice only when readers exist and no check-in reader is set yet. It
        /// returns true whenever the list is non-empty, even if no dialog was needed or settings is
        /// null.
        /// </summary>
        private bool SelectCardReader()
        {
            if (readers.Count > 0)
            {
                if (settings != null && string.IsNullOrEmpty(settings.CardReaderCheckIn))
                {
                    SelectCardReader selectCardReaderWnd = new SelectCardReader(readers, inactiveReaders);
                    dialog.ShowDialog(selectCardReaderWnd);

                    // The choice is stored locally and then sent to the service, even when the
                    // dialog returned an empty selection.
                    settings.CardReaderCheckIn = selectCardReaderWnd.SelectedReader;
                    //Kartenleser wird in angewählten Service übertragen.
                    zaldetorPipe.SendMessage(PipeCodes.selectReader, settings.CardReaderCheckIn);
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Stops the client end first and then the server end. After this, no incoming events are
        /// raised.
        /// </summary>
        public void StopPipe()
        {
            zaldetorPipe.Stop();
            zaldetorPipe.PipeServer.Stop();
        }
    }
}
