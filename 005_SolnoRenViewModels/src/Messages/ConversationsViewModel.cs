/*
 * Keeps a list of conversation summaries in step with the static Conversation and Message events
 * of the business layer. Init attaches the handlers and Dispose detaches them. LoadConversations
 * and RefreshMessages only ask the business layer to do work, and the results come back through
 * those events. Each incoming conversation is wrapped in a ConversationSummaryViewModel and passed
 * through FormatForDisplay, which decrypts and shortens its preview and builds its display name.
 * Adding, moving and removing entries is queued onto the UI dispatcher, status changes are written
 * into existing entries in place, and ConversationLoadedHandler tells listeners when conversations
 * load or change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL.Messages;
using SolnoRen.BOL.User;
using SolnoRen.Utility;
using SolnoRen.Models.Friends;
using SolnoRen.Models.Messages;
using SolnoRen.Models.User;
using SolnoRen.ViewModels.DataContracts;

namespace SolnoRen.ViewModels.Messages
{
    /// <summary>
    /// The ViewModel Class that represents the list of conversations
    /// </summary>
    public class ConversationsViewModel : ViewModelBase
    {
        #region Constants
        /// <summary>
        /// Compared with the decrypted body, so an invitation shows the fixed display text instead
        /// of its own wording.
        /// </summary>
        private const string INVITEMESSAGE_TEXT = "I added you to my SolnoRen contact list.";
        private const string INVITEMESSAGE_DISPLAYTEXT = "Awaiting Invitation reply";
        /// <summary>
        /// Bodies longer than this are cut at the first space found at or after this index.
        /// </summary>
        private const int MAX_CONVERSATION_CHARS = 90;
        #endregion

        #region Private Data Members
        private AccountModel _currentAccount;
        /// <summary>
        /// Bound to the UI, so every insert, move and removal is queued through the dispatcher.
        /// </summary>
        private ObservableCollection<ConversationSummaryViewModel> _conversations;
        #endregion

        #region Delegates
        public delegate void ConversationLoaded();
        /// <summary>
        /// Raised after a full load, after a single conversation update and after messages are
        /// refreshed from the server.
        /// </summary>
        public event ConversationLoaded ConversationLoadedHandler;

        #endregion

        #region Public Properties
        public ObservableCollection<ConversationSummaryViewModel> Conversations
        {
            get { return _conversations; }
        }
        #endregion

        /// <summary>
        /// Guards the queuing of list changes and the writes to status and body fields made from
        /// the event handlers.
        /// </summary>
        private object _objToLock = new object();

        public ConversationsViewModel()
        {
            _conversations = new ObservableCollection<ConversationSummaryViewModel>();
        }

        #region Public Methods
        /// <summary>
        /// Calling this more than once without Dispose attaches each handler again, so each event
        /// then runs its handler that many times.
        /// </summary>
        public void Init()
        {
            _currentAccount = Account.GetCurrentAccount();
            Conversation.ConversationsLoadedHandler += Conversation_ConversationsLoadedHandler;
            Conversation.ConversationUpdatedHandler += Conversation_ConversationUpdatedHandler;
            Conversation.ConversationsDeletedHandler += Conversation_ConversationsDeletedHandler;
            Message.SentMessageStatusUpdatedHandler += Message_SentMessageStatusUpdatedHandler;
            Message.ExpiredMessagesProcessedHandler += Message_ExpiredMessagesProcessedHandler;
            Message.MessagesFromServerUpdatedHandler += Message_MessagesFromServerUpdatedHandler;
        }

        public override void Dispose()
        {
            // The static events hold references to this instance, so without these removals it
            // would keep receiving and handling events after disposal.
            Conversation.ConversationUpdatedHandler -= Conversation_ConversationUpdatedHandler;
            Conversation.ConversationsLoadedHandler -= Conversation_ConversationsLoadedHandler;
            Conversation.ConversationsDeletedHandler -= Conversation_ConversationsDeletedHandler;
            Message.SentMessageStatusUpdatedHandler -= Message_SentMessageStatusUpdatedHandler;
            Message.ExpiredMessagesProcessedHandler -= Message_ExpiredMessagesProcessedHandler;
            Message.MessagesFromServerUpdatedHandler -= Message_MessagesFromServerUpdatedHandler;
            _conversations.Clear();
        }

        public bool LoadConversations()
        {
            return Conversation.LoadConversations();
        }

        public void RefreshMessages()
        {
            Message.RefreshMessages();
        }
        #endregion

        #region Private Methods
        private void Conversation_ConversationUpdatedHandler(ConversationSummaryModel updatedConversation)
        {
            // The new summary is built and formatted, including decryption, on the calling thread
            // before any UI work is queued.
            ConversationSummaryViewModel newSummaryViewModel = new ConversationSummaryViewModel(updatedConversation.message_key, updatedConversation);
            FormatForDisplay(newSummaryViewModel);

            // The lock covers only queuing the delegate; the list itself changes later, when the
            // dispatcher runs it.
            lock (_objToLock)
            {
                Application.Current.RootVisual.Dispatcher.BeginInvoke(() =>
                {
                    // The match is found here, on the UI thread that changes the list, so it sees
                    // the summary of any earlier update; the updated conversation always goes to
                    // the top.
                    ConversationSummaryViewModel currentSummaryViewModel = null;
                    foreach (ConversationSummaryViewModel conversationSummaryViewModel in _conversations)
                    {
                        if (conversationSummaryViewModel.message_key == updatedConversation.message_key)
                        {
                            currentSummaryViewModel = conversationSummaryViewModel;
                            break;
                        }
                    }
                    if (currentSummaryViewModel != null)
                    {
                        _conversations.Remove(currentSummaryViewModel);
                    }
                    // An existing entry is removed and the new one inserted at index 0, so an
                    // updated conversation moves to the top rather than being edited in place.
                    _conversations.Insert(0, newSummaryViewModel);
                });
            }

            //Notify any subscribers that the messages have been loaded
            if (ConversationLoadedHandler != null)
            {
                // BeginInvoke returns at once, so subscribers may run before the queued change has
                // reached the list.
                ConversationLoadedHandler();
            }
        }

        private void Conversation_ConversationsLoadedHandler(Dictionary<string, ConversationSummaryModel> conversationDictionary)
        {
            //Add all the sent or received conversations
            List<ConversationSummaryViewModel> conversationsToAdd = new List<ConversationSummaryViewModel>();
            // Each dictionary key becomes the summary's message_key and is later used to look up
            // the friend.
            foreach (string key in conversationDictionary.Keys)
            {
                ConversationSummaryViewModel conversationSummaryViewModel = new
                    ConversationSummaryViewModel(key, conversationDictionary[key]);
                    FormatForDisplay(conversationSummaryViewModel);

                    conversationsToAdd.Add(conversationSummaryViewModel);
            }

            //Sort them
            conversationsToAdd.Sort();

            lock (_objToLock)
            {
                Application.Current.RootVisual.Dispatcher.BeginInvoke(() =>
                {
                    foreach (ConversationSummaryViewModel conversationSummaryViewModel in conversationsToAdd)
                    {
                        // Entries are added after any that are already in the list, in the sorted
                        // order.
                        _conversations.Add(conversationSummaryViewModel);
                    }
                });
            }

            //Notify any subscribers that the messages have been loaded
            if (ConversationLoadedHandler != null)
            {
                ConversationLoadedHandler();
            }
        }

        private void FormatForDisplay(ConversationSummaryViewModel conversationSummaryViewModel)
        {
            // A body already replaced with the expiry marker by the expiry handler is not
            // decrypted again, though the friend name is still rebuilt below.
            if (conversationSummaryViewModel.message_body != "Expired Message")
            {
                if (!string.IsNullOrEmpty(conversationSummaryViewModel.binary_mimetype))
                {
                    // Messages carrying a binary attachment show a placeholder instead of their
                    // encrypted body.
                    conversationSummaryViewModel.message_body = "(picture)";
                }
                else
                {
                    //Decrypt the message body
                    conversationSummaryViewModel.message_body =
                    EncryptionHelper.Instance(Account.GetEncryptionSaltSeed()).AesDecrypt(
                        conversationSummaryViewModel.message_body);

                    //Shorten any message body text larger than the max
                    if (conversationSummaryViewModel.message_body == INVITEMESSAGE_TEXT)
                    {
                        conversationSummaryViewModel.message_body = INVITEMESSAGE_DISPLAYTEXT;
                    }
                    else if (conversationSummaryViewModel.message_body.Length > MAX_CONVERSATION_CHARS)
                    {
                        // For example, a 120-character body whose first space at or after index 90
                        // is at index 95 becomes its first 95 characters plus " ...", 99
                        // characters in all.
                        int endIndex = conversationSummaryViewModel.message_body.IndexOf(' ', MAX_CONVERSATION_CHARS);
                        // IndexOf returns -1 when no space follows, so a long body with no later
                        // space is left uncut.
                        if (endIndex >= MAX_CONVERSATION_CHARS)
                        {
                            conversationSummaryViewModel.message_body =
                                conversationSummaryViewModel.message_body.Substring(0, endIndex) + " ...";
                        }
                    }
                }
            }

            string friendAlias = "";
            // The conversation's message_key is used as the friend key; the summary's own friend
            // data is the fallback when no valid friend matches.
            FriendModel friendModel = Friend.GetFriendByKey(conversationSummaryViewModel.message_key);
            if (Friend.IsValidFriendModel(friendModel))
            {
                friendAlias = Friend.GetAlias(friendModel);
                // The username is shown in parentheses, such as "(name)".
                conversationSummaryViewModel.username = String.Format("({0})", Friend.GetUsername(friendModel.friend));
            }
            else
            {
                friendAlias = Friend.GetAlias(conversationSummaryViewModel.friend);
                conversationSummaryViewModel.username = String.Format("({0})", 
                    Friend.GetUsername(conversationSummaryViewModel.friend));
            }

            // For example, alias "Alias" with a message_count of 3 gives "Alias (3)".
            conversationSummaryViewModel.friend_display = String.Format("{0} ({1})", friendAlias,
                conversationSummaryViewModel.message_count);
        }

        private void Conversation_ConversationsDeletedHandler(List<string> keysToDelete)
        {
            // An empty key list queues nothing.
            if (keysToDelete.Count > 0)
            {
                lock (_objToLock)
                {
                    Application.Current.RootVisual.Dispatcher.BeginInvoke(() =>
                    {
                        // The summaries are found here, on the UI thread that changes the list.
                        List<ConversationSummaryViewModel> deleteList = new List<ConversationSummaryViewModel>();
                        // Only the first summary with each key is collected; keys with no summary
                        // are skipped.
                        foreach (string message_key in keysToDelete)
                        {
                            foreach (ConversationSummaryViewModel conversationSummaryViewModel in _conversations)
                            {
                                if (conversationSummaryViewModel.message_key == message_key)
                                {
                                    deleteList.Add(conversationSummaryViewModel);
                                    break;
                                }
                            }
                        }
                        // Any exception thrown while removing is caught, so it does not escape the
                        // dispatcher callback.
                        try
                        {
                            foreach (ConversationSummaryViewModel conversationSummaryViewModel in deleteList)
                            {
                                _conversations.Remove(conversationSummaryViewModel);
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.ToString();
                        }
                    });
                }
            }
        }

        private void Message_SentMessageStatusUpdatedHandler(List<MessageStatusModel> updatedMessageList)
        {
            //Run through the updated messages list and find any
            //conversations related to those messages
            foreach (MessageStatusModel messageStatusModel in updatedMessageList)
            {
                foreach (ConversationSummaryViewModel conversationSummaryViewModel in _conversations)
                {
                    // Both key and id must match, so a status change only shows when it is for the
                    // message the summary currently displays.
                    if (conversationSummaryViewModel.message_key == messageStatusModel.message_key &&
                        conversationSummaryViewModel.message_id == messageStatusModel.message_id)
                    {
                        lock (_objToLock)
                        {
                            conversationSummaryViewModel.sent_message_status = messageStatusModel.status;
                        }
                        // Stops at the first matching summary for this status and moves on to the
                        // next status.
                        break;
                    }
                }
            }
        }

        private void Message_ExpiredMessagesProcessedHandler(Dictionary<string, List<Int64>> expiredMessagesDictionary)
        {
            //Run through the updated messages dictionary and find any
            //conversations related to those expired messages
            foreach (string message_key in expiredMessagesDictionary.Keys)
            {
                foreach (ConversationSummaryViewModel conversationSummaryViewModel in _conversations)
                {
                    // Only the summary for this key is looked at, and the outer break ends the
                    // search once it is found, whether or not its message expired.
                    if (conversationSummaryViewModel.message_key == message_key)
                    {
                        List<Int64> updatedMessageIdList = expiredMessagesDictionary[message_key];
                        foreach (Int64 message_id in updatedMessageIdList)
                        {
                            if (message_id == conversationSummaryViewModel.message_id)
                            {
                                //Set the statuses to Expired
                                lock (_objToLock)
                                {
                                    // This marker text makes FormatForDisplay skip decryption if
                                    // the summary is formatted again.
                                    conversationSummaryViewModel.message_body = "Expired Message";
                                    conversationSummaryViewModel.received_message_status = "Expired";
                                    conversationSummaryViewModel.sent_message_status = "Expired";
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
        /// Only passes the signal on to ConversationLoadedHandler subscribers; the list is not
        /// changed here.
        /// </summary>
        private void Message_MessagesFromServerUpdatedHandler(Dictionary<string, UpdatedFriendMessagesModel> updatedConversations)
        {
            if (ConversationLoadedHandler != null)
            {
                ConversationLoadedHandler();
            }
        }
        #endregion
    }
}
