/*
 * Builds a diagnostics page from localized texts, including the app version, a help link for a
 * missing e-mail and an optional release-notes link. Its back, send-logs and device-removal
 * actions are forwarded to IMainApp.
 */
using System;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GUI
{
    /// <summary>
    /// Interaction logic for DiagnosticsView.xaml
    /// </summary>
    public partial class DiagnosticsView : View
    {
        private IMainApp _mainApp;

        public override void Update(Synchronization currentSync)
        {
            base.Update(currentSync);
        }

        public DiagnosticsView(IMainApp mainApp)
        {
            InitializeComponent();

            _mainApp = mainApp;

            // texts
            buttonBack.Content = Localization.GetString("LINK_BACK");
            // The localized title is lowercased after the product name.
            label.Content = string.Format("Moveslink {0}", Localization.GetString("DIAGNOSTICS_TITLE").ToLower());

            Version moveslinkVersion = Assembly.GetExecutingAssembly().GetName().Version;
            textBlockNotification.Text = Localization.GetString("DIAGNOSTICS_INSTRUCTIONS");
            textBlockVersion.Text = string.Format("{0} {1}.{2}.{3} ",
                Localization.GetString("MOVESLINK_VERSION"), 
                moveslinkVersion.Major, 
                moveslinkVersion.Minor,
                moveslinkVersion.Build
                );
            textBlockErrorMessage.Text = Localization.GetString("DIAGNOSTIC_NOEMAIL_FOUND_MESSAGE1");
            // A null handler makes View use its default handler, which opens the link address
            // outside the app.
            AddHyperlinkToTextBlock(textBlockErrorMessage, 
                                    "http://www.sportsportal.example/connect/syncmac/device", 
                                    Localization.GetString("DIAGNOSTIC_NOEMAIL_FOUND_MESSAGE2"), 
                                    null);
			var releasenotesUrl = Utils.GetReleaseNotesUrl("Moveslink2");
            // The release-notes link is added only when a non-empty URL comes back.
            if (!String.IsNullOrEmpty(releasenotesUrl))
            {
                AddHyperlinkToTextBlock(textBlockVersion, releasenotesUrl, Localization.GetString("RELEASE_NOTES"), null);
            }
            buttonSendLogs.Content = Localization.GetString("DIAGNOSTICS_BUTTON_TITLE");
        }

        /// <summary>
        /// The signature matches the UserDevice.RemoveUserDevice delegate. After removing the
        /// device, the view refreshes from the current sync.
        /// </summary>
        public void RemoveUserDevice(string deviceId)
        {
            _mainApp.RemoveUserDevice(deviceId);
            Update(_mainApp.CurrentSync);
        }

        private void ButtonBackClick(object sender, RoutedEventArgs e)
        {
            _mainApp.ShowPreviousView();
        }

        private void buttonSendLogs_Click(object sender, RoutedEventArgs e)
        {
            _mainApp.SendLogs();
        }
    }
}
