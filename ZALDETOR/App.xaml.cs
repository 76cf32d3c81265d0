using Microsoft.Win32;
using System.Windows;

namespace ZALDETOR
{
    /// <summary>
    /// The desk starts in the tray, without a main window: it loads its settings, sets up the
    /// tray and connects to the service.
    /// </summary>
    public partial class App : Application
    {
        private ServiceCommunication serviceCommunication;
        private Tray tray;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            RegistrySetter registrySetter = new RegistrySetter();
            registrySetter.SetRegistryValues();

            // The backend address the service keeps in its own settings.
            RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVBETOR GmbH\ZALDETOR\Settings");
            string backendUrl = serviceKey?.GetValue("backendUrl", "").ToString() ?? "";

            serviceCommunication = new ServiceCommunication(backendUrl, registrySetter.Settings);
            tray = new Tray(serviceCommunication, registrySetter);
            // The tray is set before any pipe message can arrive: every handler shows through it.
            serviceCommunication.TrayIcon = tray;

            serviceCommunication.CheckService();
            serviceCommunication.StartPipeClient();
        }
    }
}
