using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZALDETOR.TrayIconMenu    
{
    /// <summary>
    /// Interaction logic for StateIcon.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class StateIcon : UserControl
    {
        /// <summary>
        /// Defaults to an empty string, which shows no icon.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(string), typeof(StateIcon), new PropertyMetadata(""));

        public string State
        {
            get { return (string)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        public StateIcon()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting State alone does not refresh the icons. Only this method and Loaded call
        /// SetIcon.
        /// </summary>
        public void ChangeState(string state)
        {
            State = state;
            SetIcon();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Applies a State assigned before the control was loaded, for example in XAML.
            SetIcon();
        }

        private void SetIcon()
        {
            // All icons are collapsed first, so at most one is visible afterwards.
            this.checkIn.Visibility = Visibility.Collapsed;
            this.checkOut.Visibility = Visibility.Collapsed;
            this.checkDenied.Visibility = Visibility.Collapsed;
            this.failed.Visibility = Visibility.Collapsed;
            this.success.Visibility = Visibility.Collapsed;
            this.questionmark.Visibility = Visibility.Collapsed;

            // Matching is case-sensitive. "error" and "unknown" share the question mark. Other
            // values, including check-in states, leave all icons hidden.
            switch (State)
            {
                case "success":
                    this.success.Visibility = Visibility.Visible;
                    break;
                case "failed":
                    this.failed.Visibility = Visibility.Visible;
                    break;
                case "error":
                    this.questionmark.Visibility = Visibility.Visible;
                    break;
                case "unknown":
                    this.questionmark.Visibility = Visibility.Visible;
                    break;
            }
        }
    }
}
