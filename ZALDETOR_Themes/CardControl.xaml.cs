/*
 * Fills the card element defaultCard (an ICard) from one Authorize result. The result's State and
 * Type pick the check-in state, its User gives the name, company and photo, and its Message gives
 * the text under them. The photo arrives as Base64 and is decoded into a WPF bitmap.
 */
using PelbeLia;
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZALDETOR_Themes
{
    /// <summary>
    /// Interaktionslogik für CardControl.xaml
    /// </summary>
    public partial class CardControl : UserControl
    {
        private Authorize authorize;
        
        public CardControl()
        {
            InitializeComponent();
        }

        public void Authorization(Authorize authorize)
        {
            this.authorize = authorize;

            User user = this.authorize.User;

            // If card is null nothing is shown and only the stored authorize changes.
            ICard card = defaultCard;
            // Denied is the fallback. Any state other than "granted" (compared in lower case), or
            // a granted result whose type is neither "checkin" nor "checkout", leaves it Denied.
            CheckInState state = CheckInState.Denied;

            

            if (this.authorize.State.ToLower() == "granted")
            {
                if (this.authorize.Type.ToLower() == "checkin")
                {
                    state = CheckInState.Checkin;
                } else if (this.authorize.Type.ToLower() == "checkout")
                {
                    state = CheckInState.Checkout;
                }
            } else if (this.authorize.State == "error")
            {
                state = CheckInState.Denied;
            }

            if (card != null)
            {
                // Cleared first so a message from the previous card does not remain when this
                // result has none.
                card.Message = "";
                card.State = state;
                if (user == null)
                {
                    card.Username = "";
                }
                else
                {
                    if (!string.IsNullOrEmpty(user.Title))
                    {
                        user.Title = user.Title + " ";
                    }

                    if (!string.IsNullOrEmpty(user.Addendum))
                    {
                        user.Addendum = user.Addendum + " ";
                    }

                    // For example, title "Dr", no addendum, first name "A" and last name "B" give
                    // "Dr A B".
                    card.Username = user.Title + user.Addendum + user.Firstname + " " + user.Lastname;

                    if (user.Company != null)
                    {
                        // The company name goes on its own line above the person's name.
                        card.Username = user.Company.name + Environment.NewLine + card.Username;
                    }

                    if (user.Image != null)
                    {
                        // Convert.FromBase64String throws FormatException on text that is not
                        // valid Base64, and nothing here catches it.
                        card.Image = ConvertBase64ToImage(user.Image.Data);
                    }
                }

                if (authorize.Message != null)
                {
                    card.Message = this.authorize.Message;
                }
            }
        }

        private ImageSource ConvertBase64ToImage(string b64string)
        {
            byte[] imageBytes = Convert.FromBase64String(b64string);
            BitmapImage bitmap = new BitmapImage();

            // StreamSource is only read between BeginInit and EndInit, so the stream has to be set
            // inside that pair.
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(imageBytes);
            bitmap.EndInit();

            return bitmap;
        }
    }
}
