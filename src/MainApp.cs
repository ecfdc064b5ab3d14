/*
 * Ties together startup, settings persistence, the tray menu and the main window with the device
 * back end held in _moveslinkBll. The constructor prepares the settings folder and checks the .NET
 * Framework 4 registry keys. It then loads Settings, places the window, builds the menu, creates
 * the back end and update check, and starts the assist-file download. The Handle* methods run
 * their work through the window's Dispatcher.Invoke, so the window is only touched on its own
 * thread. They read or replace _currentSync, the per-connection state shared with StartSync,
 * StartFirmwareUpdate and DisconnectDevice. _firmwareUpdateOngoing mutes transfer callbacks from
 * StartFirmwareUpdate until HandleFirmwareUpdateFinished.
 */
using System;
using System.ComponentModel;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;

namespace GUI
{
    /// <summary>
    /// One instance owns every collaborator below, and each one is created in the constructor.
    /// </summary>
    internal class MainApp : IMainApp
    {
        #region Private fields

        /// <summary>
        /// Created only after InitializeSettings runs. SetLanguage and SetAutostart, which that
        /// call uses, do not touch it.
        /// </summary>
        private MoveslinkBll _moveslinkBll;
        private MainWindow _mainWindow;
        private MainMenu _mainMenu;
        private Settings _settings;
        private UpdateCheck _updateCheck;

        /// <summary>
        /// Id of the most recently connected device, set in HandleDeviceConnected and not cleared
        /// on disconnect. HandleUserRequested falls back to it when given an empty id.
        /// </summary>
        private string _lastDevice;
        /// <summary>
        /// Set while a firmware update runs so that GetCharging reports 0. It is cleared again only
        /// when a new device connects.
        /// </summary>
        private bool _disableChargingIndicator;
        /// <summary>
        /// True from StartFirmwareUpdate until the dispatched part of HandleFirmwareUpdateFinished.
        /// While it is set, transfer-step results and progress are ignored.
        /// </summary>
        private bool _firmwareUpdateOngoing;
        /// <summary>
        /// Per-connection state, created by HandleDeviceConnected or HandleFirmwareUpdateNeeded and
        /// set to null by DisconnectDevice. Null means no device is connected, and most handlers
        /// return early on it.
        /// </summary>
        private Synchronization _currentSync;
        /// <summary>
        /// Name of the last device that disconnected with complete user credentials.
        /// HandleSettingsChangedInServer shows its notice only when this is set and no device is
        /// connected.
        /// </summary>
        private string _disconnectedDeviceName;

        #endregion

        #region Public properties

        public Settings MoveslinkSettings { get { return _settings; } }
        public UpdateCheck UpdateChk { get { return _updateCheck; } }
        public Synchronization CurrentSync { get { return _currentSync; } }
        /// <summary>
        /// Builds a folder under the roaming application data folder from a fixed vendor folder and
        /// the assembly title. It ends in a backslash so a file name can be appended directly, as
        /// Quit does with Settings.xml.
        /// </summary>
        public string SettingsDataFilePath { get { return String.Format("{0}\\Welvivia\\{1}\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Utils.GetAssemblyTitle()); } }

        /// <summary>
        /// Device names that start a sync even with no stored user. Both sides are lowercased
        /// before comparing, so casing does not matter.
        /// </summary>
        public string[] AllowedDevicesStringsArr = { "Kailash" };

        #endregion

        #region Construction

        /// <summary>
        /// The directory must exist before Settings reads from it. If creating it fails, the
        /// process ends.
        /// </summary>
        public MainApp(bool showInstructions)
        {
            try
            {
                Directory.CreateDirectory(SettingsDataFilePath);
            }
            catch (Exception)
            {
                // {0} is the newline, so the attempted path appears on its own line between blank
                // lines.
                MessageBox.Show(String.Format("Application error: Error while trying to create directory for settings file. The attempted directory was:{0}{0}{1}{0}{0}This program will now close.", Environment.NewLine, SettingsDataFilePath), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0);
            }

            // Must run before ShowMissingComponentDialog, which reads its texts from Localization.
            Localization.Initialize();

            // Environment.Exit ends the process at once, as above.
            if (!IsFrameworkInstalled())
            {
                ShowMissingComponentDialog();
                Environment.Exit(0);
            }

            // initialize settings file dir
            Directory.CreateDirectory(SettingsDataFilePath);

            // initialize user settings
            _settings = new Settings(SettingsDataFilePath);

            // create menus and mainwindow
            _mainWindow = new MainWindow(this);
            // When no position is stored, the window keeps its default placement.
            if (_settings.Data.WindowPosition != null)
            {
                // The virtual screen spans all monitors. A zero size is treated as unknown, and
                // the primary screen's maximized size is used instead.
                if (SystemParameters.VirtualScreenHeight > 0 && SystemParameters.VirtualScreenWidth > 0)
                {
                    // Only the upper bounds are checked. A saved Y of 1200 on a 1080-high virtual
                    // screen resets the window to 5,5, while a saved Y of 900 keeps the saved
                    // point.
                    if (_settings.Data.WindowPosition.Value.Y > SystemParameters.VirtualScreenHeight ||
                        _settings.Data.WindowPosition.Value.X > SystemParameters.VirtualScreenWidth)
                    { // do not allow window to be off-screen, so default to 5,5
                        _mainWindow.SetWindowPosition(5, 5);
                    }
                    else
                    {
                        _mainWindow.SetWindowPosition(_settings.Data.WindowPosition.Value.X, _settings.Data.WindowPosition.Value.Y);
                    }
                }
                else
                { // IT SEEMS THAT WE CAN NOT DETERMINE SCREENSIZE FOR SOME PROBLEM REASON, SO USE DEPRECATED SystemParameters.MaximizedPrimaryScreenXXXX INSTEAD :-(
                    // Same bounds rule, applied against the primary screen's maximized size.
                    if (_settings.Data.WindowPosition.Value.Y > SystemParameters.MaximizedPrimaryScreenHeight ||
                        _settings.Data.WindowPosition.Value.X > SystemParameters.MaximizedPrimaryScreenWidth)
                    { // do not allow window to be off-screen, so default to 5,5
                        _mainWindow.SetWindowPosition(5, 5);
                    }
                    else
                    {
                        _mainWindow.SetWindowPosition(_settings.Data.WindowPosition.Value.X, _settings.Data.WindowPosition.Value.Y);
                    }
                }
                
            }
            
            // Created before InitializeSettings, whose SetLanguage call rebuilds the menu items
            // through _mainMenu.
            _mainMenu = new MainMenu(this);

            // initialize settings
            InitializeSettings(showInstructions);

            // initialize moveslink bll, set .NET version and time sync
            _moveslinkBll = new MoveslinkBll(this, SettingsDataFilePath, _settings.Data.Server.Value);
            // Passes the executing assembly's four-part version string, for example 1.2.3.4.
            _moveslinkBll.SetVersionNumber(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // Server and SyncTime are nullable settings read with .Value, so both must hold values
            // by this point or the read throws.
            _moveslinkBll.SetSyncDeviceTime(_settings.Data.SyncTime.Value);

            // create updatecheck
            _updateCheck = new UpdateCheck(this);

            // show instructions?
            if (_settings.Data.ShowInstructions.Value)
            {
                // Passing true makes ShowInstructions ask the back end for the pending move count,
                // so it must come after _moveslinkBll is created.
                ShowInstructions(true);
            }

            _firmwareUpdateOngoing = false;

            //start downloading Sgee assist file
            _moveslinkBll.DownloadSgee();

        }

        /// <summary>
        /// Treats .NET Framework 4 as present when either the Client or the Full setup key has a
        /// Version value. Registry.GetValue returns the given default, null, when the key or value
        /// is missing.
        /// </summary>
        private static bool IsFrameworkInstalled()
        {
            object versionInfo = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Client", "Version", null);
            if (versionInfo == null)
                versionInfo = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Version", null);

            return versionInfo != null;
        }

        private static void ShowMissingComponentDialog()
        {
            string messageBoxText = Localization.GetString("FRAMEWORK4_MISSING");
            string caption = Localization.GetString("FRAMEWORK4_MISSING_CAPTION");
            
            // Only a Yes answer opens the download. After either answer the constructor exits the
            // process.
            MessageBoxResult result = MessageBox.Show(messageBoxText, caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Default installer location, used unless the app was network-deployed from a
                // different host.
                string managedFrameworkDownloadUrl = "http://downloads.example/windows/setup.exe";
                // Each null check guards the property read after it. A deployment whose update URI
                // already contains the default host keeps the default location.
                if (ApplicationDeployment.IsNetworkDeployed && 
                    ApplicationDeployment.CurrentDeployment != null && 
                    ApplicationDeployment.CurrentDeployment.UpdateLocation != null &&
                    !ApplicationDeployment.CurrentDeployment.UpdateLocation.AbsoluteUri.Contains("downloads.example"))
                {
                    managedFrameworkDownloadUrl = ApplicationDeployment.CurrentDeployment.UpdateLocation.AbsoluteUri;
                    // Replaces the last path segment with setup.exe, so an update URI ending in
                    // /app/App.application becomes one ending in /app/setup.exe.
                    managedFrameworkDownloadUrl = managedFrameworkDownloadUrl.Substring(0, managedFrameworkDownloadUrl.LastIndexOf('/')) + "/setup.exe";
                }
                // ProcessStartInfo uses shell execution by default on .NET Framework, so the URL
                // opens in the default browser.
                Process.Start(new ProcessStartInfo(managedFrameworkDownloadUrl));
            }
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Saves the window position and settings, then rewrites Settings.xml. The back end is
        /// deinitialized and the settings are serialized before the file is read back, so the
        /// rewrite sees the final contents.
        /// </summary>
        public void Quit()
        {
            _mainMenu.OnQuit();

            // Left and Top are read while the window still exists, before anything is saved.
            Point windowPosition = new Point { X = _mainWindow.Left, Y = _mainWindow.Top };
            _settings.Data.WindowPosition = windowPosition;
            _settings.Data.ShowInstructions = false;
            _moveslinkBll.Deinitialize();
            _settings.Serialize();

            XmlDocument doc = new XmlDocument();
            // A null resolver stops the parser from fetching external resources such as DTDs.
            doc.XmlResolver = null;
            // Prepends a UTF-8 declaration to the saved text before parsing. This relies on
            // Settings.xml having no declaration of its own, since a second one would make LoadXml
            // throw.
            string xmlString = String.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>{0}", File.ReadAllText(String.Format("{0}Settings.xml", SettingsDataFilePath)));
            doc.LoadXml(xmlString);
            // The file is written back indented and without a declaration, so the next Quit can
            // prepend one again.
            XmlWriterSettings writersettings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true };
            using (XmlWriter writer = XmlWriter.Create(String.Format("{0}Settings.xml", SettingsDataFilePath), writersettings))
            {
                doc.Save(writer);
            }
        }
        
        #endregion

        #region IMainApp

        /// <summary>
        /// Stores Localization.CurrentLanguage back rather than the argument, so the saved value is
        /// whatever the setter kept. The menu is then rebuilt with the new texts.
        /// </summary>
        public void SetLanguage(string language)
        {
            Localization.CurrentLanguage = language;
            _settings.Data.Language = Localization.CurrentLanguage;
            _mainMenu.CreateMenuItems(_settings);
        }

        public void SetOpenMovescountWhenMovesSent(bool value)
        {
            _settings.Data.OpenMovescountWhenMovesSent = value;
        }

        /// <summary>
        /// Keeps the per-user Run key in step with the setting. True writes a value named by the
        /// assembly title, holding the shortcut path plus -auto, and false deletes that value. If
        /// the Run key cannot be opened, only the setting changes.
        /// </summary>
        public void SetAutostart(bool value)
        {
            _settings.Data.Autostart = value;
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            if (rk != null)
            {
                if (value)
                {
                    String autoStart = Utils.GetShortcutPath() + " -auto";
                    rk.SetValue(Utils.GetAssemblyTitle(), autoStart);
                }
                else
                {
                    // The false argument makes DeleteValue ignore a value that does not exist.
                    rk.DeleteValue(Utils.GetAssemblyTitle(), false);
                }
            }
        }

        /// <summary>
        /// Updates both the stored setting and the back end, so the change applies now and after
        /// the next start.
        /// </summary>
        public void SetSyncTime(bool value)
        {
            _settings.Data.SyncTime = value;
            _moveslinkBll.SetSyncDeviceTime(value);
        }

        public bool GetOpenMovescountWhenMovesSent()
        {
            return _settings.Data.OpenMovescountWhenMovesSent;
        }

        public bool GetAutostart()
        {
            return _settings.Data.Autostart;
        }

        public bool GetSyncTime()
        {
            return _settings.Data.SyncTime.Value;
        }

        public User[] GetUsers()
        {
            return _settings.Data.Users;
        }

        public bool FirmwareUpdateRequiresMC()
        {
            return _moveslinkBll.FirmwareUpdateRequiresMC();
        }

        /// <summary>
        /// Passing false skips the back-end query and shows zero pending moves.
        /// </summary>
        public void ShowInstructions(bool checkPendingMoves)
        {
            int pendingMoveCount = checkPendingMoves ? _moveslinkBll.GetPendingMoveCount() : 0; // gets pending move count if asked
            _mainWindow.ShowInstructionView(pendingMoveCount, false, _updateCheck.UpdateAvailable);
            _moveslinkBll.CheckServerStatus();
        }

        public void ShowUpdateAvailable()
        {
            _mainWindow.ShowUpdateAvailable();
        }

        public void ShowUpdateProgress(int percent)
        {
            _mainWindow.ShowUpdateProgress(percent);
        }

        public void ShowSettings()
        {
            _mainWindow.ShowSettings();
        }

        public void ShowDiagnostics()
        {
            _mainWindow.ShowDiagnostics();
        }

        public void ShowPreviousView()
        {
            _mainWindow.ShowPreviousView();
        }

        public void ClearUserDevices()
        {
            _settings.ClearUserDevices();
        }

        /// <summary>
        /// Resumes a sync once credentials are known. It stores the pairing for the connected
        /// device, persists it and reloads that user into _currentSync, then calls
        /// StartSync(false). With no device connected it does nothing.
        /// </summary>
        public void StartSyncWithEmailAddress(String email, String userKey)
        {
            if (_currentSync == null) return;
            _settings.AddUserDevice(email, string.Empty, userKey, _currentSync.DeviceId, _currentSync.DeviceName);
            _settings.Serialize();
            // Reloads the user from settings rather than building one, so _currentSync holds the
            // stored instance.
            _currentSync.User = _settings.GetUser(_currentSync.DeviceId);
            StartSync(false);
        }

        /// <summary>
        /// True starts a sync without looking at the stored user; HandleDeviceConnected uses this
        /// for allowed device names and for devices that already have a stored user. False requires
        /// _currentSync.User and asks for an email address when it is missing. Both paths read
        /// _currentSync, so a device must be connected.
        /// </summary>
        public void StartSync(bool allowedDeviceWasFound = false)
        {
            if (allowedDeviceWasFound)
            {
                _mainMenu.UpdateSyncMenuItem(false);
                _mainMenu.UpdateFwUpdateMenuItem(false);
                _mainWindow.ShowTransferStep(TransferView.SyncStep.SyncStarted, true);
                _mainWindow.UpdateChargingIndicator();

                _moveslinkBll.SyncDevice();
                // The last sync date is recorded when the sync starts, not when it completes.
                _settings.UpdateLastSyncDate(_currentSync.DeviceId, _currentSync.DeviceName);
                _mainMenu.StartIconAnimation();
            }
            else
            {
                if (_currentSync.User == null)
                {
                    ShowEmailAddressView();
                    // The user is checked again after the view call in case one was attached
                    // meanwhile. If so, the credentials held by the running App instance are
                    // copied onto it.
                    if (_currentSync.User != null)
                    {
                        _currentSync.User.Email = ((App)Application.Current).UserEmail;
                        _currentSync.User.Userkey = ((App)Application.Current).UserKey;
                    }
                }
                else
                {
                    _mainMenu.UpdateSyncMenuItem(false);
                    _mainMenu.UpdateFwUpdateMenuItem(false);
                    _mainWindow.ShowTransferStep(TransferView.SyncStep.SyncStarted, true);
                    _mainWindow.UpdateChargingIndicator();

                    // Credentials go to the back end before SyncDevice so that the sync runs for
                    // this user.
                    _moveslinkBll.SetUser(_currentSync.User.Email, _currentSync.User.Userkey);
                    _moveslinkBll.SyncDevice();
                    _settings.UpdateLastSyncDate(_currentSync.DeviceId, _currentSync.DeviceName);
                    _mainMenu.StartIconAnimation();
                }
            }
        }

        /// <summary>
        /// Uses the same SyncDevice call as StartSync, but shows the Sgee view. It neither sets a
        /// user nor records a sync date.
        /// </summary>
        public void StartSgeeSync()
        {
            _mainMenu.UpdateSyncMenuItem(false);
            _mainMenu.UpdateFwUpdateMenuItem(false);
            _mainWindow.ShowSgeeSync();

            _moveslinkBll.SyncDevice();

            _mainMenu.StartIconAnimation();
        }

        public void ShowFirmwareUpdateConfirmation(bool force)
        {
            _mainWindow.ShowFirmwareUpdateConfirmation(force);
        }

        public void ShowConnectToMovescount()
        {
            _mainWindow.ShowConnectToMovescount();
        }

        public void ShowEmailAddressView()
        {
            _mainWindow.ShowEmailAddressView(false, _updateCheck.UpdateAvailable);
        }
        
        public void ShowFirmwareUpdateIntro(bool force)
        {
            _mainWindow.ShowFirmwareUpdateIntro(force, _updateCheck.UpdateAvailable);
        }

        public void ShowFirmwareRecoveryView()
        {
            _mainWindow.ShowFirmwareRecoveryIntro();
        }

        /// <summary>
        /// Sets the flags before calling the back end. _firmwareUpdateOngoing mutes transfer
        /// callbacks and _disableChargingIndicator makes GetCharging return 0. Clearing
        /// StartFirmwareUpdate stops the end of a later transfer from offering the update again.
        /// </summary>
        public void StartFirmwareUpdate(bool force)
        {
            if (_currentSync == null) return;

            _firmwareUpdateOngoing = true;
            _currentSync.StartFirmwareUpdate = false;
            _currentSync.SyncFailed = false;
            _disableChargingIndicator = true;

            _moveslinkBll.UpdateFirmware(force);
            _mainWindow.ShowFirmwareUpdateView();

            // The balloon holds the device-found line, a newline and the updating text. The
            // formatted firmware version is appended only when one is known.
            string balloon = String.Format(Localization.GetString("BALLOON_DEVICE_FOUND"), _currentSync.DeviceName);
            balloon += "\n";
            balloon += Localization.GetString("BALLOON_UPDATING_DEVICE");
            if (!String.IsNullOrEmpty(_currentSync.FirmwareVersion))
            {
                balloon += " ";
                balloon += String.Format(Localization.GetString("FW_VERSION"), _currentSync.FirmwareVersion);
            }
            _mainMenu.ShowBalloon(balloon);

            // Both menu items stay disabled until HandleFirmwareUpdateFinished enables them.
            _mainMenu.UpdateFwUpdateMenuItem(false);
            _mainMenu.UpdateSyncMenuItem(false);
        }

        public int GetCharging()
        {
            // Returns 0 without asking the back end when no device is connected or while a
            // firmware update runs.
            return _currentSync != null && !_disableChargingIndicator ? _moveslinkBll.GetDeviceCharging() : 0;
        }

        public int GetPendingMoveCount()
        {
            return _moveslinkBll.GetPendingMoveCount();
        }

        public String GetScoreboardUrl()
        {
            return Utils.GetScoreboardUrl(_settings.Data.Server.Value);
        }

        public void RemoveUserDevice(String deviceId)
        {
            _settings.RemoveUserDevice(deviceId);
            _settings.Serialize();
        }

        /// <summary>
        /// Created lazily by SendLogsAsync and reused for every later send.
        /// </summary>
        private BackgroundWorker _bgWorker;
        
        private void SendLogsAsync()
        {
            if (_bgWorker == null)
            {
                _bgWorker = new BackgroundWorker();
                _bgWorker.DoWork += BgWorkerDoWork;
                _bgWorker.RunWorkerCompleted += BgWorkerOnRunWorkerCompleted;
            }

            // A request made while a send is still running is dropped, and no balloon is shown.
            if (!_bgWorker.IsBusy)
            {
                _mainMenu.ShowBalloon("Sending Diagnostic logs.");
                _bgWorker.RunWorkerAsync();
            }
        }

        private void BgWorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
        {
            // RunWorkerCompleted is raised on the synchronization context that started the worker,
            // so the menu can be touched here. It reads the flag the work step stored.
            _mainMenu.ShowBalloon(_bgWorkerSuccess ? Localization.GetString("BALLOON_LOGS_SENT") : Localization.GetString("BALLOON_LOGS_SENT_FAILED"));
        }

        /// <summary>
        /// Written on the worker thread and read in the completion handler after the work has
        /// finished.
        /// </summary>
        private bool _bgWorkerSuccess;

        private void BgWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread-pool thread, so it only stores the result and leaves the UI alone.
            _bgWorkerSuccess = _moveslinkBll.SendLogs();
        }

        public bool SendLogs()
        {
            // Returns true as soon as the send is queued. The outcome is reported later, only
            // through the balloon.
            SendLogsAsync();
            return true;
        }

        /// <summary>
        /// Gives the back end credentials only when the stored user for the device has both an
        /// email and a user key; otherwise the back end's user is left as it was. An empty id with
        /// no device seen yet is looked up as given.
        /// </summary>
        public void HandleUserRequested(String deviceId)
        {
            // if deviceId is empty, use _lastDevice if exists
            if (string.IsNullOrEmpty(deviceId) && !String.IsNullOrEmpty(_lastDevice))
            {
                deviceId = _lastDevice;
            }

            User user = _settings.GetUser(deviceId);

            if (user != null && !String.IsNullOrEmpty(user.Email) && !String.IsNullOrEmpty(user.Userkey))
            {
                _moveslinkBll.SetUser(user.Email, user.Userkey);
            }
        }

        /// <summary>
        /// Invoke blocks the calling thread until the balloon has been shown on the window's
        /// dispatcher thread.
        /// </summary>
        public void HandleDeviceConnectingSoon(String deviceName)
        {
            Action method = () =>
                                        {
                                            String balloon = String.Format(Localization.GetString("BALLOON_DEVICE_FOUND"), deviceName);
                                            _mainMenu.ShowBalloon(balloon);
                                        };
            _mainWindow.Dispatcher.Invoke(method);
        }

        /// <summary>
        /// A non-empty fwVersion marks that a firmware update should follow the sync.
        /// HandleTransferStepCompleted acts on it after the last step.
        /// </summary>
        public void HandleDeviceConnected(String deviceName, String deviceId, String fwVersion)
        {
            Action method = delegate()
                                        {
                                            _currentSync = new Synchronization
                                            {
                                                DeviceName = deviceName,
                                                DeviceId = deviceId,
                                                User = _settings.GetUser(deviceId),
                                                StartFirmwareUpdate = !String.IsNullOrEmpty(fwVersion),
                                                FirmwareVersion = fwVersion,
                                                SyncFailed = false,
                                                ScoreboardOpened = false
                                            };

                                            // A new connection re-enables the charging indicator
                                            // that a firmware update may have disabled.
                                            _disableChargingIndicator = false;
                                            _mainMenu.UpdateFwUpdateMenuItem(true);

                                            // set last device seen
                                            _lastDevice = deviceId;

                                            // Case-insensitive match, so a name listed in
                                            // AllowedDevicesStringsArr matches in any casing.
                                            bool allowedDeviceWasFound = AllowedDevicesStringsArr.Any(s => s.ToLower().Equals(deviceName.ToLower()));

                                            // do not check that moveslink is compatible here, as that is not possible with openqa
                                            // because data is read from device in background thread
                                            if (_currentSync.User != null || allowedDeviceWasFound)
                                            {
                                                // True skips the user check in StartSync, so an
                                                // allowed device syncs even with no stored user.
                                                StartSync(true);
                                            }
                                            else
                                            {
                                                // Unknown device with no stored user: ask for an
                                                // email address. StartSyncWithEmailAddress continues
                                                // from there.
                                                _mainWindow.ShowEmailAddressView(false, _updateCheck.UpdateAvailable);
                                            }
                                        };
            _mainWindow.Dispatcher.Invoke(method);
        }

        public void HandleDeviceDisconnected()
        {
            // DisconnectDevice changes the menu and window, so it is run through the window's
            // dispatcher.
            Action method = DisconnectDevice;
            _mainWindow.Dispatcher.Invoke(method);
        }

        /// <summary>
        /// Used when the device needs firmware before any sync. It creates a fresh _currentSync
        /// with no pending-update flag and starts a forced update at once.
        /// </summary>
        public void HandleFirmwareUpdateNeeded(String deviceName, String deviceId)
        {
            Action method = () =>
                                        {
                                            _currentSync = new Synchronization
                                            {
                                                DeviceName = deviceName,
                                                DeviceId = deviceId,
                                                User = _settings.GetUser(deviceId),
                                                StartFirmwareUpdate = false,
                                                FirmwareVersion = String.Empty,
                                                SyncFailed = false,
                                                ScoreboardOpened = false
                                            };

                                            StartFirmwareUpdate(true);
                                        };
            _mainWindow.Dispatcher.Invoke(method);
        }

        public void HandleFirmwareUpdateProgress(int progress)
        {
            Action method = () =>
                                        {
                                            if (_currentSync == null) return;
                                            _mainWindow.ShowFirmwareUpdateProgress(progress);
                                        };
            _mainWindow.Dispatcher.Invoke(method);
        }

        public void HandleFirmwareUpdateFinished(int errorCode)
        {         
            // RecoveryCheck runs on the caller's thread before dispatching, even when no device is
            // connected.
            _moveslinkBll.RecoveryCheck();

            Action method = () =>
                                        {
                                            // Cleared before the null check, so a disconnect
                                            // during the update does not leave transfer callbacks
                                            // muted.
                                            _firmwareUpdateOngoing = false;
                                            if (_currentSync == null) return;

                                            _mainMenu.UpdateSyncMenuItem(true);
                                            _mainMenu.UpdateFwUpdateMenuItem(true);

                                            // These five codes count as failures that show the
                                            // failed view. FailedToRestoreSettings is not among
                                            // them, so it marks the sync failed but still reaches
                                            // the success path below.
                                            bool isErrorCode = errorCode == (int)FirmwareUpdateResultCodes.FailedToBackupSettings ||
                                                               errorCode == (int)FirmwareUpdateResultCodes.FailedToDownloadFromMovescount ||
                                                               errorCode == (int)FirmwareUpdateResultCodes.FailedToSetProgramMode ||
                                                               errorCode == (int)FirmwareUpdateResultCodes.FailedToProgramDevice ||
                                                               errorCode == (int)FirmwareUpdateResultCodes.NoDeviceConnected;

                                            if (errorCode == (int)FirmwareUpdateResultCodes.FailedToRestoreSettings)
                                                _currentSync.SyncFailed = true;

                                            // A code that is neither Ok nor one of the five
                                            // failures shows no balloon but continues below.
                                            if (errorCode == (int)FirmwareUpdateResultCodes.Ok)
                                            {
                                                String balloon = String.Format("{0}\n{1}", _currentSync.DeviceName, Localization.GetString("BALLOON_UPDATING_DEVICE_COMPLETED"));
                                                _mainMenu.ShowBalloon(balloon);
                                            }
                                            else if (isErrorCode)
                                            {
                                                String balloon = String.Format("{0}\n{1}", _currentSync.DeviceName, Localization.GetString("BALLOON_UPDATING_DEVICE_FAILED"));
                                                _mainMenu.ShowBalloon(balloon);
                                            }

                                            if (isErrorCode)
                                            {
                                                _mainWindow.ShowFirmwareUpdateFailed();
                                                return;
                                            }

                                            // CurrentSync returns _currentSync, so this is the
                                            // same device name checked against the allowed list.
                                            bool allowedDeviceWasFound = AllowedDevicesStringsArr.Any(s => s.ToLower().Equals(CurrentSync.DeviceName.ToLower()));

                                            // With no stored user and a name not in the allowed
                                            // list, the email view opens with its first argument
                                            // true instead of the success view.
                                            if (_currentSync.User == null && !allowedDeviceWasFound)
                                            {
                                                _mainWindow.ShowEmailAddressView(true, _updateCheck.UpdateAvailable);
                                                return;
                                            }
                                            
                                            _mainWindow.ShowFirmwareUpdateSucceeded();
                                        };
            
            _mainWindow.Dispatcher.Invoke(method);
        }

        /// <summary>
        /// Handles each transfer-step result on the dispatcher. Service-unavailable and
        /// not-authorized codes end the sync with their own views before the step number is looked
        /// at. For other codes, a step outside TransferView.SyncStep is ignored.
        /// </summary>
        public void HandleTransferStepCompleted(int step, int errorCode, int moveCount)
        {
            Action method = () =>
                                        {
                                            // Step results are ignored while a firmware update
                                            // runs or after the device has disconnected.
                                            if (_currentSync == null || _firmwareUpdateOngoing) return;

                                            // instructions view
                                            if (errorCode == (int)SyncResultCodes.ServiceNotAvailable)
                                            {
                                                _currentSync.SyncFailed = true;

                                                _mainMenu.UpdateSyncMenuItem(false);
                                                _mainMenu.UpdateFwUpdateMenuItem(false);
                                                _mainMenu.StopIconAnimation();

                                                // The null checks on the back end and the update
                                                // check let this path run even if either is unset.
                                                _mainWindow.ShowInstructionView( (_moveslinkBll!=null) ? GetPendingMoveCount() : 0, true, (_updateCheck != null) && _updateCheck.UpdateAvailable);
                                                return;
                                            }

                                            // connect to movescount view
                                            if (errorCode == (int)SyncResultCodes.NotAuthorized)
                                            {
                                                _currentSync.SyncFailed = true;

                                                _mainWindow.ActiveView.Height = 546;
                                                _mainWindow.ShowConnectToMovescount();
                                                return;
                                            }

                                            bool stepSucceeded = errorCode == (int)SyncResultCodes.Ok;

                                            // Enum.IsDefined rejects any step number that is not a
                                            // member of TransferView.SyncStep, and nothing is
                                            // updated for it.
                                            if (Enum.IsDefined(typeof(TransferView.SyncStep), step))
                                            {
                                                // update transfer view
                                                var syncStep = (TransferView.SyncStep)step;

                                                _currentSync.StoredMoveCount = moveCount;

                                                // A failed step or the last step ends the transfer.
                                                // After a successful middle step the menus stay
                                                // disabled; after a failure on any step they are
                                                // enabled again.
                                                bool transferEnded = !stepSucceeded || syncStep == TransferView.LastStep;
                                                _mainMenu.UpdateSyncMenuItem(transferEnded);
                                                _mainMenu.UpdateFwUpdateMenuItem(transferEnded);

                                                if (transferEnded)
                                                {
                                                    _mainMenu.StopIconAnimation();
                                                    _moveslinkBll.RecoveryCheck();
                                                }

                                                // if error, mark sync as failed
                                                if (!stepSucceeded && syncStep < TransferView.LastStep)
                                                {
                                                    // Only a failure before LastStep counts here. A
                                                    // failed last step still updates the view but leaves
                                                    // SyncFailed as it was.
                                                    _currentSync.SyncFailed = true;
                                                }

                                                // if first move was sent to cloud and user wants movescount opened, open it
                                                // NOTE! should happen only once
                                                if (!_currentSync.ScoreboardOpened && moveCount > 0 && _settings.Data.OpenMovescountWhenMovesSent)
                                                {
                                                    // The flag set next stops later steps that report
                                                    // moves from opening the scoreboard again for this
                                                    // connection.
                                                    Process.Start(new ProcessStartInfo(GetScoreboardUrl()));
                                                    _currentSync.ScoreboardOpened = true;
                                                }

                                                // After the last step, a pending firmware update
                                                // replaces the transfer view. It shows the recovery
                                                // view when RecoveryNeeded is true, and otherwise
                                                // the update intro without force.
                                                if (_currentSync.StartFirmwareUpdate && syncStep == TransferView.LastStep)
                                                {
                                                    if (_currentSync.RecoveryNeeded == false)
                                                        ShowFirmwareUpdateIntro(false);
                                                    else
                                                        ShowFirmwareRecoveryView();
                                                }
                                                else
                                                {
                                                    _mainWindow.ShowTransferStep(syncStep, stepSucceeded);
                                                }
                                            }
                                        };
            _mainWindow.Dispatcher.Invoke(method);
        }

        public void HandleTransferStepProgress(int percent)
        {
            Action method = () =>
                                        {
                                            // Progress is dropped while a firmware update runs or
                                            // when no device is connected.
                                            if (_currentSync == null || _firmwareUpdateOngoing) return;
                                            _mainWindow.ShowTransferStepProgress(percent);
                                        };
            _mainWindow.Dispatcher.Invoke(method);
        }

        public void HandleSettingsChangedInServer()
        {
            Action method = () =>
                                        {
                                            // Shown only after a disconnect: DisconnectDevice sets
                                            // _disconnectedDeviceName and sets _currentSync to
                                            // null before asking the server.
                                            if (_currentSync == null && !string.IsNullOrEmpty(_disconnectedDeviceName))
                                                _mainWindow.ShowSettingsChangedInServer(_disconnectedDeviceName);
                                        };
            _mainWindow.Dispatcher.Invoke(method);
        }

        public void HandleServerIsDown()
        {
            Action method = () => _mainWindow.ShowServerUnderMaintenance();
            _mainWindow.Dispatcher.Invoke(method);
        }

        /// <summary>
        /// Reset reruns the recovery check on the caller's thread. Forced and ForcedNoRestore show
        /// the recovery intro, and ConctactCenter shows the contact view through the dispatcher.
        /// Other step values do nothing.
        /// </summary>
        public void HandleRecoveryStep(string serial, int step)
        {
            if (step == (int)RecoverySteps.Reset)
                _moveslinkBll.RecoveryCheck();

            if (step == (int)RecoverySteps.Forced || step == (int)RecoverySteps.ForcedNoRestore)
            {
                Action showFwRecoveryIntro = () => _mainWindow.ShowFirmwareRecoveryIntro();
                _mainWindow.Dispatcher.Invoke(showFwRecoveryIntro);
            }
            if (step == (int)RecoverySteps.ConctactCenter)
            {
                Action showFwRecoveryContactCenter = () => _mainWindow.ShowFirmwareRecoveryContactCenter();
                _mainWindow.Dispatcher.Invoke(showFwRecoveryContactCenter);
            }
        }
        
        public void StartMoveslinkUpdate()
        {
            // start update
            _updateCheck.StartUpdate();
        }

        public void WriteToLog(String logText)
        {
            _moveslinkBll.WriteToLog(logText);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// The server settings check is requested only when the connection has a device id, a name,
        /// an email and a user key, and the name is kept for HandleSettingsChangedInServer. The
        /// menus, icon animation and window are reset in every case.
        /// </summary>
        private void DisconnectDevice()
        {
            if (_currentSync != null && _currentSync.User != null && !String.IsNullOrEmpty(_currentSync.User.Email) && !String.IsNullOrEmpty(_currentSync.User.Userkey) && !String.IsNullOrEmpty(_currentSync.DeviceId) && !String.IsNullOrEmpty(_currentSync.DeviceName))
            {
                _disconnectedDeviceName = _currentSync.DeviceName;
                _moveslinkBll.CheckSettingsChangedInServer(_currentSync.DeviceId, _currentSync.User.Email, _currentSync.User.Userkey);
            }
            // With _currentSync null, later step, progress and firmware callbacks return early.
            _currentSync = null;
            _mainMenu.UpdateSyncMenuItem(false);
            _mainMenu.UpdateFwUpdateMenuItem(false);
            _mainMenu.StopIconAnimation();
            _mainWindow.UpdateChargingIndicator();
            _mainWindow.DeviceDisconnected();
        }

        /// <summary>
        /// Runs once from the constructor, before _moveslinkBll exists, so nothing it calls may
        /// reach the back end.
        /// </summary>
        private void InitializeSettings(bool showInstructions)
        {
            // set show instructions
            _settings.Data.ShowInstructions = showInstructions;

            // set language
            SetLanguage(_settings.Data.Language);           
            // Passes the language Localization kept, which may differ from the stored one.
            _mainWindow.SetLanguage(Localization.CurrentLanguage);

            // set autostart
            SetAutostart(_settings.Data.Autostart);
        }
        #endregion

    }
}
