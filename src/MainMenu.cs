/*
 * Shows an icon in the notification area whose context menu and clicks forward to IMainApp, and
 * animates that icon while work is in progress. The constructor creates the icon and the animation
 * timer, but the menu and the click handlers exist only after CreateMenuItems has run.
 * UpdateSyncMenuItem and UpdateFwUpdateMenuItem use the items that call stores, so they need it to
 * have run first. StartIconAnimation and StopIconAnimation bracket the timer, whose ticks step
 * through the frames in _syncIcons. OnQuit disposes the icon so it leaves the notification area.
 */
namespace GUI {
  using System.Reflection;
  using System.Windows.Forms;
  using System.Windows.Threading;

  using Drawing = System.Drawing;

  internal class MainMenu {
    /// <summary>
    /// Eight animation frames, each made from a bitmap resource through GetHicon. ChangeIcon shows
    /// them in array order.
    /// </summary>
    private readonly Drawing.Icon[] _syncIcons = {
      Drawing.Icon.FromHandle(Properties.Resources.icon_animated_1.GetHicon()),
      Drawing.Icon.FromHandle(Properties.Resources.icon_animated_2.GetHicon()),
      Drawing.Icon.FromHandle(Properties.Resources.icon_animated_3.GetHicon()),
      Drawing.Icon.FromHandle(Properties.Resources.icon_animated_4.GetHicon()),
      Drawing.Icon.FromHandle(Properties.Resources.icon_animated_5.GetHicon()),
      Drawing.Icon.FromHandle(Properties.Resources.icon_animated_6.GetHicon()),
      Drawing.Icon.FromHandle(Properties.Resources.icon_animated_7.GetHicon()),
      Drawing.Icon.FromHandle(Properties.Resources.icon_animated_8.GetHicon()),
    };

    private NotifyIcon _notifyIcon;
    private IMainApp _mainApp;
    private ToolStripMenuItem _synchronizeItem;
    private ToolStripMenuItem _forceFwUpdateItem;
    private DispatcherTimer _iconAnimationTimer;
    /// <summary>
    /// Index into _syncIcons of the frame now shown, kept in the range 0 to Length - 1 by
    /// ChangeIcon.
    /// </summary>
    private int _iconIndex;

    public MainMenu(IMainApp mainApp) {
      this._mainApp = mainApp;

      this._notifyIcon = new NotifyIcon {
        Icon = Properties.Resources.Moveslink,
        Visible = true,
        Text = "Moveslink for Movescount"
      };

      this._iconAnimationTimer = new DispatcherTimer();
      this._iconAnimationTimer.Tick += this.ChangeIcon;
      // At 100 ms per tick, one full pass over the eight frames takes 800 ms.
      this._iconAnimationTimer.Interval = new System.TimeSpan(0, 0, 0, 0, 100);
    }

    public void ShowBalloon(string text) {
      this._notifyIcon.BalloonTipText = text;
      // The balloon text is replaced on each call, and 5000 ms is the timeout passed to
      // ShowBalloonTip.
      this._notifyIcon.ShowBalloonTip(5000);
    }

    public void CreateMenuItems(Settings settings) {
      ContextMenuStrip menuItems = new ContextMenuStrip();

      var openInstructionsMenuItem = new ToolStripMenuItem(
        Localization.GetString("MAIN_MENU_OPENINSTRUCTIONS"),
        null,
        new System.EventHandler(this.OpenInstructions));
      // A bold copy of the item's own font, with the same family and size. The item opens the same
      // instructions that a double-click on the icon opens.
      openInstructionsMenuItem.Font = new Drawing.Font(
        openInstructionsMenuItem.Font.FontFamily,
        openInstructionsMenuItem.Font.Size,
        Drawing.FontStyle.Bold);
      menuItems.Items.Add(openInstructionsMenuItem);
      menuItems.Items.Add(new ToolStripSeparator());

      this._synchronizeItem = new ToolStripMenuItem(
        Localization.GetString("MAIN_MENU_OPTION_SYNCHRONIZE"),
        null,
        new System.EventHandler(this.Synchronize));
      // The synchronize and firmware items start disabled. They are switched on only through
      // UpdateSyncMenuItem and UpdateFwUpdateMenuItem.
      this._synchronizeItem.Enabled = false;
      menuItems.Items.Add(this._synchronizeItem);

      this._forceFwUpdateItem = new ToolStripMenuItem(
        Localization.GetString("MAIN_MENU_FORCE_FW_UPDATE"),
        null,
        new System.EventHandler(this.ForceFwUpdate));
      this._forceFwUpdateItem.Enabled = false;
      menuItems.Items.Add(this._forceFwUpdateItem);

      menuItems.Items.Add(new ToolStripSeparator());

      menuItems.Items.Add(new ToolStripMenuItem(
        Localization.GetString("MAIN_MENU_QUIT"),
        null,
        new System.EventHandler(this.Quit)));

      this._notifyIcon.ContextMenuStrip = menuItems;
      // Each call attaches another pair of icon handlers. Calling this method once keeps each
      // click to a single run of each handler.
      this._notifyIcon.Click += this.OnIconClick;
      this._notifyIcon.DoubleClick += this.OnIconDoubleClick;
    }

    public void UpdateSyncMenuItem(bool enable) {
      // _synchronizeItem is assigned in CreateMenuItems, so this needs that call to have happened.
      this._synchronizeItem.Enabled = enable;
    }

    public void UpdateFwUpdateMenuItem(bool enable) {
      this._forceFwUpdateItem.Enabled = enable;
    }

    public void OnQuit() {
      if (this._notifyIcon != null) {
        this._notifyIcon.Dispose();
      }
    }

    public void StartIconAnimation() {
      // The index restarts at 0, so every animation begins on the first frame and the first tick,
      // 100 ms later, shows frame 1.
      this._iconIndex = 0;
      this._notifyIcon.Icon = this._syncIcons[0];
      this._iconAnimationTimer.Start();
    }

    public void StopIconAnimation() {
      // The default icon is restored here, so the last frame shown does not stay in the
      // notification area.
      this._notifyIcon.Icon = Properties.Resources.Moveslink;
      this._iconAnimationTimer.Stop();
    }

    private void ChangeIcon(object sender, System.EventArgs args) {
      this._iconIndex++;
      // Wraps around: after frame 7 the index reaches 8, which equals Length, so it goes back to
      // 0.
      if (this._iconIndex == this._syncIcons.Length) {
        this._iconIndex = 0;
      }
      this._notifyIcon.Icon = this._syncIcons[this._iconIndex];
    }

    protected void Quit(object sender, System.EventArgs e) {
      // Shuts down the whole WPF application through its Application object, not just this menu.
      System.Windows.Application.Current.Shutdown();
    }

    protected void OpenInstructions(object sender, System.EventArgs e) {
      this._mainApp.ShowInstructions(true);
    }

    protected void Synchronize(object sender, System.EventArgs e) {
      this._mainApp.StartSync(false);
    }

    protected void ForceFwUpdate(object sender, System.EventArgs e) {
      this._mainApp.ShowFirmwareUpdateIntro(true);
    }

    protected void ClearDevices(object sender, System.EventArgs e) {
      this._mainApp.ClearUserDevices();
    }

    protected void ToggleOptionOpenMovescount(object sender, System.EventArgs e) {
      var isOpenMovescount = this.ToggleMenuOption(sender);
      this._mainApp.SetOpenMovescountWhenMovesSent(isOpenMovescount);
    }

    protected void ToggleOptionAutostart(object sender, System.EventArgs e) {
      var isAutostart = this.ToggleMenuOption(sender);
      this._mainApp.SetAutostart(isAutostart);
    }

    protected void ToggleOptionSyncTime(object sender, System.EventArgs e) {
      var isSyncTime = this.ToggleMenuOption(sender);
      this._mainApp.SetSyncTime(isSyncTime);
    }

    protected void SendLogsClicked(object sender, System.EventArgs e) {
      // The bool returned by SendLogs chooses which localized balloon message appears.
      if (this._mainApp.SendLogs()) {
        this.ShowBalloon(Localization.GetString("BALLOON_LOGS_SENT"));
      }
      else {
        this.ShowBalloon(Localization.GetString("BALLOON_LOGS_SENT_FAILED"));
      }
    }

    /// <summary>
    /// sender must be a ToolStripMenuItem, or the cast throws. The method flips Checked and returns
    /// the new state, for example unchecked becomes checked and returns true, and the caller passes
    /// that value to its IMainApp setter.
    /// </summary>
    private bool ToggleMenuOption(object sender) {
      ToolStripMenuItem item = (ToolStripMenuItem)sender;
      item.Checked = !item.Checked;
      return item.Checked;
    }

    // Windows Forms doesn't open context menus when left mouse button is clicked, so this is one way how to do that.
    private void OnIconClick(object sender, System.EventArgs args) {
      // The Visible check keeps a click on the icon from opening the menu again while it is
      // already open.
      if (!this._notifyIcon.ContextMenuStrip.Visible) {
        MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
        mi.Invoke(this._notifyIcon, null);
      }
    }

    private void OnIconDoubleClick(object sender, System.EventArgs args) {
      // A double-click does the same as choosing the bold instructions item.
      this.OpenInstructions(sender, args);
    }
  }
}
