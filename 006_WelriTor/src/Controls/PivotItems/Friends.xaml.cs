/*
 * Shows the friends list inside a main pivot and sends the user to add or edit pages. Load must
 * run first: it stores the host page that the app bar and both navigation paths use, attaches the
 * selection handler and binds the list to Friend.GetUIFriendsList. Tapping an item navigates to
 * /Friends/Edit/{key}, while the app bar's single button navigates to /Friends/Add. Unload
 * detaches the selection handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

using SolnoRen.BOL;
using SolnoRen.BOL.Friends;
using SolnoRen.Models.Friends;

using WelriTor.Class_Library.Interfaces;
using WelriTor.Pages;

namespace WelriTor.Controls.PivotItems
{
    public partial class Friends : UserControl, IMainPivotItem
    {
        /// <summary>
        /// Host page set by Load; it is null until then, so the app bar and navigation calls depend
        /// on Load having run.
        /// </summary>
        private PhoneApplicationPage _page;

        public Friends()
        {
            InitializeComponent();
        }

        public void Load(PhoneApplicationPage page)
        {
            _page = page;

            SetupApplicationBar ( ) ;

            this.lbFriends.SelectionChanged += lbFriends_SelectionChanged;

            this.lbFriends.DataContext = Friend.GetUIFriendsList ( ) ;
        }

        public void Unload()
        {
            this.lbFriends.SelectionChanged -= lbFriends_SelectionChanged;
        }

        public bool HandleBackKeyPress()
        {
            // Nothing on this tab needs closing, so the back key is left for the host to handle.
            return false;
        }

        #region Manage ApplicationBar

        protected void SetupApplicationBar()
        {
            // Replaces whatever app bar the page had, so each Load rebuilds it with only the add
            // button.
            this._page.ApplicationBar = new ApplicationBar();
            this._page.ApplicationBar.IsMenuEnabled = true;
            this._page.ApplicationBar.IsVisible = true;
            this._page.ApplicationBar.Opacity = 1;

            ApplicationBarIconButton newAddFriend = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.new.rest.png", UriKind.Relative));
            newAddFriend.Text = "new";
            newAddFriend.Click += new EventHandler(appBarAddFriend_Click);
            this._page.ApplicationBar.Buttons.Add(newAddFriend);
        }

        private void appBarAddFriend_Click(object sender, EventArgs e)
        {
            this._page.NavigationService.Navigate(new System.Uri("/Friends/Add", System.UriKind.Relative));
        }

        #endregion

        #region User Controls

        private void lbFriends_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FriendViewModel item = null;
            // Prefers the newly added item and falls back to the removed one when the change only
            // cleared a selection.
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                item = (FriendViewModel)e.AddedItems[0];
            }
            else if (e.RemovedItems != null && e.RemovedItems.Count > 0)
            {
                item = (FriendViewModel)e.RemovedItems[0];
            }

            if (item != null)
            {
                // Detaching before clearing keeps the SelectedItem = null change from re-entering
                // this handler with the removed item and navigating a second time. The handler
                // stays detached until Load runs again.
                lbFriends.SelectionChanged -= lbFriends_SelectionChanged;
                this.lbFriends.SelectedItem = null;

                this._page.NavigationService.Navigate(new System.Uri(string.Format("/Friends/Edit/{0}", item.key), System.UriKind.Relative));
            }
        }

        #endregion
    }
}
