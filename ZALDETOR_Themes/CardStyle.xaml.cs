/*
 * Shows a check-in card by mapping the ICard members onto named XAML elements: the name, message
 * and picture go straight to userName, labelmessage and userPicture. The state has no field of its
 * own. It is kept as the style of topBorder, which is one of three resources from this control,
 * and the header text in cardState is set together with that style. Reading State back compares
 * that style by reference with the resource instances, so the getter and setter depend on the same
 * resource keys.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace ZALDETOR_Themes
{
    /// <summary>
    /// Interaction logic for CardStyle.xaml
    /// </summary>
    public partial class CardStyle : UserControl, ICard
    {
        
        public CardStyle()
        {
            InitializeComponent();            
        }

        public string Username
        {
            get
            {
                return this.userName.Text;
            }
            set
            {
                this.userName.Text = value;
            }
        }

        public string Message
        {
            get
            {
                return this.labelmessage.Text;
            }
            set
            {
                this.labelmessage.Text = value;
            }
        }

        public ImageSource Image
        {
            get
            {
                return this.userPicture.Source;
            }
            set
            {
                this.userPicture.Source = value;
            }
        }

        /// <summary>
        /// Reads the state back from the top border's style. Anything other than the two
        /// styles gives Denied.
        /// </summary>
        public CheckInState State
        {
            get
            {                
                System.Windows.Style style = this.topBorder.Style;

                // Resources are looked up again on each read. A style is only recognised if it is
                // the same object as the resource, not a copy that looks the same.
                if (style == this.Resources["styleCheckIn"] as System.Windows.Style)
                    return CheckInState.Checkin;
                else if (style == this.Resources["styleCheckOut"] as System.Windows.Style)
                    return CheckInState.Checkout;
                else
                {                    
                    return CheckInState.Denied;
                }
            }
            set
            {
                // Any value outside these three cases leaves both the style and the header text
                // unchanged.
                switch (value)
                {
                    case CheckInState.Checkin:
                        this.topBorder.Style = this.Resources["styleCheckIn"] as System.Windows.Style;
                        this.cardState.Content = "CHECK-IN";
                        break;
                    case CheckInState.Checkout:
                        this.topBorder.Style = this.Resources["styleCheckOut"] as System.Windows.Style;
                        this.cardState.Content = "CHECK-OUT";
                        break;
                    case CheckInState.Denied:
                        // Denied uses its own style. The getter does not look it up and reads it
                        // as Denied through its fallback branch.
                        this.topBorder.Style = this.Resources["styleDenied"] as System.Windows.Style;
                        this.cardState.Content = "CHECK-IN GESPERRT";
                        break;
                }
            }
        }
    }
}
