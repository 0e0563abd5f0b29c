/*
 * Keeps a static, lock-guarded dictionary of per-friend conversation summaries and mirrors the
 * whole dictionary to isolated storage under one key. Init loads the saved dictionary and
 * subscribes handlers to Message events. Dispose unsubscribes them, clears the dictionary and
 * resets the loaded flag. Server updates, sent-status changes, expirations and deletions from
 * Message change the summaries and save the dictionary, and some of them raise this class's static
 * events for listeners. Init must run before the static methods, because each of them dereferences
 * the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL.Interfaces;
using SolnoRen.BOL.User;
using SolnoRen.Models.Messages;
using SolnoRen.Models.User;
using SolnoRen.Utility;

namespace SolnoRen.BOL.Messages
{
    public class Conversation : ILocalStorage
    {
        private const string ALLCONVERSATIONSSTORAGEKEY = "AllConversations";
        /// <summary>
        /// This text replaces the preview body of a summary whose latest message has expired. Other
        /// code can compare against it because it is public.
        /// </summary>
        public const string EXPIRED_MESSAGE_STRING = "Expired Message";
        private static AccountModel _currentAccount;

        /// <summary>
        /// The dictionary is keyed by friend key, as UpdateReceivedMessageStatus derives it from
        /// Friend.GetFriendKey. It is null before Init and after Dispose.
        /// </summary>
        private static Dictionary<string, ConversationSummaryModel> _allConversations;


        public delegate void ConversationsLoaded(Dictionary<string, ConversationSummaryModel> conversations);
        /// <summary>
        /// LoadConversations passes the live dictionary to listeners, not a copy.
        /// </summary>
        public static event ConversationsLoaded ConversationsLoadedHandler;

        public delegate void ConversationUpdated(ConversationSummaryModel conversation);
        public static event ConversationUpdated ConversationUpdatedHandler;

        public delegate void ConversationsDeleted(List<string> keysToDelete);
        public static event ConversationsDeleted ConversationsDeletedHandler;

        public delegate void SentMessageStatusUpdated(MessageStatusModel updatedMessage);
        public static event SentMessageStatusUpdated SentMessageStatusUpdatedHandler;

        public void Init()
        {
            _currentAccount = Account.GetCurrentAccount();

            Message.MessagesFromServerUpdatedHandler += Message_MessagesFromServerUpdatedHandler;
            Message.SentMessageStatusUpdatedHandler += Message_SentMessageStatusUpdatedHandler;
            Message.ConversationDeletedHandler += Message_ConversationDeletedHandler;
            Message.ConversationUpdatedHandler += Message_ConversationUpdatedHandler;
            Message.ExpiredMessagesProcessedHandler += Message_ExpiredMessagesProcessedHandler;

            // If storage returns null, the dictionary starts empty and the loaded flag stays
            // false. LoadConversations then reports false until the first server update arrives.
            _allConversations = IsolatedStorageHelper.GetObjectFromFile<Dictionary<string, ConversationSummaryModel>>(ALLCONVERSATIONSSTORAGEKEY);

            if (_allConversations == null)
            {
                _allConversations = new Dictionary<string, ConversationSummaryModel>();
            }
            else
            {
                _blnConversationLoadedFromStorageOrServer = true;
            }
        }

        public void Dispose()
        {
            Message.MessagesFromServerUpdatedHandler -= Message_MessagesFromServerUpdatedHandler;
            Message.SentMessageStatusUpdatedHandler -= Message_SentMessageStatusUpdatedHandler;
            Message.ConversationDeletedHandler -= Message_ConversationDeletedHandler;
            Message.ConversationUpdatedHandler -= Message_ConversationUpdatedHandler;
            Message.ExpiredMessagesProcessedHandler -= Message_ExpiredMessagesProcessedHandler;

            // Clearing under the lock keeps static callers from changing the dictionary while it
            // is torn down.
            lock (_objToLock)
            {
                if (_allConversations != null)
                {
                    _allConversations.Clear();
                    _allConversations = null;
                }
            }

            // so that load gets messages from server again
            _blnConversationLoadedFromStorageOrServer = false;
        }

        /// <summary>
        /// The counters map is the authoritative list of conversations. Cached keys missing from it
        /// are removed, and cached keys present in it get message_count replaced, not added. Keys
        /// that are only in the counters are ignored. For example, cache {A,B} and counters
        /// {A:3,C:1} leave only A, with count 3. The result is always saved.
        /// </summary>
        public static void UpdateCountersAndRemoveDeletedConversations(Dictionary<string, int> conversationCounters)
        {
            List<string> deletedKeys = new List<string>();

            // Keys are collected first and removed in a second pass, because removing entries
            // while enumerating Keys would throw InvalidOperationException.
            lock (_objToLock)
            {
                foreach (string friendKey in _allConversations.Keys)
                {
                    if (!conversationCounters.ContainsKey(friendKey))
                    {
                        deletedKeys.Add(friendKey);
                    }
                }
            }

            if (deletedKeys.Count > 0)
            {
                lock (_objToLock)
                {
                    foreach (string friendKey in deletedKeys)
                    {
                        _allConversations.Remove(friendKey);
                    }
                }
            }

            int tempCount;
            foreach (string friendKey in conversationCounters.Keys)
            {
                if (_allConversations.ContainsKey(friendKey))
                {
                    tempCount = conversationCounters[friendKey];
                    lock (_objToLock)
                    {
                        _allConversations[friendKey].message_count = tempCount;
                    }
                }
            }

            SaveToStorage();
        }

        

        /// <summary>
        /// Returns whether data has come from storage or the server. Listeners are notified only
        /// when it has, so a false return tells the caller to wait for the server update.
        /// </summary>
        public static bool LoadConversations()
        {
            if (ConversationsLoadedHandler != null && _blnConversationLoadedFromStorageOrServer)
            {
                ConversationsLoadedHandler.Invoke(_allConversations);
            }

            return _blnConversationLoadedFromStorageOrServer;
        }

        /// <summary>
        /// Serializes the whole dictionary under the lock, so no handler can change it mid-write.
        /// </summary>
        private static void SaveToStorage()
        {
            lock (_objToLock)
            {
                IsolatedStorageHelper.SaveObjectToFile(_allConversations, ALLCONVERSATIONSSTORAGEKEY);
            }
        }

        /// <summary>
        /// Removes only keys that are present, then notifies listeners with the full requested
        /// list, even if none of the keys were cached. Nothing is saved here, so the removal
        /// persists only with the next save from another method.
        /// </summary>
        public static void DeleteKeys(List<string> keysToDelete)
        {
            if (keysToDelete.Count > 0)
            {
                lock (_objToLock)
                {
                    try
                    {
                        foreach (string key in keysToDelete)
                        {
                            if (_allConversations.ContainsKey(key))
                            {
                                _allConversations.Remove(key);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (ConversationsDeletedHandler != null)
                {
                    ConversationsDeletedHandler.Invoke(keysToDelete);
                }
            }
        }

        /// <summary>
        /// Only a summary's latest message matters. An expired number that differs from the
        /// summary's message_id leaves the preview unchanged.
        /// </summary>
        void Message_ExpiredMessagesProcessedHandler(Dictionary<string, List<long>> expiredMessagesDictionary)
        {
            bool updateConversation = true;

            foreach (string friendKey in expiredMessagesDictionary.Keys)
            {
                if (_allConversations.ContainsKey(friendKey))
                {
                    ConversationSummaryModel conversationSummaryModel = _allConversations[friendKey];

                    foreach (long expiredMessageNumber in expiredMessagesDictionary[friendKey])
                    {
                        // For example, with message_id 42 and expired numbers [40,42], the second
                        // match rewrites the body and both statuses, then stops scanning.
                        if (expiredMessageNumber == conversationSummaryModel.message_id)
                        {
                            lock (_objToLock)
                            {
                                conversationSummaryModel.message_body = EXPIRED_MESSAGE_STRING;
                                conversationSummaryModel.received_message_status = "Expired";
                                conversationSummaryModel.sent_message_status = "Expired";
                            }

                            updateConversation = true;
                            break;
                        }
                    }
                }
            }

            if (updateConversation)
            {
                SaveToStorage();
            }
        }

        /// <summary>
        /// Builds one update per friend and then processes them in sorted order. Each update's
        /// lastMessage is the newest message by created_on among those with a positive id, but
        /// newMessageCount counts every message. For example, ids 5 at t1, 7 at t2 and 0 at t3 give
        /// lastMessage id 7 and count 3.
        /// </summary>
        void Message_MessagesFromServerUpdatedHandler(Dictionary<string, UpdatedFriendMessagesModel> updatedMessagesDictionary)
        {
            List<UpdatedConversationModel> updatedConversationList = new List<UpdatedConversationModel>();

            UpdatedFriendMessagesModel updatedFriendMessagesModel;
            MessageModel lastMessage;
            UpdatedConversationModel updatedConversationModel;

            foreach (string key in updatedMessagesDictionary.Keys)
            {
                updatedFriendMessagesModel = updatedMessagesDictionary[key];

                lastMessage = updatedFriendMessagesModel.messageList.Where(message => message.id > 0).OrderByDescending(message => message.created_on).FirstOrDefault();

                updatedConversationModel = new UpdatedConversationModel()
                {
                    messageKey = key,
                    messageFriend = updatedFriendMessagesModel.messageFriend,
                    lastMessage = lastMessage,
                    newMessageCount = updatedFriendMessagesModel.messageList.Count
                };

                updatedConversationList.Add(updatedConversationModel);
            }

            // Sorting fixes the order in which ConversationUpdatedHandler fires across friends.
            updatedConversationList.Sort();

            foreach (UpdatedConversationModel updatedConversation in updatedConversationList)
            {
                ProcessUpdatedConversation(updatedConversation);
            }

            // The flag is set even when the dictionary was empty, so LoadConversations starts
            // reporting true after any server pass.
            _blnConversationLoadedFromStorageOrServer = true;
        }

        void Message_ConversationUpdatedHandler(UpdatedConversationModel updatedConversationModel)
        {
            ProcessUpdatedConversation(updatedConversationModel);
        }

        /// <summary>
        /// Does nothing when there is no last message. For a cached key with a positive id, it
        /// overwrites the preview fields and adds to the count. For an unknown key, it creates a
        /// new summary whatever the id is. It always saves, and notifies listeners only when a
        /// summary was touched.
        /// </summary>
        private void ProcessUpdatedConversation(UpdatedConversationModel updatedConversationModel)
        {
            if (updatedConversationModel.lastMessage != null)
            {
                ConversationSummaryModel conversationSummaryModel = null;

                if (_allConversations.ContainsKey(updatedConversationModel.messageKey))
                {
                    if (updatedConversationModel.lastMessage.id > 0)
                    {
                        conversationSummaryModel = _allConversations[updatedConversationModel.messageKey];

                        lock (_objToLock)
                        {
                            conversationSummaryModel.message_id = updatedConversationModel.lastMessage.id;
                            conversationSummaryModel.message_body = updatedConversationModel.lastMessage.message;
                            conversationSummaryModel.message_date = updatedConversationModel.lastMessage.created_on;
                            // The count accumulates, for example 4 existing plus 2 new gives 6.
                            // UpdateCountersAndRemoveDeletedConversations later replaces it with
                            // the server total.
                            conversationSummaryModel.message_count += updatedConversationModel.newMessageCount;
                            conversationSummaryModel.message_direction = updatedConversationModel.lastMessage.direction;
                            conversationSummaryModel.binary_mimetype = updatedConversationModel.lastMessage.binary_mimetype;

                            // The status is set last, so an expired message overrides the body
                            // just copied.
                            SetConversationSummaryModelProperties(conversationSummaryModel, updatedConversationModel.lastMessage);
                        }
                        // else this is a conversation that has been delete on server.  do not add it back to local cache
                    }
                }
                else
                {
                    // setup and save a conversation summary to storage
                    conversationSummaryModel = new ConversationSummaryModel(updatedConversationModel);
                    // The constructor builds the base summary from the update, and then the status
                    // fields are applied as they are for existing entries.
                    SetConversationSummaryModelProperties(conversationSummaryModel, updatedConversationModel.lastMessage);

                    lock (_objToLock)
                    {
                        _allConversations.Add(updatedConversationModel.messageKey, conversationSummaryModel);
                    }
                }

                SaveToStorage();

                if (ConversationUpdatedHandler != null && conversationSummaryModel != null)
                {
                    ConversationUpdatedHandler.Invoke(conversationSummaryModel);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the key is not cached.
        /// </summary>
        public static string GetAlias(string key)
        {
            string alias = "";
            if (_allConversations.ContainsKey(key))
            {
                alias = Friend.GetAlias(_allConversations[key].friend);
            }
            return alias;
        }

        /// <summary>
        /// A status of "Expired" or "New-Expired" replaces the preview and marks both sides
        /// expired. Otherwise both statuses are cleared and only one side is set. Any direction
        /// other than "Received" counts as sent.
        /// </summary>
        private static void SetConversationSummaryModelProperties(ConversationSummaryModel conversationSummaryModel, MessageModel messageModel)
        {
            if (messageModel.status == "Expired" || messageModel.status == "New-Expired")
            {
                conversationSummaryModel.message_body = EXPIRED_MESSAGE_STRING;
                conversationSummaryModel.received_message_status = "Expired";
                conversationSummaryModel.sent_message_status = "Expired";
            }
            else
            {
                conversationSummaryModel.received_message_status = "";
                conversationSummaryModel.sent_message_status = "";

                if (messageModel.direction == "Received")
                {
                    conversationSummaryModel.received_message_status = messageModel.status;
                }
                else
                {
                    conversationSummaryModel.sent_message_status = messageModel.status;
                }
            }

        }

        /// <summary>
        /// Marks the summary read only when this message is its latest one. The friend key comes
        /// from the sender, because this is a received message.
        /// </summary>
        public static void UpdateReceivedMessageStatus(MessageModel messageModel)
        {
            string friendKey = Friend.GetFriendKey(messageModel.sender);

            if (_allConversations.ContainsKey(friendKey) && _allConversations[friendKey].message_id == messageModel.id)
            {
                lock (_objToLock)
                {
                    _allConversations[friendKey].received_message_status = "Read";
                }

                SaveToStorage();
            }
        }

        /// <summary>
        /// Each update applies only when its message_id matches the summary's latest message. A
        /// listener event is raised for each match, and a single save follows after the loop.
        /// </summary>
        void Message_SentMessageStatusUpdatedHandler(List<MessageStatusModel> updatedMessageList)
        {
            bool updatedConversationSummaryModel = false;

            foreach(MessageStatusModel updatedMessage in updatedMessageList)
            {
                if (_allConversations.ContainsKey(updatedMessage.message_key) && _allConversations[updatedMessage.message_key].message_id == updatedMessage.message_id)
                {
                    lock (_objToLock)
                    {
                        _allConversations[updatedMessage.message_key].sent_message_status = updatedMessage.status;
                    }

                    updatedConversationSummaryModel = true;

                    if (SentMessageStatusUpdatedHandler != null)
                    {
                        SentMessageStatusUpdatedHandler.Invoke(updatedMessage);
                    }

                }
            }

            if (updatedConversationSummaryModel)
            {
                SaveToStorage();
            }
        }

        void Message_ConversationDeletedHandler(string friendKey)
        {
            try
            {
                // The check and the removal are not under the same lock, so another handler can
                // remove the entry in between.
                if (_allConversations.ContainsKey(friendKey))
                {
                    lock (_objToLock)
                    {
                        _allConversations.Remove(friendKey);
                    }

                    SaveToStorage();
                }
            }
            catch (Exception)
            {
                // likely a timing conflict and updated conversation (due to server message) has already removed this conversation
            }
        }

        /// <summary>
        /// This single lock object guards every change to the shared dictionary and each save of
        /// it.
        /// </summary>
        private static object _objToLock = new object();

        // this is used for the case when the messages list view opens first and the conversation is setup after if the user had downloaded messages
        // that were not intended for that
        private static bool _blnConversationLoadedFromStorageOrServer = false;
    }
}
