/*
 * Provides the base UserControl for app views. Update and OnHide are no-ops for subclasses to
 * override. The base also offers a charging indicator, which is active only when a subclass
 * assigns _chargingIndicator, and a helper that adds hyperlinks opened by HyperlinkRequestNavigate
 * by default.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;

namespace GUI
{
	/// <summary>
	/// Base class for all app views
	/// </summary>
    public class View : UserControl
    {
        /// <summary>
        /// Minimum view height
        /// </summary>
        public static double MinimumViewHeight { get { return 250; } }

        /// <summary>
        /// Null means the view shows no charging state. Both ShowsCharging and
        /// UpdateChargingIndicator depend on this.
        /// </summary>
        protected ProgressBar _chargingIndicator;

        public virtual void Update(Synchronization currentSync)
        {
        }

        /// <summary>
        /// Called before the view is hidden.
        /// </summary>
        public virtual void OnHide()
        {
        }

        public bool ShowsCharging()
        {
            return _chargingIndicator != null;
        }

        // Updates the charging indicator status.
        public void UpdateChargingIndicator(bool setVisible, int percent)
        {
            if (_chargingIndicator != null)
            {
                if (setVisible)
                {
                    String localizedCharging = Localization.GetString("CHARGING");

                    // Values below 50 are red, 50 to 79 yellow and 80 to 99 green. Anything 100 or
                    // more is green and labelled fully charged. For example, 65 gives yellow and a
                    // tag of "<charging> - 65%".
                    if (percent < 50)
                    {
                        _chargingIndicator.Foreground = (LinearGradientBrush)FindResource("RedProgressBar");
                    }
                    else if (percent < 80)
                    {
                        _chargingIndicator.Foreground = (LinearGradientBrush)FindResource("YellowProgressBar");
                    }
                    else if (percent < 100)
                    {
                        _chargingIndicator.Foreground = (LinearGradientBrush)FindResource("GreenProgressBar");
                    }
                    else
                    {
                        localizedCharging = Localization.GetString("FULLY_CHARGED");
                        _chargingIndicator.Foreground = (LinearGradientBrush)FindResource("GreenProgressBar");
                    }

                    _chargingIndicator.Tag = string.Format("{0} - {1}%", localizedCharging, percent);
                    _chargingIndicator.Visibility = Visibility.Visible;
                    _chargingIndicator.Value = percent;
                }
                else
                {
                    // Hidden, unlike Collapsed, keeps the indicator's layout space.
                    _chargingIndicator.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// A null url is replaced by a placeholder address, and a null handler is replaced by
        /// HyperlinkRequestNavigate. A url that is not absolute makes the Uri constructor throw.
        /// </summary>
        protected void AddHyperlinkToTextBlock(TextBlock textBlock, String url, String name, RequestNavigateEventHandler eventHandler)
        {
            if (url == null)
            {
                url = "http://dummy";
            }

            if (eventHandler == null)
            {
                eventHandler = HyperlinkRequestNavigate;
            }

            Hyperlink hyperlink = new Hyperlink { NavigateUri = new Uri(url) };
            hyperlink.Inlines.Add(name);
            hyperlink.RequestNavigate += eventHandler;
            textBlock.Inlines.Add(hyperlink);
        }

        protected void HyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link's address is handed to Process.Start. Handled is then set so the navigation
            // request goes no further.
            Process.Start(new ProcessStartInfo(((Hyperlink)sender).NavigateUri.ToString()));
            e.Handled = true;
        }
    }
}
