/*
 * Lets the user view and edit account settings on a main pivot tab and saves them to the account
 * in the background. Load stores the host page, creates the shared popup used for loading modals
 * and builds an app bar. Its done button calls UpdateSettings, and its cancel button re-reads the
 * stored account. UpdateSettings copies the form into the account settings model and runs
 * Account.UpdateSettings on a BackgroundWorker. On an OK reply it may start a notification token
 * update, whose result arrives through a NotificationManager event. The message lifetime picker is
 * an overlay border whose choice is kept in _ttl_setting until it is saved.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.ComponentModel;

using SolnoRen.BOL;
using SolnoRen.BOL.User;
using SolnoRen.BOL.Messages;

using SolnoRen.Models;
using SolnoRen.Models.User;
using SolnoRen.Models.Messages;

using WelriTor.Class_Library.Interfaces;
using WelriTor.Class_Library.Notifications;

namespace WelriTor.Controls.PivotItems
{
    public partial class Settings : UserControl, IMainPivotItem
    {
        /// <summary>
        /// Host page whose app bar and navigation service this tab drives; set by Load.
        /// </summary>
        private PhoneApplicationPage _page;
        /// <summary>
        /// Raw lifetime value, not a list index. It is filled from the account, changed by the
        /// picker and sent by UpdateSettings.
        /// </summary>
        private int _ttl_setting;
        /// <summary>
        /// Shared modal host. Unload sets it to null, which is why the completion handlers check it
        /// before use.
        /// </summary>
        private Popup _popup;

        public Settings()
        {
            InitializeComponent();
        }

        #region Load

        public void Load(PhoneApplicationPage page)
        {
            this._page = page;
            this.svInputGrid.Focus();
            this._popup = new Popup();

            this.SetupApplicationBar();

            this.LoadCurrentSettings();
        }

        public void Unload()
        {
            // Closing the popup before dropping the reference keeps a loading modal from staying
            // on screen after the tab is left.
            if (this._popup != null)
            {
                this._popup.IsOpen = false;
                this._popup = null;
            }
        }

        public bool HandleBackKeyPress()
        {
            // Check if user select message time to live dialog is open.
            if (this.borderKeyValueSelection.Visibility == System.Windows.Visibility.Visible)
            {
                // Dismisses the lifetime picker and restores the app bar it hid. Returning true
                // tells the host the back key was used.
                this.ShowApplicationBar();
                this.borderKeyValueSelection.Visibility = System.Windows.Visibility.Collapsed;
                return true;
            }

            // Checked after the picker, so one press closes one layer at a time.
            if (this._popup != null && this._popup.IsOpen)
            {
                this._popup.IsOpen = false;
                return true;
            }

            return false;
        }

        protected void LoadCurrentSettings()
        {
            // Display account info
            AccountModel current = SolnoRen.BOL.User.Account.GetCurrentAccount();
            this.txtUsername.Text = current.username;
            this.txtPhoneNumber.Text = current.phone;
            // Falls back to the username when no display name is set.
            this.txtDisplayName.Text = string.IsNullOrEmpty(current.display_name) ? current.username : current.display_name;

            // Privacy
            this.cbDeleteHistory.IsChecked = (current.deletehistory_settings == "1");
            // Flags are stored as strings, and only "1" counts as on. Null or any other value
            // leaves the box unchecked.
            this.cbDeleteOnRead.IsChecked = (current.deleteonread_setting == "1");

            // Toast Setting
            this.cbToastNotifications.IsChecked = false;
            // Toasts show as on only when a token exists and was registered for this device type.
            // A token for another type leaves the box off.
            if (!string.IsNullOrEmpty(current.notification_token) && current.notification_type == SolnoRen.BOL.AppSettings.DeviceType)
            {
                this.cbToastNotifications.IsChecked = true;
            }
            // Visibility Settings
            this.cbPublicProfile.IsChecked = false;
            if (!string.IsNullOrEmpty(current.profile_public) && current.profile_public == "1")
            {
                this.cbPublicProfile.IsChecked = true;
            }

            // Message expiration setting
            List<MessageTtlModel> ttlList = MessageUtility.GetTtlDisplayList();
            // The stored value is mapped to its position by GetTtlDisplayListIndex. That one index
            // picks both the text shown and the picker row that starts highlighted.
            this._ttl_setting = current.ttl_setting;
            int messageTtl = MessageUtility.GetTtlDisplayListIndex(current.ttl_setting);
            this.tbMessageTtl.Text = ttlList[messageTtl].ttl_display;

            this.lbKeyValueSelection.ItemsSource = MessageUtility.GetTtlDisplayList();
            this.lbKeyValueSelection.SelectedIndex = messageTtl;

            // App Info
            this.txtAppname.Text = SolnoRen.BOL.AppSettings.AppName;
            this.txtAppVersion.Text = SolnoRen.BOL.AppSettings.AppVersion;
            this.txtSupportEmail.Text = SolnoRen.BOL.AppSettings.AppSupportEmail;
        }

        #endregion

        #region Manage ApplicationBar

        protected void SetupApplicationBar()
        {
            // Replaces the page's app bar with this tab's two buttons and two menu items.
            this._page.ApplicationBar = new ApplicationBar();
            this._page.ApplicationBar.IsMenuEnabled = true;
            this._page.ApplicationBar.IsVisible = true;
            this._page.ApplicationBar.Opacity = 1;

            ApplicationBarIconButton updateNotificationSettings = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.check.rest.png", UriKind.Relative));
            updateNotificationSettings.Text = "done";
            updateNotificationSettings.Click += new EventHandler(appBarUpdateSetting_Click);
            this._page.ApplicationBar.Buttons.Add(updateNotificationSettings);

            ApplicationBarIconButton cancel = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.cancel.rest.png", UriKind.Relative));
            cancel.Text = "cancel";
            cancel.Click += new EventHandler(appBarCancel_Click);
            this._page.ApplicationBar.Buttons.Add(cancel);

            ApplicationBarMenuItem newChangePassword = new ApplicationBarMenuItem("change password");
            newChangePassword.Click += new EventHandler(appBarChangePassword_Click);
            this._page.ApplicationBar.MenuItems.Add(newChangePassword);

            ApplicationBarMenuItem newLogout = new ApplicationBarMenuItem("logout");
            newLogout.Click += new EventHandler(appBarLogout_Click);
            this._page.ApplicationBar.MenuItems.Add(newLogout);
        }

        private void appBarUpdateSetting_Click(object sender, EventArgs e)
        {
            this.UpdateSettings();
        }

        private void appBarCancel_Click(object sender, EventArgs e)
        {
            // Cancel discards unsaved edits by reloading every field from the current account.
            this.LoadCurrentSettings();
        }

        private void appBarChangePassword_Click(object sender, EventArgs e)
        {
            _page.NavigationService.Navigate(new System.Uri("/User/Password", System.UriKind.Relative));
        }

        private void appBarLogout_Click(object sender, EventArgs e)
        {
            // The logout page opens only after OK; Cancel leaves the tab as it was.
            var result = MessageBox.Show("All of your data will be deleted from local storage.", "Are you sure that you want to logout?", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                _page.NavigationService.Navigate(new System.Uri("/User/Logout", System.UriKind.Relative));
            }
        }

        #endregion

        #region Update Settings

        private void UpdateSettings()
        {
            // Show Loading Modal
            this._popup.Child = new Controls.Utility.ModalDialogWindow();
            ((Controls.Utility.ModalDialogWindow)this._popup.Child).SetModalText("Updating Account Settings");
            this._popup.IsOpen = true;
            // Moves focus off the input fields onto btnDummyFocusBottom while the modal is shown.
            this.btnDummyFocusBottom.Focus();

            // Starts from the current settings model, so fields this form doesn't edit keep the
            // values that model returns.
            AccountSettingsViewModel settings = Account.GetCurrentSettingsViewModel();
            settings.display_name = this.txtDisplayName.Text;
            // Checkbox states become "1" or "0", the same strings LoadCurrentSettings reads back.
            settings.deletehistory_settings = this.cbDeleteHistory.IsChecked.Value ? "1" : "0";
            settings.deleteonread_setting = this.cbDeleteOnRead.IsChecked.Value ? "1" : "0";
            settings.profile_public = this.cbPublicProfile.IsChecked.Value ? "1" : "0";
            settings.ttl_setting = this._ttl_setting;

            // Turning toasts off clears the type and token in the request and saves the local flag
            // as off before the server replies. Turning them on is handled only after a successful
            // save.
            if(this.cbToastNotifications.IsChecked != true)
            {
                settings.notification_type = "None";
                settings.notification_token = "";
                NotificationManager.SaveNotificationSettings(false);
            }

            // Background Method Vars and Attach
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWorkUpdateSettings);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoWorkUpdateSettingsCompleted);

            // Launch update account request
            bw.RunWorkerAsync(settings);
        }

        private void bw_DoWorkUpdateSettings(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread, so it works only on the settings object passed in and
            // touches no control.
            AccountSettingsViewModel settings = (AccountSettingsViewModel)e.Argument;
            e.Result = Account.UpdateSettings(settings);
        }

        private void bw_DoWorkUpdateSettingsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Hide loading modal
            if (this._popup != null)
            {
                // RunWorkerCompleted is raised back on the UI thread, so controls may be updated
                // here. The popup may already be null if Unload ran during the save.
                this._popup.IsOpen = false;
            }

            WebResponseModel model = (WebResponseModel)e.Result;
            // Any status other than OK counts as failure. The error overlay replaces the app bar
            // and the toast steps below are skipped.
            if (model.StatusCode != System.Net.HttpStatusCode.OK)
            {
                this.txtResults.Text = "There was an error updating your account settings.  Please try again later.";
                this.ShowBorder(this.borderResultsText);
                this.HideApplicationBar();
                return;
            }

            SolnoRen.BOL.User.Account.GetCurrentAccount();

            // Reads the checkbox as it is after the save to decide whether the token step runs.
            if (this.cbToastNotifications.IsChecked == true)
            {
                NotificationManager.SaveNotificationSettings(true);
                if (NotificationManager.AccountNotificationTokenUpdateRequired())
                {
                    // The handler is attached before the token update starts, so the event
                    // reporting its result reaches this tab.
                    NotificationManager.AccountNotificationTokenUpdatedHandler += new NotificationManager.AccountNotificationTokenUpdated(NotificationManager_AccountNotificationTokenUpdatedHandler);
                    NotificationManager.UpdateAccountNotificationToken();

                    // The second modal reuses the same popup, which was closed at the top of this
                    // handler.
                    this.ShowNotificationUpdateModal();
                }
            }
        }

        private void ShowNotificationUpdateModal()
        {
            // Unload drops the popup when the tab is left while the save runs.
            if (this._popup != null)
            {
                this._popup.Child = new Controls.Utility.ModalDialogWindow();
                ((Controls.Utility.ModalDialogWindow)this._popup.Child).SetModalText("Updating Notification Settings");
                this._popup.IsOpen = true;
                this.btnDummyFocusBottom.Focus();
            }
        }

        /// <summary>
        /// Called through NotificationManager's event once the token update finishes, and it
        /// detaches itself at the end. The new delegate built for that removal matches the one
        /// added earlier because delegates compare by target and method.
        /// </summary>
        private void NotificationManager_AccountNotificationTokenUpdatedHandler(WebResponseModel responseModel)
        {
            // Hide the modal window
            if (this._popup != null)
            {
                this._popup.IsOpen = false;
            }

            // Did we save the notification settings correctly?
            if (responseModel.StatusCode != System.Net.HttpStatusCode.Created && responseModel.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // Reached for any status other than Created or OK. Both of those count as success
                // here, while the settings save accepts only OK.
                this.txtResults.Text = "There was an error updating your notification settings.  Please try again later.";
                this.ShowBorder(this.borderResultsText);
                this.HideApplicationBar();
            }

            // Remove Event
            NotificationManager.AccountNotificationTokenUpdatedHandler -= new NotificationManager.AccountNotificationTokenUpdated(NotificationManager_AccountNotificationTokenUpdatedHandler);
        }


        #endregion

        #region Message Time To Live

        private void tbSelectionValue_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Read the ttl value from the first TextBlock of the selected item
            Grid itemParent = (Grid)((TextBlock)e.OriginalSource).Parent;
            // Assumes the tap landed on a TextBlock inside a Grid whose first child holds the
            // numeric value. Text that isn't a number makes Convert.ToInt32 throw.
            string ttl = ((TextBlock)itemParent.Children[0]).Text;
            _ttl_setting = Convert.ToInt32(ttl);

            List<MessageTtlModel> ttlList = MessageUtility.GetTtlDisplayList();
            this.borderKeyValueSelection.Visibility = Visibility.Collapsed;
            // The value is mapped back to a list index to show its display text. It isn't saved
            // until done is pressed.
            this.tbMessageTtl.Text = ttlList[MessageUtility.GetTtlDisplayListIndex(_ttl_setting)].ttl_display;
            this.ShowApplicationBar();
        }

        #endregion

        #region Controls

        private void grdMessageTtlTextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The app bar stays hidden while the picker overlay is open. Choosing a value or
            // pressing back shows it again.
            this.HideApplicationBar();
            this.ShowBorder(this.borderKeyValueSelection);
            this.txtKeyValueSelectionHeader.Text = "CHOOSE AN ITEM";
        }

        private void btnCloseResultsText_Click(object sender, RoutedEventArgs e)
        {
            this.ShowApplicationBar();
            this.borderResultsText.Visibility = Visibility.Collapsed;
        }

        private void ShowBorder(Border border)
        {
            // Sizes the overlay to this control, with 48 extra units of height.
            border.Width = this.ActualWidth;
            border.Height = this.ActualHeight + 48;
            border.Visibility = Visibility.Visible;
        }

        private void ShowApplicationBar()
        {
            // Guarded so a page whose app bar was removed doesn't fail here.
            if (this._page.ApplicationBar != null)
            {
                this._page.ApplicationBar.IsVisible = true;
            }
        }

        private void HideApplicationBar()
        {
            // Focus moves to btnDummyFocusBottom before the bar is hidden, the same step
            // UpdateSettings takes when showing its modal.
            this.btnDummyFocusBottom.Focus();

            if (this._page.ApplicationBar != null)
            {
                this._page.ApplicationBar.IsVisible = false;
            }
        }

        #endregion
    }
}
