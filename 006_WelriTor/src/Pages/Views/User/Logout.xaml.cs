/*
 * Logs the user out as soon as the page is shown. A modal appears while a BackgroundWorker clears
 * the account's notification type and token on the server through Account.UpdateSettings. When
 * that call returns OK and the user hasn't dismissed the modal with the back key,
 * AppManager.Logout runs and the app navigates to the login page. On any other status an error
 * text is shown. The back key never navigates back from this page: it either closes the modal or
 * throws AppExitException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Navigation;
using System.Windows.Controls.Primitives;

using Microsoft.Phone.Controls;

using SolnoRen.BOL;
using SolnoRen.BOL.User;
using SolnoRen.BOL.Messages;
using SolnoRen.Models;
using SolnoRen.Models.User;

using WelriTor.Class_Library;

namespace WelriTor.Pages.Views.User
{
    public partial class Logout : PhoneApplicationPage
    {
        /// <summary>
        /// Loading modal. OnNavigatedFrom sets it to null, so the completion handler checks it
        /// before closing it.
        /// </summary>
        private Popup _popup;
        /// <summary>
        /// Set when the back key closes the modal mid-request. It stops the completion handler from
        /// logging out and is reset after each completion.
        /// </summary>
        private bool _blnDisableGoBack;

        public Logout()
        {
            InitializeComponent();
        }

        #region Event Handlers

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Clears any error text left from an earlier visit before the new attempt.
            this.txtResults.Text = "";

            this.myPageHeader.DataContext = new PageModel { PageTitle = "Logout" };
            this._popup = new Popup();

            // Attached on each arrival and detached in OnNavigatedFrom, so it is not attached
            // twice.
            this.BackKeyPress += Logout_BackKeyPress;

            // Every arrival at this page starts a logout request.
            this.LogoutUser();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            if (this._popup != null)
            {
                this._popup.IsOpen = false;
                this._popup = null;
            }

            this.BackKeyPress -= Logout_BackKeyPress;
        }

        private void Logout_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this._popup != null && this._popup.IsOpen)
            {
                this._popup.IsOpen = false;
                this._blnDisableGoBack = true;
                // Cancelling makes the !e.Cancel check below false, so closing the modal doesn't
                // also exit.
                e.Cancel = true;
            }

            // If we are navigating back, EXIT the application instead
            if (!e.Cancel)
            {
                throw new AppExitException() ;
            }
        }

        #endregion

        #region Logout

        protected void LogoutUser()
        {
            this._popup.Child = new Controls.Utility.ModalDialogWindow();
            ((Controls.Utility.ModalDialogWindow)this._popup.Child).SetModalText("Logging out");
            this._popup.IsOpen = true;

            // Background Method Vars and Attach
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWorkLogout);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerLogoutCompleted);

            // Launch logout request
            bw.RunWorkerAsync("");
        }

        private void bw_DoWorkLogout(object sender, DoWorkEventArgs e)
        {
            // Unregister the user for notification
            AccountSettingsViewModel settings = Account.GetCurrentSettingsViewModel();
            // Runs on a worker thread. The server copy is unregistered before any local data is
            // cleared.
            settings.notification_type = "None";
            settings.notification_token = "";

            WebResponseModel responseModel = Account.UpdateSettings(settings);
            e.Result = responseModel;
        }

        private void bw_RunWorkerLogoutCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WebResponseModel responseModel = (WebResponseModel)e.Result;

            // Successful?
            if (responseModel.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // A back press during the request leaves the user logged in locally, even though
                // the cleared settings were already sent.
                if (!this._blnDisableGoBack)
                {
                    // Logout and clear Shared data
                    AppManager.Logout();

                    // Load Login page
                    this.NavigationService.Navigate(new Uri("/User/Login", UriKind.Relative));
                }
            }
            else
            {
                this.txtResults.Text = "Error logging out.  Please try again later.";
            }

            if (this._popup != null)
            {
                // Closes the modal for every outcome, including a failed request.
                this._popup.IsOpen = false;
            }

            this._blnDisableGoBack = false;
        }

        #endregion
    }
}
