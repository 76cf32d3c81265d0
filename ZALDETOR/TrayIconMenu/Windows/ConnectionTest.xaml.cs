/*
 * Shows the result of a configuration check in a dialog. A Result of exactly "success" selects the
 * information icon, the "valid" text and a blue background. Any other result selects the error
 * icon, the "invalid" text and a red background. The dialog then lists the partner's address and
 * appends each system message; OK closes it. A null config leaves every control at its XAML
 * defaults.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ZALDETOR.Utilities;
using PelbeLia;

namespace ZALDETOR.TrayIconMenu.Windows
{
    /// <summary>
    /// Interaction logic for ConnectionTest.xaml.cs
    /// </summary>
    public partial class ConnectionTest : Window
    {
        public ConnectionTest( PelbeLia.ConnectionTest config )
        {
            InitializeComponent();

            if (config != null) {
                if (config.Result == "success") {
                    infoIcon.Source = WindowsIcon.GetSystemIcon( System.Drawing.SystemIcons.Information );
                    configResult.Content = "Die Konfiguration ist gültig.";
                    canvas.Background = new SolidColorBrush( System.Windows.Media.Color.FromRgb( 0 , 59 , 187 ) );
                }
                else {
                    infoIcon.Source = WindowsIcon.GetSystemIcon( System.Drawing.SystemIcons.Error );
                    configResult.Content = "Die Konfiguration ist ungültig.";
                    canvas.Background = new SolidColorBrush( System.Windows.Media.Color.FromRgb( 229 , 0 , 81 ) );
                }

                // The address label ends with a line break, and the message box is cleared only
                // when partner data is present.
                Partner partner = config.Partner;
                if (partner != null) {
                    lblName.Content = partner.Name + Environment.NewLine +
                                      partner.Address + Environment.NewLine +
                                      partner.PostalCode + " " + partner.City +
                                      Environment.NewLine;
                    messagebox.Text = "";
                }

                // A missing message collection or system message list ends the constructor with
                // the result and address already shown.
                if (config.Messages == null)
                    return;
                if (config.Messages.SystemMessages == null)
                    return;

                if (config.Messages.SystemMessages != null) {
                    foreach (Message message in config.Messages.SystemMessages) {
                        // Each description is prefixed with a newline, so the text starts with an
                        // empty line.
                        messagebox.Text += "\n" + message.Description;
                    }
                }
            }
        }

        private void okBtn_Click( object sender , RoutedEventArgs e )
        {
            Close();
        }
    }
}
