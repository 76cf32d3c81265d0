using System.Collections.Generic;
using System.Windows;

namespace ZALDETOR.TrayIconMenu.Windows
{
    /// <summary>
    /// Interaction logic for SelectCardReader.xaml
    /// </summary>
    public partial class SelectCardReader : Window
    {
        private List<string> readers;
        private string selectedReader = "";

        /// <summary>
        /// Lists the readers the service allows; the inactive ones are shown but cannot be chosen.
        /// </summary>
        public SelectCardReader(List<string> readers, List<string> inactiveReaders)
        {
            InitializeComponent();

            this.readers = readers;
            readerList.ItemsSource = readers;
            inactiveReaderList.ItemsSource = inactiveReaders;
        }

        public List<string> Readers
        {
            get { return readers; }
        }

        /// <summary>
        /// The chosen reader, or "" when the window was closed without a choice.
        /// </summary>
        public string SelectedReader
        {
            get { return selectedReader; }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            if (readerList.SelectedItem != null)
            {
                selectedReader = readerList.SelectedItem.ToString();
                DialogResult = true;
            }
        }
    }
}
