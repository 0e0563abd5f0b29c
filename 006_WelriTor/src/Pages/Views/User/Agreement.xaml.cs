/*
 * A page that asks the user to accept or decline notifications. Either button saves the choice
 * through NotificationManager, then redirects based on the current account's profile_public value:
 * public accounts go on to the main pivot page, and all others go to the privacy page.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using SolnoRen.Models;
using SolnoRen.Models.User;
using SolnoRen.BOL;
using SolnoRen.BOL.User;
using WelriTor.Class_Library.Notifications;
using WelriTor.Class_Library;

namespace WelriTor.Pages.Views.User {
    public partial class Agreement : PhoneApplicationPage {
        public Agreement() {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e) {
            base.OnNavigatedTo(e);

            // Clears any earlier result text each time the page is navigated to.
            txtResults.Text = "";

            /* Page Header Content */
            PageModel oPageData = new PageModel() { PageTitle = "Notifications" };
            this.myPageHeader.DataContext = oPageData;
        }

        private void btnAgree_Click(object sender, RoutedEventArgs e) {
            NotificationManager.SaveNotificationSettings(true);
            Redirect();
        }
        
        private void btnDisagree_Click(object sender, RoutedEventArgs e) {
            NotificationManager.SaveNotificationSettings(false);
            Redirect();
        }

        private void Redirect() {            
            AccountModel oAccount = Account.GetCurrentAccount();
            // Only the exact string "1" counts as public; null, empty or any other value goes to
            // the privacy page.
            if (!string.IsNullOrEmpty(oAccount.profile_public) && oAccount.profile_public == "1") {
                // AppManager is initialized before the main pivot page is opened.
                AppManager.Init();
                this.NavigationService.Navigate(new Uri("/MainPivotPage.xaml", UriKind.Relative));
            } else
                this.NavigationService.Navigate(new Uri("/User/Privacy", UriKind.Relative));
        }
    }
}
