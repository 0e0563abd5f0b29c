/*
 * Login page. OnNavigatedTo resets the results text, prepares a Popup and hooks the password and
 * back-key handlers, which OnNavigatedFrom removes again. The login button sends the username,
 * phone and password to Account.Login on a BackgroundWorker behind a modal. The completion handler
 * routes by HTTP status and account fields: on success it goes to the agreement, privacy or main
 * pivot page, and otherwise it shows an error text. Backing out while the modal is open closes it
 * and suppresses the success navigation through _blnDisableGoBack.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SolnoRen.BOL;
using SolnoRen.Models;
using SolnoRen.Models.User;
using WelriTor.Class_Library.Notifications;
using WelriTor.Class_Library;
using WelriTor.Controls.Utility;

namespace WelriTor.Pages.Views.User
{
    public partial class Login : PhoneApplicationPage
    {
        private Popup _popup = null;
        private bool _blnDisableGoBack;

        public Login()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            txtResults.Text = "";

            PageModel pageData = new PageModel
            {
                PageTitle = "Login"
            };
            myPageHeader.DataContext = pageData;

            _popup = new Popup();

            // With debug info on, the saved default credentials are filled in and the button is
            // enabled without waiting for PasswordChanged.
            if (AppSettings.ShowDebugInfo)
            {
                ctrlUsername.UsernamePhone = AppSettings.DefaultUsername;
                pwPassword.Password = AppSettings.DefaultPassword;

                btnLogin.IsEnabled = true;
            }


            pwPassword.PasswordChanged += new RoutedEventHandler(pwPassword_PasswordChanged);
            this.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(Login_BackKeyPress);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            if (_popup != null)
            {
                _popup.IsOpen = false;
                _popup = null;
            }

            pwPassword.PasswordChanged -= new RoutedEventHandler(pwPassword_PasswordChanged);
            this.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(Login_BackKeyPress);
        }

        /// <summary>
        /// With no modal open, the back press is not cancelled, and the handler throws
        /// AppExitException instead of navigating back.
        /// </summary>
        void Login_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //Disable popup if visible...this occurs if user pressed back before backgroundworker completed
            if (_popup != null && _popup.IsOpen == true)
            {
                _popup.IsOpen = false;
                _blnDisableGoBack = true;
                e.Cancel = true;
            }

            if (!e.Cancel)
            {
                throw new AppExitException();
            }

        }

        private void pwPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Enables login only when both the password and the username-or-phone text are
            // non-empty, and clears any earlier error message on each change.
            if (pwPassword.Password.Length > 0 && ctrlUsername.UsernamePhone.Length > 0)
            {
                //only if ready
                btnLogin.IsEnabled = true;
            }
            else
            {
                btnLogin.IsEnabled = false;
            }

            txtResults.Text = "";
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/User/Create", UriKind.Relative));
        }

        private void btnPassword_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/User/ResetPassword", UriKind.Relative));
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            _popup.Child = new ModalDialogWindow();
            ((ModalDialogWindow)_popup.Child).SetModalText("Logging in");
            _popup.IsOpen = true;

            AccountParamsModel p = new AccountParamsModel();

            // The control's dictionary must contain both the "username" and "phone" keys; indexing
            // a missing key throws KeyNotFoundException.
            Dictionary<string, string> data = ctrlUsername.GetUsernameAndPhoneValues();
            p.username = data["username"];
            p.phone = data["phone"];
            p.password = pwPassword.Password;

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork +=new DoWorkEventHandler(bw_DoWorkLogin);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerLoginCompleted);
            bw.RunWorkerAsync(p);
        }

        private void bw_DoWorkLogin(object sender, DoWorkEventArgs e)
        {
            AccountParamsModel p = (AccountParamsModel)e.Argument;
            // Runs on the worker thread; the WebResponseModel, including its status code, becomes
            // e.Result for the completion handler.
            WebResponseModel o = SolnoRen.BOL.User.Account.Login(AppSettings.ApiKey, p.username, p.password, p.phone);
            e.Result = o;
        }

        private void bw_RunWorkerLoginCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WebResponseModel response = (WebResponseModel)e.Result;
            // Only status 200 inspects the response object; 401 gets the credentials message and
            // any other status gets the generic error.
            if ((int)response.StatusCode == 200)
            {
                AccountModel m = (AccountModel)response.ResponseObject;

                // An empty username on a 200 response navigates nowhere; the modal still closes
                // below.
                if (!String.IsNullOrEmpty(m.username))
                {
                    // False unless the back key closed the modal during this login.
                    if (!_blnDisableGoBack)
                    {
                        // Example: a non-empty notification_token with profile_public "1" saves
                        // notification settings, runs AppManager.Init and opens MainPivotPage;
                        // with profile_public "0" or empty, the privacy page opens instead.
                        if (String.IsNullOrEmpty(m.notification_token))
                        {
                            //No device token created, do not save notification settings (or syncronize notifications en)
                            NavigationService.Navigate(new Uri("/User/Agreement", UriKind.Relative));                            
                        }
                        else
                        {
                            //Device token created, save initial notification settings
                            NotificationManager.SaveNotificationSettings(true);

                            // A profile not yet chosen or not public goes to the privacy choice
                            // first.
                            if (String.IsNullOrEmpty(m.profile_public) || m.profile_public == "0")
                            {
                                NavigationService.Navigate(new Uri("/User/Privacy", UriKind.Relative));
                            }
                            else
                            {
                                // AppManager.Init runs only on this path; the agreement and
                                // privacy paths navigate without it.
                                AppManager.Init();
                                NavigationService.Navigate(new Uri("/MainPivotPage.xaml", UriKind.Relative));
                            }

                        }
                    }
                }

            }
            else if ((int)response.StatusCode == 401)
            {
                txtResults.Text = "Invalid username and/or password.  Please re-enter your credentials and try again";
            }
            else
            { 
                //error logging in
                txtResults.Text = "Error logging in";
            }


            // Guards against _popup having been cleared by OnNavigatedFrom.
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
            // Reset after every completion so the next login attempt starts with navigation
            // allowed.
            _blnDisableGoBack = false;

        }

    }
}
