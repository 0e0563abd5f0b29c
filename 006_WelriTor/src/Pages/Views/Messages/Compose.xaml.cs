/*
 * Runs the screen for writing a first message to someone who is not yet an open conversation: the
 * user names a recipient, the page checks that recipient, then sends text or a photo. A recipient
 * typed, picked from the phone's contacts or confirmed with the Done button goes through
 * SecureConnection, which opens the existing conversation for a known friend or otherwise runs
 * Account.ContactCheck on a background worker. A successful check stores _inputAccountModel and
 * unlocks the message box. The send button then creates the friend on a second worker, and its
 * completion calls SendMessage and moves to the conversation list. A chosen or captured photo is
 * resized by the view model and held as base64 until sent. One shared Popup carries every progress
 * and picker dialog, and the back key closes it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using SolnoRen.Models.Friends;
using SolnoRen.BOL.Friends;
using SolnoRen.Utility;
using SolnoRen.Models.Messages;
using SolnoRen.BOL.User;
using SolnoRen.Models.User;
using System.ComponentModel;
using SolnoRen.BOL.Messages;
using SolnoRen.BOL.Interfaces;
using Microsoft.Phone.Shell;
using System.Windows.Threading;
using SolnoRen.Models;
using WelriTor.Controls.Utility;
using System.IO;
using SolnoRen.BOL;
using WelriTor.Controls.Messages;
using SolnoRen.ViewModels.Messages;

namespace WelriTor.Pages.Views.Messages
{
    public partial class Compose : PhoneApplicationPage
    {
        /// <summary>
        /// Placeholder texts put in the two boxes; the handlers compare against them to tell a real
        /// entry from the placeholder, and tapping a box clears its placeholder.
        /// </summary>
        private const string         DEFAULT_TO        = "username or phone number";
        private const string         DEFAULT_MESSAGE   = "type a message";

        private ComposeViewModel     _composeViewModel;

        /// <summary>
        /// Username and phone split out of txtTo by the latest SecureConnection call;
        /// bw_DoWorkSecureConnectionCompleted reads them again to choose between the error message
        /// and the invite page.
        /// </summary>
        private Dictionary<string,string>
                                     _uiValues;

        /// <summary>
        /// Set only after a successful contact check and handed to Friend.CreateFriend when
        /// sending; it stays null until then.
        /// </summary>
        private FriendAccountModel   _inputAccountModel;
        /// <summary>
        /// One popup shared by every dialog on this page; assigning a new Child replaces whatever
        /// dialog was there, and Compose_BackKeyPress decides what to do from the child's type.
        /// </summary>
        private Popup                _popup;
        /// <summary>
        /// Set when back is pressed while a progress dialog is open; both background completion
        /// handlers then skip their navigation and clear the flag again.
        /// </summary>
        private bool                 _blnDisableGoBack             = false;
        private DispatcherTimer      _selectedPhotoProcessTimer;
        private DispatcherTimer      _contactChosenTimer;
        private PhotoResult          _chosenPhotoResult;
        /// <summary>
        /// These two fields belong to this page, so a photo attached on a visit that sent nothing
        /// does not reach a later Compose page. A non-empty mimetype is what makes SendMessage
        /// send a photo instead of text. ResetAttachedPhotoToSend is what clears both fields.
        /// </summary>
        private string               _sendPhotoBinaryMessage;
        private string               _sendPhotoBinaryMimetype;
        /// <summary>
        /// When false, the next txtTo change neither re-shows the Done button nor clears the
        /// results text; the handler turns it back on, so only one change is skipped.
        /// </summary>
        private bool                 _blnProcessTxtToChanges       = true;

        private ApplicationBarIconButton
                                     _appBarIconSendMessage;
        private ApplicationBarIconButton
                                     _appBarIconSettings;
        private ApplicationBarIconButton
                                     _appBarAttachImage;
        private ApplicationBarIconButton
                                     _appBarCancelAttachment;
        private CameraCaptureTask    _cameraCaptureTask;
        private PhotoChooserTask     _photoChooserTask;
        private PhoneNumberChooserTask
                                     _phoneNumberChooserTask;
        private bool                 _blnPageLoaded;

        /// <summary>
        /// Settings chosen in the per-message settings popup; SendMessage applies them to one
        /// message and clears them, and otherwise falls back to the account defaults.
        /// </summary>
        private AccountSettingsViewModel 
                                     _currentMessageSettingsModel;

        public Compose()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handlers attached here are detached in OnNavigatedFrom, so repeated visits never stack
        /// duplicate handlers.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            _composeViewModel           = (ComposeViewModel) LayoutRoot.DataContext;
            _composeViewModel.ProcessPhotoCompletedHandler  += new ComposeViewModel.ProcessPhotoCompleted(_composeViewModel_ProcessPhotoCompletedHandler);

            myPageHeader.DataContext    = new PageModel() { PageTitle = "Compose Message" };

            _cameraCaptureTask          = new CameraCaptureTask();
            _cameraCaptureTask.Completed += new EventHandler<PhotoResult>(_cameraCaptureTask_Completed);

            _photoChooserTask           = new PhotoChooserTask();
            _photoChooserTask.Completed += new EventHandler<PhotoResult>(_photoChooserTask_Completed);

            txtResults.Text             = "";

            txtTo.LostFocus             += new RoutedEventHandler(txtTo_LostFocus);
            // The message box stays disabled until a contact check succeeds in
            // bw_DoWorkSecureConnectionCompleted.
            txtMessage.IsEnabled        = false;
            txtTo.MouseLeftButtonDown   += new MouseButtonEventHandler(txtTo_MouseLeftButtonDown);
            txtTo.TextChanged           += new TextChangedEventHandler(txtTo_TextChanged);
            txtMessage.MouseLeftButtonDown  += new MouseButtonEventHandler(txtMessage_MouseLeftButtonDown);
            txtMessage.TextChanged      += new TextChangedEventHandler(txtMessage_TextChanged);

            BackKeyPress                += new EventHandler<System.ComponentModel.CancelEventArgs>(Compose_BackKeyPress);

            if (!AppSettings.UserHasDarkTheme())
                imgAddNew.Source        = new BitmapImage(new Uri("/Images/Icons/Light/page.add.rest.png", UriKind.Relative));

            // The app bar, popup and placeholder are built only on the first arrival, so later
            // arrivals keep the typed text and the buttons' state. SetupApplicationBar must run
            // before the placeholder is assigned, because that assignment raises
            // txtMessage_TextChanged, which sets the app bar buttons.
            if (!_blnPageLoaded)
            {
                _blnPageLoaded          = true;
                SetupApplicationBar();
                _popup                  = new Popup();
                txtMessage.Text         = DEFAULT_MESSAGE;
                txtMessage.Focus();
            }
        }

        /// <summary>
        /// Closing and dropping the popup hides any dialog still open, such as the Searching dialog
        /// left up when SecureConnection navigates to a conversation. C# matches the new delegate
        /// instances below by target and method, so they remove the handlers added in
        /// OnNavigatedTo.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            if (_popup != null)
            {
                _popup.IsOpen           = false;
                _popup                  = null;
            }

            txtTo.LostFocus             -= new RoutedEventHandler(txtTo_LostFocus);
            txtTo.MouseLeftButtonDown   -= new MouseButtonEventHandler(txtTo_MouseLeftButtonDown);
            txtTo.TextChanged           -= new TextChangedEventHandler(txtTo_TextChanged);
            txtMessage.MouseLeftButtonDown -= new MouseButtonEventHandler(txtMessage_MouseLeftButtonDown);
            txtMessage.TextChanged      -= new TextChangedEventHandler(txtMessage_TextChanged);
            BackKeyPress                -= new EventHandler<System.ComponentModel.CancelEventArgs>(Compose_BackKeyPress);

            _composeViewModel.ProcessPhotoCompletedHandler -= new ComposeViewModel.ProcessPhotoCompleted(_composeViewModel_ProcessPhotoCompletedHandler);
            _composeViewModel.Dispose();
        }

        /// <summary>
        /// While a popup is open, back is cancelled and only the popup closes. A PerMessageSettings
        /// child that handles the key itself keeps the popup open. Closing the photo-source picker
        /// also drops any attached photo.
        /// </summary>
        void Compose_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_popup != null && _popup.IsOpen)
            {
                e.Cancel                = true;
                bool blnClosePopup      = true;
                if (_popup.Child is PerMessageSettings)
                {
                    if (((PerMessageSettings)_popup.Child).HandleBackKeyPress())
                        blnClosePopup   = false;
                    else
                        txtMessage.Focus();
                }
                else if (_popup.Child is AttachPhotoSource)
                    ResetAttachedPhotoToSend();

                else if (!(_popup.Child is ComposeMessageSource))
                    _blnDisableGoBack   = true;

                if (blnClosePopup)
                {
                    _popup.IsOpen       = false;
                    ApplicationBar.IsVisible = true;
                }
            }
            else
                ApplicationBar.IsVisible = true;
        }

        /// <summary>
        /// Any real recipient text swaps the add-contact icon for the Done button, since the entry
        /// now needs confirming through SecureConnection.
        /// </summary>
        private void txtTo_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_blnProcessTxtToChanges && txtTo.Text.Length > 0 && txtTo.Text != DEFAULT_TO)
            {
                imgAddNew.Visibility        = Visibility.Collapsed;
                btnToDone.Visibility        = Visibility.Visible;
                txtResults.Text             = "";
            }
            _blnProcessTxtToChanges         = true;
        }

        void txtTo_LostFocus(object sender, RoutedEventArgs e)
        {
            SecureConnection();
        }

        void txtTo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (txtTo.Text == DEFAULT_TO)
                txtTo.Text = "";
        }

        void txtMessage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (txtMessage.Text == DEFAULT_MESSAGE)
                txtMessage.Text = "";
        }

        /// <summary>
        /// The four app bar buttons follow the message box together: real text enables them, and
        /// empty or placeholder text disables them.
        /// </summary>
        void txtMessage_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtMessage.Text.Length > 0 && txtMessage.Text != DEFAULT_MESSAGE)
                SetAppButtonEnabledState(true);
            else
                SetAppButtonEnabledState(false);
        }

        /// <summary>
        /// Shows an error for an empty recipient. Otherwise it opens the Searching dialog and
        /// resolves the recipient against local friends first, using the network check only when no
        /// local match exists. Focusing the dummy button takes focus off txtTo.
        /// </summary>
        private void SecureConnection()
        {
            bool blnContinue                    = true;
            
            if (string.IsNullOrEmpty(txtTo.Text))
            {
                txtResults.Text                 = "Please enter a username or phone number";
                blnContinue                     = false;
            }
            else
            {
                if (_popup == null)
                    _popup                      = new Popup();

                _popup.Child                    = new ModalDialogWindow();
                ((ModalDialogWindow)_popup.Child).SetModalText("Searching");
                _popup.IsOpen                   = true;
                txtResults.Text                 = "";
                btnDummyFocusBottom.Focus();
                FriendModel friendModel         = null;
                string strFriendKey             = string.Empty;

                // The username is tried first, and the phone only when the username gave no friend
                // key. For example, input with both parts that matches a friend by username never
                // looks at the phone.
                _uiValues                       = UIHelper.GetUsernameAndPhoneValues(txtTo.Text);
                if (!string.IsNullOrEmpty(_uiValues["username"]))
                {
                    friendModel                 = Friend.GetFriendByUsername(_uiValues["username"]);
                    strFriendKey                = Friend.GetFriendKey(friendModel);
                }

                if (string.IsNullOrEmpty(strFriendKey) && !string.IsNullOrEmpty(_uiValues["phone"]))
                {
                    friendModel                 = Friend.GetFriendByPhone(_uiValues["phone"]);
                    strFriendKey                = Friend.GetFriendKey(friendModel);
                }

                // A known friend skips the network check and goes straight to the existing
                // conversation.
                if (!string.IsNullOrEmpty(strFriendKey))
                    NavigationService.Navigate(new Uri(string.Format("/Conversation/{0}", strFriendKey), UriKind.Relative));

                else if (blnContinue)
                {
                    // An unknown recipient is checked on a background thread. The worker is
                    // created on the UI thread, so its completion handler runs on the UI thread
                    // and may touch controls.
                    FriendAccountModel inputModel   = new FriendAccountModel();
                    inputModel.username             = _uiValues["username"];
                    inputModel.phone                = _uiValues["phone"];
                    BackgroundWorker bw             = new BackgroundWorker();
                    bw.DoWork                       += new DoWorkEventHandler(bw_DoWorkSecureConnection);
                    bw.RunWorkerCompleted           += new RunWorkerCompletedEventHandler(bw_DoWorkSecureConnectionCompleted);
                    bw.RunWorkerAsync(inputModel);
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread, so it only calls Account.ContactCheck and returns the result
        /// without touching any control.
        /// </summary>
        void bw_DoWorkSecureConnection(object sender, DoWorkEventArgs e)
        {
            FriendAccountModel              friendAccountModel      = (FriendAccountModel)e.Argument;
            FriendAccountModel              updatedFriendAccountModel = Account.ContactCheck(friendAccountModel);

            e.Result                        = updatedFriendAccountModel;
        }

        void bw_DoWorkSecureConnectionCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_popup != null)
                _popup.IsOpen               = false;

            FriendAccountModel resultModel  = (FriendAccountModel)e.Result;
            // A check succeeds only when a model came back with membership tokens and at least one
            // of username or phone. Only then does the message box and the attach button unlock.
            if (resultModel != null && resultModel.membership_tokens != null && (!string.IsNullOrEmpty(resultModel.username) || !string.IsNullOrEmpty(resultModel.phone)))
            {
                _blnProcessTxtToChanges     = false;
                txtMessage.IsEnabled        = true;
                _appBarAttachImage.IsEnabled= true;
                btnToDone.Visibility        = Visibility.Collapsed;
                // Only username and phone are copied forward; this model becomes the argument to
                // Friend.CreateFriend when sending.
                _inputAccountModel          = new FriendAccountModel() { username = resultModel.username, phone = resultModel.phone };
            }
            else
            {
                // A failed username search clears the recipient and locks the compose area again.
                // A failed phone-only search goes to the invite page, unless back was pressed
                // during the search. With both values empty, the dialog just closes.
                if (!string.IsNullOrEmpty(_uiValues["username"]))
                {
                    txtResults.Text         = string.Format("{0} is not a valid SolnoRen user.  Please enter another username, or add a friend by entering their phone number.", _uiValues["username"]);
                    txtTo.Text              = "";
                    imgAddNew.Visibility    = Visibility.Visible;
                    btnToDone.Visibility    = Visibility.Collapsed;
                    txtMessage.Text         = DEFAULT_MESSAGE;
                    txtMessage.IsEnabled    = false;
                    SetAppButtonEnabledState(false);
                }
                else if (!string.IsNullOrEmpty(_uiValues["phone"]) && !_blnDisableGoBack)
                    NavigationService.Navigate(new Uri(string.Format("/Friends/Invite/{0}", _uiValues["phone"]), UriKind.Relative));
            }
            // Cleared in every outcome, so a back press affects only the search that was running
            // when it happened.
            _blnDisableGoBack               = false;
        }

        /// <summary>
        /// All four buttons start disabled. SetAppButtonEnabledState later switches them as a
        /// group, and a successful contact check enables the attach button on its own.
        /// </summary>
        protected void SetupApplicationBar()
        {
            ApplicationBar                  = new ApplicationBar();
            ApplicationBar.IsMenuEnabled    = true;
            ApplicationBar.IsVisible        = true;
            ApplicationBar.Opacity          = 1;

            _appBarIconSendMessage          = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.send.rest.png", UriKind.Relative));
            _appBarIconSendMessage.Text     = "send";
            _appBarIconSendMessage.IsEnabled= false;
            _appBarIconSendMessage.Click    += new EventHandler(_appBarIconSendMessage_Click);
            ApplicationBar.Buttons.Add(_appBarIconSendMessage);

            _appBarIconSettings             = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.feature.settings.rest.png", UriKind.Relative));
            _appBarIconSettings.Text        = "settings";
            _appBarIconSettings.IsEnabled   = false;
            _appBarIconSettings.Click       += new EventHandler(appBarIconSettings_Click);
            ApplicationBar.Buttons.Add(_appBarIconSettings);

            _appBarAttachImage              = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.feature.camera.rest.png", UriKind.Relative));
            _appBarAttachImage.Text         = "add photo";
            _appBarAttachImage.IsEnabled    = false;
            _appBarAttachImage.Click        += new EventHandler(_appBarAttachImage_Click);
            ApplicationBar.Buttons.Add(_appBarAttachImage);

            _appBarCancelAttachment         = new ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.cancel.rest.png", UriKind.Relative));
            _appBarCancelAttachment.Text    = "cancel";
            _appBarCancelAttachment.Click   += new EventHandler(appBarCancelAttachment_Click);
            _appBarCancelAttachment.IsEnabled = false;
            ApplicationBar.Buttons.Add(_appBarCancelAttachment);
        }

        /// <summary>
        /// Sending always creates the friend first; the message itself goes out from
        /// bw_DoWorkAddFriendCompleted.
        /// </summary>
        void _appBarIconSendMessage_Click(object sender, EventArgs e)
        {
            CreateFriend();
        }

        void appBarCancelAttachment_Click(object sender, EventArgs e)
        {
            ResetAttachedPhotoToSend();
            ResetComposeTextbox();
        }

        /// <summary>
        /// The app bar is hidden while the settings popup is open, and
        /// Conversation_SettingsWindowClosedHandler shows it again. Init runs before the close
        /// handler is subscribed.
        /// </summary>
        void appBarIconSettings_Click(object sender, EventArgs e)
        {
            btnDummyFocusBottom.Focus();

            ApplicationBar.IsVisible    = false;
            if (_popup == null)
                _popup                  = new Popup();
            
            _popup.Child                = new PerMessageSettings();
            ((PerMessageSettings) _popup.Child).Init();
            ((PerMessageSettings) _popup.Child).SettingsWindowClosedHandler    += new PerMessageSettings.SettingsWindowClosed(Conversation_SettingsWindowClosedHandler);
            _popup.IsOpen               = true;
        }

        /// <summary>
        /// Unsubscribes through _popup.Child, so the popup must still hold the same
        /// PerMessageSettings instance when this runs.
        /// </summary>
        void Conversation_SettingsWindowClosedHandler(AccountSettingsViewModel currentMessageSettingsModel)
        {
            _currentMessageSettingsModel = currentMessageSettingsModel;
            ((PerMessageSettings)_popup.Child).SettingsWindowClosedHandler -= new PerMessageSettings.SettingsWindowClosed(Conversation_SettingsWindowClosedHandler);
            _popup.IsOpen               = false;
            txtMessage.Focus();
            ApplicationBar.IsVisible    = true;
        }

        void _appBarAttachImage_Click(object sender, EventArgs e)
        {
            btnDummyFocusBottom.Focus();
            if (_popup == null)
                _popup                  = new Popup();

            _popup.Child                = new AttachPhotoSource();
            ((AttachPhotoSource)_popup.Child).AttachPhotoSourceSelectedHandler  += new AttachPhotoSource.AttachPhotoSourceSelected(Conversation_AttachPhotoSourceSelectedHandler);
            _popup.IsOpen               = true;

            ApplicationBar.IsVisible    = false;
        }
        
        /// <summary>
        /// Any value other than "camera" or "pictures", including null, just closes the picker and
        /// starts nothing.
        /// </summary>
        void Conversation_AttachPhotoSourceSelectedHandler(string selectedSource)
        {
            ApplicationBar.IsVisible    = true;
            btnDummyFocusBottom.Focus();
            _popup.IsOpen               = false;

            ((AttachPhotoSource)_popup.Child).AttachPhotoSourceSelectedHandler  -= new AttachPhotoSource.AttachPhotoSourceSelected(Conversation_AttachPhotoSourceSelectedHandler);

            if (!string.IsNullOrEmpty(selectedSource) && selectedSource == "camera")
                _cameraCaptureTask.Show();
            else if (!string.IsNullOrEmpty(selectedSource) && selectedSource == "pictures")
                _photoChooserTask.Show();
        }

        void _cameraCaptureTask_Completed(object sender, PhotoResult e)
        {
            ProcessChosenPhoto(e);
        }

        void _photoChooserTask_Completed(object sender, PhotoResult e)
        {
            ProcessChosenPhoto(e);
        }

        /// <summary>
        /// A non-empty photo shows the Processing photo dialog. An empty or missing stream, as when
        /// the chooser is cancelled, clears any earlier attachment.
        /// </summary>
        void ProcessChosenPhoto(PhotoResult e)
        {
            if (e.ChosenPhoto != null && e.ChosenPhoto.Length > 0)
            {
                if (_popup == null)
                    _popup                  = new Popup();

                _popup.Child                = new ModalDialogWindow();
                ((ModalDialogWindow)_popup.Child).SetModalText("Processing photo");
                _popup.IsOpen               = true;
                btnDummyFocusBottom.Focus();

                _chosenPhotoResult          = e;
                // The resize is deferred to a timer tick so this handler returns first and the
                // dispatcher can draw the Processing photo dialog before the work starts.
                _selectedPhotoProcessTimer  = new DispatcherTimer();
                _selectedPhotoProcessTimer.Interval = TimeSpan.FromMilliseconds(1);
                _selectedPhotoProcessTimer.Tick += new EventHandler(_selectedPhotoProcessTimer_Tick);
                _selectedPhotoProcessTimer.Start();
            }
            else
                ResetAttachedPhotoToSend();
        }

        void _selectedPhotoProcessTimer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer and dropping it makes the tick run once per chosen photo.
            _selectedPhotoProcessTimer.Stop();
            _selectedPhotoProcessTimer  = null;

            if (_chosenPhotoResult != null)
            {
                // The resizer is created from its type name through the IPhotoResizer interface.
                // The result comes back through ProcessPhotoCompletedHandler, not as a return
                // value.
                Type imageResizerType       = Type.GetType("WelriTor.Class_Library.Utility.PhotoResizer");
                IPhotoResizer photoResizer  = (IPhotoResizer)Activator.CreateInstance(imageResizerType);

                _composeViewModel.ResizePhoto(_chosenPhotoResult.ChosenPhoto, photoResizer);
            }
        }

        void _composeViewModel_ProcessPhotoCompletedHandler(byte[] processedImageBytes)
        {
            if (processedImageBytes != null && processedImageBytes.Length > 0)
            {
                // Base64 turns each 3 bytes into 4 characters, so a 30,000-byte JPEG is held and
                // sent as 40,000 characters.
                _sendPhotoBinaryMessage         = Convert.ToBase64String(processedImageBytes);
                _sendPhotoBinaryMimetype        = "image/jpeg";

                BitmapImage displayImage        = new BitmapImage();
                MemoryStream imageStream        = new MemoryStream(processedImageBytes);

                displayImage.SetSource(imageStream);
                imgPreviewSendPhoto.Source      = displayImage;
                imgPreviewSendPhoto.Visibility  = Visibility.Visible;
                // The preview replaces the text area, capped at 133 by 100, and the buttons are
                // enabled because a photo alone is enough to send.
                grdTextCompose.Visibility       = Visibility.Collapsed;
                grdPreviewSendPhoto.Visibility  = Visibility.Visible;
                imgPreviewSendPhoto.MaxWidth    = 133;
                imgPreviewSendPhoto.MaxHeight   = 100;
                SetAppButtonEnabledState(true);
            }
            else
                ResetAttachedPhotoToSend();

            // The Processing photo dialog closes whether or not resizing produced bytes.
            if (_popup != null)
                _popup.IsOpen                   = false;
        }

        void _attachPhotoTask_Completed(object sender, PhotoResult e)
        {

        }

        private void CreateFriend()
        {
            btnDummyFocusBottom.Focus();

            // An attached photo or real text is required. With neither, the placeholder is cleared
            // and a prompt shown instead of contacting the server.
            if (string.IsNullOrEmpty(_sendPhotoBinaryMessage) && (string.IsNullOrEmpty(txtMessage.Text) || txtMessage.Text == DEFAULT_MESSAGE))
            {
                txtMessage.Text             = "";
                txtMessage.Focus();
                txtResults.Text             = "Please compose a message to send";
            }
            else
            {
                if (_popup == null)
                    _popup                  = new Popup();

                _popup.Child                = new ModalDialogWindow();
                ((ModalDialogWindow)_popup.Child).SetModalText("Creating Friend");
                _popup.IsOpen               = true;

                BackgroundWorker bw         = new BackgroundWorker();
                bw.DoWork                   += new DoWorkEventHandler(bw_DoWorkAddFriend);
                bw.RunWorkerCompleted       += new RunWorkerCompletedEventHandler(bw_DoWorkAddFriendCompleted);
                // Passes the recipient stored by the last successful contact check.
                bw.RunWorkerAsync(_inputAccountModel);
            }
        }

        void bw_DoWorkAddFriend(object sender, DoWorkEventArgs e)
        {
            FriendAccountModel friendAccountModel       = (FriendAccountModel)e.Argument;
            e.Result                                    = Friend.CreateFriend(friendAccountModel);
        }

        /// <summary>
        /// A valid friend model means the message can go out. The move to the conversation list is
        /// skipped if back was pressed while the Creating Friend dialog showed.
        /// </summary>
        void bw_DoWorkAddFriendCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WebResponseModel response       = (WebResponseModel)e.Result;
            FriendModel friendModel       = (FriendModel)response.ResponseObject;

            if (Friend.IsValidFriendModel(friendModel))
            {
                SendMessage(friendModel);
                if (!_blnDisableGoBack)
                    NavigationService.Navigate(new Uri("/Conversations", UriKind.Relative));
            }
            else
            {
                txtResults.Text             = "There was an error sending a message to the requested friend.  Please try again later.";
            }

            if (_popup != null)
                _popup.IsOpen               = false;

            // Cleared here as well, so a back press affects only the job that was running at the
            // time.
            _blnDisableGoBack = false;
        }

        private void SendMessage(FriendModel newFriendModel)
        {
            // Re-checks the content because the text box may have changed since CreateFriend
            // checked it. An attachment is detected by its mimetype.
            if (!string.IsNullOrEmpty(_sendPhotoBinaryMimetype) || (!string.IsNullOrEmpty(txtMessage.Text) && txtMessage.Text != DEFAULT_MESSAGE))
            {
                MessageModel newMessageModel = new MessageModel();
                newMessageModel.recipient   = newFriendModel.friend;
                // Message.SendMessageCompleted finds the sent message by this id.
                newMessageModel.internal_id = Guid.NewGuid().ToString();

                // A photo takes precedence over typed text: the message text is sent empty and the
                // base64 data goes in the binary fields.
                if (string.IsNullOrEmpty(_sendPhotoBinaryMimetype))
                    newMessageModel.message = txtMessage.Text;
                else
                {
                    newMessageModel.message = "";
                    newMessageModel.binary_message = _sendPhotoBinaryMessage;
                    newMessageModel.binary_mimetype = _sendPhotoBinaryMimetype;
                    newMessageModel.binary_message_status = "Ready";
                }
                
                // Per-message settings apply to this one message and are then cleared, so the next
                // message uses the account's defaults again.
                if (_currentMessageSettingsModel != null)
                {
                    newMessageModel.time_to_live        = _currentMessageSettingsModel.ttl_setting;
                    newMessageModel.delete_on_read      = _currentMessageSettingsModel.deleteonread_setting;
                    _currentMessageSettingsModel        = null;
                }
                else
                {
                    var account = Account.GetCurrentAccount();
                    newMessageModel.time_to_live        = account.ttl_setting;
                    newMessageModel.delete_on_read      = account.deleteonread_setting;
                }

                Message.SendMessage(newMessageModel);

                ResetComposeTextbox();
            }
            else
            {
                txtMessage.Text             = "";
                txtMessage.Focus();
            }
            // Runs on both branches, so the attachment never carries over to another send.
            ResetAttachedPhotoToSend();
        }

        /// <summary>
        /// Opens the recipient-source picker in the shared popup and hides the app bar until a
        /// choice is made.
        /// </summary>
        private void imgAddNew_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            btnDummyFocusBottom.Focus();

            if (_popup == null)
                _popup                  = new Popup();

            _popup.Child                = new ComposeMessageSource();
            ((ComposeMessageSource)_popup.Child).ComposeSourceSelectedHandler  += new ComposeMessageSource.ComposeSourceSelected(Compose_ComposeSourceSelectedHandler);
            _popup.IsOpen               = true;

            ApplicationBar.IsVisible    = false;
        }

        void Compose_ComposeSourceSelectedHandler(string selectedSource)
        {
            ApplicationBar.IsVisible    = true;
            btnDummyFocusBottom.Focus();
            _popup.IsOpen               = false;

            ((ComposeMessageSource)_popup.Child).ComposeSourceSelectedHandler  -= new ComposeMessageSource.ComposeSourceSelected(Compose_ComposeSourceSelectedHandler);

            // The key "solnorenfriends" opens the friend picker page, and "contacts" opens the
            // phone chooser.
            if (!string.IsNullOrEmpty(selectedSource) && selectedSource == "solnorenfriends")
                NavigationService.Navigate(new Uri("/Messages/ComposeFriendSelect", UriKind.Relative));

            else if (!string.IsNullOrEmpty(selectedSource) && selectedSource == "contacts")
            {
                // Created once and reused, so its Completed handler is attached only once however
                // often contacts are opened.
                if (_phoneNumberChooserTask == null)
                {
                    _phoneNumberChooserTask = new PhoneNumberChooserTask();
                    _phoneNumberChooserTask.Completed += new EventHandler<PhoneNumberResult>(phoneNumberChooserTask_Completed);
                }
                _phoneNumberChooserTask.Show();
            }
        }

        /// <summary>
        /// A cancelled chooser or an empty number changes nothing. A number still invalid after
        /// cleaning is reported using the original text.
        /// </summary>
        void phoneNumberChooserTask_Completed(object sender, PhoneNumberResult e)
        {
            if (e.TaskResult == TaskResult.OK && !string.IsNullOrEmpty(e.PhoneNumber))
            {
                string cleanNumber          = PhoneHelper.GetCleanPhoneNumberString(e.PhoneNumber);
                if (PhoneHelper.IsValidPhoneNumber(cleanNumber))
                {
                    // Setting the recipient raises txtTo_TextChanged, which shows the Done button.
                    // The 5 ms timer then starts the search on a later dispatcher tick instead of
                    // inside this callback.
                    txtTo.Text              = cleanNumber;
                    _contactChosenTimer     = new DispatcherTimer();
                    _contactChosenTimer.Interval = TimeSpan.FromMilliseconds(5);
                    _contactChosenTimer.Tick += new EventHandler(_contactChosenTimer_Tick);
                    _contactChosenTimer.Start();
                }
                else
                    txtResults.Text             = string.Format("{0} was not recognized as a valid phone number.  Please enter the phone number manually, or search by username", e.PhoneNumber);
            }
        }

        /// <summary>
        /// Stops and drops the timer so the search runs once per chosen contact.
        /// </summary>
        void _contactChosenTimer_Tick(object sender, EventArgs e)
        {
            _contactChosenTimer.Stop();
            _contactChosenTimer                 = null;

            SecureConnection();
        }

        void btnToDone_Click(object sender, RoutedEventArgs e)
        {
            SecureConnection();
        }

        /// <summary>
        /// Hides the photo preview, shows the text area again and empties both photo fields. The
        /// message text and the other buttons are left unchanged.
        /// </summary>
        private void ResetAttachedPhotoToSend()
        {
            grdPreviewSendPhoto.Visibility      = Visibility.Collapsed;
            grdTextCompose.Visibility           = Visibility.Visible;
            _appBarCancelAttachment.IsEnabled   = false;
            _sendPhotoBinaryMessage             = string.Empty;
            _sendPhotoBinaryMimetype            = string.Empty;

            if (txtMessage.Text == "" || txtMessage.Text == DEFAULT_MESSAGE)
                _appBarCancelAttachment.IsEnabled = false;
        }

        /// <summary>
        /// Writing the placeholder also raises txtMessage_TextChanged, which disables the buttons
        /// as well; the explicit call below sets the same state.
        /// </summary>
        private void ResetComposeTextbox()
        {
            txtMessage.Text                     = DEFAULT_MESSAGE;
            btnDummyFocusBottom.Focus();
            SetAppButtonEnabledState(false);
        }

        /// <summary>
        /// The four buttons always switch together; only the attach button is ever enabled on its
        /// own, by the contact check.
        /// </summary>
        private void SetAppButtonEnabledState(bool blnIsEnabled)
        {
            _appBarCancelAttachment.IsEnabled   = blnIsEnabled;
            _appBarIconSendMessage.IsEnabled    = blnIsEnabled;
            _appBarIconSettings.IsEnabled       = blnIsEnabled;
            _appBarAttachImage.IsEnabled        = blnIsEnabled;
        }
    }
}
