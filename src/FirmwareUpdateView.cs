/*
 * Shows a firmware update in two modes: an intro with an update button, or a progress bar.
 * ShowIntro selects the intro and FirmwareUpdateStarted switches to progress, but neither redraws,
 * so Update must follow each. ShowFirmwareUpdateProgress sets the bar directly. Device name and
 * version are cached from the last non-null sync, so Update can run without one.
 */
using System;
using System.Windows;
using System.Windows.Navigation;

namespace GUI
{
    public partial class FirmwareUpdateView : View
    {
        private IMainApp _mainApp;
        private bool _showIntro;
        /// <summary>
        /// Passed on to ShowFirmwareUpdateConfirmation and used to set the mandatory label's
        /// visibility.
        /// </summary>
        private bool _force;
        private string _deviceName = "";
        private string _fwVersion = "";
        private bool _moveslinkUpdateRequired;

        public FirmwareUpdateView(IMainApp mainApp)
        {
            InitializeComponent();

            _mainApp = mainApp;

            _showIntro = false;
        }

        public void ShowIntro(bool force, bool moveslinkUpdateRequired)
        {
            _showIntro = true;
            _force = force;
            _moveslinkUpdateRequired = moveslinkUpdateRequired;
        }

        public void FirmwareUpdateStarted()
        {
            _showIntro = false;
            // Clearing this flag keeps the app-update link from reappearing once the firmware
            // update is running.
            _moveslinkUpdateRequired = false;
            progressBarUpdateStatus.Value = 0;
        }

        public void ShowFirmwareUpdateProgress(int progress)
        {
            // Sets the bar value directly; the bar is only visible after Update runs outside intro
            // mode.
            progressBarUpdateStatus.Value = progress;
        }

        public override void Update(Synchronization currentSync)
        {
            if (currentSync != null)
            {
                _deviceName = currentSync.DeviceName;
                _fwVersion = currentSync.FirmwareVersion;
            }

            textBlockVersion.Text = string.Format(Localization.GetString("FWUPDATE_VERSION"), _deviceName);
            if (!String.IsNullOrEmpty(_fwVersion))
            {
                textBlockVersion.Text += " - ";
                textBlockVersion.Text += string.Format(Localization.GetString("FW_VERSION"), _fwVersion);
            }

            textBlockDoNotRemoveDevice.Text = Localization.GetString("TRANSFER_INFO_DONT_REMOVE_DEVICE");

            textBlockWhatsNew.Inlines.Clear();
            string releaseNotesUrl = Utils.GetReleaseNotesUrl(_deviceName);

            if (!string.IsNullOrEmpty(releaseNotesUrl))
            {
                AddHyperlinkToTextBlock(textBlockWhatsNew, releaseNotesUrl, Localization.GetString("FWUPDATE_WHATS_NEW"), null);
            }

            textBlockMandatoryUpdate.Text = Localization.GetString("FW_UPDATE_MANDATORY") + ":";
            // The label is hidden when _force is true and visible when it is false.
            textBlockMandatoryUpdate.Visibility = (_force ? Visibility.Hidden : Visibility.Visible);

            buttonUpdate.Content = Localization.GetString("UPDATEWITHOUTSAVE_BUTTON_CONTINUE");

            // Collapsed first so that it reappears only when the intro is shown and an app update
            // is required.
            blockUpdateMoveslink.Visibility = Visibility.Collapsed;

            if (_showIntro)
            {
                progressBarUpdateStatus.Visibility = Visibility.Collapsed;
                textBlockWhatsNew.Visibility = Visibility.Visible;
                blockUpdate.Visibility = Visibility.Visible;
                buttonUpdate.IsEnabled = true;

                if (_moveslinkUpdateRequired)
                {
                    textBlockMoveslinkUpdate.Inlines.Clear();
                    textBlockMoveslinkUpdate.Inlines.Add(string.Format(Localization.GetString("ESW_MOVESLINK_UPDATE_NOTIFICATION"), _deviceName));
                    textBlockMoveslinkUpdate.Inlines.Add("\n");
                    AddHyperlinkToTextBlock(textBlockMoveslinkUpdate, null, Localization.GetString("RESTART_NOTIFICATION"), UpdateApp);
                    textBlockMoveslinkUpdate.Inlines.Add("\n");
                    blockUpdateMoveslink.Visibility = Visibility.Visible;
                    // The firmware update cannot be started from the intro until the app itself
                    // has been updated.
                    buttonUpdate.IsEnabled = false;
                }
            }
            else
            {
                progressBarUpdateStatus.Visibility = Visibility.Visible;
                textBlockWhatsNew.Visibility = Visibility.Collapsed;
                blockUpdate.Visibility = Visibility.Collapsed;
            }
        }

        private void ButtonUpdateClick(object sender, RoutedEventArgs e)
        {
            _mainApp.ShowFirmwareUpdateConfirmation(_force);
        }

        protected void UpdateApp(object sender, RequestNavigateEventArgs e)
        {
            textBlockMoveslinkUpdate.Inlines.Clear();
            textBlockMoveslinkUpdate.Inlines.Add(Localization.GetString("UPDATING"));

            _mainApp.StartMoveslinkUpdate();
        }
    }
}
