using System.Windows;

namespace IxleTo
{
    /// <summary>
    /// The connection settings window of the UI mode (App.RunViaUi): it edits
    /// SavedSettings.Current and closes with true to connect. For now it shows only the computer.
    /// </summary>
    public partial class ConfigurationWindow : Window
    {
        public ConfigurationWindow(SavedSettings settings)
        {
            InitializeComponent();
            DataContext = settings;
        }

        private void ConnectButton(object sender, RoutedEventArgs e)
        {
            if (((SavedSettings)DataContext).Current.ReadyToGo)
            {
                DialogResult = true;
            }
        }
    }
}
