/*
 * Mutable record of one device sync: device identity, user, firmware version, stored move count
 * and flags for failure, firmware update, scoreboard and recovery.
 */
namespace GUI
{
    public class Synchronization
    {
        public string DeviceName { get; set; }

        public string DeviceId { get; set; }

        public User User { get; set; }

        public string FirmwareVersion { get; set; }

        public int StoredMoveCount { get; set; }

        public bool SyncFailed { get; set; }

        public bool StartFirmwareUpdate { get; set; }

        public bool ScoreboardOpened { get; set; }

        public bool RecoveryNeeded { get; set; }
    }
}
