/*
 * Shows one of several status glyphs chosen by the string State, collapsing all the others each
 * time the choice is applied.
 */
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
        public StateIcon()
        {
            InitializeComponent();
        }

        #region Dependency Properties
        
        /// <summary>
        /// State has no change callback, so assigning it alone does not redraw the glyphs; only
        /// ChangeState and the Loaded handler call SetIcon.
        /// </summary>
        public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register("State", typeof(string), typeof(StateIcon),
            new PropertyMetadata(""));

        public string State
        {
            get { return (string)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }
        #endregion

        public void ChangeState(string state)
        {
            State = state;
            SetIcon();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Applies a State given in markup, which has already been set by the time the control
            // loads.
            SetIcon();
        }

        private void SetIcon()
        {
            checkIn.Visibility = Visibility.Collapsed;
            checkOut.Visibility = Visibility.Collapsed;
            checkDenied.Visibility = Visibility.Collapsed;
            failed.Visibility = Visibility.Collapsed;
            success.Visibility = Visibility.Collapsed;
            questionmark.Visibility = Visibility.Collapsed;

            // Matching is exact and case-sensitive; error and unknown share the question mark, and
            // any other string leaves all six glyphs collapsed.
            switch (State)
            {
                case "success":
                    success.Visibility = Visibility.Visible;
                    break;
                case "failed":
                    failed.Visibility = Visibility.Visible;
                    break;
                case "error":
                case "unknown":
                    questionmark.Visibility = Visibility.Visible;
                    break;
            }
        }
    }
}
