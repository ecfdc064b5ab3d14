/*
 * Tracks a device sync through an ordered set of steps and draws a status for each step.
 * ShowSyncStep records each step's outcome in _stepResults, indexed by the SyncStep value, and
 * clears all results when SyncStarted arrives. ShowSyncStepProgress, ShowSgeeSync and
 * ShowDeviceDisconnected adjust the same state. Update turns that state into percent, OK or failed
 * labels, an error for the first failed step, and a bottom hint. A dispatcher timer starts once
 * SyncMoves is reported and raises the shown percentage by one every two seconds up to 99,
 * redrawing each time.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI
{
    /// <summary>
    /// Interaction logic for TransferView.xaml
    /// </summary>
    public partial class TransferView : View
    {
        private IMainApp _mainApp;

        /// <summary>
        /// Outcome of one step; Unknown means the step has not been reported yet.
        /// </summary>
        private enum StepResult
        {
            Unknown,
            Ok,
            Failed
        }

        /// <summary>
        /// Order matters, because the code treats value + 1 as the next step and compares steps
        /// with &lt; and &gt;=. LastStep must be the final member.
        /// </summary>
        public enum SyncStep
        {
            SyncStarted,
            LoadFromDevice,
            SyncSettings,
            SyncMoves,
            UpdateSgee
        }

        /// <summary>
        /// Upper bound for the loops in ShowDeviceDisconnected and Update.
        /// </summary>
        public static SyncStep LastStep
        {
            get { return SyncStep.UpdateSgee; }
        }

        /// <summary>
        /// One slot per SyncStep member (five), indexed by the enum value cast to int.
        /// </summary>
        private StepResult[] _stepResults = new StepResult[Enum.GetValues(typeof(SyncStep)).Length];

        /// <summary>
        /// Last step reported; the step after it is the one considered in progress.
        /// </summary>
        private SyncStep _currentStep;
        private int _currentStepProgress;

        private string _deviceName = "";
        private int _storedMoveCount;

        private System.Windows.Threading.DispatcherTimer _sgeeUpdateTimer;

        public TransferView(IMainApp mainApp)
        {
            InitializeComponent();
            _mainApp = mainApp;
            _chargingIndicator = progressBarCharging;

            _sgeeUpdateTimer = new System.Windows.Threading.DispatcherTimer();
            _sgeeUpdateTimer.Tick += new EventHandler(UpdateSgeeCounter);
            // Two-second ticks mean a counter starting at 0 reaches 99 after about 198 seconds.
            _sgeeUpdateTimer.Interval = new TimeSpan(0, 0, 0, 2);
        }

        /// <summary>
        /// Records a step outcome and resets progress to 0. A SyncStarted report first clears all
        /// results, so no outcomes from an earlier sync remain.
        /// </summary>
        public void ShowSyncStep(SyncStep step, bool succeeded)
        {
            if (step == SyncStep.SyncStarted)
            {
                for (int i = 0; i < _stepResults.Length; i++)
                {
                    _stepResults[i] = StepResult.Unknown;
                }
            }

            _currentStep = step;
            _currentStepProgress = 0;
            _stepResults[(int)_currentStep] = succeeded ? StepResult.Ok : StepResult.Failed;

            // Once SyncMoves is reported, UpdateSgee is next, so the timer starts counting its
            // percentage. Reporting UpdateSgee stops it.
            if (_currentStep == SyncStep.SyncMoves)
                _sgeeUpdateTimer.Start();
            else if (_currentStep == SyncStep.UpdateSgee)
                _sgeeUpdateTimer.Stop();
        }

        public void ShowSyncStepProgress(int percent)
        {
            _currentStepProgress = percent;
        }

        /// <summary>
        /// Sets up an UpdateSgee-only run: all results are Unknown and the current step is
        /// SyncMoves, which is exactly the state OnlySgeeUpdate detects.
        /// </summary>
        public void ShowSgeeSync()
        {
            for (int i = 0; i < _stepResults.Length; i++)
            {
                _stepResults[i] = StepResult.Unknown;
            }

            _currentStep = SyncStep.SyncMoves;
            _currentStepProgress = 0;

            _sgeeUpdateTimer.Start();
        }

        public void ShowDeviceDisconnected()
        {
            // Marks the step that is in progress as failed. The loop covers LoadFromDevice through
            // UpdateSgee.
            for (int i = (int)SyncStep.LoadFromDevice; i <= (int)LastStep; i++)
            {
                // For example, after SyncSettings was reported Ok, IsInProgress(SyncMoves) is
                // true, so SyncMoves becomes Failed.
                if (IsInProgress((SyncStep)i))
                    _stepResults[i] = StepResult.Failed;
            }
        }

        public override void Update(Synchronization currentSync)
        {
            // A null sync keeps the previous name and count, which lets the timer call
            // Update(null).
            _deviceName = currentSync != null ? currentSync.DeviceName : _deviceName;
            _storedMoveCount = currentSync != null ? currentSync.StoredMoveCount : _storedMoveCount;

            textBlockInfoBottom.Inlines.Clear();
            // Restores the large font, because ShowErrorMessage may have switched to the normal
            // size.
            textBlockInfoBottom.FontSize = MainWindow.BigFontSize;
            textBlockError.Text = string.Empty;

            // Reads the main app's current sync rather than the argument, so the label survives
            // timer-driven Update(null) calls.
            if (_mainApp.CurrentSync != null)
            {
                // Uppercases the name and strips the brand, so "Welvivia Ambit" becomes "AMBIT".
                labelConnected.Content = string.Format("{0} {1}", 
                    _mainApp.CurrentSync.DeviceName.ToUpper().Replace("WELVIVIA", "").TrimStart(),
                    Localization.GetString("EMAILADDRESSVIEW_HEADER"));
            }

            textBlock1.Text = Localization.GetString("TRANSFER_INFO_1");
            textBlock2.Text = Localization.GetString("TRANSFER_INFO_2");
            textBlock3.Text = Localization.GetString("TRANSFER_INFO_3");
            textBlock4.Text = Localization.GetString("TRANSFER_INFO_4");

            SetStatusText(SyncStep.LoadFromDevice, textBlock1Result);
            SetStatusText(SyncStep.SyncSettings, textBlock2Result);
            SetStatusText(SyncStep.SyncMoves, textBlock3Result);
            SetStatusText(SyncStep.UpdateSgee, textBlock4Result);

            // Find first failed step
            bool noStepFailed = true;
            // Reports only the first failed step, and UpdateSgee is not examined.
            for (int i = (int)SyncStep.LoadFromDevice; i < (int)LastStep; i++)
            {
                if (_stepResults[i] == StepResult.Failed)
                {
                    ShowErrorMessage((SyncStep)i);
                    noStepFailed = false;
                    break;
                }
            }

            textBlock2.Visibility = IsStepTextVisible(SyncStep.SyncSettings) ? Visibility.Visible : Visibility.Hidden;
            textBlock3.Visibility = IsStepTextVisible(SyncStep.SyncMoves) ? Visibility.Visible : Visibility.Hidden;
            textBlock4.Visibility = IsStepTextVisible(SyncStep.UpdateSgee) ? Visibility.Visible : Visibility.Hidden;

            // Greys the first three lines during an UpdateSgee-only run, since those steps are not
            // performed.
            if (OnlySgeeUpdate())
            {
                textBlock1.Foreground = textBlock2.Foreground = textBlock3.Foreground = (Brush)FindResource("GreyText");
            }
            else
            {
                textBlock1.Foreground = textBlock2.Foreground = textBlock3.Foreground = new SolidColorBrush(Colors.Black);
            }

            if (noStepFailed)
            {
                // Until UpdateSgee is reported, the hint warns not to remove the device.
                // Afterwards the remove-device hint appears even if UpdateSgee failed, because
                // that result is not examined.
                if (_currentStep < LastStep)
                {
                    imageInfoBottom.Style = (Style)System.Windows.Application.Current.FindResource("IconNotOk");
                    textBlockInfoBottom.Inlines.Add(Localization.GetString("TRANSFER_INFO_DONT_REMOVE_DEVICE"));
                }
                else
                {
                    imageInfoBottom.Style = (Style)System.Windows.Application.Current.FindResource("IconOk");
                    textBlockInfoBottom.Inlines.Add(Localization.GetString("TRANSFER_INFO_REMOVE_DEVICE"));
                }

                // The stored-move count and the moves link appear once SyncMoves or a later step
                // is the current step.
                if (_currentStep >= SyncStep.SyncMoves)
                {
                    textBlockInfoBottom.Inlines.Add("\n");
                    textBlockInfoBottom.Inlines.Add(string.Format(
                        Localization.GetString("INFO_N_MOVES_STORED"), _storedMoveCount));
                    textBlockInfoBottom.Inlines.Add("\n");
                    AddHyperlinkToTextBlock(textBlockInfoBottom, _mainApp.GetScoreboardUrl(), Localization.GetString("BUTTON_VIEW_MOVES_IN_MOVESCOUNT"), null);
                }
            }
        }

        /// <summary>
        /// Builds the message key from the step's numeric value, so SyncMoves (3) reads
        /// TRANSFER_FAILED_3.
        /// </summary>
        private void ShowErrorMessage(SyncStep step)
        {
            textBlockInfoBottom.Inlines.Clear();
            
            string error = Localization.GetString(
                string.Format("TRANSFER_FAILED_{0}", (int)step));
            string hint = string.Empty;

            if ((step == SyncStep.LoadFromDevice) ||
                (step == SyncStep.SyncSettings))
            {
                // Only the first two steps' messages take the device name as a format argument.
                error = string.Format(error, _deviceName);
            }

            if ((step == SyncStep.SyncMoves) ||
                (step == SyncStep.SyncSettings))
            {
                // The pending count is read fresh from the main app, and the later-sending text is
                // added only when it is above zero.
                int pendingMoveCount = _mainApp.GetPendingMoveCount();
                if (pendingMoveCount > 0)
                {
                    error += " ";
                    error += Localization.GetString("TRANSFER_FAILED_DATA_WILL_BE_SENT_LATER");
                }
                
                hint = string.Format(Localization.GetString("INFO_MOVES_PENDING"), pendingMoveCount);
                hint += " ";
            }

            hint += Localization.GetString("TRANSFER_INFO_REMOVE_DEVICE");

            // A LoadFromDevice failure moves the error into the bottom text at normal size,
            // replacing the remove-device hint, and leaves the error line empty.
            if (step == SyncStep.LoadFromDevice)
            {
                textBlockInfoBottom.FontSize = MainWindow.NormalFontSize;
                hint = error;
                error = string.Empty;
            }

            textBlockInfoBottom.Inlines.Add(hint);
            textBlockError.Text = error;
        }

        /// <summary>
        /// A step's text is visible when it is at most one past the current step and the step
        /// before it has not failed. With the current step SyncSettings, SyncMoves shows unless
        /// SyncSettings failed, while UpdateSgee stays hidden.
        /// </summary>
        private bool IsStepTextVisible(SyncStep step)
        {
            int previousStepIndex = ((int)step - 1);
            if ((step <= (_currentStep + 1)) &&
                ((previousStepIndex < 0) || (_stepResults[previousStepIndex] != StepResult.Failed)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A step is in progress when it is unreported, comes right after the current step, and the
        /// current step succeeded. In an UpdateSgee-only run, only UpdateSgee can be in progress,
        /// and only until it is reported.
        /// </summary>
        private bool IsInProgress(SyncStep step)
        {
            if (OnlySgeeUpdate())
                return _stepResults[(int)SyncStep.UpdateSgee] == StepResult.Unknown &&
                    step == SyncStep.UpdateSgee;

            if (_stepResults[(int)step] != StepResult.Unknown)
            {
                return false;
            }

            if ((step == (_currentStep + 1)) &&
                (_stepResults[(int)_currentStep] == StepResult.Ok))
            {
                return true;
            }

            return false;
        }

        private void SetStatusText(SyncStep step, TextBlock textBlock)
        {
            // Resets the style first, so an ErrorText style from an earlier failure does not stay
            // on the block.
            textBlock.Style = (Style)FindResource("DefaultText");

            if (IsInProgress(step))
            {
                textBlock.Text = string.Format("{0}%", _currentStepProgress);
                return;
            }

            switch (_stepResults[(int)step])
            {
                case StepResult.Unknown:
                    textBlock.Text = string.Empty;
                    break;

                case StepResult.Ok:
                    textBlock.Text = "- " + Localization.GetString("TRANSFER_OK");
                    break;

                case StepResult.Failed:
                    textBlock.Text = "- " + Localization.GetString("TRANSFER_FAILED");
                    textBlock.Style = (Style)FindResource("ErrorText");
                    break;
            }
        }

        /// <summary>
        /// Detects an UpdateSgee-only run: the current step is SyncMoves or later while none of the
        /// first three steps has a reported result.
        /// </summary>
        private bool OnlySgeeUpdate()
        {
            return _currentStep >= SyncStep.SyncMoves &&
                _stepResults[(int)SyncStep.LoadFromDevice] == StepResult.Unknown &&
                _stepResults[(int)SyncStep.SyncSettings] == StepResult.Unknown &&
                _stepResults[(int)SyncStep.SyncMoves] == StepResult.Unknown;
        }

        private void UpdateSgeeCounter(object sender, EventArgs args)
        {
            // Stops once another step has been reported or the counter reaches 99, so the counter
            // itself never shows 100.
            if (_currentStep != SyncStep.SyncMoves || _currentStepProgress >= 99)
            {
                _sgeeUpdateTimer.Stop();
                return;
            }

            ShowSyncStepProgress(_currentStepProgress + 1);
            Update(null);
        }
    }
}
