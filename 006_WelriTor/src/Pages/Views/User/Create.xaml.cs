using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using SolnoRen.BOL;
using SolnoRen.Models;
using SolnoRen.Models.User;
using WelriTor.Controls.Utility;

namespace WelriTor.Pages.Views.User
{
    public partial class Create : PhoneApplicationPage
    {
        /// <summary>
        /// Modal "Creating account" layer; recreated on every navigation to the page and dropped on
        /// navigation away.
        /// </summary>
        private Popup _popup = null;
        /// <summary>
        /// Set when back closes the modal while the request is still running, so the completed
        /// handler does not navigate.
        /// </summary>
        private bool _blnDisableGoBack;

        public Create()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            txtResults.Text = "";

            myPageHeader.DataContext = new PageModel { PageTitle = "Create Account" };

            _popup = new Popup();

            this.BackKeyPress += new EventHandler<CancelEventArgs>(Create_BackKeyPress);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            if (_popup != null)
            {
                _popup.IsOpen = false;
                _popup = null;
            }

            this.BackKeyPress -= new EventHandler<CancelEventArgs>(Create_BackKeyPress);
        }

        /// <summary>
        /// While the modal is open, back closes it and stays on the page.
        /// </summary>
        void Create_BackKeyPress(object sender, CancelEventArgs e)
        {
            if (_popup != null && _popup.IsOpen)
            {
                _popup.IsOpen = false;
                _blnDisableGoBack = true;
                e.Cancel = true;
            }
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            txtResults.Text = "";

            if (string.IsNullOrEmpty(txtUsername.Text) || string.IsNullOrEmpty(pwPassword.Password))
            {
                txtResults.Text = "Please enter a username and a password";
                return;
            }

            //Focus the DummyButton to dismiss the keyboard
            btnDummyFocusBottom.Focus();

            _popup.Child = new ModalDialogWindow();
            ((ModalDialogWindow)_popup.Child).SetModalText("Creating account");
            _popup.IsOpen = true;

            // Field values are copied on the UI thread because the worker must not read controls.
            AccountParamsModel p = new AccountParamsModel
            {
                username = txtUsername.Text,
                display_name = txtDisplayName.Text,
                password = pwPassword.Password,
                phone = txtPhoneNumber.Text
            };

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWorkCreate);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCreateCompleted);
            bw.RunWorkerAsync(p);
        }

        private void bw_DoWorkCreate(object sender, DoWorkEventArgs e)
        {
            AccountParamsModel p = (AccountParamsModel)e.Argument;

            object deviceUniqueId;
            string strDeviceId = DeviceExtendedProperties.TryGetValue("DeviceUniqueId", out deviceUniqueId) ? Convert.ToBase64String((byte[])deviceUniqueId) : "";

            e.Result = SolnoRen.BOL.User.Account.Create(AppSettings.ApiKey, p, DeviceStatus.DeviceName, AppSettings.DeviceType, Environment.OSVersion.ToString(), strDeviceId);
        }

        /// <summary>
        /// 201 goes on as Login does for an account without a notification token; 409 means the
        /// username or phone is taken.
        /// </summary>
        private void bw_RunWorkerCreateCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WebResponseModel response = (WebResponseModel)e.Result;
            if ((int)response.StatusCode == 201)
            {
                if (!_blnDisableGoBack)
                {
                    NavigationService.Navigate(new Uri("/User/Agreement", UriKind.Relative));
                }
            }
            else if ((int)response.StatusCode == 409)
            {
                txtResults.Text = "That username or phone number is already taken.  Please choose another";
            }
            else
            {
                txtResults.Text = "Error creating your account.  Please try again later.";
            }

            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
            _blnDisableGoBack = false;
        }
    }
}
