/*
 * Displays one connected device as a row. Its setter-only properties format the device name, user
 * e-mail and last sync date into text blocks. A "remove" hyperlink passes the stored DeviceId to
 * whatever RemoveUserDeviceHandler the owner assigned.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Globalization;
using System.Windows.Controls.Primitives;

namespace GUI.Views
{
    /// <summary>
    /// Interaction logic for UserDevice.xaml
    /// </summary>
    public partial class UserDevice : UserControl
    {
        public delegate void RemoveUserDevice(string deviceId);

        /// <summary>
        /// The getter is private, so only this control invokes the handler. It must be set before
        /// the remove link is clicked, because the click calls it directly.
        /// </summary>
        public RemoveUserDevice RemoveUserDeviceHandler
        {
            private get;
            set;
        }

        public string Device
        {
            set
            {
                // A null or empty name falls back to a fixed default label.
                textBlockDevice.Text = (String.IsNullOrEmpty(value)) ? "Welvivia Ambit" : value;
            }
        }

        public string DeviceId
        {
            private get;
            set;
        }

        public string Email
        {
            set
            {
                // A null e-mail leaves only the localized label followed by a space.
                textBlockUser.Text = string.Format("{0} {1}",
                                                        Localization.GetString("DEVICE_CONNECTED_TO_USER"),
                                                        value);
            }
        }

        public DateTime? LastSyncDate
        {
            set
            {
                // A date is shown in the current culture's general short format. A null date
                // collapses the line and clears its text.
                if (value != null)
                {
                    textBlockLastSyncDate.Visibility = Visibility.Visible;
                    textBlockLastSyncDate.Text = string.Format("{0} {1}",
                                                               Localization.GetString("LAST_SYNC_DATE"),
                                                               value.Value.ToString("g", CultureInfo.CurrentCulture));
                }
                else
                {
                    textBlockLastSyncDate.Visibility = Visibility.Collapsed;
                    textBlockLastSyncDate.Text = string.Empty;
                }
            }
        }

        public UserDevice()
        {
            InitializeComponent();

            // The placeholder address only lets the hyperlink raise RequestNavigate. The click
            // goes to RemoveRequestNavigate, and no page is opened.
            Hyperlink hyperlink = new Hyperlink { NavigateUri = new Uri("http://dummy") };            
            hyperlink.Inlines.Add(Localization.GetString("COMMAND_REMOVE"));
            textBlockRemove.Inlines.Add(hyperlink);
            hyperlink.RequestNavigate += RemoveRequestNavigate;
        }

        protected void RemoveRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            RemoveUserDeviceHandler(DeviceId);

        }
    }
}
