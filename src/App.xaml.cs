using System.Linq;
using System.Windows;

namespace GUI
{
    /// <summary>
    /// Starts the one MainApp and quits it on exit. The windows only hide, so the app ends when the
    /// tray's Quit calls Shutdown.
    /// </summary>
    public partial class App : Application
    {
        private MainApp _mainApp;

        public string UserEmail { get; set; }
        public string UserKey { get; set; }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            // MainApp.SetAutostart writes the Run entry with -auto, which starts without the
            // instructions.
            _mainApp = new MainApp(!e.Args.Contains("-auto"));
            Utils.SetUninstallIconToRegistry();
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            _mainApp.Quit();
        }
    }
}
