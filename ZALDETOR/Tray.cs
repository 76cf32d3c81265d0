using PelbeLia;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZALDETOR.Browser;
using ZALDETOR.TrayIcon.Windows;
using ZALDETOR.TrayIconMenu.Windows;

namespace ZALDETOR
{
    /// <summary>
    /// The desk's icon in the notification area and its menu. ServiceCommunication shows its tips,
    /// the connection state and the service's answers through it.
    /// </summary>
    public class Tray
    {
        private readonly NotifyIcon notifyIcon = new NotifyIcon();
        private readonly System.Drawing.Icon defaultIcon = LoadIcon("default.ico");
        private readonly System.Drawing.Icon deniedIcon = LoadIcon("denied.ico");
        private readonly IServiceCommunication serviceCommunication;
        private readonly RegistrySetter registrySetter;
        private readonly IEnvironment environment = new EnvironmentControl();
        private readonly ToolStripMenuItem reclaimItem;
        private readonly ToolStripMenuItem cardActivationItem;
        private readonly ToolStripMenuItem liveItem;
        private readonly ToolStripMenuItem devItem;
        private readonly ToolStripMenuItem betaItem;
        private Settings settings;
        private ZaldetorBrowser browser;
        private SettingsWnd settingsWnd;
        private OfflineCheckins offlineCheckins;
        private ReclaimWnd reclaimWnd;
        private string backend = "";
        private string autoLoginUrl = "";

        public Tray(IServiceCommunication serviceCommunication, RegistrySetter registrySetter)
        {
            this.serviceCommunication = serviceCommunication;
            this.registrySetter = registrySetter;
            settings = serviceCommunication.GetCurrentSettings();

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Einstellungen", null, (sender, e) => ShowSettings());
            menu.Items.Add("Verbindungstest", null, (sender, e) => serviceCommunication.SendMessage(PipeCodes.connectionTest));
            menu.Items.Add("Offline Check-Ins", null, (sender, e) => ShowOfflineCheckins());
            reclaimItem = (ToolStripMenuItem)menu.Items.Add("Karten deregistrieren", null, (sender, e) => StartReclaim());
            menu.Items.Add("Backend", null, (sender, e) => serviceCommunication.SendMessage(PipeCodes.backendLogin));
            cardActivationItem = (ToolStripMenuItem)menu.Items.Add("Karte aktivieren", null, (sender, e) => serviceCommunication.SendMessage(PipeCodes.cardActivate));
            liveItem = (ToolStripMenuItem)menu.Items.Add("Connector Live", null, (sender, e) => SelectConnector(PipeCodes.connectorLive, "Live"));
            devItem = (ToolStripMenuItem)menu.Items.Add("Connector Dev", null, (sender, e) => SelectConnector(PipeCodes.connectorDev, "Dev"));
            betaItem = (ToolStripMenuItem)menu.Items.Add("Connector Beta", null, (sender, e) => SelectConnector(PipeCodes.connectorBeta, "Beta"));
            menu.Items.Add("Beenden", null, (sender, e) => ExitProgram());

            // Entries the service has not allowed are hidden each time the menu opens.
            menu.Opening += (sender, e) =>
            {
                reclaimItem.Visible = settings.Reclaim;
                cardActivationItem.Visible = settings.CardActivationAllowed;
                liveItem.Visible = settings.AdminMode;
                devItem.Visible = settings.AdminMode;
                betaItem.Visible = settings.AdminMode;
            };

            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.Text = "ZALDETOR";
            // Denied until the service connects.
            notifyIcon.Icon = deniedIcon;
            notifyIcon.Visible = true;
        }

        public string Backend
        {
            get { return backend; }
            set { backend = value; }
        }

        /// <summary>
        /// Backend address that logs in with the session identifier put in for !identifier!.
        /// </summary>
        public string AutoLoginUrl
        {
            get { return autoLoginUrl; }
            set { autoLoginUrl = value; }
        }

        /// <summary>
        /// The one browser window; Cef allows one initialization per process.
        /// </summary>
        public ZaldetorBrowser GetBrowser
        {
            get
            {
                if (browser == null)
                {
                    browser = new ZaldetorBrowser();
                }
                return browser;
            }
        }

        private static System.Drawing.Icon LoadIcon(string name)
        {
            return new System.Drawing.Icon(typeof(Tray).Assembly.GetManifestResourceStream("ZALDETOR.Icons." + name));
        }

        public void ShowTip(int timeout, string title, string text, ToolTipIcon icon)
        {
            notifyIcon.ShowBalloonTip(timeout, title, text, icon);
        }

        public void SetTrayIconDefault()
        {
            notifyIcon.Icon = defaultIcon;
        }

        public void SetTrayIconDenied()
        {
            notifyIcon.Icon = deniedIcon;
        }

        /// <summary>
        /// Shows the connector in use (Live, Dev or Beta) in the icon's text.
        /// </summary>
        public void SetConnUrl(string conType)
        {
            notifyIcon.Text = "ZALDETOR - " + conType;
        }

        public void SetSettings(Settings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Closes the windows that work with the service, when the connection to it is lost.
        /// </summary>
        public void CloseWindows()
        {
            settingsWnd?.Close();
            reclaimWnd?.Close();
            offlineCheckins?.Close();
        }

        public void ShowCardActivation()
        {
            ShowTip(200, "Karte aktivieren", "Es liegt keine Karte auf dem Kartenleser.", ToolTipIcon.Warning);
        }

        /// <summary>
        /// The service answers "error" when it got no session: the backend opens at its login page.
        /// </summary>
        public void OpenBackend(string identifier)
        {
            string url = backend;
            if (identifier != "error" && !string.IsNullOrEmpty(autoLoginUrl))
            {
                url = autoLoginUrl.Replace("!identifier!", identifier);
            }

            GetBrowser.Address = url;
            GetBrowser.Show();
        }

        public void RefreshOfflineCheckins()
        {
            offlineCheckins?.Refresh();
        }

        /// <summary>
        /// The service's reader lists have arrived: an open settings window shows them.
        /// </summary>
        public void SetReaders(List<string> readers, List<string> inactiveReaders)
        {
            settingsWnd?.ShowReaders(readers, inactiveReaders);
        }

        public void SetReclaimedCard(Reclaim reclaim)
        {
            reclaimWnd?.ReclaimedCard(reclaim);
        }

        /// <summary>
        /// The reclaim window has closed: the service reads cards for check-in again.
        /// </summary>
        public void StopReclaim()
        {
            reclaimWnd = null;
            settings.ReclaimMode = false;
            serviceCommunication.SendMessage(PipeCodes.reclaim, "false");
        }

        public void ExitProgram()
        {
            serviceCommunication.StopPipe();
            browser?.Shutdown();
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            environment.Exit();
        }

        /// <summary>
        /// On OK the settings are kept in the registry and sent to the service; a configuration
        /// chosen on the administrator's tab goes to the service as its choice.
        /// </summary>
        private void ShowSettings()
        {
            if (settingsWnd != null)
            {
                settingsWnd.Activate();
                return;
            }

            Settings current = settings;
            settingsWnd = new SettingsWnd(ref current, serviceCommunication.Readers, serviceCommunication.InactiveReaders);
            settingsWnd.ServiceCommunication = serviceCommunication;
            bool? result = settingsWnd.ShowDialog();
            Configuration chosen = settingsWnd.SelectedConfiguration;
            settingsWnd = null;

            if (result == true)
            {
                registrySetter.Settings = current;
                registrySetter.SaveSettingsInRegistry();
                serviceCommunication.SendMessage(PipeCodes.settingsChanged, current);

                if (chosen != null && Array.IndexOf(current.Configurations, chosen) != current.SelectedConfig)
                {
                    serviceCommunication.SendMessage(PipeCodes.chooseConfiguration, chosen.ClientHash);
                }
            }
        }

        private void ShowOfflineCheckins()
        {
            if (offlineCheckins == null)
            {
                offlineCheckins = new OfflineCheckins();
                offlineCheckins.Closed += (sender, e) => offlineCheckins = null;
            }
            offlineCheckins.Show();
            offlineCheckins.Activate();
        }

        /// <summary>
        /// While the reclaim window is open the service reclaims each card presented.
        /// </summary>
        private void StartReclaim()
        {
            if (reclaimWnd == null)
            {
                reclaimWnd = new ReclaimWnd(this);
                settings.ReclaimMode = true;
                serviceCommunication.SendMessage(PipeCodes.reclaim, "true");
            }
            reclaimWnd.Show();
            reclaimWnd.Activate();
        }

        private void SelectConnector(PipeCodes code, string conType)
        {
            serviceCommunication.SendMessage(code);
            SetConnUrl(conType);
        }
    }
}
