/*
 * Shows the firmware-update failure message. The fixed texts are set on every call. The
 * device-name and version lines change only when a sync is supplied; otherwise they keep their
 * earlier content.
 */
using System.Windows;

namespace GUI
{
    public partial class FirmwareUpdateFailedView : View
    {
        private string _deviceName = "";
        private string _fwVersion = "";

        public FirmwareUpdateFailedView()
        {
            InitializeComponent();
        }

        public override void Update(Synchronization currentSync)
        {
            if (currentSync != null)
            {
                _deviceName = currentSync.DeviceName;
                _fwVersion = currentSync.FirmwareVersion;
            }

            textBlockFailed.Text = Localization.GetString("FW_UPDATE_FAILED");
            textBlock2.Text = Localization.GetString("FW_UPDATE_FAILED_TEXT2");

            if (currentSync != null)
            {
                textBlock1.Text = string.Format(Localization.GetString("FW_UPDATE_FAILED_TEXT1"), _deviceName);
                textBlockVersion.Text = string.Format(Localization.GetString("FWUPDATE_VERSION"), _deviceName);
                // The version suffix is added only when the sync reported a non-empty firmware
                // version; otherwise the line holds just the device-name text.
                if (!string.IsNullOrEmpty(_fwVersion))
                {
                    textBlockVersion.Text += " - ";
                    textBlockVersion.Text += string.Format(Localization.GetString("FW_VERSION"), _fwVersion);
                }
            }
        }
    }
}
