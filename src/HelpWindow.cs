/*
 * A help window showing a localized HTML page, falling back to the English one. Closing it only
 * hides it, so the same instance can be shown and updated again. On first load it is placed
 * against the right edge of the main window.
 */
using System;
using System.IO;
using System.Windows;

namespace GUI
{
    public partial class HelpWindow : Window
    {
        private Window _mainWindow;
        bool _setInitialPosition = true;

        public HelpWindow(Window mainWindow)
        {
            InitializeComponent();

            _mainWindow = mainWindow;
        }

        /// <summary>
        /// Refresh window title and load HTML help from file
        /// </summary>
        public void Update()
        {
            // Builds "<assembly folder>\Help\Help_<language>.htm" from the current language's
            // ASCII name.
            string url = string.Format("{0}\\Help\\Help_{1}.htm", Path.GetDirectoryName(Utils.GetAssemblyLocation()), Localization.CurrentLanguageAsAscii);
            if (!File.Exists(url))
            {
                url = Path.GetDirectoryName(Utils.GetAssemblyLocation()) + "\\Help\\Help_English.htm";
            }

            // If neither file exists, the browser keeps whatever page it already shows.
            if (File.Exists(url))
            {
                browser.Navigate(new Uri(url));
            }

            Title = Localization.GetString("BUTTON_HELP");
        }

        /// <summary>
        /// Closing event handler, hide window if user closes it
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the window object alive for later reuse.
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Positions the window only once, so later loads keep wherever the user moved it.
            if (_setInitialPosition)
            {
                this.Left = _mainWindow.Left + _mainWindow.ActualWidth;
                this.Top = _mainWindow.Top;
                _setInitialPosition = false;
            }
        }
    }
}
