using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using SolnoRen.Models;
using System.ComponentModel;

using SolnoRen.BOL;
using SolnoRen.BOL.User;

namespace WelriTor.Pages.Views.Error
{
    /// <summary>
    /// Shows exceptions to user, but mainly for debugging and diagnostics during development and testing phase
    /// </summary>
    public partial class ShowError : PhoneApplicationPage
    {
        /// <summary>
        /// Set before navigating here, and used when the query string carries no "errorToShow".
        /// </summary>
        public static Exception ShowException;

        /// <summary>
        /// CTOR
        /// </summary>
        public ShowError()
        {
            InitializeComponent();

            myPageHeader.DataContext = new PageModel
            {
                PageTitle = "Error"
            };
            
            if(AppSettings.ShowDebugInfo)
            {
                //Get error message from URI
                string temp = string.Empty;
                // In the constructor the navigation context may not be filled in yet, so the
                // static exception is the fallback source.
                if (this.NavigationContext == null || !this.NavigationContext.QueryString.TryGetValue("errorToShow", out temp))
                {
                    //Store in property as back up
                    if (ShowException != null)
                    {
                        temp = ShowException.ToString();
                    }
                }

                //Setup error message
                if (!String.IsNullOrEmpty(temp))
                {
                    ErrorText.Text = temp;
                }
            }

            //Background worker/Async for heavy activities
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWorkLogExceptionToAPI);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoWorkLogExceptionToAPICompleted);
            // The exception is always sent for logging, even when debug info is not shown, and a
            // null one is passed through as well.
            bw.RunWorkerAsync(ShowException);
        }

        /// <summary>
        /// Left empty, so base.OnNavigatedTo is not called.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        private void bw_DoWorkLogExceptionToAPI(object sender, DoWorkEventArgs e)
        {
            //NOTE: Only feed excpetions in here. No other type of object is allowed through this channel.
            //Also NOTE: Only log exceptions that are not anticipated. We don't need the server being hit with
            //lots of meaningless data, but the server does need access to exceptions that were not handled properly.
            Exception exc = (Exception)e.Argument;

            Account.LogClientException(exc);
        }

        private void bw_DoWorkLogExceptionToAPICompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //NOTE: no operation. we're not returning any relevant data. Just hope for the best
        }

        private void btnReturn_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Conversations", UriKind.Relative));
        }
    }
}
