/*
 * Resets a forgotten password for an account identified by username or phone number. Arriving
 * clears the result text, builds the header and application bar, creates a popup and hooks the
 * hardware back key; leaving closes and drops the popup and unhooks the key. Pressing reset reads
 * both values from ctrlUsername and requires at least one. It then shows a modal "Resetting
 * password" popup and calls Account.ResetPassword on a BackgroundWorker. The completion handler
 * turns the status code into a message and closes the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.ComponentModel;
using SolnoRen.BOL;
using Microsoft.Phone.Shell;
using WelriTor.Controls.Utility;

namespace WelriTor.Pages.Views.User
{
    public partial class ResetPassword : PhoneApplicationPage
    {
        /// <summary>
        /// Modal progress host; it is created on each arrival and set to null on leaving.
        /// </summary>
        Popup _popup;

        public ResetPassword()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            txtResults.Text = "";

            //Setup page header
            myPageHeader.DataContext = new SolnoRen.Models.PageModel { PageTitle = "Reset Password" };

            //Setup application bar
            SetupApplicationBar();

            _popup = new Popup();

            //Capture the hardware "back" button.
            this.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(ResetPassword_BackKeyPress);
        }

        /// <summary>
        /// A back press while resetting closes the modal and cancels navigation; the request itself
        /// keeps running and still writes its result.
        /// </summary>
        void ResetPassword_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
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

            // Closing before nulling keeps the popup from lingering on screen, and the null lets a
            // late completion skip closing it.
            if (_popup != null)
            {
                _popup.IsOpen = false;
                _popup = null;
            }

            this.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(ResetPassword_BackKeyPress);
        }

        #region Begin Setup Interface
        protected void SetupApplicationBar()
        {
            //Setup Application Bar
            this.ApplicationBar = new ApplicationBar();
            this.ApplicationBar.IsMenuEnabled = true;
            this.ApplicationBar.IsVisible = true;
            this.ApplicationBar.Opacity = 1;

            // Unlike the done button on the password change page, this one is enabled from the
            // start, and input is validated on click.
            ApplicationBarIconButton appBarReset = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.check.rest.png", UriKind.Relative));
            appBarReset.Text = "reset";
            appBarReset.Click += new EventHandler(appBarReset_Click);
            this.ApplicationBar.Buttons.Add(appBarReset);

            ApplicationBarIconButton appBarCancel = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.cancel.rest.png", UriKind.Relative));
            appBarCancel.Text = "cancel";
            appBarCancel.Click += new EventHandler(appBarCancel_Click);
            this.ApplicationBar.Buttons.Add(appBarCancel);
        }
        #endregion

        #region Begin Events

        private void appBarReset_Click(object sender, EventArgs e)
        {
            //Attempt to reset the password
            ResetSendPassword();
        }

        private void appBarCancel_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        #endregion

        #region Begin Validation and Reset
        protected void ResetSendPassword()
        {
            // Clears the previous result first so a stale message does not sit beside a new
            // validation error or outcome.
            txtResults.Text = "";

            SolnoRen.Models.User.AccountParamsModel acctParams = new SolnoRen.Models.User.AccountParamsModel();

            //Get the username and phone values
            System.Collections.Generic.Dictionary<string, string> userNamePhoneDict = ctrlUsername.GetUsernameAndPhoneValues();
            acctParams.username = userNamePhoneDict["username"];
            // The dictionary must hold both "username" and "phone" keys, or these indexers throw
            // KeyNotFoundException.
            acctParams.phone = userNamePhoneDict["phone"];

            //Validate user was entered
            if (String.IsNullOrEmpty(acctParams.username) && String.IsNullOrEmpty(acctParams.phone))
            {
                txtResults.Text = "Please enter you SolnoRen username or phone number to reset your password";
            }
            else
            {
                //Focus the DummyButton to dismiss the keyboard
                btnDummyFocusBottom.Focus();

                //Open the modal dialog window
                _popup.Child = new Controls.Utility.ModalDialogWindow();
                ((Controls.Utility.ModalDialogWindow)_popup.Child).SetModalText("Resetting password");
                _popup.IsOpen = true;
                btnDummyFocusBottom.Focus();

                // The AccountParamsModel travels as the worker argument, so the worker thread
                // reads no controls.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(bw_ResetSendPassword);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_ResetSendPasswordCompleted);
                bw.RunWorkerAsync(acctParams);
            }
        }

        private void bw_ResetSendPassword(object sender, DoWorkEventArgs e)
        {
            SolnoRen.Models.User.AccountParamsModel argModel = (SolnoRen.Models.User.AccountParamsModel)e.Argument;

            SolnoRen.Models.WebResponseModel webResponseModel = SolnoRen.BOL.User.Account.ResetPassword(argModel.username, argModel.phone);
            e.Result = webResponseModel;
        }

        private void bw_ResetSendPasswordCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SolnoRen.Models.WebResponseModel webResponseModel = (SolnoRen.Models.WebResponseModel)e.Result;

            // 204 counts as success alongside 200; 412 means no matching account was found, and
            // any other code, such as 500, shows the generic error.
            if ((int)webResponseModel.StatusCode == 200 || (int)webResponseModel.StatusCode == 204)
            {
                txtResults.Text = "Password successfully reset.  Please check your SMS messages for your new password.";
            }
            else if ((int)webResponseModel.StatusCode == 412)
            {
                txtResults.Text = "Unable to find your account.  Please re-enter your username or phone number";
            }
            else
            {
                txtResults.Text = "Error resetting your password.  Please try again later.";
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
