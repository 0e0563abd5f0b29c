/*
 * Asks whether friends may find the user's profile. Either button records the choice through
 * Account.SetProfilePublic, true for agree and false for disagree, then calls AppManager.Init and
 * opens MainPivotPage.xaml.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Shell;
using SolnoRen.BOL.User;

namespace WelriTor.Pages.Views.User
{
    public partial class Privacy : PhoneApplicationPage
    {
        public Privacy()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            txtResults.Text = "";

            //Setup page header
            myPageHeader.DataContext = new SolnoRen.Models.PageModel
            {
                PageTitle = "Let Friends Find Me"
            };
        }

        private void btnAgree_Click(object sender, RoutedEventArgs e)
        {
            Account.SetProfilePublic(true);
            InitAndRedirect();
        }

        private void btnDisagree_Click(object sender, RoutedEventArgs e)
        {
            Account.SetProfilePublic(false);
            InitAndRedirect();
        }

        /// <summary>
        /// Shared by both buttons so that the same setup and navigation follow the recorded choice,
        /// whichever way it went.
        /// </summary>
        private void InitAndRedirect()
        {
            WelriTor.Class_Library.AppManager.Init();
            NavigationService.Navigate(new Uri("/MainPivotPage.xaml", UriKind.Relative));
        }
    }
}
