/*
 * Shows the cards deregistered during a reclaim run. For each result, the tray calls
 * ReclaimedCard, which moves the previously shown card into the grid, updates the success and
 * error counts, and fills the detail labels with the newest card. The grid is bound to the deleted
 * collection, so adding to it adds a row. Closing the window tells the tray to stop the reclaim.
 */
using PelbeLia;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace ZALDETOR
{
    /// <summary>
    /// Interaction logic for ReclaimWnd.xaml
    /// </summary>
    public partial class ReclaimWnd : Window
    {
        /// <summary>
        /// Holds the rows for cards already moved out of the detail labels. The grid is bound to
        /// this instance in the constructor.
        /// </summary>
        ObservableCollection<DeletedCard> deleted = new ObservableCollection<DeletedCard>();
        private bool isOpen = false;
        /// <summary>
        /// counter counts every result received, and errcounter counts those whose State is not
        /// "success".
        /// </summary>
        private int counter;
        private int errcounter;
        private Tray tray;
        /// <summary>
        /// This starting placeholder has a null Firstname, so the first call adds nothing to the
        /// grid.
        /// </summary>
        private DeletedCard currentDc = new DeletedCard(0, "", null, null, null, null);

        public ReclaimWnd(Tray tray)
        {
            InitializeComponent();
            this.tray = tray;
            counter = 0;
            errcounter = 0;

            customerGrid.ItemsSource = deleted;
        }

        [ExcludeFromCodeCoverage]
        public ObservableCollection<DeletedCard> CustomerList
        {
            get { return deleted; }
            set { deleted = value; }
        }

        [ExcludeFromCodeCoverage]
        public bool IsOpen
        {
            get { return isOpen; }
        }

        
        /// <summary>
        /// Adds the card shown so far to the grid before showing the new one, so the newest card
        /// appears only in the labels. It returns false if any step throws.
        /// </summary>
        public bool ReclaimedCard(Reclaim reclaim)
        {
            try
            {
                // Once a real result has been shown, Firstname is at least "", because a missing
                // user is replaced below. From then on, every earlier card is added.
                if(currentDc.Firstname != null)
                {
                    deleted.Add(currentDc);
                }
                
                iconState.ChangeState(reclaim.State);

                if (reclaim.State != "success")
                {
                    errcounter++;
                }
                counter++;

                // Example: after 5 results, 2 of them not "success", the text reads "3 von 5 ... 2
                // Fehlerhaft."
                int success = counter - errcounter;
                result.Content = success.ToString() + " von " + counter.ToString() + " Karten erfolgreich deregistriert. " + errcounter.ToString() + " Fehlerhaft.";

                // The ID is the running count, so cards are numbered 1, 2, 3 in the order they
                // arrive.
                int customerID = counter;

                // A result without a user gets empty names, so reading the user's fields below
                // cannot hit null.
                if (reclaim.User == null)
                {
                    reclaim.User = new User()
                    {
                        Title = "",
                        Firstname = "",
                        Lastname = "",
                        Addendum = "",
                        Company = new Company()
                        {
                            name = ""
                        }
                    };
                }

                DeletedCard dc = new DeletedCard(customerID, reclaim.State, reclaim.User.Firstname, reclaim.User.Lastname, reclaim.User.Company.name, reclaim.Message);
                currentDc = dc;
                idlbl.Content = dc.ID;
                firstnamelbl.Content = dc.Firstname;
                lastnamelbl.Content = dc.Lastname;
                companynamelbl.Content = dc.Company;
                messagelbl.Text = dc.Message;

                // On call n the grid holds n-1 rows, so index n-2 is the row just added. On the
                // first call the grid is still empty.
                if (counter > 1)
                {
                    int index = counter -2;
                    customerGrid.ScrollIntoView(customerGrid.Items[index]);
                }
                    
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closing the window hands control back to the tray, which ends the reclaim run.
        /// </summary>
        public void Reclaim_Window_Closed(object sender, EventArgs e)
        {
            tray.StopReclaim();
        }

        [ExcludeFromCodeCoverage]
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// One grid row. StateIcon carries the reclaim state text, such as "success", and not an image.
    /// </summary>
    public class DeletedCard
    {
        public DeletedCard(int id, string state, string firstname, string lastname, string company, string message)
        {
            ID = id;
            StateIcon = state;
            Firstname = firstname;
            Lastname = lastname;
            Company = company;
            Message = message;
        }

        public int ID { get; set; }
        public string StateIcon { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Company { get; set; }
        public string Message { get; set; }
    }
}
