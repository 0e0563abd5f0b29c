/*
 * Runs the screen for one conversation with a friend. It reads a friend key from the query string
 * and hands it to the ConversationViewModel bound to LayoutRoot. From there the user can compose
 * text, attach one photo, change per-message settings, send, press and hold to view received
 * photos, and delete the whole conversation. A single shared Popup hosts whichever modal is
 * active, and the back key closes that popup instead of leaving the page. A chosen photo goes from
 * the camera or picker task through a one-shot timer into the view model's resize and returns as
 * base64 held in two fields until it is sent or cancelled. Handlers are attached in OnNavigatedTo
 * and detached in OnNavigatedFrom, which also disposes the view model.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using WelriTor.Controls.Messages;
using WelriTor.Controls.Navigation;
using WelriTor.Controls.Utility;
using SolnoRen.BOL.Interfaces;
using SolnoRen.BOL.Messages;
using SolnoRen.Models;
using SolnoRen.Models.Messages;
using SolnoRen.Models.User;
using SolnoRen.ViewModels.DataContracts;
using SolnoRen.ViewModels.Messages;
using WelriTor.Class_Library.Utility;
using Microsoft.Phone.Shell;
using System.Windows.Threading;
using System.Windows.Media.Imaging;

namespace WelriTor.Pages.Views.Messages
{
    public partial class Conversation : PhoneApplicationPage
    {
        /// <summary>
        /// Placeholder shown in the compose box. Every emptiness check compares against it, so a
        /// message typed as exactly this text counts as no text.
        /// </summary>
        private const string DEFAULT_MESSAGE = "type a message";

        private ConversationViewModel _conversationViewModel;
        private Popup _popup;
        /// <summary>
        /// Set by the back key when it closes a modal that is not settings or the photo-source
        /// picker. DeleteMessagesCompleted then skips its navigation to the conversation list, and
        /// clears the flag again.
        /// </summary>
        private bool _blnDisableGoBack = false;
        private string _friendKey = string.Empty;
        private Grid _selectedShowPhotoGrid = null;
        private ConversationMessageViewModel _selectedAttachmentMessage = null;
        /// <summary>
        /// Scroll position saved when a photo is shown full size. HidePhoto restores it only when
        /// it is greater than zero, then resets it to 0.
        /// </summary>
        protected double _currentScrollVerticalOffset = 0;
        /// <summary>
        /// One-shot 150 ms timer started on press. If the finger lifts first, HidePhoto stops it
        /// and clears the selection, so only a press and hold opens the photo.
        /// </summary>
        private DispatcherTimer _selectedShowPhotoTapAndHoldTimer = null;
        private DispatcherTimer _selectedPhotoProcessTimer;
        private DispatcherTimer _selectedAttachmentExpirationTimer;
        private DispatcherTimer _deleteErrorTimer;
        /// <summary>
        /// Holds the task result until the process timer ticks, because the tick handler receives
        /// no photo of its own.
        /// </summary>
        private PhotoResult _chosenPhotoResult;
        /// <summary>
        /// These two fields belong to this page, so a photo attached and not sent does not reach
        /// a later conversation page. An empty mimetype means no photo is attached.
        /// </summary>
        private string _sendPhotoBinaryMessage;
        private string _sendPhotoBinaryMimetype;
        private CameraCaptureTask _cameraCaptureTask;
        private PhotoChooserTask _photoChooserTask;
        private ApplicationBarIconButton _appBarCancelAttachment;
        private ApplicationBarIconButton _appBarIconSendMessage;
        private ApplicationBarIconButton _appBarIconSettings;
        private ApplicationBarIconButton _appBarIconAttachment;

        /// <summary>
        /// Guards the one-time application bar setup and initial placeholder, since the same page
        /// instance can be navigated to again, for example after returning from a camera or picker
        /// task.
        /// </summary>
        bool _blnPageLoaded = false;
        /// <summary>
        /// Makes LoadMessages run once per page instance even if the list's Loaded event fires
        /// again.
        /// </summary>
        bool _blnListLoaded = false;

        public Conversation()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Without a friend_key the page has no conversation to show, so the else branch sends
            // the user to the conversation list.
            if (NavigationContext.QueryString.TryGetValue("friend_key", out _friendKey))
            {
                _conversationViewModel = (ConversationViewModel)LayoutRoot.DataContext;
                // Init runs on every arrival because OnNavigatedFrom disposes this same view model
                // object.
                _conversationViewModel.Init(_friendKey);
                _conversationViewModel.DownloadPhotoCompletedHandler += _conversationViewModel_DownloadPhotoCompletedHandler;
                _conversationViewModel.ProcessPhotoCompletedHandler += _conversationViewModel_ProcessPhotoCompletedHandler;
                _conversationViewModel.MessageAddedHandler += _conversationViewModel_MessageAddedHandler;
                PageModel pageModel = new PageModel()
                {
                    PageTitle = _conversationViewModel.FriendAlias
                };

                myPageHeader.DataContext = pageModel;
                // The bubble tail is positioned from the textbox's current height; see
                // SetTxtMessageTailMargin.
                SetTxtMessageTailMargin();

                // OnNavigatedFrom drops both tasks, so they are rebuilt and their Completed
                // handlers re-attached on each arrival; both handlers lead to ProcessChosenPhoto.
                _cameraCaptureTask = new CameraCaptureTask();
                _cameraCaptureTask.Completed += _cameraCaptureTask_Completed;
                _photoChooserTask = new PhotoChooserTask();
                _photoChooserTask.Completed += _photoChooserTask_Completed;
                txtMessage.MouseLeftButtonDown += new MouseButtonEventHandler(txtMessage_MouseLeftButtonDown);
                txtMessage.SizeChanged += new SizeChangedEventHandler(txtMessage_SizeChanged);
                txtMessage.TextChanged += new TextChangedEventHandler(txtMessage_TextChanged);
                this.BackKeyPress += new EventHandler<CancelEventArgs>(Conversation_BackKeyPress);
                lbMessages.Loaded += new RoutedEventHandler(lbMessages_Loaded);

                // First arrival builds the app bar and the popup and shows the placeholder.
                // OnNavigatedFrom always nulls _popup, so later arrivals take the else branch and
                // only rebuild the popup.
                if (!_blnPageLoaded)
                {
                    _blnPageLoaded = true;
                    SetupApplicationBar();
                    _popup = new Popup();
                    txtMessage.Text = DEFAULT_MESSAGE;
                    txtMessage.Focus();
                }
                else if (_popup == null)
                {
                    _popup = new Popup();
                }
            }
            else
            {
                // Fallback route when the page is opened without a friend key.
                NavigationService.Navigate(new Uri("/Conversations", UriKind.Relative));
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Closes any open modal so it does not stay over the next page; OnNavigatedTo creates
            // a fresh popup on return.
            if (_popup != null)
            {
                _popup.IsOpen = false;
                _popup = null;
            }

            // Just in case ...
            txtMessage.MouseLeftButtonDown -= new MouseButtonEventHandler(txtMessage_MouseLeftButtonDown);
            txtMessage.SizeChanged -= new SizeChangedEventHandler(txtMessage_SizeChanged);
            txtMessage.TextChanged -= new TextChangedEventHandler(txtMessage_TextChanged);
            this.BackKeyPress -= new EventHandler<CancelEventArgs>(Conversation_BackKeyPress);
            lbMessages.Loaded -= new RoutedEventHandler(lbMessages_Loaded);

            _cameraCaptureTask = null;
            _photoChooserTask = null;

            // Detaching before Dispose keeps view model callbacks from reaching this page after it
            // is left.
            if (_conversationViewModel != null)
            {
                _conversationViewModel.DownloadPhotoCompletedHandler -= _conversationViewModel_DownloadPhotoCompletedHandler;
                _conversationViewModel.ProcessPhotoCompletedHandler -= _conversationViewModel_ProcessPhotoCompletedHandler;
                _conversationViewModel.MessageAddedHandler -= _conversationViewModel_MessageAddedHandler;
                _conversationViewModel.Dispose();
            }
        }

        #region BackKeyPress Eventhandler

        /// <summary>
        /// Cancels back navigation whenever the shared popup is open, so the first back press only
        /// deals with the popup. The action depends on its child: the settings control may keep
        /// itself open, the photo-source picker also discards any pending photo, and any other
        /// dialog sets _blnDisableGoBack.
        /// </summary>
        private void Conversation_BackKeyPress(object sender, CancelEventArgs e)
        {
            // Check for open popup and close it instead of leaving page on back key press
            if (_popup != null && _popup.IsOpen)
            {
                // Cancel the event, don't automatically GoBack once this method completes
                e.Cancel = true;
                bool blnClosePopup = true;
                // A true return from HandleBackKeyPress means the settings control consumed the
                // key, so the popup stays open; false closes it and returns focus to the compose
                // box.
                if (_popup.Child != null && _popup.Child is PerMessageSettings)
                {
                    // Another control is open for the popup, the control must determine disposition of event
                    if (((PerMessageSettings)_popup.Child).HandleBackKeyPress())
                    {
                        blnClosePopup = false;
                    }
                    else
                    {
                        txtMessage.Focus();
                    }
                }
                else if (_popup.Child != null && _popup.Child is AttachPhotoSource)
                {
                    // Backing out of the source picker discards any photo pending for this message
                    // and restores the text compose area.
                    ResetAttachedPhotoToSend();
                }
                else
                {
                    // Only progress and error dialogs reach here. During a delete, this flag keeps
                    // the page from switching to the list when the delete finishes.
                    _blnDisableGoBack = true;
                }

                if (blnClosePopup)
                {
                    _popup.IsOpen = false;
                    // Settings and photo-source popups hide the app bar when opened, so it is
                    // shown again whenever the popup closes.
                    ApplicationBar.IsVisible = true;
                }
            }

        }

        #endregion

        #region Message Compose TextBox Events

        private void txtMessage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clear the default text if the textbox hasn't been changed
            if (txtMessage.Text == DEFAULT_MESSAGE)
            {
                txtMessage.Text = String.Empty;
            }
        }

        private void txtMessage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetTxtMessageTailMargin();
        }

        private void txtMessage_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Send, settings and cancel are enabled once real text exists. With the box empty or
            // showing the placeholder, they are disabled only if no photo is attached, because an
            // attached photo can be sent without text.
            if (txtMessage.Text.Length > 0 && txtMessage.Text != DEFAULT_MESSAGE)
            {
                SetAppButtonEnabledState(true);
            }
            else
            {
                if (string.IsNullOrEmpty(_sendPhotoBinaryMessage))
                {
                    SetAppButtonEnabledState(false);
                }
            }
        }

        private void SetTxtMessageTailMargin()
        {
            // Places the tail just above the textbox's bottom edge: an ActualHeight of 72 gives a
            // top margin of 60, with a fixed right margin of 25.
            double marginTop = txtMessage.ActualHeight - 12;

            txtMessageTail.Margin = new Thickness(0, marginTop, 25, 0);
        }

        #endregion

        #region Application Bar Methods

        /// <summary>
        /// Builds four buttons: send, settings, add photo and cancel. The send, settings and cancel
        /// buttons are created disabled and are later toggled together by SetAppButtonEnabledState.
        /// The delete item sits in the overflow menu.
        /// </summary>
        protected void SetupApplicationBar()
        {
            this.ApplicationBar = new Microsoft.Phone.Shell.ApplicationBar();
            this.ApplicationBar.IsMenuEnabled = true;
            this.ApplicationBar.IsVisible = true;
            this.ApplicationBar.Opacity = 1;

            _appBarIconSendMessage = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.send.rest.png", UriKind.Relative));
            _appBarIconSendMessage.Text = "send";
            _appBarIconSendMessage.Click += new System.EventHandler(this.appBarIconSendMessage_Click);
            _appBarIconSendMessage.IsEnabled = false;
            this.ApplicationBar.Buttons.Add(_appBarIconSendMessage);

            _appBarIconSettings = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.feature.settings.rest.png", UriKind.Relative));
            _appBarIconSettings.Text = "settings";
            _appBarIconSettings.Click += new System.EventHandler(this.appBarIconSettings_Click);
            _appBarIconSettings.IsEnabled = false;
            this.ApplicationBar.Buttons.Add(_appBarIconSettings);

            // The add photo button is left enabled and is never toggled by
            // SetAppButtonEnabledState.
            _appBarIconAttachment = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.feature.camera.rest.png", UriKind.Relative));
            _appBarIconAttachment.Text = "add photo";
            _appBarIconAttachment.Click += new System.EventHandler(this.appBarIconAttachment_Click);
            this.ApplicationBar.Buttons.Add(_appBarIconAttachment);

            _appBarCancelAttachment = new Microsoft.Phone.Shell.ApplicationBarIconButton(new Uri("/Images/Icons/Dark/appbar.cancel.rest.png", UriKind.Relative));
            _appBarCancelAttachment.Text = "cancel";
            _appBarCancelAttachment.Click += new System.EventHandler(this.appBarCancelAttachment_Click);
            _appBarCancelAttachment.IsEnabled = false;
            this.ApplicationBar.Buttons.Add(_appBarCancelAttachment);

            ApplicationBarMenuItem deleteConversationAppMenu = new ApplicationBarMenuItem("delete conversation");
            deleteConversationAppMenu.Click += new System.EventHandler(appBarDeleteConversation_Click);
            this.ApplicationBar.MenuItems.Add(deleteConversationAppMenu);
        }

        private void appBarDeleteConversation_Click(object sender, EventArgs e)
        {
            // Nothing is deleted unless the user confirms with OK; the popup shows a progress
            // dialog while the background worker runs.
            MessageBoxResult result = MessageBox.Show(
                "All messages with this friend will be deleted from local storage.",
                "Are you sure that you want to delete this conversation?",
                MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                _popup.Child = new ModalDialogWindow();
                ((ModalDialogWindow)_popup.Child).SetModalText("Deleting conversation");
                _popup.IsOpen = true;
                // Only a back press during this delete may keep the page here.
                _blnDisableGoBack = false;

                // Run a background worker thread to delete server messages with friend
                BackgroundWorker bw = new BackgroundWorker();
                // The friend key is passed as the worker argument, so the background thread never
                // reads page fields.
                bw.DoWork += new DoWorkEventHandler(DeleteMessagesWorker);
                bw.RunWorkerAsync(_friendKey);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DeleteMessagesCompleted);
            }
        }

        private void DeleteMessagesWorker(object sender, DoWorkEventArgs e)
        {
            // Runs on a background thread; the bool result reports whether the server-side delete
            // succeeded.
            string friendKey = (string)e.Argument;
            e.Result = SolnoRen.BOL.Messages.Message.DeleteAllServerMessagesForFriend(friendKey);
        }

        private void DeleteMessagesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Result is a bool only when DeleteMessagesWorker finished without throwing; a
            // worker that threw counts as a failed delete.
            bool messagesDeleted = e.Error == null && (bool)e.Result;

            if (_popup != null)
            {
                _popup.IsOpen = false;
            }

            // On success the page normally returns to the conversation list, unless a back press
            // during the delete asked it to stay.
            if (messagesDeleted)
            {
                if (!_blnDisableGoBack)
                {
                    NavigationService.Navigate(new Uri("/Conversations", UriKind.Relative));
                }
            }
            else
            {
                ShowDeleteError();
            }
            // Cleared in both outcomes so a later delete starts without a leftover request to
            // stay.
            _blnDisableGoBack = false;
        }

        private void ShowDeleteError()
        {
            _popup.Child = new ModalDialogWindow();
            ((ModalDialogWindow)_popup.Child).SetModalText("Error deleting conversation");
            _popup.IsOpen = true;

            // A timer closes the error after 3 seconds, so the UI thread renders it meanwhile.
            _deleteErrorTimer = new DispatcherTimer();
            _deleteErrorTimer.Interval = TimeSpan.FromSeconds(3);
            _deleteErrorTimer.Tick += new EventHandler(_deleteErrorTimer_Tick);
            _deleteErrorTimer.Start();
        }

        /// <summary>
        /// One-shot tick: it stops and drops the timer, then closes the error dialog.
        /// </summary>
        void _deleteErrorTimer_Tick(object sender, EventArgs e)
        {
            _deleteErrorTimer.Stop();
            _deleteErrorTimer = null;

            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
        }

        private void appBarIconSendMessage_Click(object sender, EventArgs e)
        {
            SendMessage();
        }

        /// <summary>
        /// Cancel discards everything prepared for the next send: the attached photo, the typed
        /// text and any per-message settings chosen in the settings popup.
        /// </summary>
        private void appBarCancelAttachment_Click(object sender, EventArgs e)
        {
            ResetAttachedPhotoToSend();
            ResetComposeTextbox();
            _conversationViewModel.MessageToSendSettings = null;
        }

        /// <summary>
        /// Focus moves to a dummy button so the soft keyboard closes, and the settings control
        /// fills the shared popup while the app bar is hidden. Closing it calls
        /// Conversation_SettingsWindowClosedHandler.
        /// </summary>
        void appBarIconSettings_Click(object sender, EventArgs e)
        {
            // Pull focus off the textbox
            btnDummyFocusBottom.Focus();

            // Hide the app bar
            this.ApplicationBar.IsVisible = false;

            // Create our control and hook up to the settings window closed event
            _popup.Child = new PerMessageSettings();
            ((PerMessageSettings)_popup.Child).Init();
            ((PerMessageSettings)_popup.Child).SettingsWindowClosedHandler += this.Conversation_SettingsWindowClosedHandler;
            _popup.IsOpen = true;
        }

        /// <summary>
        /// The chosen settings are kept on the view model and apply to the next message sent; the
        /// handler unhooks itself so a later settings popup starts with a single subscriber.
        /// </summary>
        void Conversation_SettingsWindowClosedHandler(AccountSettingsViewModel currentMessageSettingsModel)
        {
            _conversationViewModel.MessageToSendSettings = currentMessageSettingsModel;

            // Unhook our event for the control
            ((PerMessageSettings)_popup.Child).SettingsWindowClosedHandler -= this.Conversation_SettingsWindowClosedHandler;

            // Hide our control, reset the cursor
            _popup.IsOpen = false;
            txtMessage.Focus();
            this.ApplicationBar.IsVisible = true;
        }

        #endregion

        #region MessageAdded EventHandler

        /// <summary>
        /// Each message added by the view model scrolls the list so the newest message is visible.
        /// </summary>
        void _conversationViewModel_MessageAddedHandler()
        {
            ScrollToLastMessage();
        }

        #endregion

        #region Messages Listbox Events

        private void lbMessages_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_blnListLoaded)
            {
                // Messages load only after the list exists, so MessageAddedHandler can scroll a
                // laid-out list.
                _conversationViewModel.LoadMessages();
                _blnListLoaded = true;
            }
        }

        #endregion

        #region Send Message Methods

        /// <summary>
        /// Builds MessageToSend from either the typed text or the attached photo, never both. An
        /// attached photo wins and the text is sent as an empty string. With neither present, it
        /// clears the box and returns without sending.
        /// </summary>
        private void SendMessage()
        {
            // Validate we have some content to send
            if (string.IsNullOrEmpty(txtMessage.Text) || (txtMessage.Text == DEFAULT_MESSAGE))
            {
                // Empty or placeholder text is still sendable when a photo mimetype is set;
                // otherwise the compose state is reset and nothing is sent.
                if (string.IsNullOrEmpty(_sendPhotoBinaryMimetype))
                {
                    txtMessage.Text = "";
                    txtMessage.Focus();
                    ResetAttachedPhotoToSend();
                    return;
                }
            }

            // A new message object per send keeps the previous send's text or photo from leaking
            // into this one.
            _conversationViewModel.MessageToSend = new ConversationMessageViewModel();
            if (string.IsNullOrEmpty(_sendPhotoBinaryMimetype))
            {
                _conversationViewModel.MessageToSend.message = txtMessage.Text;
            }
            else
            {
                _conversationViewModel.MessageToSend.message = "";
                _conversationViewModel.MessageToSend.binary_message = _sendPhotoBinaryMessage;
                _conversationViewModel.MessageToSend.binary_mimetype = _sendPhotoBinaryMimetype;
            }

            // The compose box can be reset before sending because MessageToSend already holds its
            // own copy of the text.
            ResetComposeTextbox();
            _conversationViewModel.SendMessage();

            // Clearing the photo fields after the send makes an empty mimetype mean "no photo
            // attached" again.
            ResetAttachedPhotoToSend();
        }

        #endregion

        #region Attach Photo Actions

        /// <summary>
        /// Opens the camera-or-pictures picker in the shared popup and hides the app bar. The
        /// choice comes back through Conversation_AttachPhotoSourceSelectedHandler.
        /// </summary>
        private void appBarIconAttachment_Click(object sender, EventArgs e)
        {
            // Pull focus off the text
            btnDummyFocusBottom.Focus();

            if (_popup == null)
            {
                _popup = new Popup();
            }
            _popup.Child = new AttachPhotoSource();
            ((AttachPhotoSource)_popup.Child).AttachPhotoSourceSelectedHandler += this.Conversation_AttachPhotoSourceSelectedHandler;
            _popup.IsOpen = true;

            // Hide the appbar
            ApplicationBar.IsVisible = false;
        }

        /// <summary>
        /// Closes the picker and unhooks from it, then launches the matching task. Only "camera"
        /// and "pictures" start a task; any other value, including null, just closes the picker.
        /// </summary>
        void Conversation_AttachPhotoSourceSelectedHandler(string selectedSource)
        {
            // Show the appbar
            ApplicationBar.IsVisible = true;

            // Pull focus off the text
            btnDummyFocusBottom.Focus();
            _popup.IsOpen = false;
            ((AttachPhotoSource)_popup.Child).AttachPhotoSourceSelectedHandler -= this.Conversation_AttachPhotoSourceSelectedHandler;

            if (!string.IsNullOrEmpty(selectedSource) && selectedSource == "camera")
            {
                _cameraCaptureTask.Show();
            }
            else if (!string.IsNullOrEmpty(selectedSource) && selectedSource == "pictures")
            {
                _photoChooserTask.Show();
            }
        }

        private void _cameraCaptureTask_Completed(object sender, PhotoResult e)
        {
            ProcessChosenPhoto(e);
        }

        private void _photoChooserTask_Completed(object sender, PhotoResult e)
        {
            ProcessChosenPhoto(e);
        }

        /// <summary>
        /// A photo with data shows a "Processing photo" dialog, then defers the resize to a 1 ms
        /// timer. A null or empty ChosenPhoto, as when the user backs out of the task, clears any
        /// pending attachment instead.
        /// </summary>
        private void ProcessChosenPhoto(PhotoResult e)
        {
            if ((e.ChosenPhoto != null) && (e.ChosenPhoto.Length > 0))
            {
                if (_popup == null)
                {
                    _popup = new Popup();
                }
                _popup.Child = new ModalDialogWindow();
                ((ModalDialogWindow)_popup.Child).SetModalText("Processing photo");
                _popup.IsOpen = true;

                // Pull focus off the text
                btnDummyFocusBottom.Focus();

                // Kept in a field because the timer tick is where ChosenPhoto is finally read.
                _chosenPhotoResult = e;

                _selectedPhotoProcessTimer = new DispatcherTimer();
                _selectedPhotoProcessTimer.Interval = TimeSpan.FromMilliseconds(1);
                _selectedPhotoProcessTimer.Tick += new EventHandler(_selectedPhotoProcessTimer_Tick);
                _selectedPhotoProcessTimer.Start();
            }
            else
            {
                ResetAttachedPhotoToSend();
            }
        }

        //This event is necessary to run the photo processing thread in a different context so
        //the wait cursor will show while the user is waiting for the a picture to be taken
        void _selectedPhotoProcessTimer_Tick(object sender, EventArgs e)
        {
            // Stopping and dropping the timer makes this a one-shot deferral.
            _selectedPhotoProcessTimer.Stop();
            _selectedPhotoProcessTimer = null;

            if (_chosenPhotoResult != null)
            {
                // The resizer is created from a fully qualified type name at run time, so renaming
                // or moving that class means updating this string. The resized bytes come back
                // through ProcessPhotoCompletedHandler.
                IPhotoResizer photoResizer = (IPhotoResizer)Activator.CreateInstance(Type.GetType("WelriTor.Class_Library.Utility.PhotoResizer"));
                _conversationViewModel.ResizePhoto(_chosenPhotoResult.ChosenPhoto,photoResizer);
            }
        }

        /// <summary>
        /// Accepts non-empty bytes as the pending attachment: it stores them as base64, shows a
        /// small preview in place of the compose box and enables send and cancel. Null or empty
        /// bytes clear the attachment. The processing dialog closes in both cases.
        /// </summary>
        void _conversationViewModel_ProcessPhotoCompletedHandler(byte[] processedImageBytes)
        {
            if ((processedImageBytes != null) && (processedImageBytes.Length > 0))
            {
                // Save the processed image
                _sendPhotoBinaryMessage = Convert.ToBase64String(processedImageBytes);
                // A non-empty mimetype is what SendMessage checks to decide a photo is attached.
                _sendPhotoBinaryMimetype = "image/jpeg";

                // Convert back into an image so it can be displayed
                BitmapImage imageSource = new BitmapImage();
                MemoryStream ms = new MemoryStream(processedImageBytes);
                imageSource.SetSource(ms);
                imgPreviewSendPhoto.Source = imageSource;
                imgPreviewSendPhoto.Visibility = Visibility.Visible;

                // Hide the message compose grid, show the photo preview
                grdTextCompose.Visibility = Visibility.Collapsed;
                grdPreviewSendPhoto.Visibility = Visibility.Visible;

                // Set height/width to fit preview box
                imgPreviewSendPhoto.MaxWidth = 133;
                // These bounds keep the preview inside a 133 by 100 box whatever the photo's size.
                imgPreviewSendPhoto.MaxHeight = 100;

                // Enable the send/cancel buttons
                SetAppButtonEnabledState(true);
            }
            else
            {
                ResetAttachedPhotoToSend();
            }

            // Closes the "Processing photo" dialog opened by ProcessChosenPhoto.
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
        }

        #endregion

        #region Show Photo Methods

        /// <summary>
        /// Scrolls to the bottom of the list and then swaps the progress bar for the list. That
        /// swap also happens when there are no messages, so an empty conversation still leaves the
        /// loading state.
        /// </summary>
        private void ScrollToLastMessage()
        {
            if (lbMessages.Items.Count > 0)
            {
                // UpdateLayout gives ActualHeight its measured value, so the scroll target covers
                // newly added items.
                lbMessages.UpdateLayout();
                double verticalOffset = lbMessages.ActualHeight;
                // The scroll offset is set to the list's full height, which is at least as far as
                // its bottom.
                svMessages.ScrollToVerticalOffset(verticalOffset);
            }
            pbConversation.Visibility = Visibility.Collapsed;
            lbMessages.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Finds the message grid that was pressed: either the grid itself or the Grid parent of a
        /// tapped Image or TextBlock. It reads the grid's DataContext as the message, then starts
        /// the tap-and-hold timer. Presses on other elements leave nothing selected.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _selectedShowPhotoGrid = null;
            if (e.OriginalSource is Grid)
            {
                _selectedShowPhotoGrid = (Grid)e.OriginalSource;
            }
            else if (e.OriginalSource is Image)
            {
                // Assumes the image sits directly inside the message's Grid; any other parent
                // makes this cast throw.
                _selectedShowPhotoGrid = (Grid)((Image)((Image)e.OriginalSource)).Parent;
            }
            else if (e.OriginalSource is TextBlock)
            {
                _selectedShowPhotoGrid = (Grid)((TextBlock)e.OriginalSource).Parent;
            }

            if (_selectedShowPhotoGrid != null)
            {
                _selectedAttachmentMessage = (ConversationMessageViewModel)_selectedShowPhotoGrid.DataContext;

                _selectedShowPhotoTapAndHoldTimer = new DispatcherTimer();
                _selectedShowPhotoTapAndHoldTimer.Interval = TimeSpan.FromMilliseconds(150);
                _selectedShowPhotoTapAndHoldTimer.Tick += new EventHandler(_selectedShowPhotoTapAndHoldTimer_Tick);
                _selectedShowPhotoTapAndHoldTimer.Start();
            }
        }

        /// <summary>
        /// Fires once after 150 ms of holding. The photo opens only if the press is still selected,
        /// because lifting the finger runs HidePhoto, which clears both fields.
        /// </summary>
        private void _selectedShowPhotoTapAndHoldTimer_Tick(object sender, EventArgs e)
        {
            if ((_selectedShowPhotoGrid != null) && (_selectedAttachmentMessage != null))
            {
                ShowPhoto();
            }

            // Clean up tap and hold timer
            if (_selectedShowPhotoTapAndHoldTimer != null)
            {
                _selectedShowPhotoTapAndHoldTimer.Stop();
                _selectedShowPhotoTapAndHoldTimer = null;
            }
        }

        /// <summary>
        /// Lifting the finger always hides any open photo and cancels a pending tap-and-hold.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            HidePhoto();
        }

        /// <summary>
        /// Returns true only when an image was decoded and displayed. It requires a saved message
        /// (id above 0) whose attachment status is set and not "Expired", and a successful mouse
        /// capture on the grid. If the attachment is not yet available, it shows a "Downloading
        /// photo" dialog instead.
        /// </summary>
        protected bool ShowPhoto()
        {
            bool photoFound = false;

            // Clears a rotation left by an earlier landscape photo before the next one is shown.
            imgDisplayPhoto.RenderTransform = null;
            if ((_selectedAttachmentMessage != null) && (_selectedAttachmentMessage.id > 0))
            {
                if (!string.IsNullOrEmpty(_selectedAttachmentMessage.binary_message_status) && _selectedAttachmentMessage.binary_message_status != "Expired")
                {
                    // Capturing the mouse keeps the release event on this grid even if the finger
                    // slides off it, so Grid_MouseLeftButtonUp still hides the photo.
                    if (_selectedShowPhotoGrid.CaptureMouse())
                    {
                        btnDummyFocusBottom.Focus();

                        // ViewPhoto fills CurrentAttachment. The image is shown only when that
                        // attachment is marked ready and carries base64 data.
                        _conversationViewModel.ViewPhoto(_selectedAttachmentMessage);
                        if (_conversationViewModel.CurrentAttachment != null && _conversationViewModel.CurrentAttachment.is_attachment_ready && !String.IsNullOrEmpty(_conversationViewModel.CurrentAttachment.binary_message))
                        {
                            borderPic.Visibility = Visibility.Visible;
                            BitmapImage imageSource;
                            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(_conversationViewModel.CurrentAttachment.binary_message)))
                            {
                                imageSource = new BitmapImage();
                                imageSource.SetSource(ms);
                            }

                            photoFound = true;
                            DisplaySelectedImage(imageSource);
                        }
                        else
                        {
                            // The dialog stays up until DownloadPhotoCompletedHandler closes it;
                            // the photo does not open by itself, so the user presses again to view
                            // it.
                            _popup.Child = new ModalDialogWindow();
                            ((ModalDialogWindow)_popup.Child).SetModalText("Downloading photo");
                            _popup.IsOpen = true;
                        }
                    }
                }
            }

            return photoFound;
        }

        /// <summary>
        /// Only closes the "Downloading photo" dialog; the message id it receives is not used here.
        /// </summary>
        void _conversationViewModel_DownloadPhotoCompletedHandler(MessageIdModel messageIdModel)
        {
            if ((_popup != null) && (_popup.IsOpen))
            {
                _popup.IsOpen = false;
            }
        }

        void borderPic_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Leaving the enlarged picture counts as releasing it, so the photo closes.
        /// </summary>
        void borderPic_MouseLeave(object sender, MouseEventArgs e)
        {
            HidePhoto();
        }

        private void LayoutRoot_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// A pointer leaving the page also closes any enlarged photo.
        /// </summary>
        private void LayoutRoot_MouseLeave(object sender, MouseEventArgs e)
        {
            HidePhoto();
        }

        /// <summary>
        /// Undoes everything ShowPhoto and DisplaySelectedImage set up. It restores the saved
        /// scroll position, hides the picture, releases mouse capture, clears the selection and
        /// stops both the expiration and tap-and-hold timers. It is safe to call when nothing is
        /// shown.
        /// </summary>
        protected void HidePhoto()
        {
            if (_currentScrollVerticalOffset > 0)
            {
                svMessages.ScrollToVerticalOffset(_currentScrollVerticalOffset);
            }
            _currentScrollVerticalOffset = 0;

            borderPic.Visibility = Visibility.Collapsed;

            // When deleting an entry, often the last delete attempt will call HidePhoto
            // when _selectedShowPhotoGrid is null and will throw a failure.
            // To enable user to complete deleting list entries, wrap this in a try catch
            //  block so any exception will be completely ignored and not prevent use of app
            try
            {
                if (_selectedShowPhotoGrid != null)
                {
                    _selectedShowPhotoGrid.ReleaseMouseCapture();
                    _selectedShowPhotoGrid = null;
                    _selectedAttachmentMessage = null;
                }

                // Clean up expiration timer
                if (_selectedAttachmentExpirationTimer != null)
                {
                    _selectedAttachmentExpirationTimer.Stop();
                    _selectedAttachmentExpirationTimer = null;
                }

                // Clean up tap and hold timer
                if (_selectedShowPhotoTapAndHoldTimer != null)
                {
                    _selectedShowPhotoTapAndHoldTimer.Stop();
                    _selectedShowPhotoTapAndHoldTimer = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the image, saves the current scroll position for HidePhoto and turns landscape
        /// photos upright. It then starts a one-second expiration check; a null image just hides
        /// the viewer.
        /// </summary>
        private void DisplaySelectedImage(BitmapImage imageSource)
        {
            if (imageSource != null)
            {
                imgDisplayPhoto.Source = imageSource;

                _currentScrollVerticalOffset = svMessages.VerticalOffset;

                if (imageSource.PixelWidth > imageSource.PixelHeight)
                {
                    // Height of the landscape image when scaled to the control's width. An 800x600
                    // photo in a 480-wide control gives 480*600/800 = 360, so it rotates 90
                    // degrees about (240, 180).
                    double fHeight = imgDisplayPhoto.ActualWidth * Convert.ToDouble(imageSource.PixelHeight) / Convert.ToDouble(imageSource.PixelWidth);

                    RotateTransform transform = new RotateTransform();
                    transform.Angle = 90;
                    transform.CenterX = imgDisplayPhoto.ActualWidth / 2;
                    transform.CenterY = fHeight / 2;
                    imgDisplayPhoto.RenderTransform = transform;
                }

                // Repeats every second while the photo is open, so an attachment that expires
                // during viewing is closed within about a second.
                _selectedAttachmentExpirationTimer = new DispatcherTimer();
                _selectedAttachmentExpirationTimer.Interval = TimeSpan.FromSeconds(1);
                _selectedAttachmentExpirationTimer.Tick += new EventHandler(_selectedAttachmentExpirationTimer_Tick);
                _selectedAttachmentExpirationTimer.Start();
            }
            else
            {
                HidePhoto();
            }
        }

        /// <summary>
        /// Reads the selected message on each tick; HidePhoto stops this timer in the same call
        /// that clears that message.
        /// </summary>
        private void _selectedAttachmentExpirationTimer_Tick(object sender, EventArgs e)
        {
            if (_selectedAttachmentMessage.HasExpired())
            {
                HidePhoto();
            }
        }

        #endregion

        #region Compose Message Methods

        /// <summary>
        /// Restores the text compose area and clears both photo fields. An empty mimetype then
        /// means no photo for SendMessage and the TextChanged checks. The cancel button is disabled
        /// here regardless of the text.
        /// </summary>
        private void ResetAttachedPhotoToSend()
        {
            grdPreviewSendPhoto.Visibility = Visibility.Collapsed;
            grdTextCompose.Visibility = Visibility.Visible;

            _appBarCancelAttachment.IsEnabled = false;

            _sendPhotoBinaryMessage = string.Empty;
            _sendPhotoBinaryMimetype = string.Empty;

            // Default the cancel button to disabled if the text compose is also empty
            if (txtMessage.Text == "" || txtMessage.Text == DEFAULT_MESSAGE)
            {
                _appBarCancelAttachment.IsEnabled = false;
            }
        }

        /// <summary>
        /// Setting the placeholder text raises TextChanged. The explicit disable afterwards leaves
        /// send, settings and cancel off whether or not a photo is still pending.
        /// </summary>
        private void ResetComposeTextbox()
        {
            // Reset the message compose box
            txtMessage.Text = DEFAULT_MESSAGE;

            // Pull focus off the edit box so the soft keyboard closes
            btnDummyFocusBottom.Focus();

            // Reset app button enablement
            SetAppButtonEnabledState(false);
        }

        #endregion

        /// <summary>
        /// Cancel, send and settings are always enabled or disabled together; the add photo button
        /// is left as it is.
        /// </summary>
        private void SetAppButtonEnabledState(bool blnIsEnabled)
        {
            _appBarCancelAttachment.IsEnabled = blnIsEnabled;
            _appBarIconSendMessage.IsEnabled = blnIsEnabled;
            _appBarIconSettings.IsEnabled = blnIsEnabled;
        }

    }

}
