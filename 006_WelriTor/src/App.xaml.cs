using System;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelriTor.Controls.Utility;
using SolnoRen.Models.User;
using SolnoRen.BOL.User;
using SolnoRen.BOL;

using SolnoRen.Utility;
using WelriTor.Pages.Views.Error;
using WelriTor.Class_Library;

namespace WelriTor
{
    public partial class App : Application
    {
        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            InitializeComponent();

            InitializePhoneApplication();
        }

        #region Root Frame Events

        void RootFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
        }

        #endregion

        #region Application Lifecycle events

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // Storage and settings are set up before any account read. A changed app version
            // forces a logout; otherwise the manager starts only for a valid stored account.
            AppSettings.Init();
            IsolatedStorageHelper.Init();

            if (AppSettings.AppVersionHasChanged() == true)
            {
                AppManager.Logout();
            }
            else
            {
                var accountModel = Account.GetCurrentAccount();

                if (Account.IsValidAccount(accountModel))
                {
                    AppManager.Init();
                }
            }
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Activation repeats the launch setup because the process may have been restarted
            // while the app was in the background. No version check is made here.
            AppSettings.Init();
            IsolatedStorageHelper.Init();

            var accountModel = Account.GetCurrentAccount();

            if (Account.IsValidAccount(accountModel))
            {
                AppManager.Init();
            } 
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            Uri pageUri = (RootVisual as PhoneApplicationFrame).Source;
        }

        #endregion

        #region RootFrame Events

        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Navigation failures with this exact message are swallowed without showing the error
            // page; any other failure is shown.
            if (e.Exception != null && !String.IsNullOrEmpty(e.Exception.Message) && e.Exception.Message == "No Fragment support right now")
            {
                e.Handled = true;
                return;
            }

            e.Handled = true;
            ShowErrorPage(e.Exception);
        }

        #endregion

        #region UnhandledException Event

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // AppExitException is left unhandled so the runtime can end the app.
            if (e.ExceptionObject.GetType() == typeof(AppExitException))
            {
                return;
            }
            else
            {
                e.Handled = true;
                ShowErrorPage(e.ExceptionObject);
            }
        }

        #endregion

        private void ShowErrorPage(Exception ex)
        {
            // The exception is handed to the error page through a static, and the root frame is
            // pointed at it; RootFrame exists before the first navigation makes it RootVisual.
            ShowError.ShowException = ex;
            var dummyFrame = RootFrame;
            dummyFrame.Source = new Uri("/Error", UriKind.Relative);
        }

        #region Phone application initialization

        private bool phoneApplicationInitialized = false;

        private void InitializePhoneApplication()
        {
            // Guard so a second call does not replace the frame and its handlers.
            if (phoneApplicationInitialized)
                return;

            RootFrame = new PhoneApplicationFrame();
            // App.xaml's routes, such as "/User/Login", map to the pages.
            RootFrame.UriMapper = (UriMapper)Resources["UriMapper"];
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // RootVisual is set only after the first navigation completes, and the handler removes
            // itself so this runs once.
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
