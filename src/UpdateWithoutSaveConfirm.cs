/*
 * View that asks the user to confirm a firmware update without saving first. It fills its texts
 * from Localization each time Update runs, and its two buttons either go back to the email address
 * view or start the update through the shared IMainApp.
 */
using System.Text;
using System.Windows.Controls;
using System.Windows;

namespace GUI
{
    public partial class UpdateWithoutSaveConfirm : View
    {
        IMainApp _mainApp;

        /// <summary>
        /// Passed unchanged to StartFirmwareUpdate when the user continues.
        /// </summary>
        bool _forced;
        public bool Forced
        {
            get { return _forced; }
            set { _forced = value; }
        }

        public UpdateWithoutSaveConfirm(IMainApp mainApp)
        {
            InitializeComponent();
            _mainApp = mainApp;
        }

        /// <summary>
        /// The sync data is not read; only the localized texts are refreshed, so a language change
        /// shows up the next time the view updates.
        /// </summary>
        public override void Update(Synchronization currentSync)
        {
            textBlock1.Text = Localization.GetString("UPDATEWITHOUTSAVE_WARNING");
            textBlock2.Text = Localization.GetString("CONNECT_UPDATE_AVAILABLE_NOTE");
            buttonBack.Content = Localization.GetString("UPDATEWITHOUTSAVE_BUTTON_BACK");
            buttonContinue.Content = Localization.GetString("UPDATEWITHOUTSAVE_BUTTON_CONTINUE");
        }

        void ButtonBackClick(object sender, RoutedEventArgs e)
        {
            _mainApp.ShowEmailAddressView();
        }

        void ButtonContinueClick(object sender, RoutedEventArgs e)
        {
            _mainApp.StartFirmwareUpdate(_forced);
        }
    }
}
