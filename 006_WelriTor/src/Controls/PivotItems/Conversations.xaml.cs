/*
 * Conversations pivot item. Load builds the hosting page's application bar and then, only for a
 * valid current account, binds the ConversationsViewModel taken from LayoutRoot's DataContext and
 * starts loading conversations. Loading and syncing share one modal Popup field, which closes when
 * the view model raises ConversationLoadedHandler or when HandleBackKeyPress consumes the back
 * key. Tapping a conversation unhooks the list's SelectionChanged handler and navigates to that
 * conversation's page. Unload removes both handlers and disposes the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SolnoRen.ViewModels.Messages;
using WelriTor.Class_Library.Interfaces;
using SolnoRen.Models.User;
using SolnoRen.BOL.User;
using WelriTor.Controls.Utility;
using SolnoRen.ViewModels.DataContracts;

namespace WelriTor.Controls.PivotItems
{
    public partial class Conversations : UserControl, IMainPivotItem
    {
        /// <summary>
        /// Stays null when Load finds no valid account; the sync handler and Unload check for that.
        /// </summary>
        private ConversationsViewModel _conversationsViewModel;
        private PhoneApplicationPage _page;
        private Popup _popup = null; //Modal layer

        public Conversations()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run before any app bar click, since every handler uses the _page set here.
        /// </summary>
        public void Load(PhoneApplicationPage page)
        {           
            _page = page;

            SetupApplicationBar();

            AccountModel m = Account.GetCurrentAccount();
            if (Account.IsValidAccount(m))
            {
                this._conversationsViewModel = (ConversationsViewModel)LayoutRoot.DataContext;
                this._conversationsViewModel.Init();
                this._conversationsViewModel.ConversationLoadedHandler += new ConversationsViewModel.ConversationLoaded(this.ConversationsViewModel_ConversationLoadedHandler);

                lbConversations.SelectionChanged += new SelectionChangedEventHandler(lbConversations_SelectionChanged);

                // On a false result a modal is shown; it is closed by
                // ConversationsViewModel_ConversationLoadedHandler or by the back key.
                if (!this._conversationsViewModel.LoadConversations())
                {
                    _popup = new Popup();
                    _popup.Child = new ModalDialogWindow();
                    ((ModalDialogWindow)_popup.Child).SetModalText("Updating Conversations");
                    _popup.IsOpen = true;
                }

            }
        }

        public void Unload()
        {
            // Removing with a new delegate works because delegates compare by target and method;
            // if Load never added it or a tap already removed it, the removal does nothing.
            lbConversations.SelectionChanged -= new SelectionChangedEventHandler(lbConversations_SelectionChanged);

            //Unbind
            if (this._conversationsViewModel != null)
            {
                this._conversationsViewModel.ConversationLoadedHandler -=  new ConversationsViewModel.ConversationLoaded(this.ConversationsViewModel_ConversationLoadedHandler);
                this._conversationsViewModel.Dispose();    
            }
        }
        /// <summary>
        /// Returns true when the press was used to close an open modal, and false when nothing was
        /// open.
        /// </summary>
        public bool HandleBackKeyPress()
        {
            //Have content handle behavior for closing popups and hitting back key
            if (_popup != null && _popup.IsOpen == true)
            {
                _popup.IsOpen = false;
                return true;
            }

            return false;
        }

        private void ConversationsViewModel_ConversationLoadedHandler()
        {
            if (_popup != null && _popup.IsOpen == true)
            {
                _popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Assigns a new ApplicationBar on each call, so items added by an earlier call are
        /// discarded rather than duplicated.
        /// </summary>
        protected void SetupApplicationBar()
        {
            this._page.ApplicationBar = new ApplicationBar();
            this._page.ApplicationBar.IsMenuEnabled = true;
            this._page.ApplicationBar.IsVisible = true;
            this._page.ApplicationBar.Opacity = 1.0;

            ApplicationBarIconButton appBarIconNewMessage = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.new.rest.png", UriKind.Relative));
            appBarIconNewMessage.Text = "new";
            appBarIconNewMessage.Click += this.appBarIconNewMessage_Click;
            this._page.ApplicationBar.Buttons.Add(appBarIconNewMessage);

            ApplicationBarMenuItem appBarLogout = new ApplicationBarMenuItem("logout");
            appBarLogout.Click += this.appBarLogout_Click;
            this._page.ApplicationBar.MenuItems.Add(appBarLogout);

            ApplicationBarMenuItem appBarSyncMessages = new ApplicationBarMenuItem("sync messages");
            appBarSyncMessages.Click += this.appBarSyncMessages_Click;
            this._page.ApplicationBar.MenuItems.Add(appBarSyncMessages);
        }

        private void appBarLogout_Click(object sender, EventArgs e)
        {
            // Only OK navigates to the logout route; Cancel leaves the page as it is.
            MessageBoxResult result = MessageBox.Show("All of your data will be deleted from local storage.", "Are you sure that you want to logout?", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                this._page.NavigationService.Navigate(new Uri("/User/Logout", UriKind.Relative));
            }
        }

        private void appBarIconNewMessage_Click(object sender, EventArgs e)
        {
            this._page.NavigationService.Navigate(new Uri("/Messages/Compose", UriKind.Relative));
        }

        private void appBarSyncMessages_Click(object sender, EventArgs e)
        {
            // Load sets no view model when it finds no valid account, and then there is nothing
            // to sync.
            if (this._conversationsViewModel == null)
            {
                return;
            }

            // The modal opened below closes only when ConversationLoadedHandler fires or the back
            // key is pressed.
            this._conversationsViewModel.RefreshMessages();

            _popup = new Popup();
            _popup.Child = new ModalDialogWindow();
            ((ModalDialogWindow)_popup.Child).SetModalText("Syncing Messages");
            _popup.IsOpen = true;
        }

        private void lbConversations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Uses the first added item and falls back to the first removed one, so either a
            // selection or a deselection yields a conversation to open.
            ConversationSummaryViewModel c = null;
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                c = (ConversationSummaryViewModel)e.AddedItems[0];
            }
            else if (e.RemovedItems != null && e.RemovedItems.Count > 0)
            {
                c = (ConversationSummaryViewModel)e.RemovedItems[0];
            }

            // Example: a summary whose message_key is 42 navigates to /Conversation/42.
            if (c != null)
            {
                // Unhooked first so that clearing SelectedItem just below does not re-enter this
                // handler; it is only hooked again by Load.
                this.lbConversations.SelectionChanged -= new SelectionChangedEventHandler(lbConversations_SelectionChanged);            

                //Have to remove the highlight here because the selectionchanged was removed before it can be called
                this.lbConversations.SelectedItem = null;

                //Navigate to conversation view
                this._page.NavigationService.Navigate(new Uri(String.Format("/Conversation/{0}", c.message_key), UriKind.Relative));
            }
        }        
    }
}
