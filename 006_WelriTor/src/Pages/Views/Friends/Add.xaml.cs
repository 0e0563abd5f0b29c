/*
 * Finds a friend by typed username or phone number, or by a number picked with the phone number
 * chooser, and then opens a conversation, adds the friend, or offers an invite. SaveFriend first
 * tries the existing friend lookups, by username and then by cleaned phone number, and a hit
 * navigates to that friend's conversation. On a miss it runs a contact check on a
 * BackgroundWorker. If that check returns membership tokens and a username or phone, a second
 * worker creates the friend and the page moves to the friend list. Otherwise an unknown username
 * is reported, or an unknown phone number is sent to the invite page. A modal popup covers the
 * work, and _blnDisableGoBack, set when Back closes that popup, suppresses these navigations until
 * a completion clears it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Media.Imaging;
using WelriTor.Controls.Utility;
using System.ComponentModel;
using SolnoRen.Utility;
using Microsoft.Phone.Tasks;
using SolnoRen.Models;
using SolnoRen.Models.Friends;
using SolnoRen.BOL;
using SolnoRen.BOL.Friends;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace WelriTor.Pages.Views.Friends
{
    public partial class Add : PhoneApplicationPage
    {
        /// <summary>
        /// Guards the one-time setup in OnNavigatedTo. Returning to the page, for example from the
        /// chooser, keeps the typed text and the existing app bar.
        /// </summary>
        private bool _blnPageLoaded = false;
        private ApplicationBarIconButton appBarSaveFriend;
        /// <summary>
        /// Holds the cleaned number from the chooser until the timer tick passes it to SaveFriend.
        /// SaveFriend copies it into the phone box and then empties it.
        /// </summary>
        protected string _phoneNumberChooserNumber = "";
        public PhoneNumberChooserTask _phoneNumberChooserTask;
        private Popup _popup;
        /// <summary>
        /// Set when Back closes the popup while work is running. Each completion path checks it
        /// before navigating and then resets it.
        /// </summary>
        private bool _blnDisableGoBack = false;
        private DispatcherTimer _contactChosenTimer;

        public Add()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (!_blnPageLoaded)
            {
                myPageHeader.DataContext = new SolnoRen.Models.PageModel() { PageTitle = "Add SolnoRen Friend" };

                SetupApplicationBar();

                _popup = new Popup();
                appBarSaveFriend.IsEnabled = false;
                txtPhoneNumber.Text = "";
                txtUsername.Text = "";
                txtResults.Text = "";
                txtUsername.Focus();
            }

            // The dark-theme icon comes from the XAML; only the light theme swaps in a different
            // image.
            if (!AppSettings.UserHasDarkTheme())
            {
                imgAddNew.Source = new BitmapImage(new Uri("/Images/Icons/Light/page.add.rest.png", UriKind.Relative));
            }

            // These handlers are attached on every visit and detached in OnNavigatedFrom, so they
            // stay attached once per visit. Removing them with new delegate instances works
            // because delegates with the same target and method compare equal.
            txtPhoneNumber.TextChanged += new TextChangedEventHandler(txtPhoneNumber_TextChanged);
            txtUsername.TextChanged += new TextChangedEventHandler(txtUsername_TextChanged);
            this.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(Add_BackKeyPress);

            // A fresh chooser is created on each visit, because both OnNavigatedFrom and the
            // completion handler set the field to null.
            _phoneNumberChooserTask = new PhoneNumberChooserTask();
            _phoneNumberChooserTask.Completed += new EventHandler<PhoneNumberResult>(phoneNumberChooserTask_Completed);

            _blnPageLoaded = true;
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            if (_popup != null)
            {
                _popup.IsOpen = false;
                _popup = null;
            }

            txtPhoneNumber.TextChanged -= new TextChangedEventHandler(txtPhoneNumber_TextChanged);
            txtUsername.TextChanged -= new TextChangedEventHandler(txtUsername_TextChanged);
            this.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(Add_BackKeyPress);
            _phoneNumberChooserTask = null;
        }

        #region backkeypress events

        void Add_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the page in view and only closes the popup. The running worker
            // still completes later, and the flag stops it from navigating away.
            if (_popup != null && _popup.IsOpen == true)
            {
                _popup.IsOpen = false;

                _blnDisableGoBack = true;
                e.Cancel = true;
            }
        }

        #endregion


        #region phone events

        void phoneNumberChooserTask_Completed(object sender, PhoneNumberResult e)
        {
            if (e.TaskResult == TaskResult.OK && !String.IsNullOrEmpty(e.PhoneNumber))
            {
                _phoneNumberChooserNumber = PhoneHelper.GetCleanPhoneNumberString(e.PhoneNumber);

                // SaveFriend is deferred to a dispatcher tick about 5 ms later rather than called
                // from the Completed handler itself. The tick stops and drops the timer, so it
                // fires once.
                _contactChosenTimer = new DispatcherTimer();
                _contactChosenTimer.Interval = TimeSpan.FromMilliseconds(5);
                _contactChosenTimer.Tick += new EventHandler(_contactChosenTimer_Tick);
                _contactChosenTimer.Start();
            }

            _phoneNumberChooserTask = null;
        }

        void _contactChosenTimer_Tick(object sender, EventArgs e)
        {
            _contactChosenTimer.Stop();
            _contactChosenTimer = null;

            // A cancelled or empty chooser result never sets the number, so nothing is saved.
            if (!string.IsNullOrEmpty(_phoneNumberChooserNumber))
            {
                SaveFriend();
            }
        }

        #endregion

        #region text events

        void txtUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetSaveButton();
        }

        void txtPhoneNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetSaveButton();
        }

        private void SetSaveButton()
        {
            // Save is enabled when either box has text. For example, an empty username with phone
            // "555" enables it.
            if (this.txtUsername.Text.Length > 0 || this.txtPhoneNumber.Text.Length > 0)
            {
                this.appBarSaveFriend.IsEnabled = true;
            }
            else
            {
                this.appBarSaveFriend.IsEnabled = false;
            }
        }

        #endregion

        #region ApplicationBar Events

        protected void SetupApplicationBar()
        {
            ApplicationBar = new ApplicationBar();
            ApplicationBar.IsMenuEnabled = true;
            ApplicationBar.IsVisible = true;
            ApplicationBar.Opacity = 1;

            appBarSaveFriend = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.save.rest.png", UriKind.Relative));

            appBarSaveFriend.Text = "save";
            appBarSaveFriend.Click += new EventHandler(appBarSaveFriend_Click);
            ApplicationBar.Buttons.Add(appBarSaveFriend);

            ApplicationBarIconButton appBarCancel = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.cancel.rest.png", UriKind.Relative));

            appBarCancel.Text = "cancel";
            appBarCancel.Click += new EventHandler(appBarCancel_Click);
            ApplicationBar.Buttons.Add(appBarCancel);
        }

        void appBarCancel_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        void appBarSaveFriend_Click(object sender, EventArgs e)
        {
            SaveFriend();
        }

        #endregion

        #region Add Friend

        private void SaveFriend()
        {
            bool blnValidInputFields = true;

            // A chooser number overrides the typed input. It replaces the phone box and clears the
            // username, so the lookup goes by phone.
            if (!string.IsNullOrEmpty(_phoneNumberChooserNumber))
            {
                txtPhoneNumber.Text = _phoneNumberChooserNumber;
                txtUsername.Text = "";
                _phoneNumberChooserNumber = "";
            }

            if (string.IsNullOrEmpty(txtUsername.Text) && string.IsNullOrEmpty(txtPhoneNumber.Text))
            {
                txtResults.Text = "Please enter a username or phone number";
            }
            else
            {
                if (_popup == null)
                {
                    _popup = new Popup();
                }

                // The button stays disabled while work runs and is enabled again only on the
                // failure paths.
                appBarSaveFriend.IsEnabled = false;
                _popup.Child = new ModalDialogWindow();
                ((ModalDialogWindow)_popup.Child).SetModalText("Searching");
                _popup.IsOpen = true;
                txtResults.Text = "";

                //give the focus back to the Info Grid so we don't see the select all textbox
                btnDummyFocusBottom.Focus();

                FriendModel friendModel;
                string strFriendKey = string.Empty;
                // The username lookup comes first, and the phone lookup runs only when the
                // username produced no friend key.
                if (!string.IsNullOrEmpty(txtUsername.Text))
                {
                    friendModel = Friend.GetFriendByUsername(txtUsername.Text);
                    strFriendKey = Friend.GetFriendKey(friendModel);
                }

                if (string.IsNullOrEmpty(strFriendKey) && !string.IsNullOrEmpty(txtPhoneNumber.Text))
                {
                    // An invalid phone number clears blnValidInputFields. That skips the contact
                    // check, and the last branch closes the popup and enables the button again.
                    if (PhoneHelper.IsValidPhoneNumber(txtPhoneNumber.Text))
                    {
                        friendModel = Friend.GetFriendByPhone(PhoneHelper.GetCleanPhoneNumberString(txtPhoneNumber.Text));
                        strFriendKey = Friend.GetFriendKey(friendModel);
                    }
                    else
                    {
                        txtResults.Text = "Please enter a valid phone number";
                        blnValidInputFields = false;
                    }
                }

                if (!string.IsNullOrEmpty(strFriendKey))
                {
                    if (!_blnDisableGoBack)
                    {
                        NavigationService.Navigate(new Uri(string.Format("/Conversation/{0}", strFriendKey), UriKind.Relative));
                    }
                }
                else if (blnValidInputFields == true)
                {
                    #region CheckContacts

                    #region build BackgroundWorker

                    // The contact check receives the typed text as it is, not the cleaned phone
                    // string.
                    var friendAccountModel = new FriendAccountModel();
                    friendAccountModel.username = txtUsername.Text;
                    friendAccountModel.phone = txtPhoneNumber.Text;

                    var bw = new System.ComponentModel.BackgroundWorker();
                    bw.DoWork += new DoWorkEventHandler(bw_DoWorkSecureConnection);
                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoWorkSecureConnectionCompleted);

                    #endregion

                    bw.RunWorkerAsync(friendAccountModel);

                    #endregion
                }
                else
                {
                    appBarSaveFriend.IsEnabled = true;

                    if (_popup != null)
                    {
                        _popup.IsOpen = false;
                    }
                }
            }

            // Only the invalid-phone path resets the flag here; the worker completions reset it on
            // the other paths.
            if (blnValidInputFields == false)
            {
                _blnDisableGoBack = false;
            }
        }

        #endregion

        #region Background Workers

        /// <summary>
        /// Runs on a worker thread and only produces e.Result; all UI updates happen in the
        /// completion handler.
        /// </summary>
        private void bw_DoWorkSecureConnection(object sender, DoWorkEventArgs e)
        {
            WebResponseModel result = new WebResponseModel();
            FriendAccountModel model = (FriendAccountModel)e.Argument;

            SolnoRen.Models.Friends.FriendAccountModel accountModel = SolnoRen.BOL.User.Account.ContactCheck(model);

            e.Result = accountModel;
        }

        void bw_DoWorkSecureConnectionCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            FriendAccountModel result = (FriendAccountModel)e.Result;

            // Counts as a member only when tokens are present and at least one of username or
            // phone came back.
            if (result != null && result.membership_tokens != null)
            {
                if (!String.IsNullOrEmpty(result.username) || !String.IsNullOrEmpty(result.phone))
                {
                    // Only the returned username and phone are passed on to CreateFriend.
                    var friendAccountModel = new FriendAccountModel() { username = result.username, phone = result.phone };

                    _popup.Child = new ModalDialogWindow();
                    ((ModalDialogWindow)_popup.Child).SetModalText("Connection secured.  Adding friend");
                    _popup.IsOpen = true;

                    var bw = new System.ComponentModel.BackgroundWorker();
                    bw.DoWork += new DoWorkEventHandler(bw_DoWorkAddFriend);
                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoWorkAddFriendCompleted);

                    bw.RunWorkerAsync(friendAccountModel);

                    // Returning here leaves the popup open and the flag unchanged until the
                    // add-friend completion handles them.
                    return;
                }
            }

            // On failure, a typed username takes precedence: it is reported and cleared. The
            // invite page is reached only when the username box is empty and a phone number is
            // present.
            if (!String.IsNullOrEmpty(txtUsername.Text))
            {
                appBarSaveFriend.IsEnabled = true;
                txtResults.Text = String.Format("{0} is not a valid SolnoRen user.  Please enter another username, or add a friend by entering their phone number.", txtUsername.Text);
                txtUsername.Text = "";
            }
            else if (!String.IsNullOrEmpty(txtPhoneNumber.Text))
            {
                if (!_blnDisableGoBack)
                {
                    // invite friend
                    NavigationService.Navigate(new Uri(string.Format("/Friends/Invite/{0}", txtPhoneNumber.Text), UriKind.Relative));
                }
            }

            if (_popup != null)
            {
                _popup.IsOpen = false;
            }

            _blnDisableGoBack = false;
        }

        private void bw_DoWorkAddFriend(object sender, DoWorkEventArgs e)
        {
            FriendAccountModel model = (FriendAccountModel)e.Argument;

            e.Result = SolnoRen.BOL.Friends.Friend.CreateFriend(model);
        }

        private void bw_DoWorkAddFriendCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }

            // Success is decided by IsValidFriendModel on the response object cast to FriendModel.
            WebResponseModel response = (WebResponseModel)e.Result;

            FriendModel friendModel = (FriendModel)response.ResponseObject;
            if (SolnoRen.BOL.Friends.Friend.IsValidFriendModel(friendModel))
            {
                if (!_blnDisableGoBack)
                {
                    NavigationService.Navigate(new Uri("/Friends", UriKind.Relative));
                }
            }
            else
            {
                appBarSaveFriend.IsEnabled = true;
                txtResults.Text = "There was an error adding the requested friend.  Please try again later.";
            }

            _blnDisableGoBack = false;
        }
        #endregion

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // This resets only the button and message text; it does not close the popup or stop a
            // running worker.
            appBarSaveFriend.IsEnabled = true;
            txtResults.Text = "";
        }

        private void imgAddNew_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Uses the chooser created in OnNavigatedTo; its result arrives in
            // phoneNumberChooserTask_Completed.
            _phoneNumberChooserTask.Show();
        }
    }
}
