/*
 * Shows a connected device's name and offers two paths: connecting to Movescount, or a firmware
 * update. A 10-second timer refreshes the device label until the connect button is clicked. That
 * click starts an asynchronous server check, stops the timer and asks the main app to show the
 * connect screen. When the check finishes, a one-shot one-second timer re-enables the button and
 * calls Update. Update picks its help text from the two check flags, and its firmware,
 * satellite-data and updated blocks from the current sync and the flags stored by Show.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Runtime.Remoting.Messaging;

namespace GUI
{
    public partial class EmailAddressView : View
    {
        /// <summary>
        /// Provides CheckIfServerRespondsOK, which ButtonConnectToMovescountClick runs
        /// asynchronously through its AsyncMethodCaller delegate.
        /// </summary>
        private NetworkConnectionHelper networkConnectionHelper = new NetworkConnectionHelper();
        /// <summary>
        /// Started in CallbackMethod and stopped on its first tick, so it acts as a single delayed
        /// redraw.
        /// </summary>
        private DispatcherTimer redrawUITimer = new DispatcherTimer();
        /// <summary>
        /// The server check's result, written by CallbackMethod and read by Update only once
        /// serverCheckCompleted is true.
        /// </summary>
        private bool InternetConnectionExists;
        /// <summary>
        /// Reset to false when a check starts and set to true in CallbackMethod; until it is true,
        /// Update shows the default "why connect" text.
        /// </summary>
        private bool serverCheckCompleted;

        private IMainApp _mainApp;

        /// <summary>
        /// Stored by Show and read by Update to decide whether the firmware-updated block is
        /// visible.
        /// </summary>
        private bool _firmwareUpdated;
        /// <summary>
        /// Stored by Show; when true and a firmware update is pending, Update swaps the update note
        /// for a restart link and disables the update button.
        /// </summary>
        private bool _moveslinkUpdateRequired;

        /// <summary>
        /// Set to null once the connect button is clicked, which ends the periodic label refresh
        /// for this view.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer deviceStatusUpdaterTimer;

        public EmailAddressView(IMainApp mainApp)
        {
            InitializeComponent();

            _mainApp = mainApp;

            deviceStatusUpdaterTimer = new System.Windows.Threading.DispatcherTimer();
            // Ten seconds between label refreshes.
            deviceStatusUpdaterTimer.Interval = new TimeSpan(0, 0, 0, 10);
            deviceStatusUpdaterTimer.Tick += new System.EventHandler(deviceStatusUpdaterTimer_Tick);
            deviceStatusUpdaterTimer.Start();

            // Assigns this view's progress bar to the inherited charging-indicator field.
            _chargingIndicator = progressBarCharging;
        }

        ~EmailAddressView()
        {
            if (deviceStatusUpdaterTimer != null)
            {
                deviceStatusUpdaterTimer.Stop();
                deviceStatusUpdaterTimer = null;
            }
        }

        private void deviceStatusUpdaterTimer_Tick(object sender, EventArgs e)
        {
            // Nothing to show until a sync exists, so ticks before that do nothing.
            if (_mainApp.CurrentSync == null) { return; }

            // Upper-cases the name first so the "WELVIVIA" prefix is removed whatever its case,
            // then trims the space it leaves.
            connectedDevice.Content = string.Format("{0} {1}", _mainApp.CurrentSync.DeviceName.ToUpper().Replace("WELVIVIA", "").TrimStart(), Localization.GetString("EMAILADDRESSVIEW_HEADER"));
        }

        public void Show(bool firmwareUpdated, bool moveslinkUpdateRequired)
        {
            // The compact height; ButtonConnectToMovescountClick enlarges the view to 560 by 360.
            Height = 335;
            // These flags only take effect on the next Update call, since Show does not redraw by
            // itself.
            _firmwareUpdated = firmwareUpdated;
            _moveslinkUpdateRequired = moveslinkUpdateRequired;

            // Re-enables the button that the connect click disables, so the view can be used again
            // when shown anew.
            buttonConnectToMovescount.IsEnabled = true;
        }

        private void CallbackMethod(System.IAsyncResult ar)
        {
            // The delegate is recovered from the AsyncResult because EndInvoke must be called on
            // the same delegate that began the call. EndInvoke also rethrows any exception raised
            // by the check.
            AsyncResult asyncResult = (AsyncResult)ar;
            NetworkConnectionHelper.AsyncMethodCaller caller = (NetworkConnectionHelper.AsyncMethodCaller)asyncResult.AsyncDelegate;
            InternetConnectionExists = caller.EndInvoke(ar);
            serverCheckCompleted = true;

            // enable the redraw UI timer
            this.redrawUITimer.Tick += new System.EventHandler(this.redrawUITimer_Tick);
            this.redrawUITimer.Interval = new TimeSpan(0, 0, 1);
            this.redrawUITimer.Start();
        }

        private void redrawUITimer_Tick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes this a one-shot redraw.
            this.redrawUITimer.Stop();
            this.buttonConnectToMovescount.IsEnabled = true;

            Update(_mainApp.CurrentSync);
        }

        public override void Update(Synchronization currentSync)
        {
            // A null sync leaves every control unchanged.
            if (currentSync == null) { return; }

            buttonConnectToMovescount.Content = Localization.GetString("EMAILADDRESSVIEW_CONNECTTOMOVESCOUNT_BUTTON");

            // Only a completed check that found no connection shows the no-internet text. A
            // pending check and a successful one both show the three "why connect" lines.
            if (serverCheckCompleted)
            {
                if (InternetConnectionExists)
                {
                    connectToMovescountHelp.Inlines.Clear();
                    connectToMovescountHelp.Inlines.Add(Localization.GetString("CONNECT_WHY_TO_CONNECT_TEXT1"));
                    connectToMovescountHelp.Inlines.Add("\n");
                    connectToMovescountHelp.Inlines.Add(Localization.GetString("CONNECT_WHY_TO_CONNECT_TEXT2"));
                    connectToMovescountHelp.Inlines.Add("\n");
                    connectToMovescountHelp.Inlines.Add(Localization.GetString("CONNECT_WHY_TO_CONNECT_TEXT3"));
                    connectToMovescountHelp.Inlines.Add("\n");
                }
                else
                {
                    connectToMovescountHelp.Inlines.Clear();
                    connectToMovescountHelp.Inlines.Add(Localization.GetString("EMAILADDRESSVIEW_CONNECTTOMOVESCOUNT_BUTTON_NOINTERNETCONNECTION_TOOLTIP"));
                }
            }
            else
            {
                connectToMovescountHelp.Inlines.Clear();
                connectToMovescountHelp.Inlines.Add(Localization.GetString("CONNECT_WHY_TO_CONNECT_TEXT1"));
                connectToMovescountHelp.Inlines.Add("\n");
                connectToMovescountHelp.Inlines.Add(Localization.GetString("CONNECT_WHY_TO_CONNECT_TEXT2"));
                connectToMovescountHelp.Inlines.Add("\n");
                connectToMovescountHelp.Inlines.Add(Localization.GetString("CONNECT_WHY_TO_CONNECT_TEXT3"));
                connectToMovescountHelp.Inlines.Add("\n");
            }

            // Same device-name trimming as the timer tick, but here the localized header is
            // upper-cased as well.
            connectedDevice.Content = string.Format("{0} {1}", currentSync.DeviceName.ToUpper().Replace("WELVIVIA", "").TrimStart(), Localization.GetString("EMAILADDRESSVIEW_HEADER").ToUpper());

            // A pending firmware update shows the notification block, device image and update
            // button. Otherwise the satellite-data link is shown instead.
            if (currentSync.StartFirmwareUpdate)
            {
                blockNotification.Visibility = Visibility.Visible;
                buttonUpdate.IsEnabled = true;

                textBlockUpdateAvailable.Content = string.Format(Localization.GetString("CONNECT_UPDATE_AVAILABLE"), currentSync.DeviceName);
                textBlockUpdateAvailable2.Visibility = Visibility.Visible;
                textBlockUpdateAvailable2.Text = Localization.GetString("CONNECT_UPDATE_AVAILABLE_NOTE");

                buttonUpdate.Content = Localization.GetString("UPDATEWITHOUTSAVE_BUTTON_CONTINUE");

                string imageKey = Utils.GetDeviceImage(currentSync.DeviceName);
                // An empty image key hides the image rather than looking up a style that does not
                // exist.
                if (!string.IsNullOrEmpty(imageKey))
                {
                    imageDevice.Style = (Style)Application.Current.FindResource(imageKey);
                    imageDevice.Visibility = Visibility.Visible;
                }
                else
                {
                    imageDevice.Visibility = Visibility.Hidden;
                }

                textBlockSendSgee.Visibility = Visibility.Collapsed;
                textBlockMoveslinkUpdate.Visibility = Visibility.Collapsed;
                // The app itself needs updating first. The link restarts into that update, and the
                // firmware update button stays disabled until then.
                if (_moveslinkUpdateRequired)
                {
                    textBlockMoveslinkUpdate.Inlines.Clear();
                    textBlockMoveslinkUpdate.Inlines.Add(string.Format(Localization.GetString("ESW_MOVESLINK_UPDATE_NOTIFICATION"), currentSync.DeviceName));
                    textBlockMoveslinkUpdate.Inlines.Add("\n");
                    AddHyperlinkToTextBlock(textBlockMoveslinkUpdate, null, Localization.GetString("RESTART_NOTIFICATION"), UpdateApp);
                    textBlockMoveslinkUpdate.Inlines.Add("\n");
                    textBlockMoveslinkUpdate.Visibility = Visibility.Visible;
                    textBlockUpdateAvailable2.Visibility = Visibility.Collapsed;
                    buttonUpdate.IsEnabled = false;
                }
            }
            else
            {
                blockNotification.Visibility = Visibility.Collapsed;
                textBlockSendSgee.Visibility = Visibility.Visible;
                textBlockSendSgee.Inlines.Clear();
                AddHyperlinkToTextBlock(textBlockSendSgee, null, Localization.GetString("GET_SATELLITEDATA_LINK"), StartSgeeUpdate);
            }

            textBlockFirmwareUpdated.Inlines.Clear();
            textBlockFirmwareUpdated.Inlines.Add(Localization.GetString("FW_UPDATE_COMPLETED"));
            textBlockFirmwareUpdated.Inlines.Add("\n");

            // The "what's new" link is added only when a release-notes URL exists for this device
            // name.
            string releaseNotesUrl = Utils.GetReleaseNotesUrl(currentSync.DeviceName);

            if (!string.IsNullOrEmpty(releaseNotesUrl))
            {
                AddHyperlinkToTextBlock(textBlockFirmwareUpdated, releaseNotesUrl, Localization.GetString("FWUPDATE_WHATS_NEW"), null);
            }

            blockFirmwareUpdated.Visibility = _firmwareUpdated ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ButtonUpdateClick(object sender, RoutedEventArgs e)
        {
            // Always passes true, whereas FirmwareUpdateView passes its own _force flag.
            _mainApp.ShowFirmwareUpdateConfirmation(true);
        }

        protected void StartSgeeUpdate(object sender, RequestNavigateEventArgs e)
        {
            _mainApp.StartSgeeSync();
            // Marks the navigation request handled so the hyperlink click goes no further than
            // starting the satellite-data sync.
            e.Handled = true;
        }

        void OnCancelCommand(object sender, DataObjectEventArgs e)
        {
            // Cancels whichever data-object command raised this event.
            e.CancelCommand();
        }

        protected void UpdateApp(object sender, RequestNavigateEventArgs e)
        {
            // Clearing the inlines removes the restart link, so it cannot be clicked again while
            // the update runs.
            textBlockMoveslinkUpdate.Inlines.Clear();
            textBlockMoveslinkUpdate.Inlines.Add(Localization.GetString("UPDATING"));

            _mainApp.StartMoveslinkUpdate();
        }

        private void ButtonConnectToMovescountClick(object sender, RoutedEventArgs e)
        {
            // Disabled until redrawUITimer_Tick re-enables it, so a second check cannot start
            // while one is pending.
            buttonConnectToMovescount.IsEnabled = false;

            serverCheckCompleted = false;

            NetworkConnectionHelper.AsyncMethodCaller caller = new NetworkConnectionHelper.AsyncMethodCaller(networkConnectionHelper.CheckIfServerRespondsOK);
            // Only the host of the configured server's URL is kept; the check targets the /auth
            // path on that host over https.
            string url = Utils.GetMovescountUrl(_mainApp.MoveslinkSettings.Data.Server.Value);
            caller.BeginInvoke(string.Format("https://{0}/auth", new Uri(url).DnsSafeHost), new AsyncCallback(CallbackMethod), "");

            // Stops and drops the label timer for good. Nothing in this view starts it again.
            if (deviceStatusUpdaterTimer != null)
            {
                deviceStatusUpdaterTimer.Stop();
                deviceStatusUpdaterTimer = null;
            }

            this.Height = 560;
            this.Width = 360;
            _mainApp.ShowConnectToMovescount();
        }
    }
}
