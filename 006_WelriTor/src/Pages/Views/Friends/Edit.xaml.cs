/*
 * Lets the user rename a friend, delete them or open a conversation with them, for the friend
 * named by the friend_key query value. On arrival the page loads the friend, fills the header and
 * text boxes, builds the application bar, creates the popup and hooks the back key. Save and
 * delete each show a modal popup, run the web call on a BackgroundWorker and close the popup when
 * it finishes. Pressing back while the popup is open closes it and sets a flag that stops a
 * successful delete from leaving the page. Leaving the page closes the popup and unhooks the back
 * key handler.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SolnoRen.BOL.Friends;
using WelriTor.Controls;
using WelriTor.Controls.Navigation;
using WelriTor.Controls.Utility;
using SolnoRen.Models.Friends;
using SolnoRen.Models;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

namespace WelriTor.Pages.Views.Friends
{
    public partial class Edit : PhoneApplicationPage
    {
        /// <summary>
        /// Taken from the friend_key query value; used to reload the friend on save and delete and
        /// to build the conversation address.
        /// </summary>
        private string _friendKey;
        /// <summary>
        /// Holds the modal dialog during save and delete; set to null when the page is left.
        /// </summary>
        private Popup _popup;
        /// <summary>
        /// Set when the back key dismisses the popup; the delete completion handler then skips
        /// navigating away, and both completion handlers clear it again.
        /// </summary>
        private bool _blnDisableGoBack = false;

        public Edit()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Without friend_key nothing is loaded and the page redirects to /Friends, so _popup
            // stays null and the back key handler is not attached.
            if (NavigationContext.QueryString.TryGetValue("friend_key", out _friendKey))
            {
                FriendModel mFriendModel = Friend.GetFriendByKey(_friendKey);
                // The same alias is the page title and the starting value of txtAlias, which
                // SaveFriend later compares against the stored alias.
                string strAlias = Friend.GetAlias(mFriendModel);

                myPageHeader.DataContext = new PageModel { PageTitle = strAlias };

                txtUsername.Text = Friend.GetUsername(mFriendModel.friend);

                // The phone box keeps its current text when the friend has no phone.
                if (!string.IsNullOrEmpty(mFriendModel.friend.phone))
                    txtPhone.Text = mFriendModel.friend.phone;

                txtAlias.Text = strAlias;

                SetupApplicationBar();

                _popup = new Popup();
                this.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(Edit_BackKeyPress);
            }
            else
            {
                NavigationService.Navigate(new Uri("/Friends", UriKind.Relative));
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            if (_popup != null)
            {
                _popup.IsOpen = false;
                _popup = null;
            }

            // A fresh delegate for the same target and method compares equal, so this removes the
            // handler added in OnNavigatedTo and stops it being added twice on a later visit.
            this.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(Edit_BackKeyPress);
        }

        void Edit_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_popup != null)
            {
                // Only an open modal is intercepted; otherwise back navigation goes ahead, and
                // here it is cancelled while the background worker keeps running.
                if (_popup.IsOpen == true)
                {
                    _popup.IsOpen = false;
                    _blnDisableGoBack = true;
                    e.Cancel = true;
                }
            }
        }

        protected void SetupApplicationBar()
        {
            // A new bar replaces any earlier one, so coming back to the page does not duplicate
            // the buttons.
            ApplicationBar = new Microsoft.Phone.Shell.ApplicationBar();

            ApplicationBar.IsMenuEnabled = true;
            ApplicationBar.IsVisible = true;
            ApplicationBar.Opacity = 1;

            Microsoft.Phone.Shell.ApplicationBarIconButton btnSave = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.check.rest.png", UriKind.Relative));
            btnSave.Text = "done";
            btnSave.Click += new EventHandler(appBarSaveFriend_Click);
            ApplicationBar.Buttons.Add(btnSave);

            Microsoft.Phone.Shell.ApplicationBarIconButton btnCancel = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.cancel.rest.png", UriKind.Relative));
            btnCancel.Text = "cancel";
            btnCancel.Click += new EventHandler(appBarCancel_Click);
            ApplicationBar.Buttons.Add(btnCancel);

	        Microsoft.Phone.Shell.ApplicationBarMenuItem mMsg = new Microsoft.Phone.Shell.ApplicationBarMenuItem("send message");
            mMsg.Click += new EventHandler(appBarMessageFriend_Click);
	        ApplicationBar.MenuItems.Add(mMsg);

            Microsoft.Phone.Shell.ApplicationBarMenuItem mDel = new Microsoft.Phone.Shell.ApplicationBarMenuItem("delete");
            mDel.Click += new EventHandler(appBarDeleteFriend_Click);
	        ApplicationBar.MenuItems.Add(mDel);
        }
        
        private void appBarCancel_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        private void appBarMessageFriend_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri(string.Format("/Conversation/{0}", _friendKey), UriKind.Relative));
        }
        
        private void appBarSaveFriend_Click(object sender, EventArgs e)
        {
            SaveFriend();
        }

        private void appBarDeleteFriend_Click(object sender, EventArgs e)
        {
            DeleteFriend();
        }

        #region Save Friend

        private void SaveFriend()
        {
            // The popup opens before the alias check, so an unchanged alias shows it and closes it
            // again straight away.
            _popup.Child = new ModalDialogWindow();
            ((ModalDialogWindow)_popup.Child).SetModalText("Updating friend");
            _popup.IsOpen = true;
            // Moves focus onto btnDummyFocusBottom, taking it from whichever text box held it.
            btnDummyFocusBottom.Focus();

            FriendModel mFriendModel = Friend.GetFriendByKey(_friendKey);
            // Only the alias is compared and sent; for example, if the stored alias is "Sam" and
            // the box still reads "Sam", no request is made.
            if (mFriendModel.alias != txtAlias.Text)
            {
                // Keeps the stored id and friend data and takes only the alias from the text box.
                FriendModel mufriendmodel = new FriendModel
                {
                    id = mFriendModel.id,
                    alias = txtAlias.Text,
                    friend = mFriendModel.friend
                };

                // Update friend
                BackgroundWorker bwUpdateFriend = new BackgroundWorker();
                bwUpdateFriend.DoWork += new DoWorkEventHandler(bw_DoWorkUpdateFriend);
                bwUpdateFriend.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoWorkUpdateFriendCompleted);
                // The model is passed as the worker argument, so DoWork reads no UI controls off
                // the UI thread.
                bwUpdateFriend.RunWorkerAsync(mufriendmodel);
            }
            else
            {
                if (_popup != null)
                    _popup.IsOpen = false;
            }
        }

        void bw_DoWorkUpdateFriend(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread; the completion handler reads e.Result back on the UI
            // thread.
            FriendModel _friendModel = (FriendModel)e.Argument;
            WebResponseModel rReturn = Friend.UpdateFriend(_friendModel);
            e.Result = rReturn;
        }

        /// <summary>
        /// Any status but 200 shows the error text. The popup is then closed and the back-key flag
        /// cleared, as after a delete.
        /// </summary>
        void bw_DoWorkUpdateFriendCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var rFriend = (WebResponseModel)e.Result;

            switch (rFriend.StatusCode)
            {
                case HttpStatusCode.OK: //200
                    break;
                default:
                    txtResults.Text = "There was an error updating the requested friend.  Please try again later.";
                    break;
            }

            if (_popup != null)
                _popup.IsOpen = false;

            _blnDisableGoBack = false;
        }

        #endregion

        #region Delete Friend

        private void DeleteFriend()
        {
            // Clears any earlier error text before asking for confirmation.
            txtResults.Text = "";

            FriendModel mFriendModel = Friend.GetFriendByKey(_friendKey);
            string strAlias = Friend.GetAlias(mFriendModel);

            string strResult = string.Format("Are you sure that you want to delete {0}?", strAlias);
            MessageBoxResult rResult = MessageBox.Show(strResult, "Delete Friend", MessageBoxButton.OKCancel);

            // Choosing Cancel leaves the page unchanged and sends no request.
            if (rResult == MessageBoxResult.OK)
            {
                _popup.Child = new ModalDialogWindow();
                ((ModalDialogWindow)_popup.Child).SetModalText("Deleting friend");
                _popup.IsOpen = true;
                btnDummyFocusBottom.Focus();

                BackgroundWorker bwDeleteFriend = new BackgroundWorker();
                bwDeleteFriend.DoWork += new DoWorkEventHandler(bw_DoWorkDeleteFriend);
                bwDeleteFriend.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoWorkDeleteFriendCompleted);
                // The key goes in as the argument, so the worker does not read the page field.
                bwDeleteFriend.RunWorkerAsync(_friendKey);
            }
        }

        void bw_DoWorkDeleteFriend(object sender, DoWorkEventArgs e)
        {
            string _fkey = (string)e.Argument;
            WebResponseModel rReturn = Friend.DeleteFriend(_fkey);
            e.Result = rReturn;
        }

        void bw_DoWorkDeleteFriendCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var rFriend = (WebResponseModel)e.Result;

            switch (rFriend.StatusCode)
            {
                // Delete counts only 204 No Content as success, while update counts 200 OK. If the
                // back key dismissed the popup during the request, the page stays where it is.
                case HttpStatusCode.NoContent: //204
                    if (_blnDisableGoBack == false)
                        NavigationService.Navigate(new Uri("/Friends", UriKind.Relative));
                    break;
                default:
                    txtResults.Text = "There was an error deleing the requested friend.  Please try again later.";
                    break;
            }

            if (_popup != null)
                _popup.IsOpen = false;

            // Cleared after either outcome, so the next save or delete starts with navigation
            // allowed.
            _blnDisableGoBack = false;
        }

        #endregion
    }
}
