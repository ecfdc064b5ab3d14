/*
 * Bridges the managed front end to the native BLLWrapper library through cdecl P/Invoke in both
 * directions. The constructor wraps the class's own handler methods in delegates, keeps them in
 * fields and hands all fourteen to the native init with a server number and three paths, so init
 * runs once per instance before any other member can be used. Native code then calls the handlers,
 * which turn char pointers into strings and forward to the IMainApp given at construction. The
 * remaining public methods forward the other way, copying string arguments into unmanaged memory
 * before each native call, and Deinitialize calls deinit.
 */
using System;
using System.Runtime.InteropServices;
using System.Deployment.Application;
using System.Windows;

namespace GUI
{
    class MoveslinkBll
    {
        /// <summary>
        /// Cdecl here must match the convention native code uses when it calls back; each IntPtr
        /// argument in these delegate types is a native char pointer that the handlers read as ANSI
        /// text.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DeviceConnectingSoonCallback(IntPtr deviceName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DeviceConnectedCallback(IntPtr deviceName, IntPtr deviceId, IntPtr firmwareVersion);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DeviceDisconnectedCallback();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PendingMoveSentCallback();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PendingMoveSendingFinishedCallback(int errorCode, int moveCount);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void FirmwareUpdateNeededCallback(IntPtr deviceName, IntPtr deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void FirmwareUpdateProgressCallback(int percent);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void FirmwareUpdateFinishedCallback(int errorCode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void TransferStepCompletedCallback(int step, int errorCode, int moveCount);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void TransferStepProgressCallback(int percent);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void UserRequestedCallback(IntPtr deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void SettingsChangedInServerCallback();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ServerIsDownCallback();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void RecoveryStepCallback(IntPtr serial, int step);

        /// <summary>
        /// Arguments are positional: the server number, three UTF-16 path pointers, then fourteen
        /// callbacks whose order must match the native signature exactly, since only position links
        /// each delegate to its native slot.
        /// </summary>
        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void init(int server, IntPtr configPath, IntPtr dataPath, IntPtr tempPath, DeviceConnectingSoonCallback deviceConnectingSoonCallback, DeviceConnectedCallback deviceConnectedCallback,
                                       DeviceDisconnectedCallback deviceDisconnectedCallback, PendingMoveSentCallback pendingMoveSentCallback, PendingMoveSendingFinishedCallback pendingMoveSendingFinishedCallback,
                                       FirmwareUpdateNeededCallback firmwareUpdateNeededCallback, FirmwareUpdateProgressCallback firmwareUpdateProgressCallback, FirmwareUpdateFinishedCallback firmwareUpdateFinishedCallback,
                                       TransferStepCompletedCallback transferStepCompletedCallback, TransferStepProgressCallback transferStepProgressCallback, UserRequestedCallback userRequestedCallback,
                                       SettingsChangedInServerCallback settingsChangedInServerCallback, ServerIsDownCallback serverIsDownCallback, RecoveryStepCallback recoveryStepCallback);

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void deinit();

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void syncDevice();

        /// <summary>
        /// MarshalAs I1 sends the bool as a single byte instead of the default four-byte BOOL.
        /// </summary>
        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void updateFirmware([MarshalAs(UnmanagedType.I1)]bool force);

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int getPendingMoveCount();

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setEmailAddress(IntPtr emailAddress);

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int getDeviceCharging();

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool firmwareUpdateRequiresMC();

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setSyncDeviceTime([MarshalAs(UnmanagedType.I1)]bool sync);

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setUser(IntPtr emailAddress, IntPtr userKey);

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void checkSettingsChangedInServer(IntPtr deviceId, IntPtr emailAddress, IntPtr userKey);

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void checkServerStatus();

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void writeToLog (IntPtr logText);

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool recoveryCheck();

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int downloadSgee();

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool sendLogs();

        [DllImport("BLLWrapper", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void setVersionNumber (IntPtr versionNumber);


        /// <summary>
        /// Receiver of every forwarded callback; set once in the constructor.
        /// </summary>
        private IMainApp _mainApp = null;
        /// <summary>
        /// Each delegate is kept in a field for the life of the object because native code holds
        /// only a function pointer to it; without a managed reference the garbage collector could
        /// collect the delegate and later callbacks would land on a released thunk.
        /// </summary>
        private DeviceConnectingSoonCallback _deviceConnectingSoonCallback = null;
        private DeviceConnectedCallback _deviceConnectedCallback = null;
        private DeviceDisconnectedCallback _deviceDisconnectedCallback = null;
        private PendingMoveSentCallback _pendingMoveSentCallback = null;
        private PendingMoveSendingFinishedCallback _pendingMoveSendingFinishedCallback = null;
        private FirmwareUpdateNeededCallback _firmwareUpdateNeededCallback = null;
        private FirmwareUpdateProgressCallback _firmwareUpdateProgressCallback = null;
        private FirmwareUpdateFinishedCallback _firmwareUpdateFinishedCallback = null;
        private TransferStepCompletedCallback _transferStepCompletedCallback = null;
        private TransferStepProgressCallback _transferStepProgressCallback = null;
        private UserRequestedCallback _userRequestedCallback = null;
        private SettingsChangedInServerCallback _settingsChangedInServerCallback = null;
        private ServerIsDownCallback _serverIsDownCallback = null;
        private RecoveryStepCallback _recoveryStepCallback = null;

        /// <summary>
        /// server is passed to native init as its underlying int value; the caller's dataPath goes
        /// to init's configPath parameter, not to its dataPath.
        /// </summary>
        public MoveslinkBll(IMainApp mainApp, string dataPath, SettingsData.ServerEnum server)
        {
            _mainApp = mainApp;
            _deviceConnectingSoonCallback = new DeviceConnectingSoonCallback(DeviceConnectingSoonHandler);
            _deviceConnectedCallback = new DeviceConnectedCallback(DeviceConnectedHandler);
            _deviceDisconnectedCallback = new DeviceDisconnectedCallback(DeviceDisconnectedHandler);
            _pendingMoveSentCallback = new PendingMoveSentCallback(PendingMoveSentHandler);
            _pendingMoveSendingFinishedCallback = new PendingMoveSendingFinishedCallback(PendingMoveSendingFinishedHandler);
            _firmwareUpdateNeededCallback = new FirmwareUpdateNeededCallback(FirmwareUpdateNeededHandler);
            _firmwareUpdateProgressCallback = new FirmwareUpdateProgressCallback(FirmwareUpdateProgressHandler);
            _firmwareUpdateFinishedCallback = new FirmwareUpdateFinishedCallback(FirmwareUpdateFinishedHandler);
            _transferStepCompletedCallback = new TransferStepCompletedCallback(TransferStepCompletedHandler);
            _transferStepProgressCallback = new TransferStepProgressCallback(TransferStepProgressHandler);
            _userRequestedCallback = new UserRequestedCallback(UserRequestedHandler);
            _settingsChangedInServerCallback = new SettingsChangedInServerCallback(SettingsChangedInServerHandler);
            _serverIsDownCallback = new ServerIsDownCallback(ServerIsDownHandler);
            _recoveryStepCallback = new RecoveryStepCallback(RecoveryStepHandler);

            string dataDirPath;
            // Under ClickOnce deployment the deployment's data directory is used; otherwise ".",
            // which resolves against the process working directory rather than the executable's
            // folder.
            if (ApplicationDeployment.IsNetworkDeployed)
                dataDirPath = ApplicationDeployment.CurrentDeployment.DataDirectory;
            else
                dataDirPath = @".";

            // The temp path is the working directory in both deployment cases.
            string tempDirPath = @".";

            // By position the caller's dataPath becomes configPath, dataDirPath becomes dataPath
            // and tempDirPath becomes tempPath; all three are copied as UTF-16 with
            // StringToHGlobalUni, while the other string calls in this class use ANSI.
            init((int)server, Marshal.StringToHGlobalUni(dataPath), Marshal.StringToHGlobalUni(dataDirPath), Marshal.StringToHGlobalUni(tempDirPath),
                 _deviceConnectingSoonCallback, _deviceConnectedCallback, _deviceDisconnectedCallback,
                 _pendingMoveSentCallback, _pendingMoveSendingFinishedCallback,
                 _firmwareUpdateNeededCallback, _firmwareUpdateProgressCallback, _firmwareUpdateFinishedCallback,
                 _transferStepCompletedCallback, _transferStepProgressCallback,
                 _userRequestedCallback, _settingsChangedInServerCallback, _serverIsDownCallback,  _recoveryStepCallback);
        }

        /// <summary>
        /// Counterpart to the init call made in the constructor.
        /// </summary>
        public void Deinitialize() 
        {
            deinit();
        }

        /// <summary>
        /// PtrToStringAnsi copies bytes up to the first null byte; a null pointer yields a null
        /// string, which is passed on as is.
        /// </summary>
        public void UserRequestedHandler(IntPtr deviceId)
        {
            _mainApp.HandleUserRequested(Marshal.PtrToStringAnsi(deviceId));
        }

        public void SettingsChangedInServerHandler()
        {
            _mainApp.HandleSettingsChangedInServer();
        }

        public void DeviceConnectingSoonHandler(IntPtr deviceName)
        {
            _mainApp.HandleDeviceConnectingSoon(Marshal.PtrToStringAnsi(deviceName));
        }

        public void DeviceConnectedHandler(IntPtr deviceName, IntPtr deviceId, IntPtr firmwareVersion)
        {
            // The three pointers are converted in the native order name, id, firmware version and
            // passed to the same positions.
            _mainApp.HandleDeviceConnected(Marshal.PtrToStringAnsi(deviceName), Marshal.PtrToStringAnsi(deviceId), Marshal.PtrToStringAnsi(firmwareVersion));
        }

        public void DeviceDisconnectedHandler()
        {
            _mainApp.HandleDeviceDisconnected();
        }

        public void PendingMoveSentHandler()
        {
        }

        public void PendingMoveSendingFinishedHandler(int errorCode, int moveCount)
        {
        }

        public void FirmwareUpdateNeededHandler(IntPtr deviceName, IntPtr deviceId)
        {
            _mainApp.HandleFirmwareUpdateNeeded(Marshal.PtrToStringAnsi(deviceName), Marshal.PtrToStringAnsi(deviceId));
        }

        public void FirmwareUpdateProgressHandler(int percent)
        {
            _mainApp.HandleFirmwareUpdateProgress(percent);
        }

        public void FirmwareUpdateFinishedHandler(int errorCode)
        {
            _mainApp.HandleFirmwareUpdateFinished(errorCode);
        }

        /// <summary>
        /// step, errorCode and moveCount pass through unchanged; no range check or mapping to an
        /// enum happens here.
        /// </summary>
        public void TransferStepCompletedHandler (int step, int errorCode, int moveCount)
        {
            _mainApp.HandleTransferStepCompleted(step, errorCode, moveCount);
        }

        public void TransferStepProgressHandler (int percent)
        {
            _mainApp.HandleTransferStepProgress(percent);
        }

        public void ServerIsDownHandler()
        {
            _mainApp.HandleServerIsDown();
        }

        /// <summary>
        /// Only serial is converted; step stays a plain int and is not checked against
        /// RecoverySteps here.
        /// </summary>
        public void RecoveryStepHandler(IntPtr serial, int step)
        {
            _mainApp.HandleRecoveryStep(Marshal.PtrToStringAnsi(serial), step);
        }

        /// <summary>
        /// Returns nothing, so the caller learns how the sync goes only through the registered
        /// callbacks or later queries.
        /// </summary>
        public void SyncDevice()
        {
            syncDevice();
        }

        /// <summary>
        /// force crosses as a one-byte bool per the I1 attribute on updateFirmware.
        /// </summary>
        public void UpdateFirmware(bool force)
        {
            updateFirmware(force);
        }

        /// <summary>
        /// The native int is returned unchanged; its range and units are not checked here.
        /// </summary>
        public int GetDeviceCharging()
        {
            return getDeviceCharging();
        }

        public int GetPendingMoveCount()
        {
            return getPendingMoveCount();
        }

        public bool FirmwareUpdateRequiresMC()
        {
            return firmwareUpdateRequiresMC();
        }

        public void SetSyncDeviceTime(bool sync)
        {
            setSyncDeviceTime(sync);
        }

        /// <summary>
        /// Both strings are copied into unmanaged ANSI buffers; characters outside the system ANSI
        /// code page do not survive the conversion.
        /// </summary>
        public void SetUser(string userEmail, string userKey)
        {
            setUser(Marshal.StringToHGlobalAnsi(userEmail), Marshal.StringToHGlobalAnsi(userKey));
        }

        /// <summary>
        /// The pointer order deviceId, email, key matches the native parameter order; swapped
        /// arguments would not be caught at compile time because every parameter is an IntPtr.
        /// </summary>
        public void CheckSettingsChangedInServer(string deviceId, string userEmail, string userKey)
        {
            checkSettingsChangedInServer(Marshal.StringToHGlobalAnsi(deviceId), Marshal.StringToHGlobalAnsi(userEmail), Marshal.StringToHGlobalAnsi(userKey));
        }

        public void CheckServerStatus()
        {
            checkServerStatus();
        }

        /// <summary>
        /// Allocate, call, then free: the buffer lives only for the duration of writeToLog, so
        /// native code has to copy the text if it needs it afterwards.
        /// </summary>
        public void WriteToLog(string logText)
        {
            IntPtr text = Marshal.StringToHGlobalAnsi(logText);
            writeToLog(text);
            Marshal.FreeHGlobal(text);
        }

        /// <summary>
        /// No caching, so each call asks native code again and returns its bool as marshaled.
        /// </summary>
        public bool RecoveryCheck()
        {
            return recoveryCheck();
        }

        /// <summary>
        /// Returns the native int as is; its meaning is not interpreted in this class.
        /// </summary>
        public int DownloadSgee()
        {
            return downloadSgee();
        }

        public bool SendLogs()
        {
            return sendLogs();
        }

        /// <summary>
        /// The version text crosses as ANSI, like the other string setters in this class.
        /// </summary>
        public void SetVersionNumber (string versionNumber)
        {
            setVersionNumber(Marshal.StringToHGlobalAnsi(versionNumber));
        }
    }
}
