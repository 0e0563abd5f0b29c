/*
 * Lets the user pick a friend to start a conversation with. On each arrival the page rebuilds its
 * header and application bar, hooks the list's selection handler, and binds the list to
 * Friend.GetUIFriendsList. Picking an entry opens that friend's conversation, while cancel returns
 * to the compose page. The handler is removed on leaving, so repeated visits, which hook it again,
 * do not stack copies.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System;
using SolnoRen.Models.Friends;
using SolnoRen.BOL.Friends;
using Microsoft.Phone.Shell;

namespace WelriTor.Pages.Views.Messages
{
    public partial class ComposeFriendSelect : PhoneApplicationPage
    {
        public ComposeFriendSelect()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            //Setup page header
            myPageHeader.DataContext = new SolnoRen.Models.PageModel
            {
                PageTitle = "Select Friend"
            };

            //Setup application bar
            SetupApplicationBar();

            //Attach events
            lbFriends.SelectionChanged += new SelectionChangedEventHandler(lbFriends_SelectionChanged);

            
            //Bind Data
            lbFriends.DataContext = Friend.GetUIFriendsList();
        }

        /// <summary>
        /// Removing a new delegate for the same method detaches the one added on arrival; if the
        /// selection handler has already removed itself, this does nothing.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            //Detach events
            lbFriends.SelectionChanged -= new SelectionChangedEventHandler(lbFriends_SelectionChanged);
        }

        #region Begin Setup Interface
        protected void SetupApplicationBar()
        {
            //Setup Application Bar
            this.ApplicationBar = new ApplicationBar();
            this.ApplicationBar.IsMenuEnabled = false;
            this.ApplicationBar.IsVisible = true;
            this.ApplicationBar.Opacity = 1;

            // The only button on the bar; its click goes to /Messages/Compose by navigation rather
            // than by stepping back.
            ApplicationBarIconButton appBarNewMessage = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.cancel.rest.png", UriKind.Relative));
            appBarNewMessage.Text = "cancel";
            appBarNewMessage.Click += new EventHandler(appBarCancel_Click);
            ApplicationBar.Buttons.Add(appBarNewMessage);
        }
        #endregion
        #region Begin Component Events

        private void appBarCancel_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Messages/Compose", UriKind.Relative));
        }
        /// <summary>
        /// Takes the first newly added item if there is one, otherwise the first removed one, so a
        /// change that only clears the selection still yields a friend.
        /// </summary>
        private void lbFriends_SelectionChanged(object sender, SelectionChangedEventArgs eAdded)
        {
            FriendViewModel selFriend = null;
            if (eAdded.AddedItems != null && eAdded.AddedItems.Count > 0)
            {
                selFriend = (FriendViewModel)eAdded.AddedItems[0];
            }
            else if (eAdded.RemovedItems != null && eAdded.RemovedItems.Count > 0)
            {
                selFriend = (FriendViewModel)eAdded.RemovedItems[0];
            }

            if (selFriend != null)
            {
                //Have to detach the event before toggling the value to avoid
                //calling changed event
                lbFriends.SelectionChanged -= new SelectionChangedEventHandler(lbFriends_SelectionChanged);
                lbFriends.SelectedItem = null; //force this as not to have the Event fire again.

                // Builds the target from the friend's key, e.g. key 42 gives "/Conversation/42";
                // the handler stays detached until the next OnNavigatedTo hooks it again.
                NavigationService.Navigate(new Uri("/Conversation/" + string.Format("{0}", selFriend.key), UriKind.Relative));
            }
        }
        #endregion
    }
}
