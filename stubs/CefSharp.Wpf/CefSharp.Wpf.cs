// Stand-in for the browser control CefSharp.Wpf (Chromium in a WPF control), which is not served
// here. Only what the desk's ZaldetorBrowser uses: ChromiumWebBrowser (Address,
// LoadingStateChanged), CefSettings (CefCommandLineArgs, Locale), Cef.Initialize, Cef.Shutdown and
// Cef.GetGlobalCookieManager().DeleteCookies. The page is shown by WPF's own WebBrowser control.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace CefSharp
{
    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }

    /// <summary>
    /// The browser's cookies are those of the system's internet session, which ending the
    /// session drops.
    /// </summary>
    public class CookieManager
    {
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public bool DeleteCookies(string url, string name, object callback)
        {
            return InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
        }
    }

    public static class Cef
    {
        /// <summary>
        /// WPF's WebBrowser needs no process-wide setup.
        /// </summary>
        public static bool Initialize(Wpf.CefSettings settings)
        {
            return true;
        }

        /// <summary>
        /// WPF's WebBrowser closes with its window: there is nothing process-wide to release.
        /// </summary>
        public static void Shutdown()
        {
        }

        public static CookieManager GetGlobalCookieManager()
        {
            return new CookieManager();
        }
    }
}

namespace CefSharp.Wpf
{
    public class CefSettings
    {
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        public string Locale { get; set; }
    }

    /// <summary>
    /// Shows the page at Address; LoadingStateChanged tells when a load starts and ends.
    /// </summary>
    public class ChromiumWebBrowser : ContentControl
    {
        private readonly WebBrowser browser = new WebBrowser();
        private string address;

        public ChromiumWebBrowser()
        {
            browser.Navigating += (sender, e) => LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            browser.LoadCompleted += (sender, e) => LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
            Content = browser;
        }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public string Address
        {
            get { return address; }
            set
            {
                address = value;
                browser.Source = string.IsNullOrEmpty(value) ? null : new Uri(value);
            }
        }
    }
}
