/*
 * Checks for and applies updates to a network-deployed application through System.Deployment,
 * reporting results to the IMainApp it is given. The constructor starts a dispatcher timer that
 * calls CheckForUpdates every twelve hours. When the application is network deployed, it also
 * subscribes to the deployment events and runs a first check at once. A completed check that finds
 * an update sets UpdateAvailable and tells the main app; StartUpdate then downloads it, forwarding
 * progress, and on success restarts the application. When not network deployed the timer still
 * ticks but each check does nothing.
 */
namespace GUI
{
    using global::GUI.Properties;
    using System;
    using System.ComponentModel;
    using System.Deployment.Application;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Threading;

    public class UpdateCheck
    {
        public UpdateCheck(IMainApp mainApp)
        {
            _mainApp = mainApp;

            UpdateAvailable = false;

            // The DispatcherTimer ticks on the dispatcher of the thread that creates this object,
            // so CheckForUpdates and its log calls run on that thread.
            _updateCheckTimer = new DispatcherTimer();
            _updateCheckTimer.Tick += new EventHandler(CheckForUpdates);
            // UPDATEMOVESLINK2CHECKINTERVAL is 12, giving a tick every 12 hours.
            _updateCheckTimer.Interval = TimeSpan.FromHours(UPDATEMOVESLINK2CHECKINTERVAL);
            _updateCheckTimer.Start();

            // The handlers are attached once here; every later check and update started by the
            // timer or StartUpdate reports back through them.
            if (ApplicationDeployment.IsNetworkDeployed && ApplicationDeployment.CurrentDeployment != null)
            {
                ApplicationDeployment.CurrentDeployment.CheckForUpdateCompleted += new CheckForUpdateCompletedEventHandler(CheckForUpdateCompletedHandler);
                ApplicationDeployment.CurrentDeployment.UpdateCompleted += new AsyncCompletedEventHandler(UpdateCompletedHandler);
                ApplicationDeployment.CurrentDeployment.UpdateProgressChanged += new DeploymentProgressChangedEventHandler(UpdateProgressHandler);
                this.CheckForUpdates(null, null);
            }
        }

        ~UpdateCheck()
        {
            _updateCheckTimer.IsEnabled = false;
            _updateCheckTimer.Stop();
        }
        

        public bool UpdateAvailable { get; private set; }

        public void StartUpdate()
        {
            // Cleared before starting so the update is not offered again while it downloads; a
            // later successful check can set it again.
            this.UpdateAvailable = false;
            if (ApplicationDeployment.IsNetworkDeployed && ApplicationDeployment.CurrentDeployment != null)
            {
                try
                {
                    // Progress starts at 0; UpdateProgressHandler raises it during the download
                    // and UpdateCompletedHandler ends it by restarting or by passing -1.
                    _mainApp.ShowUpdateProgress(0);
                    ApplicationDeployment.CurrentDeployment.UpdateAsync();
                }
                catch (Exception ex)
                {
                    // A failure to start the update is only logged, and UpdateAvailable stays
                    // cleared.
                    _mainApp.WriteToLog(string.Format("{0}: {1}", ex.GetType(), ex.Message));
                }
            }
        }
        
        /// <summary>
        /// Checks for update completed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected void CheckForUpdateCompletedHandler(object sender, CheckForUpdateCompletedEventArgs args)
        {
            // A failed or cancelled check changes nothing, so UpdateAvailable keeps its previous
            // value until the next tick.
            if (args.Error != null || args.Cancelled) return;
            
            if (args.UpdateAvailable)
            {
                this.UpdateAvailable = true;
                _mainApp.ShowUpdateAvailable();
            }
        }
        
        /// <summary>
        /// Update progress
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void UpdateProgressHandler(object sender, DeploymentProgressChangedEventArgs e)
        {
            // Only the file-download phase is forwarded; other deployment states leave the
            // progress display unchanged.
            if (e.State == DeploymentProgressState.DownloadingApplicationFiles)
                _mainApp.ShowUpdateProgress(e.ProgressPercentage);
        }
        
        /// <summary>
        /// Update completed handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void UpdateCompletedHandler(object sender, AsyncCompletedEventArgs e)
        {
            // A failed update leaves the app running, is logged and takes down the progress. The
            // next timer check can offer it again.
            if (e.Error == null)
            {
                // Restart launches a new instance, and the current WPF application is shut down so
                // that the updated version takes over.
                System.Windows.Forms.Application.Restart();
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                _mainApp.WriteToLog(string.Format("{0}: {1}", e.Error.GetType(), e.Error.Message));
                _mainApp.ShowUpdateProgress(-1);
            }
        }

        /// <summary>
        /// Check for updates
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void CheckForUpdates(object sender, EventArgs args)
        {
            if (ApplicationDeployment.IsNetworkDeployed && ApplicationDeployment.CurrentDeployment != null)
            {
                try
                {
                    // The result arrives through CheckForUpdateCompletedHandler; an exception from
                    // starting the check is logged here instead of being thrown on the timer's
                    // dispatcher.
                    ApplicationDeployment.CurrentDeployment.CheckForUpdateAsync();
                }
                catch (Exception ex)
                {
                    _mainApp.WriteToLog(string.Format("{0}: {1}", ex.GetType(), ex.Message));
                }
            }
        }

        private const int UPDATEMOVESLINK2CHECKINTERVAL = 12;
        private IMainApp _mainApp;
        private DispatcherTimer _updateCheckTimer;
    }
}
