/*
 * Settings dialog for card readers, the timeout, the sound theme, the proxy and, for
 * administrators only, the list of configurations. The constructor copies values from the caller's
 * Settings object into the controls. Saving validates the proxy fields, writes the controls back
 * into that same object and closes with DialogResult true; cancel closes with false without
 * writing. ShowReaders can replace the reader lists later and reselects the stored readers. Proxy
 * address and port are checked on losing focus and again on save, and invalid fields turn light
 * pink.
 */
using ZALDETOR.Service;
using ZALDETOR.TrayIconMenu.Helpers;
using PelbeLia;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Net;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Drawing;
using Colors = System.Windows.Media.Colors;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.MessageBox;

namespace ZALDETOR.TrayIconMenu.Windows
{
    /// <summary>
    /// Interaktionslogik für SettingsWnd.xaml
    /// </summary>
    public partial class SettingsWnd : Window
    {

        /// <summary>
        /// Replaced in the constructor by the caller's instance; SaveAndCloseWindow writes into it.
        /// </summary>
        private readonly Settings settings = new Settings();

        /// <summary>
        /// Holds the result of the last proxy URL check, from losing focus or from saving.
        /// </summary>
        private bool urlValid;

        private bool portValid;

        /// <summary>
        /// Decides whether the configuration section is enabled.
        /// </summary>
        IPrincipal principal = new PrincipalController();

        /// <summary>
        /// Background for proxy fields that fail validation.
        /// </summary>
        SolidColorBrush redBrush = new SolidColorBrush(Colors.LightPink);


        [ExcludeFromCodeCoverage]
        public Configuration SelectedConfiguration { get; set; }
        /// <summary>
        /// Registered as a dependency property, so bindings to InactiveReaders are notified
        /// whenever it is set.
        /// </summary>
        public static readonly DependencyProperty InactiveReadersProperty =
                    DependencyProperty.Register("InactiveReaders", typeof(List<string>),
                        typeof(SettingsWnd), new PropertyMetadata(null));

        public List<string> InactiveReaders
        {
            get { return (List<string>)GetValue(InactiveReadersProperty); }
            set { SetValue(InactiveReadersProperty, value); }
        }
        private List<string> readers;

        /// <summary>
        /// The link to the service that "Aktualisieren" asks for the reader lists.
        /// </summary>
        public IServiceCommunication ServiceCommunication { get; set; }

        /// <summary>
        /// Any exception during setup is swallowed, so the window can open with only some controls
        /// filled.
        /// </summary>
        public SettingsWnd(ref Settings settings, List<string> readers, List<string> inactiveReaders)
        {
            try
            {
                InitializeComponent();

                this.readers = readers;
                InactiveReaders = inactiveReaders;

                Konfiguration.IsEnabled = IsAdministrator();

                this.settings = settings;

                // Both reader combos share the list that SelectCardReader builds from the active
                // and inactive readers.
                SelectCardReader cardReaderClass = new SelectCardReader(this.readers, InactiveReaders);
                cardReaderInCombo.ItemsSource = cardReaderClass.Readers;

                // An empty stored check-in reader leaves that combo unselected.
                if (settings.CardReaderCheckIn != "")
                {
                    cardReaderInCombo.SelectedItem = settings.CardReaderCheckIn;
                }
                cardReaderOutCombo.ItemsSource = cardReaderClass.Readers;

                secondsUpDown.Value = this.settings.TimeoutWindow;

                soundCombo.ItemsSource = Enum.GetValues(typeof(Settings.SoundThemeKey));
                // The stored enum value is used directly as the list index; for example, value 0
                // selects the first member GetValues returns.
                soundCombo.SelectedIndex = (int)settings.SoundTheme;

                proxyUserNametxtbx.Text = settings.ProxyUserName;
                proxyPasswordtxtbx.Password = settings.ProxyPassword;
                useProxytbx.IsChecked = settings.UseProxy;
                proxyUrltxtbx.Text = settings.ProxyUrl;
                proxyPorttxtbx.Text = settings.ProxyPort;

                // A separate check-out reader is offered only when multiple readers are allowed;
                // otherwise the checkbox is disabled and saving leaves the check-out settings
                // untouched.
                if (this.settings.MultipleReaderAllowed)
                {
                    checkboxReader.IsEnabled = true;

                    checkboxReader.IsChecked = settings.SeperateReaders;

                    if (settings.SeperateReaders && !string.IsNullOrEmpty(settings.CardReaderCheckOut))
                    {
                        cardReaderOutCombo.SelectedItem = settings.CardReaderCheckOut;
                    }
                }
                else
                {
                    checkboxReader.IsEnabled = false;
                }


                // Until the service has sent its configurations there are none to list.
                if (Konfiguration.IsEnabled && this.settings.Configurations != null)
                {
                    var names = new List<string>();

                    foreach (var c in this.settings.Configurations)
                    {
                        // Entries read as "Name, ClientHash" and keep the order of Configurations,
                        // which confList_SelectionChanged relies on when indexing.
                        names.Add($"{c.Name}, {c.ClientHash}");
                    }

                    confList.ItemsSource = names;

                    // Selects the stored configuration only if that index exists; for example, 3
                    // names allow indices 0 to 2.
                    if (names.Count - 1 >= settings.SelectedConfig)
                    {
                        confList.SelectedIndex = settings.SelectedConfig;
                    }
                }

            }
            catch (Exception)
            {

            }
        }

        public bool IsAdministrator()
        {
            return principal.IsAdministator();
        }

        [ExcludeFromCodeCoverage]

        public void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            SaveAndCloseWindow();
        }

        [ExcludeFromCodeCoverage]

        private void SaveAndCloseWindow()
        {
            if (useProxytbx.IsChecked == true)
            {
                // With the proxy on and both fields empty, saving goes ahead without checks; if
                // either field is filled, both must pass or the window stays open.
                if (proxyUrltxtbx.Text != "" || proxyPorttxtbx.Text != "")
                {
                    urlValid = ValidateUrl(proxyUrltxtbx.Text);
                    portValid = ValidatePort(proxyPorttxtbx.Text);


                    if (!urlValid || !portValid)
                    {
                        return;
                    }
                }

            }

            try
            {
                settings.TimeoutWindow = secondsUpDown.Value;

                // With no sound theme selected (a stored theme outside the list) the stored one
                // stays.
                if (soundCombo.SelectedItem != null)
                {
                    var sound = soundCombo.SelectedItem.ToString();

                    settings.SoundTheme = (Settings.SoundThemeKey)Enum.Parse(
                        typeof(Settings.SoundThemeKey), sound);
                }

                settings.ProxyUserName = proxyUserNametxtbx.Text;

                settings.ProxyPassword = proxyPasswordtxtbx.Password;

                settings.UseProxy = useProxytbx.IsChecked == true;

                settings.ProxyUrl = proxyUrltxtbx.Text;

                settings.ProxyPort = proxyPorttxtbx.Text;

                // The stored check-in reader changes only when one is selected.
                if (cardReaderInCombo.Items != null && cardReaderInCombo.SelectedItem != null)
                {
                    settings.CardReaderCheckIn = cardReaderInCombo.SelectedItem.ToString();
                }

                if (settings.MultipleReaderAllowed)
                {
                    // Unticking separate readers clears the stored check-out reader; ticking it
                    // with nothing selected keeps the previous one.
                    if (checkboxReader.IsChecked == true)
                    {
                        if (cardReaderOutCombo.SelectedItem != null)
                        {
                            settings.CardReaderCheckOut = cardReaderOutCombo.SelectedItem.ToString();
                        }
                        settings.SeperateReaders = true;
                    }
                    else
                    {
                        settings.CardReaderCheckOut = "";
                        settings.SeperateReaders = false;
                    }
                }

                DialogResult = true;
                Close();
            }
            catch
            {
                // A failure while copying still closes with DialogResult true, and the fields
                // copied before it keep their new values.
                DialogResult = true;
                Close();
            }
        }

        [ExcludeFromCodeCoverage]

        public void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        [ExcludeFromCodeCoverage]

        private void confList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index maps straight into Configurations because confList was filled from it in
            // the same order.
            SelectedConfiguration = settings.Configurations[confList.SelectedIndex];
        }

        [ExcludeFromCodeCoverage]

        private void refreshReader_Click(object sender, RoutedEventArgs e)
        {
            // Asks the service again and shows the lists it has sent so far; the fresh ones come
            // through ShowReaders when they arrive.
            ShowReaders(ServiceCommunication.Readers, ServiceCommunication.InactiveReaders);
        }

        /// <summary>
        /// Shows the reader lists with the stored readers selected again.
        /// </summary>
        public void ShowReaders(List<string> readers, List<string> inactiveReaders)
        {
            // Unlike the constructor, the lists are shown as given, without SelectCardReader; a
            // stored reader that is not in the new list leaves its combo unselected.
            this.readers = readers;
            InactiveReaders = inactiveReaders;
            cardReaderInCombo.ItemsSource = readers;
            cardReaderOutCombo.ItemsSource = readers;
            cardReaderInCombo.SelectedItem = settings.CardReaderCheckIn;
            cardReaderOutCombo.SelectedItem = settings.CardReaderCheckOut;
        }

        [ExcludeFromCodeCoverage]

        private void proxyUrltxtbx_LostFocus(object sender, RoutedEventArgs e)
        {
            urlValid = ValidateUrl(proxyUrltxtbx.Text);
        }

        [ExcludeFromCodeCoverage]

        private void proxyPorttxtbx_LostFocus(object sender, RoutedEventArgs e)
        {
            portValid = ValidatePort(proxyPorttxtbx.Text);
        }

        public bool ValidateUrl(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                proxyUrltxtbx.ClearValue(BackgroundProperty);
                return false;
            }
            if (ValidateUrlIp4(text))
            {
                proxyUrltxtbx.ClearValue(BackgroundProperty);
                return true;
            }
            if (ValidateUrlIp6(text))
            {
                proxyUrltxtbx.ClearValue(BackgroundProperty);
                return true;
            }
            if (Uri.TryCreate("http:\\\\" + text, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttp)
            {
                proxyUrltxtbx.ClearValue(BackgroundProperty);
            }
            else
            {
                proxyUrltxtbx.Background = redBrush;
                return false;
            }

            return true;
        }

        public static bool ValidateUrlIp4(string addr)
        {
            // Parses any IP literal and keeps only IPv4; IPAddress.TryParse also accepts short
            // forms, so "1" counts as 0.0.0.1.
            return IPAddress.TryParse(addr, out IPAddress result) && result.AddressFamily == AddressFamily.InterNetwork;
        }


        public static bool ValidateUrlIp6(string addr)
        {
            // Same parse as ValidateUrlIp4 but keeps only IPv6 addresses.
            return IPAddress.TryParse(addr, out IPAddress result) && result.AddressFamily == AddressFamily.InterNetworkV6;
        }

        /// <summary>
        /// Accepts only digits up to 65535, so "0" and "8080" pass and "80a" fails. Digit strings
        /// too large for Convert.ToInt32 throw and end in the catch as invalid.
        /// </summary>
        public bool ValidatePort(string port)
        {
            try
            {
                if (string.IsNullOrEmpty(port))
                {
                    proxyPorttxtbx.ClearValue(BackgroundProperty);
                    return false;
                }
                else if (Regex.IsMatch(port, "^[0-9]+$") && Convert.ToInt32(port) <= 65535)
                {
                    proxyPorttxtbx.ClearValue(BackgroundProperty);

                    return true;
                }

                proxyPorttxtbx.Background = redBrush;

                return false;
            }
            catch
            {
                proxyPorttxtbx.Background = redBrush;

                return false;
            }
        }

        /// <summary>
        /// Acts only after OK: it opens the settings key for writing, empties the start code,
        /// check-in reader and client hash, and sets firstUse to "true". If the key is missing,
        /// nothing is written, but the restart notice still shows.
        /// </summary>
        private void Settings_resetConfig_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            var success = false;

            if (MessageBox.Show("Wollen Sie den Startcode und die Konfiguration wirklich löschen und die Konfiguration zurücksetzen?", "Startcode zurücksetzen", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                var key = @"SOFTWARE\EVBETOR GmbH\ZALDETOR\Settings";
                var subKey = Registry.LocalMachine.OpenSubKey(key, true);

                subKey?.SetValue("startCode", "");
                subKey?.SetValue("cardReaderIn", "");
                subKey?.SetValue("clientHash", "");

                subKey?.SetValue("firstUse", "true");
                subKey?.Close();

                success = true;
            }

            if (success)
            {
                MessageBox.Show("Um die Änderungen wirksam zu machen, muss der Client neu gestartet werden.", "Startcode zurücksetzen", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
