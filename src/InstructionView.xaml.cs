/*
 * Renders the idle instruction screen, with an optional notification block. ShowMovesPending,
 * ShowMovescountDown and ShowSettingsChangedNotification only store state in fields, and nothing
 * changes on screen until Update runs. Update clears every text block and rebuilds the localized
 * text from those fields. It first resets to the normal layout, then adds any update notice, then
 * picks at most one of the maintenance, settings-changed or pending-moves contents. It shows the
 * notification panel only if some text was added. Hyperlinks in the notice call back into the main
 * app to start a sync or an app update.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Animation;

namespace GUI
{
    /// <summary>
    /// Interaction logic for InstructionView.xaml
    /// </summary>
    public partial class InstructionView : View
    {
        /// <summary>
        /// Main application the hyperlink handlers call to start a sync or an app update.
        /// </summary>
        private IMainApp _mainApp;

        /// <summary>
        /// Moves not yet sent; Update shows the pending-moves notice only when this is above zero
        /// and no other branch takes precedence.
        /// </summary>
        private int _pendingMoveCount;
        private bool _noInternetConnection;
        private bool _underMaintenance;
        private bool _updateAvailable;
        /// <summary>
        /// Update progress in percent. Any negative value, such as the -1 set in the constructor,
        /// hides both the progress bar and the "updating" notice.
        /// </summary>
        private int _updateProgress;
        private bool _showSettingsChangedNotification;
        private string _disconnectedDeviceName;

        public InstructionView(IMainApp mainApp)
        {
            InitializeComponent();
            _mainApp = mainApp;
            // Gives the inherited _chargingIndicator field this view's charging progress bar.
            _chargingIndicator = progressBarCharging;
            // -1 means no update is running, so the first Update keeps the progress bar collapsed.
            _updateProgress = -1;
        }

        /// <summary>
        /// Only stores state; the caller must call Update to redraw. It clears the settings-changed
        /// flag, so that notice cannot hide the pending-moves text.
        /// </summary>
        public void ShowMovesPending(
            int pendingMoveCount,
            bool noInternetConnection,
            bool updateAvailable,
            int updateProgress = -1)
        {
            _pendingMoveCount = pendingMoveCount;
            _noInternetConnection = noInternetConnection;
            _showSettingsChangedNotification = false;
            // With no internet connection the maintenance panel replaces the instructions, and in
            // Update that branch wins over the pending-moves branch.
            _underMaintenance = _noInternetConnection;
            _updateAvailable = updateAvailable;
            _updateProgress = updateProgress;
        }

        /// <summary>
        /// Switches to the maintenance panel and suppresses the update and settings notices. The
        /// pending count is left as it was.
        /// </summary>
        public void ShowMovescountDown()
        {
            _underMaintenance = true;
            _showSettingsChangedNotification = false;
            _updateAvailable = false;
        }

        /// <summary>
        /// Clears the maintenance flag, because Update tests it before the settings-changed branch
        /// and would otherwise never reach the notice.
        /// </summary>
        public void ShowSettingsChangedNotification(string disconnectedDeviceName)
        {
            _showSettingsChangedNotification = true;
            _underMaintenance = false;
            _disconnectedDeviceName = disconnectedDeviceName;
        }

        public override void Update(Synchronization currentSync)
        {
            // The progress bar is given the raw value even when it is -1, and is then hidden for
            // any negative value.
            progressBarUpdateStatus.Value = _updateProgress;
            progressBarUpdateStatus.Visibility = _updateProgress < 0 ? Visibility.Collapsed : Visibility.Visible;

            // Clearing first lets Update run repeatedly without text being added twice.
            txtHeader.Inlines.Clear();
            textBlock1.Inlines.Clear();
            textBlock2.Inlines.Clear();
            textBlockNotification.Inlines.Clear();
            textBlockMovesSent.Inlines.Clear();

            txtHeader.Inlines.Add(Localization.GetString("INSTRUCTIONVIEW_HEADER"));
            textBlock1.Inlines.Add(Localization.GetString("INSTRUCTION_TEXT1"));
            textBlock2.Inlines.Add(Localization.GetString("INSTRUCTION_TEXT2"));
            textBlock2.Inlines.Add(" ");
            AddHyperlinkToTextBlock(textBlock2, "http://www.fitness-portal.example/applications/moveslink", Localization.GetString("HOW_DO_I_DO_THIS"), null);

            // Resets the panels to the normal layout, so later branches only switch on what they
            // show. The notification block stays hidden unless the check after the branches finds
            // text in it.
            UpdateStateNormal();

            // A running update takes precedence over an available one. For example, progress 40
            // with updateAvailable true shows only the "updating" text.
            if (_updateProgress >= 0)
            {
                textBlockNotification.Inlines.Add(Localization.GetString("UPDATING"));
            }
            else if (_updateAvailable)
            {
                textBlockNotification.Inlines.Add(Localization.GetString("NEW_VERSION_NOTIFICATION"));
                textBlockNotification.Inlines.Add("\n");
                AddHyperlinkToTextBlock(textBlockNotification, null, Localization.GetString("RESTART_NOTIFICATION"), UpdateApp);
                textBlockNotification.Inlines.Add("\n\n");
            }

            // The three branches are exclusive. Under maintenance the instructions are hidden, but
            // update text added above still makes the notification panel visible.
            if (_underMaintenance)
            {
                panelUnderMaintenance.Visibility = Visibility.Visible;
                panelInstructions.Visibility = Visibility.Collapsed;
                textBlockUnderMaintenance.Text = Localization.GetString("UNDER_MAINTENANCE_HEADER");
                textBlockUnderMaintenance2.Text = Localization.GetString("UNDER_MAINTENANCE_TEXT");
            }
            else if (_showSettingsChangedNotification)
            {
                textBlockNotification.Inlines.Add(String.Format(Localization.GetString("SETTINGS_CHANGED_NOTIFY"), _disconnectedDeviceName));
                textBlockNotification.Inlines.Add("\n");
                textBlockNotification.Inlines.Add(Localization.GetString("RECONNECTED_DEVICE_TO_SEND_MOVES"));
            }
            else if (_pendingMoveCount > 0)
            {
                // A non-null sync is taken as a connected device, which chooses between the
                // send-now link and the reconnect prompt.
                UpdateStateMovesPending(currentSync != null);
            }

            // The notification panel and icon appear only when some branch added text.
            if (textBlockNotification.Inlines.Count > 0)
            {
                blockNotification.Visibility = Visibility.Visible;
                panelNotification.Visibility = Visibility.Visible;
                imageNotOkIcon.Visibility = Visibility.Visible;
            }

            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            textBlockVersion.Text = String.Format("{0} {1}.{2}.{3} ", 
                Localization.GetString("MOVESLINK_VERSION"), v.Major, v.Minor, v.Build);
        }

        private void UpdateStateNormal()
        {
            panelInstructions.Visibility = Visibility.Visible;
            panelUnderMaintenance.Visibility = Visibility.Collapsed;
            blockNotification.Visibility = Visibility.Collapsed;
            panelNotification.Visibility = Visibility.Collapsed;
            panelMovesSent.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the pending-moves notice in order: an optional no-connection line, the count, the
        /// not-yet-sent text, then either a send link or a reconnect prompt.
        /// </summary>
        private void UpdateStateMovesPending(bool deviceConnected)
        {
            if (_noInternetConnection)
            {
                textBlockNotification.Inlines.Add(Localization.GetString("INFO_NO_INTERNET_CONNECTION"));
                textBlockNotification.Inlines.Add("\n\n");
            }
            // The localized template receives the pending count as its first format argument.
            textBlockNotification.Inlines.Add(string.Format(
                Localization.GetString("INFO_MOVES_PENDING"), _pendingMoveCount));
            textBlockNotification.Inlines.Add(" ");
            textBlockNotification.Inlines.Add(Localization.GetString("INFO_NOT_YET_SENT"));
            textBlockNotification.Inlines.Add(" ");

            if (deviceConnected)
            {
                AddHyperlinkToTextBlock(textBlockNotification, null, Localization.GetString("BUTTON_SEND_NOW"), HyperlinkSendMoves);
            }
            else
            {
                textBlockNotification.Inlines.Add(Localization.GetString("RECONNECTED_DEVICE_TO_SEND_MOVES"));
            }
        }

        /// <summary>
        /// Handler for the send-now link. It starts a sync with false, and marks the navigation
        /// handled so it is not routed further.
        /// </summary>
        protected void HyperlinkSendMoves(object sender, RequestNavigateEventArgs e)
        {
            _mainApp.StartSync(false);
            e.Handled = true;
        }

        /// <summary>
        /// Handler for the restart link in the new-version notice.
        /// </summary>
        protected void UpdateApp(object sender, RequestNavigateEventArgs e)
        {
            _mainApp.StartMoveslinkUpdate();    
        }
    }
}
