/*
 * Hosts a pivot page whose items show conversation, friend and settings views, and expects each
 * item's content to implement IMainPivotItem with Load, Unload and back-key handling. On arrival
 * it sends users without a valid account to the login page; otherwise it hooks the pivot and
 * back-key events and creates each item's content. The first Loaded event picks the starting item
 * from a query value, the current selection or the first item. After that, an item is loaded only
 * when it is shown after another item was unloaded, which a shared flag tracks. Leaving the page
 * unhooks the handlers and unloads every item whose content implements the interface.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.Windows.Resources;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Xml.Serialization;
using SolnoRen.BOL.User;
using SolnoRen.BOL;
using WelriTor.Class_Library;

namespace WelriTor
{
    public partial class MainPivotPage : PhoneApplicationPage
    {
        /// <summary>
        /// Starts true so the first LoadedPivotItem loads an item. pivotMain_Loaded clears it after
        /// loading its chosen item, so LoadedPivotItem does not load that item again. Each unload
        /// sets it back to true.
        /// </summary>
        private bool _blnLoadPivotItem = true;

        public MainPivotPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            var account = SolnoRen.BOL.User.Account.GetCurrentAccount();

            if (!Account.IsValidAccount(account))
            {
                this.NavigationService.Navigate(new Uri("/User/Login", UriKind.Relative));
                // Returning here attaches no handlers and creates no content for a page that is
                // being left.
                return;
            }

            this.pivotMain.Loaded += new RoutedEventHandler(pivotMain_Loaded);
            this.pivotMain.LoadedPivotItem += new EventHandler<Microsoft.Phone.Controls.PivotItemEventArgs>(pivotMain_LoadedPivotItem);
            this.pivotMain.UnloadedPivotItem += new EventHandler<PivotItemEventArgs>(pivotMain_UnloadedPivotItem);
            this.BackKeyPress += new EventHandler<CancelEventArgs>(MainPivotPage_BackKeyPress);

            // New content is created on every navigation to the page, and the handlers below cast
            // it to IMainPivotItem.
            this.piConversations.Content = new Controls.PivotItems.Conversations();
            this.piFriends.Content = new Controls.PivotItems.Friends();
            this.piSettings.Content = new Controls.PivotItems.Settings();
        }

        void pivotMain_Loaded(object sender, RoutedEventArgs e)
        {
            string strPIVOT_ITEM = null;

            PivotItem pivotItem = null;
            // The value "friends" maps to index 1, "settings" to 2, and any other value to 0.
            // Clearing the query string stops a later Loaded event from jumping back to the
            // requested item.
            if (NavigationContext.QueryString.TryGetValue("pivot_item", out strPIVOT_ITEM))
            {
                int nIndex = 0;
                if (strPIVOT_ITEM == "friends")
                {
                    nIndex = 1;
                }
                else if (strPIVOT_ITEM == "settings")
                {
                    nIndex = 2;
                }
                pivotItem = (PivotItem)pivotMain.Items[nIndex];

                NavigationContext.QueryString.Clear();
            }
            else if(pivotMain.SelectedItem != null)
            {
                pivotItem = (PivotItem)pivotMain.SelectedItem;
            }
            else
            {
                pivotItem = (PivotItem)pivotMain.Items[0];
            }

            LoadPivotItem(pivotItem);

            _blnLoadPivotItem = false;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Removing a new delegate for the same method detaches the earlier subscription, so
            // coming back to the page does not attach the handlers twice.
            this.pivotMain.Loaded -= new RoutedEventHandler(pivotMain_Loaded);
            this.pivotMain.LoadedPivotItem -= new EventHandler<Microsoft.Phone.Controls.PivotItemEventArgs>(pivotMain_LoadedPivotItem);
            this.pivotMain.UnloadedPivotItem -= new EventHandler<PivotItemEventArgs>(pivotMain_UnloadedPivotItem);
            this.BackKeyPress -= new EventHandler<CancelEventArgs>(MainPivotPage_BackKeyPress);

            foreach (PivotItem pivotItem in pivotMain.Items)
            {
                if (pivotItem.Content is Class_Library.Interfaces.IMainPivotItem)
                {
                    ((Class_Library.Interfaces.IMainPivotItem)pivotItem.Content).Unload();
                }
            }
        }

        void MainPivotPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            try
            {
                PivotItem selPivotItem = (PivotItem)this.pivotMain.SelectedItem;
                // If nothing is selected or the content is not IMainPivotItem, the exception is
                // swallowed and e.Cancel stays false.
                if (((Class_Library.Interfaces.IMainPivotItem)selPivotItem.Content).HandleBackKeyPress())
                {
                    e.Cancel = true;
                }
            }
            catch (Exception) { }

            if (!e.Cancel)
            {
                // Any back press the current item does not consume leaves this handler as an
                // AppExitException.
                throw new AppExitException();
            }
        }

        private void pivotMain_UnloadedPivotItem(object sender, PivotItemEventArgs e)
        {
            // Unload the previous pivot item so that the call to Load when the pivot item is loaded is fresh
            PivotItem pivotItem = e.Item;
            ((Class_Library.Interfaces.IMainPivotItem)pivotItem.Content).Unload();

            // Makes the next LoadedPivotItem load the item that is being shown.
            _blnLoadPivotItem = true;
        }

        void pivotMain_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            if (_blnLoadPivotItem)
            {
                LoadPivotItem(e.Item);
            }
        }

        private void LoadPivotItem(PivotItem pivotItem)
        {
            ((Class_Library.Interfaces.IMainPivotItem)pivotItem.Content).Load(this);

            // When called from pivotMain_Loaded, setting the selection after Load moves the pivot
            // to the chosen item.
            pivotMain.SelectedItem = pivotItem;
        }
    }
}
