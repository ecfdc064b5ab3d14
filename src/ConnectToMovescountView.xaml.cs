using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using mshtml;

namespace GUI
{
    /// <summary>
    /// Interaction logic for ConnectToMovescountView.xaml
    /// </summary>
    public partial class ConnectToMovescountView : Window
    {
        readonly IMainApp _mainApp;
        readonly MainWindow _mainWindow;
        EmailAddressView _emailAddressView;

        /// <summary>
        /// Replaced on each StartTheLoadingTimer call. Every exit path stops it and sets it to
        /// null, so the null checks elsewhere skip an already-finished timer.
        /// </summary>
        DispatcherTimer loadTimer;
        /// <summary>
        /// Written by LoadBrowserContent and read by loadTimer_Tick. It holds either
        /// CALLERXAMLPAGE, which is a relative page navigation, or an absolute authorization
        /// address.
        /// </summary>
        String NavigateToUri;

        const String CALLERXAMLPAGE = "InstructionPage.xaml";
        const String USERKEY = "userkey";
        const String EMAIL = "email";
        const String MCPROTOCOL = "movescount";
        const String NOACCESSERRORURI = "movescount://authorized/?error=access_denied";
        const String APPKEY = "YOUR_CLIENT_ID";

        /// <summary>
        /// Base Url for the movescount. It will retrieved from Settings.
        /// </summary>
        private String BaseUrl
        {
            // Only the host of this URL is used when the authorization address is built.
            get { return Utils.GetMovescountUrl(_mainApp.MoveslinkSettings.Data.Server.Value); }
        }

        private String Protocol
        {
            get
            {
                string protocol;
                // Only the Production server gets https, and every other server setting gets http.
                if (_mainApp.MoveslinkSettings.Data.Server.Value == SettingsData.ServerEnum.Production)
                {
                    protocol = "https";
                }
                else
                {
                    protocol = "http";
                }
                return protocol;
            }
        }

        public ConnectToMovescountView(IMainApp mainApp, MainWindow mainWindow, EmailAddressView emailAddressView)
        {
            _mainApp = mainApp;
            _mainWindow = mainWindow;

            _emailAddressView = emailAddressView;

            InitializeComponent();
            // This timer has no interval and no Tick handler, so it never fires.
            // StartTheLoadingTimer replaces it before any load.
            loadTimer = new DispatcherTimer();
        }

        ~ConnectToMovescountView()
        {
            if (loadTimer != null)
            {
                loadTimer.Stop();
                loadTimer = null;
            }
        }

        private void loadTimer_Tick(object sender, EventArgs e)
        {
            // When the target is the XAML page, the window's NavigationService performs the
            // navigation. If there is none, nothing happens, but the timer is still stopped.
            if (NavigateToUri == CALLERXAMLPAGE)
            {
                NavigationService ns = NavigationService.GetNavigationService(this);
                if (ns != null)
                {
                    ns.Navigate(new Uri(NavigateToUri, UriKind.RelativeOrAbsolute));
                }
            }
            else
            {
                this.webBrowser.Source = new Uri(NavigateToUri);
            }

            // The timer is one-shot: only its first tick navigates.
            loadTimer.Stop();
        }

        private void ConnectToMovescountView_OnLoaded(object sender, RoutedEventArgs e) {}

        private void LoadBrowserContent()
        {
            string currentDir = System.IO.Directory.GetCurrentDirectory();
            // The loading page is read from the process's current directory and stays visible
            // until the timer tick replaces it.
            this.webBrowser.Source = new Uri(String.Format("file:///{0}/loading.htm", currentDir));

            try
            {
                // GetCultureInfo throws for an unknown culture name, and the catch falls back to
                // the address without a language segment.
                var lang = CultureInfo.GetCultureInfo(Localization.CurrentLanguageMovescountName);
                var twoCharCode = lang.TwoLetterISOLanguageName;

                NavigateToUri = twoCharCode == "en"
                                ?
                                    String.Format("{0}://{1}/auth?client_id={2}",
                                        Protocol,
                                        new Uri(BaseUrl).DnsSafeHost,
                                        APPKEY)
                                :
                                    String.Format("{0}://{1}/{2}/auth?client_id={3}",
                                        Protocol,
                                        new Uri(BaseUrl).DnsSafeHost,
                                        twoCharCode,
                                        APPKEY);
            }
            catch (Exception)
            {
                NavigateToUri = String.Format("{0}://{1}/auth?client_id={2}",
                                    Protocol,
                                    new Uri(BaseUrl).DnsSafeHost,
                                    APPKEY);
            }
        }

        /// <summary>
        /// This is the return path to the e-mail view. It tells that view whether an update is
        /// available and whether any moves are pending.
        /// </summary>
        private void HideWebBrowserAndDisableLoadTimer()
        {
            this.webBrowser.Visibility = Visibility.Collapsed;
            this.Visibility = Visibility.Hidden;
            if (loadTimer != null)
            {
                loadTimer.Stop();
                loadTimer = null;
            }

            RestoreWindowDimension();

            _emailAddressView.Show(_mainApp.UpdateChk.UpdateAvailable,
                _mainApp.GetPendingMoveCount() != 0);
        }

        private void webBrowser_OnLoadCompleted(object sender, NavigationEventArgs e)
        {
            this.webBrowser.Visibility = Visibility.Visible;
            HTMLDocument doc = (HTMLDocument) webBrowser.Document;

            if (doc.title.Contains("404"))
            {
                HideWebBrowserAndDisableLoadTimer();
                MessageBox.Show(Localization.GetString("CONNECTOMOVESCOUNTVIEW_AUTHERROR"),
                                Localization.GetString("CONNECTOMOVESCOUNTVIEW_AUTHTITLE"),
                                MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (doc.url.StartsWith("res://ieframe.dll/") &&
                !doc.url.StartsWith("res://ieframe.dll/unknownprotocol.htm#movescount://"))
            {
                HideWebBrowserAndDisableLoadTimer();
                return;
            }

            // The access-denied address is excluded here because webBrowser_OnNavigating already
            // handles it.
            if (this.webBrowser.Source.ToString().StartsWith(MCPROTOCOL) &&
                this.webBrowser.Source.ToString() != NOACCESSERRORURI)
            {
                NameValueCollection queryParams = GetQueryParameters(this.webBrowser.Source.Query);
                // A redirect with no e-mail, such as another error, returns to the email view.
                if (queryParams.Get(EMAIL) == null)
                {
                    HideWebBrowserAndDisableLoadTimer();
                    return;
                }
                ((App)Application.Current).UserKey = queryParams.Get(USERKEY);
                ((App)Application.Current).UserEmail = Uri.UnescapeDataString(queryParams.Get(EMAIL));
                // This repeats the hide steps of HideWebBrowserAndDisableLoadTimer but does not
                // show the e-mail view, because syncing starts instead.
                this.webBrowser.Visibility = Visibility.Collapsed;
                this.Visibility = Visibility.Hidden;
                if (loadTimer != null)
                {
                    loadTimer.Stop();
                    loadTimer = null;
                }

                RestoreWindowDimension();
                _mainApp.StartSyncWithEmailAddress(((App)Application.Current).UserEmail,
                                                   ((App)Application.Current).UserKey);
            }
        }

        /// <summary>
        /// Splits the query on '&amp;' and then '='. Segments without '=' are dropped, a value is
        /// cut at its first '=', and '?' and spaces are trimmed from keys. For example,
        /// "?email=a%40b.c&amp;userkey=K" gives email "a%40b.c" and userkey "K". A repeated key is
        /// appended, so Get returns its values joined by commas.
        /// </summary>
        private static NameValueCollection GetQueryParameters(string queryString)
        {
            var queryParameters = new NameValueCollection();
            string[] querySegments = queryString.Split('&');
            foreach (string segment in querySegments)
            {
                string[] parts = segment.Split('=');
                if (parts.Length > 1)
                {
                    string key = parts[0].Trim(new[] { '?', ' ' });
                    string val = parts[1].Trim();
                    queryParameters.Add(key, val);
                }
            }
            return queryParameters;
        }

        /// <summary>
        /// Cancelling here keeps the browser from loading the custom-scheme denial address. The
        /// credentials are reset to empty strings before the e-mail view is shown.
        /// </summary>
        private void webBrowser_OnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            String navigatingToUri = e.Uri.ToString();

            if (navigatingToUri == NOACCESSERRORURI)
            {
                e.Cancel = true;

                ((App)Application.Current).UserKey = String.Empty;
                ((App)Application.Current).UserEmail = String.Empty;
                HideWebBrowserAndDisableLoadTimer();
            }
        }

        /// <summary>
        /// Closing is cancelled and the window is only hidden, so it can be shown again. Unlike the
        /// other exits, this one does not reopen the e-mail view.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;

            this.Visibility = Visibility.Hidden;

            if (loadTimer != null)
            {
                loadTimer.Stop();
                loadTimer = null;
            }

            RestoreWindowDimension();
        }

        private void webBrowser_OnNavigated(object sender, NavigationEventArgs e)
        {
        }

        private void ConnectToMovescountView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (loadTimer != null)
            {
                loadTimer.Stop();
                loadTimer = null;
            }

            RestoreWindowDimension();
        }

        /// <summary>
        /// Sets the main window's active view back to a fixed 335 by 360.
        /// </summary>
        private void RestoreWindowDimension()
        {
            if (_mainWindow != null && _mainWindow.ActiveView != null)
            {
                _mainWindow.ActiveView.Height = 335;
                _mainWindow.ActiveView.Width = 360;
            }
        }

        /// <summary>
        /// This is the public entry point that starts the sign-in flow. A DispatcherTimer ticks on
        /// the UI thread, so the tick cannot run before LoadBrowserContent below has set
        /// NavigateToUri.
        /// </summary>
        public void StartTheLoadingTimer()
        {
            if (loadTimer != null)
            {
                loadTimer.Stop();
            }
            loadTimer = new DispatcherTimer {Interval = new TimeSpan(0, 0, 0, 1)};
            loadTimer.Tick += loadTimer_Tick;
            loadTimer.Start();

            LoadBrowserContent();
        }

        private void ConnectToMovescountView_OnActivated(object sender, EventArgs e)
        {
            // Keeps this window offset 20 right and 125 down from the main window each time it is
            // activated.
            Left = _mainWindow.Left + 20;
            Top = _mainWindow.Top + 125;
        }
    }
}
