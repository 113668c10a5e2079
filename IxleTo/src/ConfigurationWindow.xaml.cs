using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
    /// <summary>
    /// The connection settings window of the UI mode (App.RunViaUi): it shows one setting of
    /// SavedSettings at a time as its DataContext and keeps it as SavedSettings.Current; it closes
    /// with true to connect to it, with false on Cancel. Settings are picked by name (their full
    /// address), added, and deleted; deleting is saved at once, as App saves only the setting
    /// connected to.
    /// </summary>
    public partial class ConfigurationWindow : Window
    {
        private readonly SavedSettings m_Settings;

        public ConfigurationWindow(SavedSettings settings)
        {
            InitializeComponent();
            m_Settings = settings;
            Show(settings.Current);
        }

        private void Show(BlazeSettings settings)
        {
            if (m_Settings.Current != null)
            {
                m_Settings.Current.PropertyChanged -= SettingChanged;
            }
            m_Settings.Current = settings;
            settings.PropertyChanged += SettingChanged;
            DataContext = settings;
            SettingsBox.SelectedItem = settings.FullAddress;
            GatewayPasswordBox.Password = settings.GatewayPassword ?? "";
            ConnectButton.IsEnabled = settings.ReadyToGo;
        }

        /// <summary>
        /// ReadyToGo announces no change of its own; every setter announces its property.
        /// </summary>
        private void SettingChanged(object sender, PropertyChangedEventArgs e)
        {
            ConnectButton.IsEnabled = m_Settings.Current.ReadyToGo;
        }

        private void SettingPicked(object sender, SelectionChangedEventArgs e)
        {
            BlazeSettings picked = SettingsBox.SelectedItem is string name
                ? m_Settings.Settings.FirstOrDefault(settings => name.EqualsInvariantIgnoreCase(settings.FullAddress))
                : null;
            if (picked != null && picked != m_Settings.Current)
            {
                // Showing binds the names again, so it waits until this selection change is done.
                Dispatcher.BeginInvoke(new Action(() => Show(picked)));
            }
        }

        /// <summary>
        /// The names are the addresses, which may have been edited since the list was read.
        /// </summary>
        private void SettingsOpening(object sender, EventArgs e)
        {
            SettingsBox.GetBindingExpression(ItemsControl.ItemsSourceProperty)?.UpdateTarget();
            SettingsBox.SelectedItem = m_Settings.Current.FullAddress;
        }

        private void AddClick(object sender, RoutedEventArgs e)
        {
            BlazeSettings added = new BlazeSettings();
            ((App)Application.Current).SetDefaultsForUi(added);
            m_Settings.Settings.Add(added);
            Show(added);
        }

        private void DeleteClick(object sender, RoutedEventArgs e)
        {
            m_Settings.Settings.Remove(m_Settings.Current);
            if (m_Settings.Settings.Count == 0)
            {
                AddClick(sender, e);
            }
            else
            {
                Show(m_Settings.Settings[0]);
            }
            m_Settings.Save();
        }

        private void GatewayPasswordChanged(object sender, RoutedEventArgs e)
        {
            m_Settings.Current.GatewayPassword = GatewayPasswordBox.Password.EmptyAsNull();
        }

        private void ConnectClick(object sender, RoutedEventArgs e)
        {
            if (m_Settings.Current.ReadyToGo)
            {
                DialogResult = true;
            }
        }
    }
}
