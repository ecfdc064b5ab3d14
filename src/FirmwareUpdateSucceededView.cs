/*
 * Shows the firmware-update success message, an optional release-notes link and how many moves
 * were stored.
 */
using System.Windows;

namespace GUI
{
    public partial class FirmwareUpdateSucceededView : View
    {
        private int _storedMoveCount;
        private bool _syncFailed;
        private string _deviceName;

        public FirmwareUpdateSucceededView()
        {
            InitializeComponent();

            _chargingIndicator = progressBarCharging;
        }

        public override void Update(Synchronization currentSync)
        {
            // Values are kept in fields so that a call with a null sync re-renders with the last
            // known values.
            if (currentSync != null)
            {
                _syncFailed = currentSync.SyncFailed;
                _storedMoveCount = currentSync.StoredMoveCount;
                _deviceName = currentSync.DeviceName;
            }

            textBlockMovesStored.Inlines.Clear();
            textBlockMovesStored.Inlines.Add(Localization.GetString("FW_UPDATE_COMPLETED"));
            // A failed sync adds the restore-failed note on the same line, after a space.
            if (_syncFailed)
            {
                textBlockMovesStored.Inlines.Add(" ");
                textBlockMovesStored.Inlines.Add(Localization.GetString("FW_UPDATE_RESTORE_FAILED"));
            }
            textBlockMovesStored.Inlines.Add("\n");

            string releaseNotesUrl = Utils.GetReleaseNotesUrl(_deviceName);

            if (!string.IsNullOrEmpty(releaseNotesUrl))
            {
                AddHyperlinkToTextBlock(textBlockMovesStored, releaseNotesUrl, Localization.GetString("FWUPDATE_WHATS_NEW"), null);
            }

            textBlockMovesStored.Inlines.Add("\n\n");
            // For example, a StoredMoveCount of 3 is placed into the localized "N moves stored"
            // text.
            textBlockMovesStored.Inlines.Add(string.Format(Localization.GetString("INFO_N_MOVES_STORED"), _storedMoveCount));
        }
    }
}
