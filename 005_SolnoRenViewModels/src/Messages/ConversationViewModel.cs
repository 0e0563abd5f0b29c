/*
 * Drives one open conversation: it tracks the messages for a single key, keeps them current from
 * events raised by Message and BinaryAttachment, and sends new text or photo messages. Callers run
 * Init with the key, then LoadMessages. Loaded messages and later server updates are filtered to
 * this key, de-duplicated by id, decrypted and appended to Messages on the UI dispatcher. A
 * one-second DispatcherTimer rewrites each message's countdown and, past expiry, swaps its body
 * for placeholder strings. Dispose unsubscribes the handlers and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL.Interfaces;
using SolnoRen.BOL.Messages;
using SolnoRen.BOL.User;
using SolnoRen.Models.Friends;
using SolnoRen.Models.Messages;
using SolnoRen.Models.User;
using SolnoRen.Utility;
using SolnoRen.ViewModels.DataContracts;

namespace SolnoRen.ViewModels.Messages
{
    public class ConversationViewModel : ViewModelBase
    {
        public delegate void DownloadPhotoCompleted(MessageIdModel messageIdModel);
        public delegate void ProcessPhotoCompleted(byte[] processedImageBytes);
        public delegate void MessageAdded();

        public BinaryAttachmentModel CurrentAttachment { get; set; }

        public event DownloadPhotoCompleted DownloadPhotoCompletedHandler;

        public ConversationMessageViewModel MessageToSend { get; set; }
        public AccountSettingsViewModel MessageToSendSettings { get; set; }
        public string FriendAlias { get; set; }
        public event ProcessPhotoCompleted ProcessPhotoCompletedHandler;
        public event MessageAdded MessageAddedHandler;

        /// <summary>
        /// Bodies starting with this prefix are display placeholders, not ciphertext:
        /// AddMessagesToConversation skips decrypting them, and SetMessageExpirationText writes the
        /// paw1, paw2 and paw3 variants.
        /// </summary>
        private const string TIGERPAWS_MESSAGE_PREFIX = "TigerPawsImageSource_";
     
        private AccountModel _currentAccount;
        private string _messageKey;
        private ObservableCollection<ConversationMessageViewModel> _messages;
        private DispatcherTimer _currentConversationTimer;
        /// <summary>
        /// Held around changes that handlers and SendMessage make to individual message view
        /// models; Messages itself is only added to inside dispatcher callbacks.
        /// </summary>
        private object _objToLock = new object();

        public ObservableCollection<ConversationMessageViewModel> Messages { get { return _messages; } }

        public ConversationViewModel()
        {
            _messages = new ObservableCollection<ConversationMessageViewModel>();
            MessageToSend = null;
            MessageToSendSettings = null;
        }

        /// <summary>
        /// Must run before LoadMessages, since it stores the key that every handler filters on and
        /// subscribes to ConversationLoadedHandler, through which loaded messages return. The alias
        /// comes from the friend list, or from the conversation store when that is empty. Handlers
        /// are added on each call, but the timer is created only once.
        /// </summary>
        public void Init(string messageKey)
        {
            _messageKey = messageKey;
            _currentAccount = Account.GetCurrentAccount();
            Message.ConversationLoadedHandler += Message_ConversationLoadedHandler;
            Message.MessagesFromServerUpdatedHandler += Message_MessagesFromServerUpdatedHandler;
            Message.SentMessageStatusUpdatedHandler += Message_SentMessageStatusUpdatedHandler;
            Message.SendMessageToServerCompletedHandler += Message_SendMessageToServerCompletedHandler;
            BinaryAttachment.PhotoDownloadingHandler += BinaryAttachment_PhotoDownloadingHandler;
            BinaryAttachment.DownloadPhotoCompletedHandler += BinaryAttachment_DownloadPhotoCompletedHandler;
            BinaryAttachment.PhotoViewedHandler += BinaryAttachment_PhotoViewedHandler;

            FriendAlias = Friend.GetAlias(_messageKey);
            if (string.IsNullOrEmpty(FriendAlias))
            {
                FriendAlias = Conversation.GetAlias(_messageKey);
            }

            // Expiration Timer
            if (_currentConversationTimer == null)
            {
                _currentConversationTimer = new DispatcherTimer();
                _currentConversationTimer.Interval = TimeSpan.FromSeconds(1);
                _currentConversationTimer.Tick += CurrentConversationTimer_Tick;
                _currentConversationTimer.Start();
            }
         }

        public void LoadMessages()
        {
            Message.LoadConversation(_messageKey);
        }

        /// <summary>
        /// Removes each handler added in Init and stops the timer, after which no event or tick
        /// touches this instance's messages.
        /// </summary>
        public override void Dispose()
        {
            Message.ConversationLoadedHandler -= Message_ConversationLoadedHandler;
            Message.MessagesFromServerUpdatedHandler -= Message_MessagesFromServerUpdatedHandler;
            Message.SentMessageStatusUpdatedHandler -= Message_SentMessageStatusUpdatedHandler;
            Message.SendMessageToServerCompletedHandler -= Message_SendMessageToServerCompletedHandler;
            BinaryAttachment.PhotoDownloadingHandler -= BinaryAttachment_PhotoDownloadingHandler;
            BinaryAttachment.DownloadPhotoCompletedHandler -= BinaryAttachment_DownloadPhotoCompletedHandler;
            BinaryAttachment.PhotoViewedHandler -= BinaryAttachment_PhotoViewedHandler;
            if (_currentConversationTimer != null)
            {
                _currentConversationTimer.Stop();
                _currentConversationTimer = null;
            }
        }

        private void BinaryAttachment_PhotoDownloadingHandler(MessageIdModel messageIdModel)
        {
            UpdateBinaryStatus(messageIdModel, "Processing");
        }

        /// <summary>
        /// Marks the message Ready first, then forwards to this class's
        /// DownloadPhotoCompletedHandler, which needs a subscriber or the invocation throws. The
        /// forward happens even when the key belongs to another conversation.
        /// </summary>
        private void BinaryAttachment_DownloadPhotoCompletedHandler(MessageIdModel messageIdModel)
        {
            UpdateBinaryStatus(messageIdModel, "Ready");
            DownloadPhotoCompletedHandler(messageIdModel);
        }

        /// <summary>
        /// Ignores other conversations and updates the first message with a matching id. Only
        /// "Ready" switches the icon to the shutter image, while "Processing" leaves the icon
        /// unchanged. The break inside the lock ends the search.
        /// </summary>
        private void UpdateBinaryStatus(MessageIdModel messageIdModel, string newStatus)
        {
            if (messageIdModel.key == _messageKey)
            {
                foreach (ConversationMessageViewModel messageViewModel in _messages)
                {
                    if (messageViewModel.id == messageIdModel.id)
                    {
                        lock (_objToLock)
                        {
                            messageViewModel.binary_message_status = newStatus;
                            if (newStatus == "Ready")
                            {
                                messageViewModel.show_photo_image_source = "/Images/shutter_button.png";
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For a received message whose status is not "Expired" and whose delete_on_read is "1",
        /// viewing can pull the expiration earlier, to the date DateHelper gives for 60, but never
        /// later, so a message already due sooner keeps its date. The outer break stops at the
        /// first id match whether or not the rule applied.
        /// </summary>
        private void BinaryAttachment_PhotoViewedHandler(MessageIdModel messageIdModel)
        {
            if (messageIdModel.key == _messageKey)
            {
                foreach (ConversationMessageViewModel messageViewModel in _messages)
                {
                    if (messageViewModel.id == messageIdModel.id)
                    {
                        if (messageViewModel.direction == "Received"
                            && messageViewModel.status != "Expired"
                            && messageViewModel.delete_on_read == "1")
                        {
                            lock (_objToLock)
                            {
                                DateTime messageExpireDateTime = messageViewModel.utc_expiration_date;
                                DateTime newExpireDateTime = DateHelper.GetUtcExpirationDate(60);
                                if (newExpireDateTime < messageExpireDateTime)
                                {
                                    messageViewModel.utc_expiration_date = newExpireDateTime;
                                    SetMessageExpirationText(messageViewModel);
                                }
                                break;
                            }
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only the entry for this conversation's key is used. Its list goes through
        /// Message.ProcessLoadedConversationMessages before merging, and AddMessagesToConversation
        /// drops ids already shown.
        /// </summary>
        private void Message_MessagesFromServerUpdatedHandler(Dictionary<string, UpdatedFriendMessagesModel> updatedConversations)
        {
            foreach (string key in updatedConversations.Keys)
            {
                if (key == _messageKey)
                {
                    UpdatedFriendMessagesModel updatedFriendMessagesModel = updatedConversations[key];
                    Message.ProcessLoadedConversationMessages(updatedFriendMessagesModel.messageList);
                    AddMessagesToConversation(updatedFriendMessagesModel.messageList);
                }
            }
        }

        /// <summary>
        /// Matches by message_key and message_id and copies the server status onto the shown
        /// message; the break leaves only the inner loop, so later status entries are still
        /// processed.
        /// </summary>
        private void Message_SentMessageStatusUpdatedHandler(List<MessageStatusModel> updatedMessageList)
        {
            foreach (MessageStatusModel messageStatusModel in updatedMessageList)
            {
                if (messageStatusModel.message_key == _messageKey)
                {
                    foreach (ConversationMessageViewModel messageViewModel in _messages)
                    {
                        if (messageViewModel.id == messageStatusModel.message_id)
                        {
                            lock (_objToLock)
                            {
                                messageViewModel.status = messageStatusModel.status;
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// An empty load still raises MessageAddedHandler once so the view can react; a non-empty
        /// load raises it once for each newly added message instead.
        /// </summary>
        private void Message_ConversationLoadedHandler(List<MessageModel> messages)
        {
            if (messages.Count > 0)
            {
                AddMessagesToConversation(messages);
            }
            else if (MessageAddedHandler != null)
            {
                MessageAddedHandler();
            }
        }

        /// <summary>
        /// Re-evaluates every message each second, so countdowns tick down and expired messages
        /// step through the placeholders.
        /// </summary>
        private void CurrentConversationTimer_Tick(object sender, EventArgs e)
        {
            if (_messages != null && _messages.Count > 0)
            {
                foreach (ConversationMessageViewModel messageViewModel in _messages)
                {
                    SetMessageExpirationText(messageViewModel);
                }
            }
        }

        /// <summary>
        /// Pairs the server reply with the shown message by internal_id, the GUID set in
        /// SendMessage, because the shown message has no server id yet. It then copies the server
        /// id, expiry and status and recomputes the text, which replaces the blank countdown shown
        /// while Pending.
        /// </summary>
        private void Message_SendMessageToServerCompletedHandler(MessageModel sentMessage)
        {
            foreach (ConversationMessageViewModel messageViewModel in _messages)
            {
                if (messageViewModel.internal_id == sentMessage.internal_id)
                {
                    lock (_objToLock)
                    {
                        messageViewModel.id = sentMessage.id;

                        messageViewModel.expire_in = sentMessage.expire_in;
                        messageViewModel.utc_expiration_date = sentMessage.utc_expiration_date;
                        messageViewModel.status = sentMessage.status;
                        
                        SetMessageExpirationText(messageViewModel);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here. Models whose id is already in Messages are dropped, though the
        /// incoming list is not checked against itself, and the rest are sorted by created_on.
        /// Under the lock, expiration is applied first, so an already-expired body becomes a
        /// placeholder, and only the remaining text bodies are decrypted. Photo messages get an
        /// empty body. Additions go through the UI dispatcher because Messages is bound to the
        /// view.
        /// </summary>
        private void AddMessagesToConversation(List<MessageModel> messages)
        {
            if (messages.Count > 0)
            {
                // Create the list of messages to add
                List<ConversationMessageViewModel> messageViewModels = new List<ConversationMessageViewModel>();
                foreach(MessageModel messageModel in messages)
                {
                    var found = false;
                    foreach (ConversationMessageViewModel messageViewModel in _messages)
                    {
                        if (messageViewModel.id == messageModel.id)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        var msgViewModel = new ConversationMessageViewModel(messageModel);
                        messageViewModels.Add(msgViewModel);
                    }
                }
                messageViewModels.Sort();


                lock (_objToLock)
                {
                    foreach(ConversationMessageViewModel messageViewModel in messageViewModels)
                    {
                        SetMessageExpirationText(messageViewModel);
                        if (string.IsNullOrEmpty(messageViewModel.binary_mimetype))
                        {
                            // A body that SetMessageExpirationText just replaced with a
                            // placeholder must not reach AesDecrypt.
                            if (!messageViewModel.message.StartsWith(TIGERPAWS_MESSAGE_PREFIX))
                            {
                                messageViewModel.message = EncryptionHelper.Instance(Account.GetEncryptionSaltSeed()).AesDecrypt(messageViewModel.message);
                            }
                        }
                        else
                        {
                            messageViewModel.message = "";
                        }
                    }
                }

                // BeginInvoke only queues the additions, so Messages is not yet updated when this
                // method returns.
                Application.Current.RootVisual.Dispatcher.BeginInvoke(
                    () => { 
                            foreach (ConversationMessageViewModel messageViewModel in messageViewModels)
                            {
                                _messages.Add(messageViewModel);
                                if (MessageAddedHandler != null)
                                {
                                    MessageAddedHandler();
                                }
                            }  
                    }
                );
            }
        }

        /// <summary>
        /// Chooses display state from status and time left. "Expired" or "New-Expired" shows the
        /// paw3 placeholder with no countdown, and photos also get the Expired status and paw3
        /// icon. A Sent message that is Pending or Undelivered shows no countdown. Otherwise, 0.5
        /// or more seconds remaining gives countdown text, above -1.2 gives paw1, above -2.4 gives
        /// paw2, and anything lower gives paw3. With one-second ticks, 0.2, -0.8, -1.8 and -2.8
        /// seconds show paw1, paw1, paw2 and paw3. The status field itself is never changed here.
        /// </summary>
        private void SetMessageExpirationText(ConversationMessageViewModel messageViewModel)
        {
            if (messageViewModel.status == "Expired" 
                || messageViewModel.status == "New-Expired")
            {
                messageViewModel.message = GetExpiredMessageString();
                messageViewModel.expire_in_text = string.Empty;
                if (!string.IsNullOrEmpty(messageViewModel.binary_mimetype))
                {
                    messageViewModel.binary_message_status = "Expired";
                    messageViewModel.show_photo_image_source = "/Images/paw3.png";
                }
            }
            else if (messageViewModel.direction == "Sent" &&
                (messageViewModel.status == "Pending" ||
               messageViewModel.status == "Undelivered"))
            {
                messageViewModel.expire_in_text = string.Empty;
            }
            else
            {
                double secondsRemaining = (messageViewModel.utc_expiration_date.Subtract(DateTime.UtcNow)).TotalSeconds;
                if (secondsRemaining >= .5)
                {
                    messageViewModel.expire_in_text = MessageUtility.GetExpirationText(secondsRemaining);
                }
                else
                {
                    messageViewModel.expire_in_text = string.Empty;
                    if (secondsRemaining > -1.2)
                    {
                        messageViewModel.message = string.Format("{0}{1}", TIGERPAWS_MESSAGE_PREFIX, "paw1");
                    }
                    else if (secondsRemaining > -2.4)
                    {
                        messageViewModel.message = string.Format("{0}{1}", TIGERPAWS_MESSAGE_PREFIX, "paw2");
                    }
                    else
                    {
                        messageViewModel.message = GetExpiredMessageString();
                        if (!string.IsNullOrEmpty(messageViewModel.binary_mimetype))
                        {
                            messageViewModel.binary_message_status = "Expired";
                            messageViewModel.show_photo_image_source = "/Images/paw3.png";
                        }
                    }
                }
            }
        }

        private string GetExpiredMessageString()
        {
            return string.Format("{0}{1}", TIGERPAWS_MESSAGE_PREFIX, "paw3");
        }

        public void ViewPhoto(ConversationMessageViewModel messageViewModel)
        {
            var messageIdModel = new MessageIdModel()
                {
                    key = _messageKey,
                    id = messageViewModel.id,
                    direction = messageViewModel.direction
                };
            CurrentAttachment = BinaryAttachment.ViewAttachedPhoto(messageIdModel);
        }

        /// <summary>
        /// Needs MessageToSend to be set. The recipient is the friend for the key, or a bare phone
        /// account when the key is a valid phone number, and otherwise stays unset. A photo is sent
        /// with an empty body plus the attachment, and the shown copy is marked Ready. Per-message
        /// settings override the account's ttl and delete-on-read for this send only and are then
        /// cleared.
        /// </summary>
        public void SendMessage()
        {
            var outgoingMessage = new MessageModel();
            var friendModel = Friend.GetFriendByKey(_messageKey);
            if (Friend.IsValidFriendModel(friendModel))
            {
                outgoingMessage.recipient = friendModel.friend;
            }
            else if (PhoneHelper.IsValidPhoneNumber(_messageKey))
            {
                outgoingMessage.recipient = new FriendAccountModel()
                {
                    phone = _messageKey
                };
            }

            if (string.IsNullOrEmpty(MessageToSend.binary_mimetype))
            {
                outgoingMessage.message = MessageToSend.message;
            }
            else
            {
                outgoingMessage.message = "";
                outgoingMessage.binary_message = MessageToSend.binary_message;
                outgoingMessage.binary_mimetype = MessageToSend.binary_mimetype;
                outgoingMessage.binary_message_status = "Ready";
                MessageToSend.binary_message_status = "Ready";
                MessageToSend.show_photo_image_source = "/Images/shutter_button.png";
            }
            
            if (MessageToSendSettings != null)
            {
                outgoingMessage.time_to_live = MessageToSendSettings.ttl_setting;
                outgoingMessage.delete_on_read = MessageToSendSettings.deleteonread_setting;
                MessageToSendSettings = null;
            }
            else
            {
                var currentAccount = Account.GetCurrentAccount();
                outgoingMessage.time_to_live = currentAccount.ttl_setting;
                outgoingMessage.delete_on_read = currentAccount.deleteonread_setting;
            }

            // The GUID links this shown message to the server reply handled in
            // Message_SendMessageToServerCompletedHandler, and "Pending" keeps its countdown blank
            // until that reply arrives.
            MessageToSend.internal_id = Guid.NewGuid().ToString();
            MessageToSend.status = "Pending";
            MessageToSend.direction = "Sent";
            MessageToSend.created_on = DateHelper.GetServerDateStringFromDate(DateTime.Now.ToUniversalTime());
            MessageToSend.created_on_str = DateHelper.GetLocalDateStringForUI(MessageToSend.created_on);

            outgoingMessage.internal_id = MessageToSend.internal_id;
            Message.SendMessage(outgoingMessage);

            lock (_objToLock)
            {
                SetMessageExpirationText(MessageToSend);
            }

            Application.Current.RootVisual.Dispatcher.BeginInvoke(
                () =>
                {
                    // The MessageToSend instance itself goes into the list, so later changes to
                    // that object appear there until a new one is assigned.
                    _messages.Add(MessageToSend);
                    if (MessageAddedHandler != null)
                    {
                        MessageAddedHandler();
                    }
                }
            );
        }

        public void ResizePhoto(System.IO.Stream photoStream, IPhotoResizer iPhotoResizer)
        {
            var resizedImageBytes = iPhotoResizer.ResizePhoto(photoStream);
            // Same synchronous pattern as ComposeViewModel.ResizePhoto: a subscriber must be
            // attached first.
            ProcessPhotoCompletedHandler(resizedImageBytes);
        }
    }
}
