#region File language
// MovesLink2   2010-11-11
// RecoveryView.xaml.cs
#endregion

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace GUI {
    public partial class RecoveryView : View {

        /// <summary>
        /// Shows a firmware recovery screen whose layout depends on two mode flags. ShowIntro,
        /// ShowRecoveryFailed and FirmwareUpdateStarted only set those flags, and
        /// FirmwareUpdateStarted also resets the progress bar. The controls change on the next
        /// Update call, which also refills every localized text. The continue button asks the main
        /// app to start the firmware update, and ShowFirmwareUpdateProgress writes progress
        /// straight into the bar.
        /// </summary>
        private IMainApp _mainApp;
        private bool _showIntro;
        private bool _recoveryFailed;

        /// <summary>
        /// These values are kept between Update calls, so a null synchronization reuses the last
        /// known device name and firmware version. Both stay empty until the first non-null one
        /// arrives.
        /// </summary>
        private string _deviceName = "";
        private string _fwVersion  = "";

        public RecoveryView(IMainApp mainApp) {
            this.InitializeComponent();
            _mainApp = mainApp;
            _showIntro = false;
            _recoveryFailed = false;
        }

        /// <summary>
        /// This leaves _recoveryFailed as it is, but Update still shows the intro because it tests
        /// _showIntro first.
        /// </summary>
        public void ShowIntro() {
            _showIntro = true;
        }

        public void ShowRecoveryFailed() {
            _showIntro = false;
            _recoveryFailed = true;
        }

        public void FirmwareUpdateStarted() {
            _showIntro = false;
            _recoveryFailed = false;
            progressBarUpdateStatus.Value = 0.0;
        }

        /// <summary>
        /// This sets the bar directly without waiting for Update, and FirmwareUpdateStarted resets
        /// it to 0.
        /// </summary>
        public void ShowFirmwareUpdateProgress(int progress) {
            progressBarUpdateStatus.Value = progress;
        }

        public override void Update(Synchronization currentSync) {
            if (currentSync != null) {
                _deviceName = currentSync.DeviceName;
                _fwVersion = currentSync.FirmwareVersion;
            }
            
            textBlockVersion.Text = String.Format(Localization.GetString("FWUPDATE_VERSION"), _deviceName);
            // The version suffix is added only when a firmware version is known; otherwise the
            // text holds just the formatted device name.
            if (!String.IsNullOrEmpty(_fwVersion)) {
                textBlockVersion.Text += " - ";
                textBlockVersion.Text += String.Format(Localization.GetString("FW_VERSION"), _fwVersion);
            }

            textBlock2.Text = Localization.GetString("FW_RECOVERY_AVAILABLE_NOTE");
            if (!_recoveryFailed) {
                textBlockRecoveryNeeded.Text = Localization.GetString("FW_RECOVERY_NEEDED");
            }
            else {
                textBlockRecoveryNeeded.Text = Localization.GetString("FW_RECOVERY_FAILED");
            }
            buttonUpdate.Content = Localization.GetString("UPDATEWITHOUTSAVE_BUTTON_CONTINUE");

            // The branch order sets precedence: intro first, then failure, and otherwise an update
            // in progress with the bar visible.
            if (_showIntro) {
                progressBarUpdateStatus.Visibility = Visibility.Hidden;
                blockUpdate.Visibility = Visibility.Visible;
                buttonUpdate.IsEnabled = true;

                textBlockHyperlink.Visibility = Visibility.Hidden;
            }
            else if (_recoveryFailed) {
                textBlockHyperlink.Visibility = Visibility.Visible;

                progressBarUpdateStatus.Visibility = Visibility.Hidden;
                blockUpdate.Visibility = Visibility.Hidden;

                textBlock2.Visibility = Visibility.Hidden;
            }
            else {
                progressBarUpdateStatus.Visibility = Visibility.Visible;
                blockUpdate.Visibility = Visibility.Hidden;

                textBlockHyperlink.Visibility = Visibility.Hidden;
            }
        }
        
        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            // This opens the link's absolute URI with the shell's default handler, and marking the
            // event handled stops further navigation processing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void ButtonUpdateClick(object sender, RoutedEventArgs e) {
            _mainApp.StartFirmwareUpdate(true);
        }
    }
}
