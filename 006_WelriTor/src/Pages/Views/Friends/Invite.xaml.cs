/*
 * Page that invites a phone number not yet on SolnoRen. OnNavigatedTo requires a "phone"
 * query-string value and otherwise redirects to the friends list; with one, it fills the header
 * text and prepares an empty Popup. Sending shows a modal in that Popup, runs
 * Friend.SendInvitation on a BackgroundWorker and handles the result on completion. The back key,
 * OnNavigatedFrom and the completion handler share _popup and _blnDisableGoBack, so backing out
 * mid-send closes the modal and suppresses the later navigation.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using SolnoRen.Models;
using SolnoRen.Models.Friends;
using SolnoRen.Utility;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL;
using WelriTor.Controls.Utility;

namespace WelriTor.Pages.Views.Friends
{
    public partial class Invite : PhoneApplicationPage
    {
        private ApplicationBarIconButton appBarIconSendInvitation;
        public SmsComposeTask _smsComposeTask = null;
        /// <summary>
        /// Filled from the query string by TryGetValue; it holds the number as passed and is
        /// cleaned only when the invitation parameters are built.
        /// </summary>
        private string _phone = "";
        private Popup _popup = null;
        /// <summary>
        /// Set when the back key closes the modal during a send; it stops the completion handler
        /// from navigating, and that handler then resets it to false.
        /// </summary>
        private bool _blnDisableGoBack;

        public Invite()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            SetupApplicationBar();

            if (NavigationContext.QueryString.TryGetValue("phone", out _phone))
            {
                PageModel pageData = new PageModel
                {
                    PageTitle = "Send Invitation"
                };
                myPageHeader.DataContext = pageData;

                // Created empty here; its child is set only when the user sends.
                _popup = new Popup();
       
                tbHeader.Text = String.Format("{0} is not on SolnoRen.  Would you like to send an invitation?", _phone);

                if (this._smsComposeTask == null)
                {
                    this._smsComposeTask = new SmsComposeTask();
                }
                                               
                // Added on each navigation to this page and removed in OnNavigatedFrom, so the
                // handler is attached once per visit.
                this.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(Invite_BackKeyPress);
            }
            else
            {
                this.NavigationService.Navigate(new Uri("/Friends", UriKind.Relative));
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

            this.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(Invite_BackKeyPress);
        }

        /// <summary>
        /// While the modal is open, the back press closes it and is cancelled; otherwise back
        /// navigation proceeds normally.
        /// </summary>
        void Invite_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //Disable popup if visible...this occurs if user pressed back before backgroundworker completed
            if (_popup != null && _popup.IsOpen == true)
            {
                _popup.IsOpen = false;
                _blnDisableGoBack = true;
                e.Cancel = true;
            }
        }

        protected void SetupApplicationBar()
        {
            this.ApplicationBar = new ApplicationBar();
            ApplicationBar.IsMenuEnabled = true;
            ApplicationBar.IsVisible = true;

            ApplicationBar.Opacity = 1.0;

            this.appBarIconSendInvitation = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.send.rest.png", UriKind.Relative));
            this.appBarIconSendInvitation.Text = "send";
            this.appBarIconSendInvitation.Click += this.appBarIconSendInvitation_Click;
            ApplicationBar.Buttons.Add(this.appBarIconSendInvitation);

            ApplicationBarIconButton btnCancel = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.cancel.rest.png", UriKind.Relative));
            btnCancel.Text = "cancel";
            btnCancel.Click += this.appBarCancel_Click;
            ApplicationBar.Buttons.Add(btnCancel);

        }

        private void appBarCancel_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        private void appBarIconSendInvitation_Click(object sender, EventArgs e)
        {
            // Disabled so another send cannot start while one is in flight; it is re-enabled only
            // on failure.
            this.appBarIconSendInvitation.IsEnabled = false;
            this.btnDummyFocusBottom.Focus();

            _popup.Child = new ModalDialogWindow();
            ((ModalDialogWindow)_popup.Child).SetModalText("Sending Invitation");
            _popup.IsOpen = true;

            // Built on the UI thread because the text boxes cannot be read from the worker thread.
            InviteFriendParamsModel p = new InviteFriendParamsModel
            {
                phone = PhoneHelper.GetCleanPhoneNumberString(_phone),
                display_name = txtDisplayName.Text,
                message = txtCustomMessage.Text
            };      

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWorkInviteFriend);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoWorkInviteFriendCompleted);
            bw.RunWorkerAsync(p);            
        }

        /// <summary>
        /// Runs on the worker thread and passes the boolean outcome back through e.Result.
        /// </summary>
        private void bw_DoWorkInviteFriend(object sender, DoWorkEventArgs e)
        {
            InviteFriendParamsModel p = (InviteFriendParamsModel)e.Argument;

            bool blnResult = Friend.SendInvitation(p);

            e.Result = blnResult;
        }

        /// <summary>
        /// Runs after the worker finishes. Success navigates to /Friends unless the user backed
        /// out, and failure re-enables send and shows an error; in both cases the modal closes and
        /// the flag resets.
        /// </summary>
        private void bw_DoWorkInviteFriendCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool blnResult = (Boolean)e.Result;
            if (blnResult)
            {
                //Save
                if (!_blnDisableGoBack)
                {
                    this.NavigationService.Navigate(new Uri("/Friends", UriKind.Relative));
                }
            }
            else
            {
                this.appBarIconSendInvitation.IsEnabled = true;
                this.txtResults.Text = "There was an error sending your invitation.  Please try again later.";
            }

            // Checked because OnNavigatedFrom may already have cleared _popup if the page was left
            // during the send.
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
            _blnDisableGoBack = false;
        }
    }
}
