/*
 * Provides the main WPF window, which hosts one View at a time inside mainBlock and switches among
 * view objects built once in the constructor. The application calls the Show methods, which
 * prepare a view and make it active through SetActiveView. Many of them then bring the window
 * forward with SetWindowVisible, and many return at once when CurrentSync is null. Some replace
 * the view only when nothing is shown or the instruction view is shown, so they do not interrupt
 * other screens. Settings and diagnostics record the view they replaced so that ShowPreviousView
 * can go back to it. A five-minute timer refreshes the charging indicator; closing the window only
 * hides it and stops that timer.
 */
namespace GUI {
  using System;
  using System.ComponentModel;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Threading;

  public partial class MainWindow : Window {
    /// <summary>
    /// Fixed layout sizes in WPF device-independent units, exposed as static properties.
    /// </summary>
    public static double WindowWidth {
      get { return 370; }
    }

    public static double TopHeight {
      get { return 85; }
    }

    public static double FooterHeight {
      get { return 25; }
    }

    /// <summary>
    /// The same top and footer heights wrapped as GridLength values for grid row sizes.
    /// </summary>
    public static GridLength TopGridHeight {
      get { return new GridLength(TopHeight); }
    }

    public static GridLength FooterGridHeight {
      get { return new GridLength(FooterHeight); }
    }

    public static double NormalFontSize {
      get { return 12; }
    }

    public static double BigFontSize {
      get { return 14; }
    }

    private IMainApp _mainApp;
    private View _activeView;
    private View _previousView;
    private InstructionView _instructionView;
    private EmailAddressView _emailAddressView;
    private FirmwareUpdateView _firmwareUpdateView;
    private FirmwareUpdateFailedView _firmwareUpdateFailedView;
    private TransferView _transferView;
    private FirmwareUpdateSucceededView _firmwareUpdateSucceededView;
    private UpdateWithoutSaveConfirm _firmwareUpdateConfirmationView;
    private SettingsView _settingsView;
    private DiagnosticsView _diagnosticsView;
    private RecoveryView _firmwareRecoveryView;
    /// <summary>
    /// Left null until ShowConnectToMovescount first creates it. MainWindowMouseLeftButtonDown
    /// checks it for null before moving it.
    /// </summary>
    public ConnectToMovescountView _connectToMovescountView;
    private HelpWindow _helpWindow;
    private DispatcherTimer _deviceChargingTimer;

    /// <summary>
    /// The setter writes the field directly and bypasses SetActiveView. It therefore neither
    /// changes mainBlock's children nor calls OnHide.
    /// </summary>
    public View ActiveView {
      get {
        return this._activeView;
      }
      set {
        this._activeView = value;
      }
    }

    public MainWindow(IMainApp mainApp) {
      // InitializeComponent must run before InitializeLanguageCombo, because that method fills
      // comboBoxLanguage from the XAML. Every view is created once here and reused, and the help
      // window is given this window.
      this.InitializeComponent();
      this._mainApp = mainApp;
      this._instructionView = new InstructionView(this._mainApp);
      this._emailAddressView = new EmailAddressView(this._mainApp);
      this._firmwareUpdateView = new FirmwareUpdateView(this._mainApp);
      this._firmwareUpdateFailedView = new FirmwareUpdateFailedView();
      this._transferView = new TransferView(this._mainApp);
      this._firmwareUpdateSucceededView = new FirmwareUpdateSucceededView();
      this._helpWindow = new HelpWindow(this);
      this._firmwareUpdateConfirmationView = new UpdateWithoutSaveConfirm(this._mainApp);
      this._settingsView = new SettingsView(this._mainApp);
      this._diagnosticsView = new DiagnosticsView(this._mainApp);
      this._firmwareRecoveryView = new RecoveryView(this._mainApp);
      this.InitializeLanguageCombo();

      this._deviceChargingTimer = new DispatcherTimer();
      this._deviceChargingTimer.Tick += this.DeviceChargingUpdate;
      // The charge timer ticks every five minutes. OnClosing stops it, and SetWindowVisible
      // enables it again.
      this._deviceChargingTimer.Interval = new System.TimeSpan(0, 5, 0);
      this._deviceChargingTimer.Start();
    }

    public void DeviceDisconnected() {
      // The email, confirmation and firmware update views need a connected device, so they are
      // cleared and the window is hidden. The succeeded, instruction and transfer views are only
      // refreshed. Any other active view, such as settings or diagnostics, is left as it is.
      if (this._activeView == this._emailAddressView || this._activeView == this._firmwareUpdateConfirmationView || this._activeView == this._firmwareUpdateView) {
        this.SetActiveView(null);
        this.Hide();
      } else if (this._activeView == this._firmwareUpdateSucceededView || this._activeView == this._instructionView) {
        this._activeView.Update(this._mainApp.CurrentSync);
      } else if (this._activeView == this._transferView) {
        this._transferView.ShowDeviceDisconnected();
        this._activeView.Update(this._mainApp.CurrentSync);
      } 
    }

    public void SetLanguage(string language) {
      var list = Localization.GetLanguages();
      // IndexOf gives -1 for a language that is not in the list. That clears the selection, and
      // ComboBoxLanguageSelectionChanged then returns early.
      this.comboBoxLanguage.SelectedIndex = list.IndexOf(language);
      this._helpWindow.Update();
    }

    public void UpdateChargingIndicator() {
      // Only views whose ShowsCharging is true are updated. A value above zero counts as charging,
      // so 0 gives (false, 0) and 40 gives (true, 40).
      if (this._activeView != null && this._activeView.ShowsCharging()) {
        var charging = this._mainApp.GetCharging();
        this._activeView.UpdateChargingIndicator(charging > 0, charging);
      }
    }

    /// <summary>
    /// Bottom and right are clamped before top and left. Example: with Height 400, y 900 and a
    /// screen height of 1080, 900 + 200 = 1100 &gt; 1080, so Top becomes 680. A window taller than
    /// the screen ends up with Top 0.
    /// </summary>
    public void SetWindowPosition(double x, double y) {
      this.Left = x;
      this.Top = y;

      // Don't show the window outside visible screen area
      if (this.Top + (this.Height / 2.0) > SystemParameters.VirtualScreenHeight) { this.Top = SystemParameters.VirtualScreenHeight - this.Height; }
      if (this.Left + (this.Width / 2.0) > SystemParameters.VirtualScreenWidth) { this.Left = SystemParameters.VirtualScreenWidth - this.Width; }
      if (this.Top < 0) { this.Top = 0; }
      if (this.Left < 0) { this.Left = 0; }
    }

    public void ShowInstructionView(int pendingMoveCount, bool noInternetConnection, bool updateAvailable) {
      // Passes -1 as the last argument, where ShowUpdateProgress passes its percent.
      this._instructionView.ShowMovesPending(pendingMoveCount, noInternetConnection, updateAvailable, -1);
      this.SetActiveView(this._instructionView);
      this.SetWindowVisible();
    }

    public void ShowUpdateAvailable() {
      // Acts only when no view or the instruction view is shown, so a transfer or firmware screen
      // is not replaced.
      if (this._activeView == null || this._activeView == this._instructionView) {
        this._instructionView.ShowMovesPending(0, false, true, -1);
        this.SetActiveView(this._instructionView);
        this.SetWindowVisible();
      }
    }

    public void ShowUpdateProgress(int percent) {
      if (this._activeView == null || this._activeView == this._instructionView) {
        // Unlike ShowUpdateAvailable, this does not call SetWindowVisible, so progress updates do
        // not pull the window to the front.
        this._instructionView.ShowMovesPending(0, false, false, percent);
        this.SetActiveView(this._instructionView);
      }
    }

    public void ShowSettingsChangedInServer(string disconnectedDeviceName) {
      this._instructionView.ShowSettingsChangedNotification(disconnectedDeviceName);
      this.SetActiveView(this._instructionView);
      this.SetWindowVisible();
    }

    public void ShowServerUnderMaintenance() {
      if (this._activeView == null || this._activeView == this._instructionView) {
        this._instructionView.ShowMovescountDown();
        this.SetActiveView(this._instructionView);
        this.SetWindowVisible();
      }
    }

    public void ShowEmailAddressView(bool firmwareUpdated, bool moveslinkUpdateRequired) {
      // This method and the firmware, recovery and transfer methods below change nothing while
      // CurrentSync is null.
      if (this._mainApp.CurrentSync == null) { return; }
      this._emailAddressView.Show(firmwareUpdated, moveslinkUpdateRequired);
      this.SetActiveView(this._emailAddressView);
      this.SetWindowVisible();
    }

    public void ShowFirmwareUpdateView() {
      if (this._mainApp.CurrentSync == null) { return; }
      this._firmwareUpdateView.FirmwareUpdateStarted();
      this.SetActiveView(this._firmwareUpdateView);
      this.SetWindowVisible();
    }

    public void ShowFirmwareUpdateProgress(int progress) {
      if (this._mainApp.CurrentSync == null) { return; }
      // Like ShowUpdateProgress, this changes the content only and does not bring the window
      // forward.
      this._firmwareUpdateView.ShowFirmwareUpdateProgress(progress);
      this.SetActiveView(this._firmwareUpdateView);
    }

    public void ShowFirmwareUpdateFailed() {
      if (this._mainApp.CurrentSync == null) { return; }
      this.SetActiveView(this._firmwareUpdateFailedView);
      this.SetWindowVisible();
    }

    public void ShowFirmwareUpdateSucceeded() {
      if (this._mainApp.CurrentSync == null) { return; }
      this.SetActiveView(this._firmwareUpdateSucceededView);
      this.SetWindowVisible();
    }

    public void ShowFirmwareUpdateIntro(bool force, bool moveslinkUpdateRequired) {
      if (this._mainApp.CurrentSync == null) { return; }
      this._firmwareUpdateView.ShowIntro(force, moveslinkUpdateRequired);
      this.SetActiveView(this._firmwareUpdateView);
      this.SetWindowVisible();
    }

    public void ShowFirmwareRecoveryIntro() {
      if (this._mainApp.CurrentSync == null) { return; }
      this._firmwareRecoveryView.ShowIntro();
      this.SetActiveView(this._firmwareRecoveryView);
      this.SetWindowVisible();
    }

    public void ShowFirmwareRecoveryContactCenter() {
      if (this._mainApp.CurrentSync == null) { return; }
      this._firmwareRecoveryView.ShowRecoveryFailed();
      this.SetActiveView(this._firmwareRecoveryView);
      this.SetWindowVisible();
    }

    public void ShowTransferStep(TransferView.SyncStep step, bool succeeded) {
      if (this._mainApp.CurrentSync == null) { return; }
      this._transferView.ShowSyncStep(step, succeeded);
      this.SetActiveView(this._transferView);
      // Only the SyncStarted step brings the window forward. Later steps update the view in place.
      if (step == TransferView.SyncStep.SyncStarted) {
        this.SetWindowVisible();
      }
    }

    public void ShowTransferStepProgress(int percent) {
      if (this._mainApp.CurrentSync == null) { return; }
      this._transferView.ShowSyncStepProgress(percent);
      this.SetActiveView(this._transferView);
    }

    public void ShowSgeeSync() {
      if (this._mainApp.CurrentSync == null) { return; }
      this._transferView.ShowSgeeSync();
      this.SetActiveView(this._transferView);
    }

    /// <summary>
    /// Sets Forced and activates the view, but does not make the window visible.
    /// </summary>
    public void ShowFirmwareUpdateConfirmation(bool forced) {
      this._firmwareUpdateConfirmationView.Forced = forced;
      this.SetActiveView(this._firmwareUpdateConfirmationView);
    }

    public void ShowConnectToMovescount() {
      if (this._connectToMovescountView == null) {
        // Created once and reused afterwards. ShowDialog is modal, so this call returns only when
        // that dialog closes.
        this._connectToMovescountView = new ConnectToMovescountView(this._mainApp, this, this._emailAddressView);
      }
      this._connectToMovescountView.StartTheLoadingTimer();
      this._connectToMovescountView.ShowDialog();
    }

    public void ShowSettings() {
      // The previous view is recorded only when the view actually switches. A second call while
      // settings is shown therefore does not store settings as its own previous view.
      if (this._activeView != this._settingsView) {
        this._previousView = this._activeView;
        this.SetActiveView(this._settingsView);
      }
      this.SetWindowVisible();
    }

    public void ShowDiagnostics() {
      if (this._activeView != this._diagnosticsView) {
        this._previousView = this._activeView;
        this.SetActiveView(this._diagnosticsView);
      }
      this.SetWindowVisible();
    }

    public void ShowPreviousView() {
      this.SetActiveView(this._previousView);
      // Example: settings opens diagnostics, so previous is settings, and going back activates
      // settings again. Previous is then reset to the instruction view, so the next step back
      // leaves settings rather than staying there.
      if (this._activeView == this._settingsView && this._previousView == this._settingsView) {
        this._previousView = this._instructionView;
      }
    }

    /// <summary>
    /// When the view changes, the old view is removed from mainBlock and gets OnHide, then the new
    /// one is added. Update runs even when the view is unchanged, but the charging indicator is
    /// refreshed only on a change or when CurrentSync is null.
    /// </summary>
    private void SetActiveView(View view) {
      var changed = (view != this._activeView);

      if (changed) {
        if (this._activeView != null) {
          this.mainBlock.Children.Remove(this._activeView);
          this._activeView.OnHide();
        }
        this._activeView = view;
        if (this._activeView != null) {
          this.mainBlock.Children.Add(this._activeView);
        }
      }
      if (this._activeView != null) {
        this._activeView.Update(this._mainApp.CurrentSync);
        if (changed || this._mainApp.CurrentSync == null) {
          this.UpdateChargingIndicator();
        }
      }
    }

    private void SetWindowVisible() {
      /*
       * Note: This is some magic that is needed to make the main window come active when device is connected to computer.
       */
      this.Topmost = true;
      this.UpdateLayout();
      this.Visibility = Visibility.Visible;
      this.Activate();
      this.Topmost = false;
      // Restarts the charge timer that OnClosing stopped.
      this._deviceChargingTimer.IsEnabled = true;
    }

    /// <summary>
    /// Each item's Name is set to the language string. ComboBoxLanguageSelectionChanged reads that
    /// Name back and passes it to SetLanguage.
    /// </summary>
    private void InitializeLanguageCombo() {
      var list = Localization.GetLanguages();
      foreach (string name in list) {
        //create the drop down to shown in languge selection
        this.comboBoxLanguage.Items.Add(
          new ComboBoxItem {
            Content = name,
            Name = name
          });
      }
    }

    protected override void OnClosing(CancelEventArgs e) {
      base.OnClosing(e);
      // Closing is cancelled so the window is only hidden and can be shown again. The charge timer
      // is stopped until SetWindowVisible shows the window again.
      e.Cancel = true;
      this.Hide();
      // Clearing the view also calls OnHide on the current one, so a reopened window starts from a
      // fresh activation.
      this.SetActiveView(null);
      this._deviceChargingTimer.Stop();
    }

    private void MainWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      // DragMove lets the window be dragged from any point that raises this event. The open
      // connect dialog then follows, placed just right of the window and 100 units below its top.
      this.DragMove();
      if (this._connectToMovescountView != null) {
        this._connectToMovescountView.Left = this.Left + this.ActualWidth;
        this._connectToMovescountView.Top = this.Top + 100;
      }
    }

    private void ComboBoxLanguageSelectionChanged(object sender, SelectionChangedEventArgs e) {
      // With no selection, for example after IndexOf gives -1, SelectedValue is null and the
      // language stays as it is.
      var value = (ComboBoxItem)((ComboBox)sender).SelectedValue;
      if (value == null) { return; }
      var name = value.Name;
      // After the language changes, the active view and the button captions are read again, so
      // they show the new strings.
      this._mainApp.SetLanguage(name);
      if (this._activeView != null) {
        this._activeView.Update(this._mainApp.CurrentSync);
      }

      this.buttonHelp.Content = Localization.GetString("BUTTON_HELP");
      this.buttonSettings.Content = Localization.GetString("MAIN_MENU_SETTINGS");
      this._helpWindow.Update();
    }

    private void ButtonCloseClick(object sender, RoutedEventArgs e) {
      // Hiding here skips OnClosing, so the charge timer keeps running.
      this.Hide();
      this.SetActiveView(null);
    }

    private void ButtonHelpClick(object sender, RoutedEventArgs e) {
      // Uses the same Topmost toggle as SetWindowVisible to bring the help window to the front.
      this._helpWindow.Topmost = true;
      this._helpWindow.Show();
      this._helpWindow.Activate();
      this._helpWindow.Topmost = false;
    }

    private void ButtonSettingsClick(object sender, RoutedEventArgs e) {
      this.ShowSettings();
    }

    private void DeviceChargingUpdate(object sender, System.EventArgs args) {
      this.UpdateChargingIndicator();
    }

    private void MainWindow_OnActivated(object sender, System.EventArgs e) {
    }
  }
}
