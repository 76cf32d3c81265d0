/*
 * Hosts a CefSharp Chromium browser in a WPF window. It initializes CEF with the installed UI
 * locale and media streams enabled, opens the given address, and blocks the right-click menu.
 * Closing the window only hides it: Window_Closing sets browserOnClose, navigates to about:blank
 * and clears cookies. OnLoadingStateChanged then hides the window once that blank page has loaded.
 * Shutdown stops CEF itself and is a separate call from closing the window.
 */
using CefSharp.Wpf;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CefSharp;
using System.Windows;
using System.Windows.Input;

namespace ZALDETOR.Browser
{
    /// <summary>
    /// Interaction logic for ZaldetorBrowser.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class ZaldetorBrowser : Window
    {
        /// <summary>
        /// Set by Window_Closing and cleared after the hide, so only the load started by closing
        /// hides the window.
        /// </summary>
        private bool browserOnClose = false;
        private string url = "";

        /// <summary>
        /// Cef.Initialize runs before InitializeComponent, so CEF is ready before the
        /// chromiumBrowser control from the XAML is created. Any exception in setup only shows an
        /// error box, and the window is still constructed.
        /// </summary>
        public ZaldetorBrowser(string baseUrl = "http://google.de")
        {
            try
            {
                url = baseUrl;

                // The culture name, such as de-DE, is handed to CEF as its locale.
                var locale = CultureInfo.InstalledUICulture.Name;

                var cefSetting = new CefSettings();
                // Lets pages open camera and microphone streams.
                cefSetting.CefCommandLineArgs.Add("enable-media-stream", "1");

                ShowInTaskbar = true;
                cefSetting.Locale = locale;
                Cef.Initialize(cefSetting);

                InitializeComponent();

                chromiumBrowser.Address = url;

                // Deaktivate right click
                chromiumBrowser.PreviewMouseRightButtonDown += HandleWebBrowserPreviewMouseRightButton;
                chromiumBrowser.PreviewMouseRightButtonUp += HandleWebBrowserPreviewMouseRightButton;

                // Change Cursor on loading
                chromiumBrowser.LoadingStateChanged += OnLoadingStateChanged;
            }
            catch(Exception)
            {
                MessageBox.Show(
                    "Beim Initialisieren des Browsers ist ein interner Fehler entstanden. Eventuell fehlen Abhängigkeiten.",
                    "Browser Fehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void HandleWebBrowserPreviewMouseRightButton(object sender, MouseButtonEventArgs e)
        {
            // Disables the context menu
            e.Handled = true;
        }

        public string Address
        {
            get { return url; }
            set { url = value; chromiumBrowser.Address = url; }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            browserOnClose = true;

            // Goes through the Address setter, so url changes too; the end of this load is what
            // hides the window.
            Address = "about:blank";

            // An empty URL and an empty cookie name delete all cookies in the global store.
            Cef.GetGlobalCookieManager().DeleteCookies("", "", null);

            // Cancelling keeps the window and its browser alive, so it can be shown again later.
            e.Cancel = true;

        }

        /// <summary>
        /// CEF raises this event off the WPF UI thread, so each change to the control is marshalled
        /// through the Dispatcher.
        /// </summary>
        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
            if (args.IsLoading)
            {
                this.Dispatcher.Invoke(() => chromiumBrowser.Cursor = System.Windows.Input.Cursors.Wait);
            }
            else
            {
                this.Dispatcher.Invoke(() => chromiumBrowser.Cursor = System.Windows.Input.Cursors.Arrow);

                // Forces a redraw and a new layout pass once a page has finished loading.
                this.Dispatcher.Invoke(() => InvalidateVisual());
                this.Dispatcher.Invoke(() => InvalidateMeasure());

                if (browserOnClose)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        this.Hide();
                    });

                    browserOnClose = false;
                }
            }
        }

        public void Shutdown()
        {
            try
            {
                // Any exception from Cef.Shutdown is ignored.
                Cef.Shutdown();
            }
            catch(Exception)
            {
            }
        }
    }
}
