/*
 * Shows the settings page. Update loads each option from the main app into its checkbox, localizes
 * the labels, writes the version with an optional release-notes link, and rebuilds a list with one
 * entry per device of each user. Checkbox clicks write the new value straight back to the main
 * app. A device removal goes to the main app and then reruns Update, so the list reflects the
 * removal.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace GUI
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : View
    {
        private IMainApp _mainApp;

        public SettingsView(IMainApp mainApp)
        {
            InitializeComponent();
            _mainApp = mainApp;
        }

        public override void Update(Synchronization currentSync)
        {
            buttonBack.Content = Localization.GetString("LINK_BACK");
            buttonDiagnostics.Content = Localization.GetString("DIAGNOSTICS_TITLE");
            // The settings menu title is lowercased and placed after a fixed prefix.
            label.Content = string.Format("Moveslink {0}", Localization.GetString("MAIN_MENU_SETTINGS").ToLower());

            checkBox1.Content = Localization.GetString("MAIN_MENU_OPTION_OPENMOVESCOUNT");
            checkBox1.IsChecked = _mainApp.GetOpenMovescountWhenMovesSent();

            checkBox2.Content = Localization.GetString("MAIN_MENU_OPTION_AUTOSTART");
            checkBox2.IsChecked = _mainApp.GetAutostart();

            checkBox3.Content = Localization.GetString("MAIN_MENU_OPTION_SYNC_TIME");
            checkBox3.IsChecked = _mainApp.GetSyncTime();

            // Setting Text replaces any earlier inlines, so rerunning Update does not pile up
            // release-notes links.
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            textBlockVersion.Text = String.Format("{0} {1}.{2}.{3} ",
                Localization.GetString("MOVESLINK_VERSION"), v.Major, v.Minor, v.Build);

            // The release-notes link is added only when a non-empty URL comes back.
            string releaseNotesUrl = Utils.GetReleaseNotesUrl("Moveslink2");
            if (!string.IsNullOrEmpty(releaseNotesUrl))
            {
                AddHyperlinkToTextBlock(textBlockVersion, releaseNotesUrl, Localization.GetString("RELEASE_NOTES"), null);
            }

            // The list is cleared first because Update reruns after every removal; without this,
            // device entries would repeat.
            devicePanel.Children.Clear();
            User[] users = _mainApp.GetUsers();
            foreach (User user in users)
            {
                foreach (UserDevice device in user.Devices)
                {
                    // Each entry gets the removal callback and the owner's email. An empty or null
                    // device name falls back to a fixed default label.
                    GUI.Views.UserDevice deviceView = new GUI.Views.UserDevice()
                    {
                        RemoveUserDeviceHandler = new GUI.Views.UserDevice.RemoveUserDevice(RemoveUserDevice),
                        Email = user.Email,
                        Device = string.IsNullOrEmpty(device.DeviceName) ? "Welvivia Ambit" : device.DeviceName,
                        DeviceId = device.Id,
                        LastSyncDate = device.LastSyncDate
                    };
                    devicePanel.Children.Add(deviceView);
                }
            }
        }

        /// <summary>
        /// IsChecked.Value requires a two-state checkbox, since reading Value while IsChecked is
        /// null throws.
        /// </summary>
        private void OnClickCheckBox1(object sender, RoutedEventArgs e)
        {
            _mainApp.SetOpenMovescountWhenMovesSent(checkBox1.IsChecked.Value);

        }

        private void OnClickCheckBox2(object sender, RoutedEventArgs e)
        {
            _mainApp.SetAutostart(checkBox2.IsChecked.Value);
        }

        private void OnClickCheckBox3(object sender, RoutedEventArgs e)
        {
            _mainApp.SetSyncTime(checkBox3.IsChecked.Value);
        }

        /// <summary>
        /// Called through each device entry's RemoveUserDeviceHandler. It redraws with the main
        /// app's current sync once removal returns.
        /// </summary>
        public void RemoveUserDevice(string deviceId)
        {
            _mainApp.RemoveUserDevice(deviceId);
            Update(_mainApp.CurrentSync);
        }

        /// <summary>
        /// Returns to whichever view the main app reports as previous.
        /// </summary>
        private void ButtonBackClick(object sender, RoutedEventArgs e)
        {
            _mainApp.ShowPreviousView();
        }

        private void buttonDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            _mainApp.ShowDiagnostics();
        }
    }
}
