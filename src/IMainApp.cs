/*
 * Defines the contract an application object fulfils towards the views and the native-layer
 * bridge. It exposes the sync, update-check and settings objects, methods the views call to change
 * preferences, start syncs or updates and switch views, and handlers that MoveslinkBll forwards
 * native callbacks to. Three internal enums give names to fixed integer codes for sync results,
 * firmware update results and recovery steps.
 */
using System.Xml.Serialization;

namespace GUI
{
    public interface IMainApp
    {
        #region Read/write access to member fields and properties
        Synchronization CurrentSync         { get; }
        UpdateCheck UpdateChk               { get; }
        Settings MoveslinkSettings          { get; }
        #endregion

        #region Public access methods called by front end
        void SetLanguage(string language);
        void SetOpenMovescountWhenMovesSent(bool value);
        void SetAutostart(bool value);
        void SetSyncTime(bool value);

        bool GetOpenMovescountWhenMovesSent();
        bool GetAutostart();
        bool GetSyncTime();

        User[] GetUsers();

        bool FirmwareUpdateRequiresMC();

        void ShowInstructions(bool checkPendingMoves);
        void ShowUpdateAvailable();
        void ShowUpdateProgress(int percent);
        void ShowSettings();
        void ShowDiagnostics();
        void ShowPreviousView();

        void ClearUserDevices();

        void StartSyncWithEmailAddress(string email, string userKey);
        /// <summary>
        /// The optional parameter defaults to false, so StartSync() and StartSync(false) are the
        /// same call; the default value is compiled into each caller, not looked up at run time.
        /// </summary>
        void StartSync(bool allowedDeviceWasFound = false);
        void StartSgeeSync();
        void StartFirmwareUpdate(bool force);
  
        void ShowFirmwareUpdateConfirmation(bool force);
        void ShowEmailAddressView();
        void ShowFirmwareUpdateIntro (bool force);
        int GetCharging();
        int GetPendingMoveCount();
        string GetScoreboardUrl();
        void RemoveUserDevice(string deviceId);
        void StartMoveslinkUpdate();

        void WriteToLog(string logText);
        bool SendLogs();

        void ShowConnectToMovescount();
        #endregion

        #region Handlers for callbacks from BLL
        /// <summary>
        /// Every handler here is called from MoveslinkBll with native char pointers already turned
        /// into managed strings and numeric codes passed on as plain ints.
        /// </summary>
        void HandleUserRequested(string deviceId);
        void HandleDeviceConnectingSoon(string deviceName);
        void HandleDeviceConnected(string deviceName, string deviceId, string fwVersion);
        void HandleDeviceDisconnected();
        void HandleFirmwareUpdateNeeded(string deviceName, string deviceId);
        void HandleFirmwareUpdateProgress(int progress);
        /// <summary>
        /// errorCode is the raw native int, not a FirmwareUpdateResultCodes value; any cast to that
        /// enum is left to the implementer.
        /// </summary>
        void HandleFirmwareUpdateFinished(int errorCode);
        void HandleTransferStepCompleted(int step, int errorCode, int moveCount);
        void HandleTransferStepProgress(int percent);
        void HandleSettingsChangedInServer();
        void HandleServerIsDown();
        void HandleRecoveryStep(string serial, int step);
        #endregion
    }

    /// <summary>
    /// Each member has an explicit value so an int can be cast straight to the enum; renumbering a
    /// member changes which name a given int maps to.
    /// </summary>
    internal enum SyncResultCodes
    {
        Ok = 0,
        NotAuthorized = 1,
        Error = 2,
        DeviceLost = 3,
        DeviceNotConnected = 4,
        ServiceNotAvailable = 5
    }

    internal enum FirmwareUpdateResultCodes
    {
        Ok = 0,
        NoDeviceConnected = 1,
        NoUpdateAvailable = 2,
        FailedToBackupSettings = 3,
        FailedToDownloadFromMovescount = 4,
        FailedToSetProgramMode = 5,
        FailedToProgramDevice = 6,
        FailedToRestoreSettings = 7
    }

    /// <summary>
    /// Invalid is 0, which is also default(RecoverySteps), so an unset field or a cast of 0 reads
    /// as Invalid.
    /// </summary>
    internal enum RecoverySteps
    {
        Invalid = 0,
        Reset = 1,
        Forced = 2,
        ForcedNoRestore = 3,
        ConctactCenter = 4
    }
}
