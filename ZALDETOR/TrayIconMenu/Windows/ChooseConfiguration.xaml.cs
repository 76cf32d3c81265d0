/*
 * Dialog that lists configurations by name and, on OK, maps the chosen name back to its
 * Configuration object. Callers assign Configurations, which fills the bound ConfigurationNames
 * list, may preselect an entry through SelectedConfig, and read SelectedConfig after the dialog
 * returns true.
 */
using PelbeLia;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace ZALDETOR.TrayIconMenu.Windows
{
    /// <summary>
    /// Interaction logic for ChooseConfiguration.xaml
    /// </summary>
    public partial class ChooseConfiguration : Window
    {
        private Configuration selectedConf;

        public Configuration SelectedConfig
        {
            get { return selectedConf; }
            set
            {
                try
                {
                    // Any exception from changing the list selection is swallowed, but the backing
                    // field is already set by then, so SelectedConfig still returns the new value.
                    this.selectedConf = value;
                    // The list holds the configurations' names.
                    this.konfList.SelectedItem = value?.Name;
                }
                catch { }
            }
        }

        private Configuration[] configurations;

        public Configuration[] Configurations
        {
            get { return configurations; }
            set
            {
                // A null array makes the foreach below throw NullReferenceException after the
                // field is set, and an empty array yields an empty names list.
                this.configurations = value;
                List<string> list = new List<string>();
                foreach (Configuration kfg in configurations)
                {
                    list.Add(kfg.Name);
                }
                // A fresh list is assigned each time, so the dependency property sees a new value
                // and bindings refresh.
                this.ConfigurationNames = list;
            }
        }

        public ChooseConfiguration()
        {
            InitializeComponent();
        }        

        #region Dependency Properties
        
        public static readonly DependencyProperty ConfigurationNamesProperty =
           DependencyProperty.Register("ConfigurationNames", typeof(List<string>), typeof(ChooseConfiguration),
               new PropertyMetadata(null));

        [ExcludeFromCodeCoverage]
        public List<string> ConfigurationNames
       {
            get { return (List<string>)GetValue(ConfigurationNamesProperty); }
            set { SetValue(ConfigurationNamesProperty, value); }
        }
        #endregion

        /// <summary>
        /// With several configurations sharing a name, the last one in the array wins; without a
        /// selection the dialog closes without a result, so nothing is sent.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public void okBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.konfList.Items.Count > 0 && this.konfList.SelectedItem != null)
            {
                foreach (var o in Configurations)
                {
                    // If no name matches, SelectedConfig keeps whatever it held before, yet
                    // DialogResult is still set to true.
                    if (o.Name == this.konfList.SelectedItem.ToString())
                    {
                        SelectedConfig = o;
                    }
                }
                DialogResult = true;
            }
            Close();            
        }
    }
}
