/*
 * Lets a signed-in user change their password. Arriving builds the application bar, a fresh popup,
 * and the handlers for the confirm box and the hardware back key; leaving closes and drops the
 * popup and unhooks those handlers. The done button stays disabled until the confirm box has text.
 * Pressing it checks that both boxes match, then shows a modal "Updating password" popup and sends
 * the password to Account.UpdatePassword on a BackgroundWorker. The completion handler reports the
 * outcome by status code and closes the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using SolnoRen.BOL;
using SolnoRen.BOL.User;

using WelriTor.Controls.Utility;

namespace WelriTor.Pages.Views.User
{
    public partial class EditPassword : PhoneApplicationPage
    {
        /// <summary>
        /// Kept as a field so the confirm box handler can enable or disable it; only
        /// SetupApplicationBar creates it.
        /// </summary>
        private ApplicationBarIconButton _appBarUpdateSetting;
        /// <summary>
        /// Host for the modal progress window; it exists between OnNavigatedTo and OnNavigatedFrom
        /// and is null otherwise.
        /// </summary>
        Popup _popup;

        public EditPassword()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            //Setup application bar
            SetupApplicationBar();

            // UpdatePassword assigns this popup's child directly, so it must exist before the done
            // button can be pressed.
            _popup = new Popup();

            //Setup page header
            myPageHeader.DataContext = new SolnoRen.Models.PageModel
            {
                PageTitle = "Change Password"
            };

            // Hooked after SetupApplicationBar because the handler dereferences
            // _appBarUpdateSetting, which is only created there.
            pwConfirmPassword.PasswordChanged += new RoutedEventHandler(pwConfirmPassword_PasswordChanged);

            //Capture the hardware "back" button.
            this.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(EditPassword_BackKeyPress);
        }

        /// <summary>
        /// While the popup is open, back closes it and cancels the navigation, so the first press
        /// dismisses the modal and only a second press leaves the page.
        /// </summary>
        void EditPassword_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_popup != null && _popup.IsOpen)
            {
                _popup.IsOpen = false;
                e.Cancel = true;
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Closing before dropping the reference keeps the popup from staying on screen, and
            // the null lets the completion handler skip it if the update finishes after the user
            // has left.
            if (_popup != null)
            {
                _popup.IsOpen = false;
                _popup = null;
            }

            pwConfirmPassword.PasswordChanged -= new RoutedEventHandler(pwConfirmPassword_PasswordChanged);
            this.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(EditPassword_BackKeyPress);
        }

        #region Begin Events
        void pwConfirmPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            //Disable the "done" button until a confirm password has been entered
            if (pwConfirmPassword.Password.Length > 0)
            {
                _appBarUpdateSetting.IsEnabled = true;
            }
            else
            {
                _appBarUpdateSetting.IsEnabled = false;
            }
        }

        #endregion

        #region Begin Setup Interface
        protected void SetupApplicationBar()
        {
            //Setup Application Bar
            this.ApplicationBar = new ApplicationBar();
            this.ApplicationBar.IsMenuEnabled = true;
            this.ApplicationBar.IsVisible = true;
            this.ApplicationBar.Opacity = 1;


            //Done button on application bar
            _appBarUpdateSetting = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.check.rest.png", UriKind.Relative));
            _appBarUpdateSetting.Text = "done";
            _appBarUpdateSetting.Click += new EventHandler(appBarUpdateSetting_Click);
            _appBarUpdateSetting.IsEnabled = false;
            this.ApplicationBar.Buttons.Add(_appBarUpdateSetting);


            //Cancel button on application bar
            ApplicationBarIconButton appBarNewMessage = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.cancel.rest.png", UriKind.Relative));
            appBarNewMessage.Text = "cancel";
            appBarNewMessage.Click += new EventHandler(appBarCancel_Click);
            this.ApplicationBar.Buttons.Add(appBarNewMessage);
        }
        #endregion

        #region Begin Events

        private void appBarUpdateSetting_Click(object sender, EventArgs e)
        {
            //Attempt to update password
            UpdatePassword();
        }

        private void appBarCancel_Click(object sender, EventArgs e)
        {
            //Automatically link back
            NavigationService.GoBack();
        }

        #endregion

        #region Begin UpdatePassword

        protected void UpdatePassword()
        {
            // Both boxes must be non-empty and equal; e.g. "abc" and "abd" fall to the mismatch
            // message. Because they match, the confirm value sent below is the new password.
            if (pwNewPassword.Password.Length > 0 && (pwNewPassword.Password == pwConfirmPassword.Password))
            {
                //Open the modal dialog window
                _popup.Child = new Controls.Utility.ModalDialogWindow();
                ((Controls.Utility.ModalDialogWindow)_popup.Child).SetModalText("Updating password");
                _popup.IsOpen = true;

                //Focus the DummyButton to dismiss the keyboard
                btnDummyFocusBottom.Focus();

                // The call runs on a worker thread to keep the UI responsive; RunWorkerCompleted
                // comes back on the UI thread, where the text block and popup can be touched.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(bw_DoWorkUpdatePassword);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoWorkUpdatePasswordCompleted);
                bw.RunWorkerAsync(pwConfirmPassword.Password);
            }
            else
            {
                txtResults.Text = "New password and confirm password do not match.  Please re-enter both passwords.";
                //Focus the DummyButton to dismiss the keyboard
                btnDummyFocusBottom.Focus();
            }
        }

        private void bw_DoWorkUpdatePassword(object sender, DoWorkEventArgs e)
        {
            string newPasswd = (string)e.Argument;
            // The returned WebResponseModel becomes e.Result for the completion handler to read.
            e.Result = Account.UpdatePassword(newPasswd);
        }

        private void bw_DoWorkUpdatePasswordCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //Process results
            SolnoRen.Models.WebResponseModel webRespModel = (SolnoRen.Models.WebResponseModel)e.Result;
            // Only 200 counts as success; any other code, including other 2xx codes, shows the
            // generic error.
            if ((int)webRespModel.StatusCode == 200)
            {
                txtResults.Text = "Password successfully updated.";
            }
            else
            {
                txtResults.Text = "Error updating your password.  Please try again later.";
            }

            //Close the modal distraction
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
        }


        #endregion
    }
}
