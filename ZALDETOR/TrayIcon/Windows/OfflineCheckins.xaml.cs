/*
 * Shows the current month's offline check-ins in a grid. They are read from an XML file named
 * after the month in the OfflineData folder, below the path stored in the machine registry.
 * Reading happens under a named mutex shared with anything else that opens the same name. Refresh
 * and OnChanged both just reread the file, rebind the grid and scroll to the last entry.
 */
using PelbeLia;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace ZALDETOR.TrayIcon.Windows
{
    /// <summary>
    /// Interaction logic for OfflineCheckins.xaml
    /// </summary>
    public partial class OfflineCheckins : Window
    {
        private string path = "";
        private readonly ObjectToXmlSerializer serializer = new ObjectToXmlSerializer();
        /// <summary>
        /// Replaced rather than updated on each read, which is why the grid's ItemsSource is set
        /// again after every read.
        /// </summary>
        private ObservableCollection<OfflineAuthorization> authorizations = new ObservableCollection<OfflineAuthorization>();

        [ExcludeFromCodeCoverage]
        public ObservableCollection<OfflineAuthorization> AuthorizationsList { get { return authorizations; } set { authorizations = value; } }
        
        public OfflineCheckins()
        {
            InitializeComponent();

            // Files live in OfflineData under the service's folder, CSPath in its settings.
            string csPath = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVBETOR GmbH\ZALDETOR\Settings")?.GetValue("CSPath", "").ToString();
            // Combine with a single argument returns it unchanged; the trailing separator lets the
            // file name be appended directly.
            this.path = System.IO.Path.Combine(csPath + "\\OfflineData\\");
            ReadAuthorizations();
            authorizationsGrid.ItemsSource = authorizations;
        }

        private void ReadAuthorizations()
        {
            try
            {
                // A named mutex, so code in other processes in the same session that opens this
                // name waits for the same lock.
                using (var m = new Mutex(false, "offlineCheckInData"))
                {
                    // wait for other threads to finish
                    m.WaitOne();

                    try
                    {
                        // read data
                        var stringData = File.ReadAllText(path + DateTime.Now.ToString("MM.yyyy") + ".xml");
                        var result = serializer.DeserializeAuthorizes(stringData);

                        authorizations = new ObservableCollection<OfflineAuthorization>(result);

                        authorizationsGrid.ItemsSource = authorizations;
                        // With no entries, Items[-1] throws after the grid has already been
                        // rebound; that exception, a missing file or unreadable XML all end in the
                        // empty outer catch.
                        authorizationsGrid.ScrollIntoView(authorizationsGrid.Items[result.Count - 1]);
                    }
                    finally
                    {
                        // Released even when reading fails, so other holders of the mutex are not
                        // blocked.
                        m.ReleaseMutex();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Refresh()
        {
            ReadAuthorizations();
        }
        /// <summary>
        /// Matches FileSystemEventHandler; any file event rereads the whole file.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            ReadAuthorizations();
        }
    }
}
