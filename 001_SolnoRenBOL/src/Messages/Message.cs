/*
 * Keeps the signed-in account's messages in memory as a dictionary from conversation key to
 * message list, loaded from isolated storage by Init and written back through a dirty flag. Server
 * work runs on BackgroundWorkers: fetching new messages, sending, pushing read or delivered
 * status, polling the status of sent messages, expiring and merging conversations. Each DoWork
 * gathers or builds data, and its RunWorkerCompleted handler applies the changes to the shared
 * dictionary under _objToLock and raises static events for the UI. Init must run first, since its
 * first fetch's completion starts the periodic timers once; Dispose stops them and drops the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

using SolnoRen.Models.Messages;
using SolnoRen.Models.User;
using SolnoRen.Models.Friends;
using SolnoRen.Models.OAuth;
using SolnoRen.Models;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL.User;

using SolnoRen.DAL.Messages;

using SolnoRen.Utility;

namespace SolnoRen.BOL.Messages
{
    /// <summary>
    /// All state and events are static, so every instance shares one message store; an instance is
    /// only needed to call Init and Dispose and to receive the two attachment events.
    /// </summary>
    public class Message : Interfaces.ILocalStorage
    {
        /// <summary>
        /// File key for the serialized conversation dictionary, read by Init and written by both
        /// save paths in SetStorageFlag and SaveToStorageWorker.
        /// </summary>
        private const string ALLMESSAGES_STORAGEKEY = "AllMessages";

        /// <summary>
        /// File key for the LastMessageInfoModel that persists the newest received creation stamp
        /// across runs.
        /// </summary>
        private const string ALLMESSAGES_LATESTCREATIONDATE_STORAGEKEY = "AllMessagesLatestCreationDate";

        /// <summary>
        /// Sentinel meaning no creation stamp is stored yet; while _allMessagesLatestCreationDate
        /// equals it, UpdateMessagesWorker asks for sent and received messages of every status
        /// instead of only new received ones.
        /// </summary>
        private const string MINIMUM_LATESTCREATIONDATE = "20000101T000000Z";

        private static AccountModel _currentAccount = null;

        /// <summary>
        /// Holds a server-format date string; InitLatestCreationDate sets it from storage or to the
        /// sentinel, and SetLatestCreationDate only moves it forward.
        /// </summary>
        private static string _allMessagesLatestCreationDate = string.Empty;

        /// <summary>
        /// Maps a key from Friend.GetFriendKey to that conversation's messages in arrival order; it
        /// is null before Init and after Dispose, so methods other than GetMessageModelByKeyAndId
        /// expect Init to have run.
        /// </summary>
        private static Dictionary<string, List<MessageModel>> _allMessages = null;

        /// <summary>
        /// Guards changes to _allMessages and to the message models inside it, and also serializes
        /// the file write so it does not run while a locked change is in progress.
        /// </summary>
        private static object _objToLock = new object();

        /// <summary>
        /// Set once by StartBackgroundTimers and cleared by Dispose; SetStorageFlag also reads it
        /// to choose between writing the file at once and leaving the write to the save timer.
        /// </summary>
        private static bool _blnBackgroundTimersRunning = false;

        /// <summary>
        /// Periodic fetch of new messages; RefreshMessages also uses its busy state to avoid
        /// starting a second manual fetch while one is running.
        /// </summary>
        private static BackgroundTimer _updateMessagesTimer = null;

        /// <summary>
        /// Periodic scan that finds messages past their expiration and expires them.
        /// </summary>
        private static BackgroundTimer _expiredMessagesTimer = null;

        /// <summary>
        /// Periodic check of _blnSaveToStorageFlag that writes the dictionary to storage when it is
        /// set.
        /// </summary>
        private static BackgroundTimer _saveToStorageTimer = null;

        /// <summary>
        /// Periodic push of Read and then Delivered status for received messages to the server.
        /// </summary>
        private static BackgroundTimer _updateReceivedMessagesServerStatusTimer = null;

        /// <summary>
        /// Periodic poll of the server for the status of sent messages still marked New or
        /// Delivered.
        /// </summary>
        private static BackgroundTimer _getSentMessagesServerStatusTimer = null;

        /// <summary>
        /// Dirty flag: any change sets it through SetStorageFlag, and SaveToStorageWorker clears it
        /// just before writing.
        /// </summary>
        private static bool _blnSaveToStorageFlag = false;

        /// <summary>
        /// Separate lock held only for reading or writing the dirty flag, so setting the flag does
        /// not wait on a file write that holds _objToLock.
        /// </summary>
        private static object _saveToStorageObjToLock = new object();

        /// <summary>
        /// Receives the conversations that gained messages in one fetch, keyed by conversation key,
        /// each with the friend account and only the new messages.
        /// </summary>
        public delegate void MessagesFromServerUpdated(Dictionary<string, UpdatedFriendMessagesModel> updatedConversations);

        //
        // Event: SentMessageStatusUpadted
        //
        public delegate void SentMessageStatusUpdated(List<MessageStatusModel> updatedMessageList);

        //
        // Event: SendMessageToServerCompleted
        //
        public delegate void SendMessageToServerCompleted(MessageModel sentMessage);

        /// <summary>
        /// Raised from ExpireMessage for a message with an attachment, after its status and
        /// attachment status are set to "Expired".
        /// </summary>
        public delegate void BinaryMessageExpired(MessageModel expiredMessage);

        //
        // Event: ConversationLoaded
        //
        public delegate void ConversationLoaded(List<MessageModel> messages);

        //
        // Event: ConversationDeleted
        //
        public delegate void ConversationDeleted(string key);

        /// <summary>
        /// Carries the conversation key, friend account, the number of new messages and the message
        /// to show as the latest.
        /// </summary>
        public delegate void ConversationUpdated(UpdatedConversationModel updatedConversationModel);

        /// <summary>
        /// Receives, per conversation key, the ids that the expiry scan found past their
        /// expiration.
        /// </summary>
        public delegate void ExpiredMessagesProcessed(Dictionary<string, List<long>> expiredMessagesDictionary);

        //
        // Event: UnreadMessageCountUpdated
        //
        public delegate void UnreadMessageCountUpdated(int unreadMessageCount);

        #region Public Event Handler Implementations

        /// <summary>
        /// These events are static, so a handler stays attached across Message instances until it
        /// is removed with -=.
        /// </summary>
        public static event MessagesFromServerUpdated MessagesFromServerUpdatedHandler;

        public static event SentMessageStatusUpdated SentMessageStatusUpdatedHandler;

        public static event BinaryMessageExpired BinaryMessageExpiredHandler;

        public static event SendMessageToServerCompleted SendMessageToServerCompletedHandler;

        public static event ConversationLoaded ConversationLoadedHandler;

        public static event ConversationDeleted ConversationDeletedHandler;

        public static event ConversationUpdated ConversationUpdatedHandler;

        public static event ExpiredMessagesProcessed ExpiredMessagesProcessedHandler;

        public static event UnreadMessageCountUpdated UnreadMessageCountUpdatedHandler;

        #endregion

        #region Public Methods

        /// <summary>
        /// Does no setup; Init loads the data and starts fetching, and Dispose undoes it.
        /// </summary>
        public Message()
        {
        }

        //
        // Called when the application is initialized.
        //
        public void Init()
        {
            // Assign "global" event handlers.
            BinaryAttachment.DownloadPhotoCompletedHandler += new BinaryAttachment.DownloadPhotoCompleted(BinaryAttachment_DownloadPhotoCompletedHandler);
            // Handlers are attached here and removed in Dispose; removal with a new delegate works
            // because delegates compare equal when target and method match.
            BinaryAttachment.PhotoViewedHandler += new BinaryAttachment.PhotoViewed(BinaryAttachment_PhotoViewedHandler);

            // Cached account of this session; the code below calls Account.GetCurrentAccount again
            // where it needs settings.
            _currentAccount = Account.GetCurrentAccount();


            // Deserializes the saved dictionary; a null result is treated as no saved messages.
            _allMessages = IsolatedStorageHelper.GetObjectFromFile<Dictionary<string, List<MessageModel>>>(ALLMESSAGES_STORAGEKEY);
            if (_allMessages == null)
            {
                // don't set the storage flag Init() is called.
                _allMessages = new Dictionary<string, List<MessageModel>>();
            }
            else
            {
                // Delete expired messages for all conversations.
                DeleteExpiredMessages();
                // After deleting the expired messages, make sure the conversation's counters are updated.
                UpdateConversationCounters();
            }

            // Must run before the fetch below, because UpdateMessagesWorker reads
            // _allMessagesLatestCreationDate to choose between the full and the new-only request.
            InitLatestCreationDate();

            // First fetch runs directly, outside any timer; its completion handler is what starts
            // the background timers.
            UpdateMessagesFromServer();
        }

        //
        // Called when the application is exited.
        //
        public void Dispose()
        {
            // Removes the handlers added in Init so a later Init does not attach them a second
            // time.
            BinaryAttachment.DownloadPhotoCompletedHandler -= new BinaryAttachment.DownloadPhotoCompleted(BinaryAttachment_DownloadPhotoCompletedHandler);
            BinaryAttachment.PhotoViewedHandler -= new BinaryAttachment.PhotoViewed(BinaryAttachment_PhotoViewedHandler);

            // Timers are null until the first fetch completes, so each is checked before Stop.
            if (_updateMessagesTimer != null) { _updateMessagesTimer.Stop(); }
            if (_expiredMessagesTimer != null) { _expiredMessagesTimer.Stop(); }
            if (_saveToStorageTimer != null) { _saveToStorageTimer.Stop(); }
            if (_updateReceivedMessagesServerStatusTimer != null) { _updateReceivedMessagesServerStatusTimer.Stop(); }
            if (_getSentMessagesServerStatusTimer != null) { _getSentMessagesServerStatusTimer.Stop(); }


            // Cleared under the lock so no locked change or file write is in progress; the
            // reference is then set to null.
            lock (_objToLock)
            {
                if (_allMessages != null)
                {
                    _allMessages.Clear();
                    _allMessages = null;
                }
            }


            // Reset so that after another Init the first fetch completion creates and starts new
            // timers.
            _blnBackgroundTimersRunning = false;
        }


        //
        // Process all of the messages that need to be processed after all of
        // the messages are loaded from server. (i.e. expired, friends and tokens).
        //
        private static void StartBackgroundTimers()
        {
            // Only the first call creates timers; later fetch completions reach here but find the
            // flag set.
            if (!_blnBackgroundTimersRunning)
            {
                // Set this to true so we don't call this function twice.
                _blnBackgroundTimersRunning = true;


                // Each timer gets a callback returning bool and a number; the callbacks clear the
                // timer's busy state from their completion handlers.
                _updateMessagesTimer = new BackgroundTimer(UpdateMessagesFromServer, 5);
                _updateMessagesTimer.Start();


                _expiredMessagesTimer = new BackgroundTimer(ProcessExpiredMessages, 5);
                _expiredMessagesTimer.Start();


                // The save timer runs SaveToStorageAsync, which writes only when the dirty flag is
                // set.
                _saveToStorageTimer = new BackgroundTimer(SaveToStorageAsync, 1);
                _saveToStorageTimer.Start();


                // This timer calls the parameterless overload, which pushes Read status and then
                // Delivered status.
                _updateReceivedMessagesServerStatusTimer = new BackgroundTimer(UpdateServerStatusForMessages, 3);
                _updateReceivedMessagesServerStatusTimer.Start();


                // Polls delivery and read status of sent messages.
                _getSentMessagesServerStatusTimer = new BackgroundTimer(GetServerStatusForMessages, 15);
                _getSentMessagesServerStatusTimer.Start();
            }
        }


        //
        // Delete the expired messages for all conversations.
        //
        private static void DeleteExpiredMessages()
        {
            // delete the expired messages for ALL CONVERSATIONS.

            if (Account.GetCurrentAccount().deletehistory_settings == "1")
            {
                // the user's settings are to delete expired messages.
                try
                {
                    // Only items inside each list are removed, never dictionary keys, so
                    // enumerating Keys is not disturbed.
                    foreach (string key in _allMessages.Keys)
                    {
                        // Expired messages are first collected into listToDelete, because removing
                        // from listM while iterating it would throw.
                        List<MessageModel> listM = _allMessages[key];
                        List<MessageModel> listToDelete = new List<MessageModel>();
                        foreach (MessageModel messageModel in listM)
                        {
                            // Only the exact status "Expired" is deleted; "New-Expired" and other
                            // statuses stay.
                            if (messageModel.status == "Expired")
                            {
                                // expired message.
                                listToDelete.Add(messageModel);
                            }
                        }

                        if (listToDelete.Count > 0)
                        {
                            // There are messages to delete for this conversation.
                            lock (_objToLock)
                            {
                                foreach (MessageModel messageModel in listToDelete)
                                {
                                    // Removes by reference, so only the collected model instances
                                    // are taken out.
                                    listM.Remove(messageModel);
                                }
                            }

                            // Called once for each conversation that lost messages; before the
                            // timers run, each call writes the whole file.
                            SetStorageFlag();
                        }
                    }
                }
                catch (Exception) { }
            }
        }


        //
        // Update the counter for each converation after we deleted messages.
        //
        private static void UpdateConversationCounters()
        {
            // Save the unread messages counts of friends into a dictionary
            Dictionary<string, int> unReadCounts = new Dictionary<string, int>();
            // Each non-empty conversation is recorded with its total message count, not only
            // unread messages; empty conversations are left out of the dictionary.
            try
            {
                foreach (string messageKey in _allMessages.Keys)
                {
                    List<MessageModel> messages = _allMessages[messageKey];
                    if (messages.Count > 0)
                    {
                        unReadCounts.Add(messageKey, messages.Count);
                    }
                }
            }
            catch (Exception) { }

            // Handed the counts even when the scan threw part way, in which case it receives only
            // the conversations counted so far.
            Conversation.UpdateCountersAndRemoveDeletedConversations(unReadCounts);
        }


        /// <summary>
        /// Marks the store dirty; after the timers start, the save timer writes it, and before that
        /// the file is written here at once.
        /// </summary>
        private static void SetStorageFlag()
        {
            lock (_saveToStorageObjToLock)
            {
                _blnSaveToStorageFlag = true;
            }

            // Before StartBackgroundTimers has run there is no save timer, so changes made during
            // Init are written synchronously.
            if (!_blnBackgroundTimersRunning)
            {
                lock (_objToLock)
                {
                    IsolatedStorageHelper.SaveObjectToFile<Dictionary<string, List<MessageModel>>>(_allMessages, ALLMESSAGES_STORAGEKEY);
                }
            }
        }


        //
        // Check the storage flag. If it's true
        //
        private static bool SaveToStorageAsync()
        {
            // With the flag set, a worker writes the file and its completion clears the timer's
            // busy state; with nothing to save, busy is cleared right here.
            if (_blnSaveToStorageFlag)
            {
                // start a BackgroundWorker to save to storage.
                BackgroundWorker bw = new BackgroundWorker();
                // DoWork does the write off the calling thread; the completion handler attached
                // below clears the busy state.
                bw.DoWork += new DoWorkEventHandler(SaveToStorageWorker);
                bw.RunWorkerAsync("");

                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SaveToStorageWorkerCompleted);
            }
            else
            {
                if (_saveToStorageTimer != null)
                {
                    _saveToStorageTimer.SetBusyState(false);
                }
            }
            // Returns true whatever happens, matching the bool callback the timer was given.
            return true;
        }


        //
        // Save to storage via background worker.
        //
        private static void SaveToStorageWorker(object sender, DoWorkEventArgs e)
        {
            lock (_saveToStorageObjToLock)
            {
                // The flag is cleared before the write, so a change made during or after the
                // write sets it again and is saved by the next pass.
                _blnSaveToStorageFlag = false;
            }

            // The write holds _objToLock so changes made under that lock cannot interleave with
            // serialization of the dictionary.
            lock (_objToLock)
            {
                IsolatedStorageHelper.SaveObjectToFile<Dictionary<string, List<MessageModel>>>(_allMessages, ALLMESSAGES_STORAGEKEY);
            }
        }


        /// <summary>
        /// Clears the save timer's busy state once the write finishes; the timer is null only if it
        /// was never created.
        /// </summary>
        private static void SaveToStorageWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_saveToStorageTimer != null)
            {
                _saveToStorageTimer.SetBusyState(false);
            }

            BackgroundWorker bw = (BackgroundWorker)sender;
        }


        //
        // Public method = Load conversation for the specificed recipientToken.
        //
        public static void LoadConversation(string messageKey)
        {
            // An unknown key gets a fresh empty list that is not added to _allMessages, so viewing
            // a conversation creates no entry.
            List<MessageModel> messagesToDisplay;
            if (!_allMessages.ContainsKey(messageKey))
            {
                messagesToDisplay = new List<MessageModel>();
            }
            else
            {
                // Get messages for the current conversation
                messagesToDisplay = _allMessages[messageKey];
            }

            // Expiry shortening and read marking happen before the UI is told, so handlers see the
            // updated models.
            ProcessLoadedConversationMessages(messagesToDisplay);

            // Notify all subscribing classes the conversation to the recipientToken has loaded.
            if (ConversationLoadedHandler != null)
            {
                // Handlers receive the live list held in _allMessages, not a copy, when the
                // conversation exists.
                ConversationLoadedHandler(messagesToDisplay);
            }
        }


        //
        // Process the messages that have been laoded from the Conversation view.
        //
        public static void ProcessLoadedConversationMessages(List<MessageModel> messagesToDisplay)
        {
            // Called when a conversation is shown; handles only text messages, since attachments
            // are handled one by one through BinaryAttachment_PhotoViewedHandler.
            bool blnSaveToStorage = false;
            bool blnUpdateReadStatus = false;

            foreach (MessageModel messageModel in messagesToDisplay)
            {
                // A non-empty binary_mimetype marks an attachment message; those are skipped here.
                if (string.IsNullOrEmpty(messageModel.binary_mimetype))
                {
                    // only process text messages. binary messages are processed per message as needed.

                    // check_deleteonread
                    if (ProcessDeleteOnReadSetting(messageModel))
                    {
                        // a 'deleteonread' message was updated. save.
                        blnSaveToStorage = true;
                    }

                    // process the message read status
                    if (ProcessMessageReadStatus(messageModel))
                    {
                        blnUpdateReadStatus = true;
                    }
                }
            }

            // Either change saves and pushes Read status at once; the push runs even when only an
            // expiration date was shortened.
            if (blnSaveToStorage || blnUpdateReadStatus)
            {
                SetStorageFlag();
                UpdateServerStatusForMessages("Read");
            }
        }


        //
        // Change the expiration date of a received message if the delete_on_read==1 and the message has NOT
        // expired yet.
        //
        private static bool ProcessDeleteOnReadSetting(MessageModel messageModel)
        {
            // Returns true only when the expiration date was pulled in, so callers save only on a
            // real change.
            bool blnReturn = false;

            // Applies to received messages that are not expired and whose delete_on_read is "1";
            // sent messages and other values are left alone.
            if (messageModel.direction == "Received" && messageModel.status != "Expired" && messageModel.delete_on_read == "1")
            {
                // only process received messages that have not expired.
                // check if local expiration date is greater than max expiration date. if so, change to greater.
                DateTime expireDate = messageModel.utc_expiration_date;
                // The cap is the expiration that GetUtcExpirationDate(60) gives from now; if the
                // stored expiration is later, the message is moved up to the cap, and if it is
                // already earlier it is kept.
                DateTime maxDeleteOnReadExpireDate = DateHelper.GetUtcExpirationDate(60);
                if (maxDeleteOnReadExpireDate < expireDate)
                {
                    // change the expiration date of the message
                    lock (_objToLock)
                    {
                        messageModel.utc_expiration_date = maxDeleteOnReadExpireDate;
                    }

                    blnReturn = true;
                }
            }

            return blnReturn;
        }


        //
        // Set the read status client-side to "1" if the message is a received message
        //
        private static bool ProcessMessageReadStatus(MessageModel messageModel)
        {
            // Returns true for every received message not in "Expired", "New-Expired" or "Read",
            // even when client_read is already "1", so each load repeats the work until the server
            // pass sets the status to "Read".
            bool blnReturn = false;

            // The status becomes "Read" only in UpdateServerStatusForMessagesCompleted, after the
            // server accepted the read push.
            if (messageModel.direction == "Received" && messageModel.status != "Expired" && messageModel.status != "New-Expired" && messageModel.status != "Read")
            {
                // Process the received message by setting the client "read" status.
                lock (_objToLock)
                {
                    // client_read "1" is what the Read pass of UpdateServerStatusForMessagesWorker
                    // looks for when choosing ids to push.
                    messageModel.client_read = "1";
                }
                blnReturn = true;

                // Update read status for this conversation
                Conversation.UpdateReceivedMessageStatus(messageModel);
            }

            return blnReturn;
        }


        //
        // Check if the passed message timestamp (messageTime) has gone past the allowed buffer time
        // for it's expiration date.
        //
        public static bool MessageHasExpired(MessageModel messageModel, int secondsPastExpirationDate)
        {
            // Returns false for null, "Expired" and "Pending" messages; otherwise MessageUtility
            // compares utc_expiration_date with now plus the given grace in
            // secondsPastExpirationDate.
            bool hasExpired = false;

            if (messageModel != null && messageModel.status != "Expired" && messageModel.status != "Pending")
            {
                // Compare the current time to the expiration date of the message, and calculate if
                // the 'secondsPastExpirationDate' time has passed.
                hasExpired = MessageUtility.ExpirationDateHasPassed(messageModel.utc_expiration_date, secondsPastExpirationDate);
            }

            return hasExpired;
        }


        //
        // Expire the messages in the passed messageModel
        //
        private static void ExpireMessage(MessageModel messageModel)
        {
            // Pending messages are not expired, so a message still being sent survives until its
            // send completes; already expired ones are skipped.
            if (messageModel.status != "Expired" && messageModel.status != "Pending")
            {
                // Expire the message.
                lock (_objToLock)
                {
                    // The body is blanked so expired text is not kept in the stored file.
                    messageModel.status = "Expired";
                    messageModel.message = "";

                    // check if this is a binary message
                    if (!string.IsNullOrEmpty(messageModel.binary_mimetype))
                    {
                        // Change the attachment status to 'Expired'.
                        messageModel.binary_message_status = "Expired";
                    }
                }

                // Attachment messages also notify subscribers, outside the lock, after the status
                // change.
                if (!string.IsNullOrEmpty(messageModel.binary_mimetype))
                {
                    // This is a binary message that expired, so delete the attachment and image from the filesystem.
                    BinaryMessageExpiredHandler(messageModel);
                }
            }
        }


        /// <summary>
        /// Prepares a message entering the store: sets its direction, recomputes the local
        /// expiration from expire_in, and encrypts the body with the account's salt seed, so a body
        /// passed through it twice is encrypted twice.
        /// </summary>
        private static void FormatMessageModel(MessageModel messageModel, string direction)
        {
            messageModel.direction = direction;
            messageModel.utc_expiration_date = DateHelper.GetUtcExpirationDate(messageModel.expire_in);

            // encrypt the message body
            messageModel.message = EncryptionHelper.Instance(Account.GetEncryptionSaltSeed()).AesEncrypt(messageModel.message);
        }


        /// <summary>
        /// Loads the persisted stamp; a missing file or empty created_on leaves the sentinel, which
        /// makes the next fetch a full one.
        /// </summary>
        private static void InitLatestCreationDate()
        {
            LastMessageInfoModel lastMessageInfoModel = IsolatedStorageHelper.GetObjectFromFile<LastMessageInfoModel>(ALLMESSAGES_LATESTCREATIONDATE_STORAGEKEY);
            if (lastMessageInfoModel == null || string.IsNullOrEmpty(lastMessageInfoModel.created_on))
            {
                _allMessagesLatestCreationDate = MINIMUM_LATESTCREATIONDATE;
            }
            else
            {
                _allMessagesLatestCreationDate = lastMessageInfoModel.created_on;
            }
        }


        /// <summary>
        /// Only received messages call this; it moves the stamp forward and persists it, and once
        /// any stamp is stored the fetch no longer equals the sentinel and asks only for new
        /// received messages.
        /// </summary>
        private static void SetLatestCreationDate(MessageModel newMessage)
        {
            if (!string.IsNullOrEmpty(newMessage.created_on))
            {
                // Both strings are parsed to UTC dates, so the comparison is by time and not by
                // text.
                DateTime newDate = DateHelper.GetUtcDateFromUtcString(newMessage.created_on);
                DateTime latestDate = DateHelper.GetUtcDateFromUtcString(_allMessagesLatestCreationDate);

                if (newDate > latestDate)
                {
                    // One second is added: a message created at 10:00:05 stores 10:00:06 as the
                    // stamp.
                    _allMessagesLatestCreationDate = DateHelper.GetServerDateStringFromDate(newDate.AddSeconds(1));

                    LastMessageInfoModel lastMessageInfoModel = new LastMessageInfoModel()
                    {
                        message_id = newMessage.id,
                        created_on = _allMessagesLatestCreationDate
                    };
                    // Persisted with the message id so the stamp survives a restart and
                    // InitLatestCreationDate picks it up.
                    IsolatedStorageHelper.SaveObjectToFile<LastMessageInfoModel>(lastMessageInfoModel, ALLMESSAGES_LATESTCREATIONDATE_STORAGEKEY);
                }
            }
        }


        //
        // Update messages based on timer.
        // Don't do anything if the timer is running.
        //
        public static void RefreshMessages()
        {
            // Does nothing before the timers exist or while a fetch the timer tracks is running;
            // UpdateMessagesCompleted clears the busy state it sets here.
            if (_updateMessagesTimer != null && !_updateMessagesTimer.IsBusy())
            {
                _updateMessagesTimer.SetBusyState(true);
                UpdateMessagesFromServer();
            }
        }


        /// <summary>
        /// Returns true for the timer callback; the current token is read on the calling thread and
        /// passed to the worker as its argument.
        /// </summary>
        private static bool UpdateMessagesFromServer()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(UpdateMessagesWorker);
            bw.RunWorkerAsync(Account.GetCurrentToken());

            // The completion handler merges the results, raises the event, starts the timers on
            // first use and clears the busy state.
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateMessagesCompleted);

            return true;
        }


        //
        // Create a background worker to get new messages from the server.
        //
        private static void UpdateMessagesWorker(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, UpdatedFriendMessagesModel> newMessageDictionary = new Dictionary<string, UpdatedFriendMessagesModel>();
            Dictionary<string, List<long>> attachmentMessageDictionary = new Dictionary<string, List<long>>();

            // By default only new received messages are requested; with the sentinel still in
            // place, both directions of every status are requested to rebuild the store.
            string url = string.Format("{0}/api/v2/messages?direction=received&status=new", AppSettings.ApiUrl);
            if (_allMessagesLatestCreationDate == MINIMUM_LATESTCREATIONDATE)
            {
                url = string.Format("{0}/api/v2/messages?direction=received&direction=sent&status=all", AppSettings.ApiUrl, _allMessagesLatestCreationDate);
            }

            // The token comes from the argument, captured when the worker was started.
            TokenModel tokenModel = (TokenModel)e.Argument;
            try
            {
                // On a non-OK status, an empty body or an exception, the dictionaries stay empty
                // and the result below is still set.
                WebResponseModel wrm = MessageDAL.GetMessages(url, tokenModel.token_encoded);
                if (wrm.StatusCode == System.Net.HttpStatusCode.OK && !string.IsNullOrEmpty(wrm.ResponseString))
                {
                    MessageCollectionModel messageCollection = JsonHelper.Deserialize<MessageCollectionModel>(wrm.ResponseString);
                    //
                    // sent
                    //
                    if (messageCollection != null && messageCollection.sent != null && messageCollection.sent.Count > 0)
                    {
                        // Sent messages are grouped under the recipient's key, received ones under
                        // the sender's key.
                        foreach (MessageModel messageModel in messageCollection.sent)
                        {
                            // True only for an id not already stored for that conversation, so
                            // only new messages get the attachment setup.
                            if (AddNewMessageToTempDictionary(newMessageDictionary, messageModel.recipient, messageModel, "Sent"))
                            {
                                // Handle the binary attachments here.
                                // Check if the message has an binary attachment, if it is, make sure this app has downloaded the photo and
                                // if not, download it.
                                // This is done because the accounts may have multiple devices and  this check covers the case if the message
                                // was sent from another device.
                                if (!string.IsNullOrEmpty(messageModel.binary_mimetype) && messageModel.status != "Expired" && !MessageHasExpired(messageModel, 0))
                                {
                                    // An unexpired attachment message is marked "New", the
                                    // attachment state for one whose photo is not yet downloaded;
                                    // a zero grace is passed to MessageHasExpired.
                                    messageModel.binary_message_status = "New";
                                }
                            }
                        }
                    }

                    //
                    // received
                    //
                    if (messageCollection != null && messageCollection.received != null && messageCollection.received.Count > 0)
                    {
                        foreach (MessageModel messageModel in messageCollection.received)
                        {
                            if (AddNewMessageToTempDictionary(newMessageDictionary, messageModel.sender, messageModel, "Received"))
                            {
                                // update the server status
                                if (messageModel.status == "Delivered")
                                {
                                    messageModel.server_delivered = "1";
                                }
                                else if (messageModel.status == "Read")
                                {
                                    messageModel.server_delivered = "1";
                                    messageModel.server_read = "1";
                                }

                                // Only received messages move the creation stamp; sent messages
                                // from a full fetch leave it unchanged.
                                SetLatestCreationDate(messageModel);

                                // Handle the binary attachments here.
                                // Check if the message has an binary attachment, if it is, make sure this app has downloaded the photo and
                                // if not, download it.
                                // This is done because the accounts may have multiple devices and  this check covers the case if the message
                                // was sent from another device.
                                if (!string.IsNullOrEmpty(messageModel.binary_mimetype) && messageModel.status != "Expired" && !MessageHasExpired(messageModel, 0))
                                {
                                    messageModel.binary_message_status = "New";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Always sets a result, empty or not, so the completion handler can clear busy state
            // and start the timers.
            UpdatedMessagesModel updatedMessagesModel = new UpdatedMessagesModel()
            {
                newMessageDictionary = newMessageDictionary,
                attachmentMessageIdDictionary = attachmentMessageDictionary
            };
            e.Result = updatedMessagesModel;
        }
        


        /// <summary>
        /// Returns true and appends the message to the temporary per-key list when its id is not
        /// already stored; a stored id returns false and adds nothing. Ids are not checked against
        /// messages already placed in the temporary dictionary.
        /// </summary>
        private static bool AddNewMessageToTempDictionary(Dictionary<string, UpdatedFriendMessagesModel> newMessageDictionary, FriendAccountModel friendAccountModel, MessageModel messageToAdd, string direction)
        {
            bool blnFound = false;

            // Received messages pass the sender and sent ones the recipient, so both directions of
            // a conversation share one key.
            string key = Friend.GetFriendKey(friendAccountModel);

            //
            // First check if the message key is in the _allMessages.
            //
            if (_allMessages.ContainsKey(key))
            {
                // The messageToken is in the dictionary, so just add the message to the appropriate list.
                IList <MessageModel> messageList = _allMessages[key];
                // Linear search by id; for example, stored ids 5 and 6 with incoming 6 set
                // blnFound, while incoming 7 goes on to be added.
                foreach (MessageModel messageModel in messageList)
                {
                    if (messageModel.id == messageToAdd.id)
                    {
                        blnFound = true;
                        break;
                    }
                }
            }

            if (!blnFound)
            {
                //
                // Check if the messageToken is in the passed newMessageDictionary.
                //
                List<MessageModel> messageList;
                // One UpdatedFriendMessagesModel per key holds the friend account and a list of
                // that key's new messages.
                if(newMessageDictionary.ContainsKey(key))
                {
                    // The messageToken is in the dictionary, so just add the message to the appropriate list.
                    messageList = newMessageDictionary[key].messageList;
                }
                else
                {
                    // The messageToken isn't in the dictionary, so add the dictionary entry and new list then add the message.
                    messageList = new List<MessageModel>();

                    UpdatedFriendMessagesModel updatedFriendMessagesModel = new UpdatedFriendMessagesModel()
                    {
                        messageFriend = friendAccountModel,
                        messageList = messageList
                    };
                    // The entry holds the same list object as messageList, so the Add below shows
                    // up through the dictionary.
                    newMessageDictionary.Add(key, updatedFriendMessagesModel);
                }

                // format the for the proper direction
                FormatMessageModel(messageToAdd, direction);
                // Add the message to the appropriate List
                messageList.Add(messageToAdd);
            }

            // The caller relies on this to run its per-message setup only for newly added
            // messages.
            return (!blnFound);
        }


        //
        // Background worker event that's triggered when all messages have been retrieved from the server. The argument for this event
        // is a collection of new messages from each conversation. This method ads them to the local storage and conversation control.
        //
        private static void UpdateMessagesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Merges the fetched messages on the completion side; a null result skips the merge
            // and the event but still starts timers and clears busy.
            if (e.Result != null)
            {
                UpdatedMessagesModel updatedMessagesModel = (UpdatedMessagesModel)e.Result;
                Dictionary<string, UpdatedFriendMessagesModel> updatedConversations = new Dictionary<string, UpdatedFriendMessagesModel>();

                Dictionary<string, UpdatedFriendMessagesModel> newMessageDictionary = updatedMessagesModel.newMessageDictionary;
                // With new messages present, each conversation's list is found or created, the
                // messages are appended, and the friend accounts are passed on.
                if (newMessageDictionary != null && newMessageDictionary.Count > 0)
                {
                    List<FriendAccountModel> newFriendAccounts = new List<FriendAccountModel>();
                    List<string> keysWithSentMessagesOnly = new List<string>();

                    try
                    {
                        FriendAccountModel messageFriendAccount;
                        List<MessageModel> newMessages;
                        List<MessageModel> allMessages;
                        foreach (string messageKey in newMessageDictionary.Keys)
                        {
                            // Get the UpdatedFriendMessagesModel, then parse the parts.
                            messageFriendAccount = newMessageDictionary[messageKey].messageFriend;
                            newMessages = newMessageDictionary[messageKey].messageList;

                            allMessages = null;
                            // An existing conversation gets the new messages appended; an unseen
                            // key gets a new list added under the lock.
                            if (_allMessages.ContainsKey(messageKey))
                            {
                                // the recipientToken is in the list of conversations from the current UI session, so
                                // simple append the new messages to the converation.
                                allMessages = _allMessages[messageKey];
                            }
                            else
                            {
                                // the recipientToken isn't in the list of conversations.
                                allMessages = new List<MessageModel>();
                                lock (_objToLock)
                                {
                                    _allMessages.Add(messageKey, allMessages);
                                }
                            }

                            // client_delivered "1" makes each new message eligible for the
                            // Delivered pass of the status push.
                            lock (_objToLock)
                            {
                                foreach (MessageModel messageModel in newMessages)
                                {
                                    messageModel.client_delivered = "1";

                                    // add the message to the conversation message list
                                    allMessages.Add(messageModel);
                                }
                            }

                            // The event carries only the new messages per conversation, not the
                            // full history.
                            updatedConversations.Add(messageKey, new UpdatedFriendMessagesModel() { messageFriend = messageFriendAccount, messageList = newMessages });
                            newFriendAccounts.Add(messageFriendAccount);
                        }

                        SetStorageFlag();
                        // Friend accounts from the fetched messages are passed to
                        // Friend.UpdateMessageFriends after the store is marked dirty.
                        Friend.UpdateMessageFriends(newFriendAccounts);
                    }
                    catch (Exception) { }
                }

                // Raised whenever a result exists, even when it reports no conversations.
                if (MessagesFromServerUpdatedHandler != null)
                {
                    MessagesFromServerUpdatedHandler(updatedConversations);
                }
            }


            // The first completed fetch starts the timers, whether or not that fetch returned
            // anything.
            if (!_blnBackgroundTimersRunning)
            {
                // Let the background timers be started
                Message.StartBackgroundTimers();
            }

            // Ends the busy state set by RefreshMessages, so the next manual refresh can run.
            if (_updateMessagesTimer != null)
            {
                _updateMessagesTimer.SetBusyState(false);
            }

            BackgroundWorker bw = (BackgroundWorker)sender;
        }


        //
        // Update the server status for messages all messages for the specificed status.
        //
        private static bool UpdateServerStatusForMessages()
        {
            // Update the server status for "Read" first.
            UpdateServerStatusForMessages("Read");

            // then update the server status for recived "Delivered".
            // This is separated because "Read" messages take priority.
            UpdateServerStatusForMessages("Delivered");

            // Returns true for the timer callback; the two calls start separate workers that run
            // concurrently.
            return true;
        }


        //
        // Update the server's status for messages-received (i.e "Delivered" or "Read")
        //
        private static void UpdateServerStatusForMessages(string messageStatus)
        {
            // Each call marks the push timer busy, and each completion clears it.
            if (_updateReceivedMessagesServerStatusTimer != null) { _updateReceivedMessagesServerStatusTimer.SetBusyState(true); }

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(UpdateServerStatusForMessagesWorker);
            // The status string is the worker's argument; the completion handler attached below
            // applies the accepted updates.
            bw.RunWorkerAsync(messageStatus);

            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateServerStatusForMessagesCompleted);
        }


        private static void UpdateServerStatusForMessagesWorker(object sender, DoWorkEventArgs e)
        {
            string messageStatus = (string)e.Argument;
            // Keyed by message id; a duplicate id across conversations makes Add throw, which ends
            // the scan in the catch and leaves the server call unmade.
            Dictionary<long, MessageStatusModel> messagesToUpdateDictionary = new Dictionary<long, MessageStatusModel>();

            // get list of messages that the that "recipient" staus = "Delivered"
            // and have the status = "Delivered"
            StringBuilder csvMessageIds = new StringBuilder();
            try
            {
                // Scanned under the lock, so a message sent or merged meanwhile cannot end the pass.
                lock (_objToLock)
                {
                    foreach (string messageKey in _allMessages.Keys)
                    {
                        foreach (MessageModel messageModel in _allMessages[messageKey])
                        {
                            if (messageModel.direction == "Received")
                            {
                                if (messageStatus == "Delivered")
                                {
                                    // Delivered pass: received messages delivered on this device,
                                    // not yet confirmed delivered by the server, and not read
                                    // here, since reading sends Read instead.
                                    if (!string.IsNullOrEmpty(messageModel.client_delivered) && messageModel.client_delivered == "1"
                                            && (string.IsNullOrEmpty(messageModel.server_delivered) || messageModel.server_delivered == "0")
                                            && messageModel.client_read != "1")
                                    {
                                        // the received message has been delivered.
                                        csvMessageIds.Append("&message_id=").Append(messageModel.id.ToString());
                                        messagesToUpdateDictionary.Add(messageModel.id, new MessageStatusModel() { message_key = messageKey, status = messageStatus });
                                    }
                                }
                                else if (messageStatus == "Read")
                                {
                                    // Read pass: received messages read on this device whose read
                                    // state the server has not confirmed.
                                    if (!string.IsNullOrEmpty(messageModel.client_read) && messageModel.client_read == "1")
                                    {
                                        // the received message has been read.
                                        if (string.IsNullOrEmpty(messageModel.server_read) || messageModel.server_read == "0")
                                        {
                                            csvMessageIds.Append("&message_id=").Append(messageModel.id.ToString());
                                            messagesToUpdateDictionary.Add(messageModel.id, new MessageStatusModel() { message_key = messageKey, status = messageStatus });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // No matching ids means no request; an empty dictionary is returned.
                if (csvMessageIds.Length > 0)
                {
                    // Update the message status on the server.
                    //
                    // PUT LIST
                    // body = "status=status&message_id=001&message_id=002"
                    //
                    string body = "status=" + messageStatus + csvMessageIds;
                    // The body is built as "status=Read&message_id=12&message_id=15", the ids
                    // appended in scan order.
                    string postUrl = string.Format("{0}/api/v2/messages", AppSettings.ApiUrl);

                    WebResponseModel wrmPutMessagesStatus = MessageDAL.UpdateStatusForList(postUrl, body, Account.GetCurrentToken().token_encoded);
                    // A 204 or 200 response carries per-message results that are parsed below.
                    if (wrmPutMessagesStatus.StatusCode == System.Net.HttpStatusCode.NoContent || wrmPutMessagesStatus.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string respData = wrmPutMessagesStatus.ResponseString;
                        // The response is flattened by stripping braces, quotes and backslashes;
                        // for example {"12":204,"15":404} becomes "12:204,15:404", so id 12 stays
                        // in the dictionary and 15 is removed.
                        string cleanResp = respData.Replace("{", "").Replace("}", "").Replace("\"", "").Replace("\\", "");
                        string[] idsFromResp = cleanResp.Split(',');
                        foreach (string s in idsFromResp)
                        {
                            string[] sResult = s.Split(':');
                            long messageId = Convert.ToInt64(sResult[0]);
                            int retStatusCode = Convert.ToInt32(sResult[1]);

                            // Remove any messages from list that were not updated successfully.
                            if (retStatusCode != 204 && messagesToUpdateDictionary.ContainsKey(messageId))
                            {
                                messagesToUpdateDictionary.Remove(messageId);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // The completion handler marks every id left in this dictionary as updated on the
            // server.
            e.Result = messagesToUpdateDictionary;
        }


        /// <summary>
        /// Applies accepted status updates to the live models, found again by key and id, since the
        /// worker held only ids.
        /// </summary>
        private static void UpdateServerStatusForMessagesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool blnUpdateStorage = false;
            bool blnUpdateUnreadCount = false;

            try
            {
                Dictionary<long, MessageStatusModel> messagesToUpdateDictionary = (Dictionary<long, MessageStatusModel>)e.Result;
                if (messagesToUpdateDictionary != null && messagesToUpdateDictionary.Count > 0)
                {
                    MessageStatusModel messageStatusModel;
                    foreach (long id in messagesToUpdateDictionary.Keys)
                    {
                        messageStatusModel = messagesToUpdateDictionary[id];
                        // A message removed since the scan yields null and is skipped.
                        MessageModel messageModel = GetMessageModelByKeyAndId(messageStatusModel.message_key, id);
                        if (messageModel != null)
                        {
                            lock (_objToLock)
                            {
                                // Delivered sets the server flag but does not lower a message
                                // already in "Read".
                                if (messageStatusModel.status == "Delivered")
                                {
                                    messageModel.server_delivered = "1";
                                    if (messageModel.status != "Read")
                                    {
                                        messageModel.status = "Delivered";
                                    }
                                }
                                else if (messageStatusModel.status == "Read")
                                {
                                    // Only a Read update changes what counts as unread, so only
                                    // then is the unread count refreshed.
                                    blnUpdateUnreadCount = true;
                                    messageModel.server_read = "1";
                                    messageModel.status = "Read";
                                }
                            }


                            blnUpdateStorage = true;
                        }
                    }
                }

                if (blnUpdateStorage)
                {
                    SetStorageFlag();
                }

                if (blnUpdateUnreadCount)
                {
                    UpdateUnreadMessageCount();
                }
            }
            catch (Exception) { }


            BackgroundWorker bw = (BackgroundWorker)sender;
            // Cleared even when the update threw, since the catch above sits before this line.
            if (_updateReceivedMessagesServerStatusTimer != null) { _updateReceivedMessagesServerStatusTimer.SetBusyState(false); }
        }



        //
        // Load messages from server. Put in background worker to not lock up UI.
        //
        private static bool GetServerStatusForMessages()
        {
            // Returns true for the timer callback; the worker gathers pending sent ids and asks
            // the server for their status.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(GetServerStatusForMessagesWorker);
            bw.RunWorkerAsync("");

            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(GetServerStatusForMessagesCompleted);

            return true;
        }


        private static void GetServerStatusForMessagesWorker(object sender, DoWorkEventArgs e)
        {
            string status = (string)e.Argument;

            // get list of messages that the that "recipient" staus = "Delivered"
            int dummyIntValue;
            // Holds per key lightweight copies with only id and an empty status, so the worker
            // records server answers without touching the live models.
            Dictionary<string, List<MessageModel>> messageIdsWithStatus = new Dictionary<string, List<MessageModel>>();
            StringBuilder csvMessageIds = new StringBuilder();
            try
            {
                // Scanned under the lock, so a message sent or merged meanwhile cannot end the pass.
                lock (_objToLock)
                {
                    foreach (string messageKey in _allMessages.Keys)
                    {
                        foreach (MessageModel messageModel in _allMessages[messageKey])
                        {
                            if (messageModel.direction == "Sent")
                            {
                                // Only sent messages in "New" or "Delivered" are polled; Read,
                                // Pending, Undelivered and Expired ones are not asked about again.
                                if (messageModel.status == "New" || messageModel.status == "Delivered")
                                {
                                    csvMessageIds.Append("&message_id=").Append(messageModel.id.ToString());

                                    MessageModel keyValMessageModel = new MessageModel() { id = messageModel.id, status = "" };
                                    List<MessageModel> messageList = new List<MessageModel>();
                                    if (messageIdsWithStatus.ContainsKey(messageKey))
                                    {
                                        messageList = messageIdsWithStatus[messageKey];
                                    }
                                    else
                                    {
                                        messageIdsWithStatus.Add(messageKey, messageList);
                                    }
                                    messageList.Add(keyValMessageModel);
                                }
                            }
                        }
                    }
                }

                if (csvMessageIds.Length > 0)
                {
                    //
                    // SENT
                    // body = "status=status&message_id=001&message_id=002"
                    //
                    string getUrl = string.Format(
                        "{0}/api/v2/messages/status?{1}",
                        AppSettings.ApiUrl,
                        csvMessageIds.ToString().Remove(0, 1));
                    // Remove(0, 1) drops the leading '&', giving a query such as
                    // "message_id=12&message_id=15".
                    WebResponseModel wrmGetMessagesStatus = MessageDAL.GetStatusForList(getUrl, Account.GetCurrentToken().token_encoded);
                    if (wrmGetMessagesStatus.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string respData = wrmGetMessagesStatus.ResponseString;
                        // Flattened like the push response; {"12":"Read","15":404} becomes
                        // "12:Read,15:404", where the numeric answer for 15 is ignored.
                        string cleanResp = respData.Replace("{", "").Replace("}", "").Replace("\"", "").Replace("\\", "");
                        string[] idsFromResp = cleanResp.Split(',');
                        foreach (string strIdKey in idsFromResp)
                        {
                            string[] sResult = strIdKey.Split(':');
                            long messageId = Convert.ToInt64(sResult[0]);
                            string messageStatus = sResult[1];

                            // NOT CHANGED && NOT EXPIRED = not an integer, so we check of the value contains "Delivered" or "Read".
                            // Using integers as return values causes problems in processing because each request returns a
                            // diffrent http status code.
                            if (!int.TryParse(messageStatus, out dummyIntValue))
                            {
                                // Only the words "Delivered" and "Read" are copied; other
                                // non-numeric answers leave the empty status in place.
                                if (messageStatus == "Delivered" || messageStatus == "Read")
                                {
                                    // Find the message (using the id) in the allMessages.
                                    // Cycle through the keys to find the one that has the message id.
                                    // There's nested foreach because we know the ids are unique to this instance of the app.
                                    foreach (string messageKey in messageIdsWithStatus.Keys)
                                    {
                                        foreach (MessageModel messageModel in messageIdsWithStatus[messageKey])
                                        {
                                            if (messageModel.id == messageId)
                                            {
                                                // The break leaves only the inner loop; the outer
                                                // loop still visits the other keys.
                                                messageModel.status = messageStatus;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Returned even when the scan or the request threw; copies the server did not answer
            // keep an empty status.
            e.Result = messageIdsWithStatus;
        }


        /// <summary>
        /// Copies server statuses onto the live sent messages and reports each change to
        /// subscribers.
        /// </summary>
        private static void GetServerStatusForMessagesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool blnUpdateStorageFlag = false;

            List<MessageStatusModel> updatedMessageList = new List<MessageStatusModel>();
            // The worker always sets this dictionary, so it is read without a null check.
            Dictionary<string, List<MessageModel>> serverStatusResultList = (Dictionary<string, List<MessageModel>>)e.Result;
            if (serverStatusResultList.Count > 0)
            {
                List<MessageModel> messageList;
                foreach(string messageKey in serverStatusResultList.Keys)
                {
                    messageList = serverStatusResultList[messageKey];
                    foreach (MessageModel messageModel in messageList)
                    {
                        // Update the message status
                        if (messageModel.status == "Delivered" || messageModel.status == "Read")
                        {
                            MessageModel tempMessageModel = GetMessageModelByKeyAndId(messageKey, messageModel.id);
                            // Skips messages that are gone, unchanged, or already expired locally.
                            if (tempMessageModel != null && tempMessageModel.status != messageModel.status && tempMessageModel.status != "Expired")
                            {
                                // Prevent updating Read messages to Delivered.
                                if (!(tempMessageModel.status == "Read" && messageModel.status == "Delivered"))
                                {
                                    blnUpdateStorageFlag = true;

                                    // message status is 'ON' the server, but not changed in local storage yet.
                                    lock (_objToLock)
                                    {
                                        // Set the status to the current status.
                                        tempMessageModel.status = messageModel.status;
                                        // Recorded under the lock with the new status, so the
                                        // event reports exactly what was stored.
                                        updatedMessageList.Add(new MessageStatusModel() { 
                                            message_id = tempMessageModel.id,
                                            message_key = messageKey,
                                            status = tempMessageModel.status
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Saved only when at least one status changed.
            if (blnUpdateStorageFlag)
            {
                SetStorageFlag();
            }

            if (_getSentMessagesServerStatusTimer != null)
            {
                _getSentMessagesServerStatusTimer.SetBusyState(false);
            }


            // The event is raised only when there is something to report.
            if (updatedMessageList.Count > 0 && SentMessageStatusUpdatedHandler != null)
            {
                SentMessageStatusUpdatedHandler(updatedMessageList);
            }

            BackgroundWorker bw = (BackgroundWorker)sender;
        }



        //
        // Check each conversation for expired messages, and expire those messages.
        //
        private static bool ProcessExpiredMessages()
        {
            // Returns true for the timer callback; the worker finds expired ids and the completion
            // handler expires them.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(ProcessExpiredMessagesWorker);
            bw.RunWorkerAsync("");

            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProcessExpiredMessagesCompleted);
            return true;
        }


        //
        // Process expired messages in a background thread to prevent blocking the UI.
        //
        private static void ProcessExpiredMessagesWorker(object sender, DoWorkEventArgs e)
        {
            // Maps each conversation key to the ids found past their expiration in that pass.
            Dictionary<string, List<long>> expiredMessagesDictionary = new Dictionary<string, List<long>>();

            // Cycle through all conversations to expire messages for each conversation.
            try
            {
                // Scanned under the lock, so a message sent or merged meanwhile cannot end the pass.
                lock (_objToLock)
                {
                    foreach (string messageKey in _allMessages.Keys)
                    {
                        List<MessageModel> messages = _allMessages[messageKey];
                        foreach (MessageModel message in messages)
                        {
                            // Messages are taken as expired only after a grace of 3 passed to
                            // MessageHasExpired; Pending and already expired ones are never
                            // listed.
                            if (MessageHasExpired(message, 3))
                            {
                                if (!expiredMessagesDictionary.ContainsKey(messageKey))
                                {
                                    expiredMessagesDictionary.Add(messageKey, new List<long>());
                                }
                                expiredMessagesDictionary[messageKey].Add(message.id);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            e.Result = expiredMessagesDictionary;
        }


        //
        // Expire the messages in the BackgroundWorker event argument.
        //
        private static void ProcessExpiredMessagesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Expires the listed messages on the completion side, matching each message in a
            // conversation against that key's id list.
            Dictionary<string, List<long>> expiredMessagesDictionary = (Dictionary<string, List<long>>)e.Result;
            if (expiredMessagesDictionary != null && expiredMessagesDictionary.Count > 0)
            {
                List<MessageModel> messages;
                foreach (string messageKey in expiredMessagesDictionary.Keys)
                {
                    messages = _allMessages[messageKey];
                    foreach (MessageModel message in messages)
                    {
                        // The inner loop stops at the first id matching this message.
                        foreach (long id in expiredMessagesDictionary[messageKey])
                        {
                            if (message.id == id)
                            {
                                ExpireMessage(message);
                                break;
                            }
                        }
                    }
                }

                // Saves whenever anything was listed, even if ExpireMessage skipped a message
                // whose status changed since the scan.
                SetStorageFlag();

                if (ExpiredMessagesProcessedHandler != null)
                {
                    // Subscribers receive the same key-to-ids map the worker produced.
                    ExpiredMessagesProcessedHandler(expiredMessagesDictionary);
                }
            }

            // Clears the expiry timer's busy state whether or not anything expired.
            if (_expiredMessagesTimer != null) { _expiredMessagesTimer.SetBusyState(false); }

            BackgroundWorker bw = (BackgroundWorker)sender;
        }


        /// <summary>
        /// Adds the message locally as "Pending", which keeps it out of expiry until
        /// SendMessageCompleted sets its server status.
        /// </summary>
        public static void SendMessage(MessageModel messageToSend)
        {
            messageToSend.status = "Pending";
            messageToSend.direction = "Sent";
            // created_on and a provisional expiration from GetUtcExpirationDate(300) are set
            // locally; the server's values replace them after a successful send.
            messageToSend.created_on = DateHelper.GetServerDateStringFromDate(DateTime.Now.ToUniversalTime());
            messageToSend.utc_expiration_date = DateHelper.GetUtcExpirationDate(300);

            // Conversations are keyed by the recipient, the same key that SendMessageCompleted
            // recomputes to find this message.
            string key = Friend.GetFriendKey(messageToSend.recipient);
            List<MessageModel> messages;
            if (_allMessages.ContainsKey(key))
            {
                messages = _allMessages[key];
            }
            else
            {
                messages = new List<MessageModel>();
                lock (_objToLock)
                {
                    _allMessages.Add(key, messages);
                }
            }
            lock (_objToLock)
            {
                messages.Add(messageToSend);
            }
            // Stored before the request, so a failed send remains in the conversation marked
            // "Undelivered".
            SetStorageFlag();

            SendMessageToServer(messageToSend);
        }


        /// <summary>
        /// Runs the request in a worker; SendMessageCompleted matches the reply to the stored
        /// message by internal_id.
        /// </summary>
        private static void SendMessageToServer(MessageModel messageToSend)
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(SendMessagesWorker);
            bw.RunWorkerAsync(messageToSend);

            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SendMessageCompleted);
        }


        /// <summary>
        /// Builds a form-encoded body from the message and posts it; on a 201 with a body, the
        /// returned message becomes the result object.
        /// </summary>
        private static void SendMessagesWorker(object sender, DoWorkEventArgs e)
        {
            MessageModel messageToSend = (MessageModel)e.Argument;
            // Starts empty, so on failure the completion sees a message with the default id and
            // treats the send as failed.
            MessageModel responseMessage = new MessageModel();

            {
                // Just to make things readable, use StringBuilders.
                StringBuilder sb;


                // Add the initial form data.
                sb = new StringBuilder();
                // The friend's default token is used when present; otherwise the cleaned phone
                // number goes out as recipient_id.
                string friendToken = Friend.GetDefaultToken(messageToSend.recipient).token;
                if (!string.IsNullOrEmpty(friendToken))
                {
                    sb.AppendFormat("recipient_token={0}", friendToken);
                }
                else if (!string.IsNullOrEmpty(messageToSend.recipient.phone))
                {
                    sb.AppendFormat("recipient_id={0}", PhoneHelper.GetCleanPhoneNumberString(messageToSend.recipient.phone));
                }
                // Carriage returns become line feeds before escaping, and the time-to-live and
                // delete-on-read values go out as they stand on the message.
                sb.AppendFormat("&message_body={0}&message_ttl={1}&message_dor={2}", Uri.EscapeDataString(messageToSend.message.Replace("\r", "\n")), messageToSend.time_to_live, messageToSend.delete_on_read);


                if (!string.IsNullOrEmpty(messageToSend.binary_message) && !string.IsNullOrEmpty(messageToSend.binary_mimetype))
                {
                    //  Replace '/' with "%2F", '+' with "%2B", and '=' with "%3D"
                    string base64Data = messageToSend.binary_message.Replace("/", "%2F").Replace("+", "%2B").Replace("=", "%3D");
                    sb.AppendFormat(
                        "&binary_mimetype={0}&binary_message={1}",
                        Uri.EscapeDataString(messageToSend.binary_mimetype),
                        base64Data);
                }

                string url = string.Format("{0}/api/v2/message", AppSettings.ApiUrl);
                TokenModel tokenModel = Account.GetCurrentToken();
                WebResponseModel wrm = MessageDAL.SendMessage(url, sb.ToString(), tokenModel.token_encoded);
                // Only 201 Created with a body is parsed; a parse error rewrites the status to 500
                // and records the exception text.
                if (wrm.StatusCode == System.Net.HttpStatusCode.Created && !string.IsNullOrEmpty(wrm.ResponseString))
                {
                    try
                    {
                        responseMessage = JsonHelper.Deserialize<MessageModel>(wrm.ResponseString);
                    }
                    catch (Exception ex)
                    {
                        wrm.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                        wrm.ExceptionMessage = ExceptionHelper.GetExceptionString(ex);
                    }
                }

                // Copy the receipt token from the sent message.
                responseMessage.recipient = messageToSend.recipient;

                // The recipient and internal_id copied here let the completion handler find the
                // conversation key and the pending entry.
                wrm.ResponseObject = responseMessage;

                // Copy the internalid from the sent message.
                responseMessage.internal_id = messageToSend.internal_id;

                // The whole WebResponseModel is the result; the completion handler reads
                // ResponseObject from it.
                e.Result = wrm;
            }
        }



        //
        // Save the message that was sent to the server to the local storage.
        // Update the Conversation control.
        //
        private static void SendMessageCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A send counts as successful only when the server returned a positive id.
            bool successfulSend = false;
            MessageModel messageSent = (MessageModel)((WebResponseModel)e.Result).ResponseObject;
            if (messageSent != null && messageSent.id > 0)
            {
                successfulSend = true;
            }

            // The key comes from the recipient copied in the worker, so it equals the key
            // SendMessage used.
            string key = Friend.GetFriendKey(messageSent.recipient);
            List<MessageModel> messages = _allMessages[key];

            // Update the message.
            foreach (MessageModel messageModel in messages)
            {
                // Matched by internal_id, because the local entry has no server id until this
                // point.
                if (messageModel.internal_id == messageSent.internal_id)
                {
                    // Save attachment to storage. needed if user presses send again.
                    if (!string.IsNullOrEmpty(messageModel.binary_message) && !string.IsNullOrEmpty(messageModel.binary_mimetype))
                    {
                        // Stored under the new server id so the attachment can be found for that
                        // message later.
                        BinaryAttachment.SaveSentPhotoToStorage(new BinaryAttachmentModel()
                        {
                            message_key = key,
                            message_id = messageSent.id,
                            is_attachment_ready = true,
                            binary_message = messageModel.binary_message,
                            binary_mimetype = messageModel.binary_mimetype
                        });
                    }

                    lock (_objToLock)
                    {
                        // On success the server's id, expiry values and creation time replace the
                        // local ones, and FormatMessageModel recomputes the expiration and
                        // encrypts the stored body.
                        if (successfulSend)
                        {
                            // Update new values based on server.
                            messageModel.id = messageSent.id;
                            messageModel.expire_in = messageSent.expire_in;
                            messageModel.time_to_live = messageSent.time_to_live;
                            messageModel.created_on = messageSent.created_on;

                            FormatMessageModel(messageModel, "Sent");

                            messageModel.status = messageSent.status;
                            messageModel.recipient = messageSent.recipient;

                            // Reports one new message for this conversation, with this message as
                            // the latest.
                            RaiseConversationUpdatedEvent(key, messageModel.recipient, messageModel, 1);
                        }
                        else
                        {
                            // A failed send keeps its unencrypted body and is marked
                            // "Undelivered".
                            messageModel.status = "Undelivered";
                        }

                        // Don't need the attachment anymore because is's date outside 15 minutes and isn't visible in the Thumbnails control.
                        messageModel.binary_message = "";

                        // Raised inside the lock for both outcomes, after binary_message is
                        // blanked.
                        if (SendMessageToServerCompletedHandler != null)
                        {
                            SendMessageToServerCompletedHandler(messageModel);
                        }
                    }


                    SetStorageFlag();

                    // Stops after the first match, so only one local entry is updated per reply.
                    break;
                }
            }

            BackgroundWorker bw = (BackgroundWorker)sender;
        }


        //
        // Delete all messages for the specified friend key.
        //
        public static bool DeleteAllServerMessagesForFriend(string friend_key)
        {
            // Runs on the caller's thread; returns true also when the key is unknown or the
            // conversation is empty, and false on a failed request or an exception.
            bool blnReturn = true;

            try
            {
                if (_allMessages.ContainsKey(friend_key))
                {
                    List<MessageModel> messagesToDeleteFromServer = _allMessages[friend_key];
                    if (messagesToDeleteFromServer != null && messagesToDeleteFromServer.Count > 0)
                    {
                        StringBuilder csvMessageIds = new StringBuilder();
                        foreach(MessageModel messageModel in messagesToDeleteFromServer)
                        {
                            csvMessageIds.Append("&message_id=").Append(messageModel.id.ToString());
                        }

                        // Erase the messages from the server.
                        //
                        // ERASE LIST
                        // body = "message_id=001&message_id=002"
                        //
                        string postUrl = string.Format("{0}/api/v2/messages?{1}", AppSettings.ApiUrl, csvMessageIds.ToString().TrimStart('&'));

                        // TrimStart removes the leading '&', giving a query such as
                        // "message_id=12&message_id=15".
                        WebResponseModel wrmDeleteMessage = MessageDAL.DeleteMessages(postUrl, "", Account.GetCurrentToken().token_encoded);
                        if (wrmDeleteMessage.StatusCode == System.Net.HttpStatusCode.NoContent || wrmDeleteMessage.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            lock (_objToLock)
                            {
                                // The key stays with an empty list, so the conversation entry
                                // remains in _allMessages.
                                _allMessages[friend_key].Clear();
                            }

                            SetStorageFlag();

                            if (ConversationDeletedHandler != null)
                            {
                                ConversationDeletedHandler(friend_key);
                            }
                        }
                        else
                        {
                            // Local messages are kept when the server did not accept the delete.
                            blnReturn = false;
                        }
                    }
                }
            }
            catch (Exception) { blnReturn = false; }

            return blnReturn;
        }


        /// <summary>
        /// Marks the attachment "Ready" once its photo download finishes; a message no longer
        /// stored is ignored.
        /// </summary>
        public void BinaryAttachment_DownloadPhotoCompletedHandler(MessageIdModel messageIdModel)
        {
            bool blnUpdateStorageFlag = false;

            MessageModel messageModel = GetMessageModelByKeyAndId(messageIdModel.key, messageIdModel.id);
            if (messageModel != null)
            {
                lock (_objToLock)
                {
                    messageModel.binary_message_status = "Ready";
                }

                blnUpdateStorageFlag = true;
            }


            if (blnUpdateStorageFlag)
            {
                SetStorageFlag();
            }
        }


        /// <summary>
        /// Attachment counterpart of ProcessLoadedConversationMessages; runs only for received
        /// messages, when the user views a photo.
        /// </summary>
        void BinaryAttachment_PhotoViewedHandler(MessageIdModel messageIdModel)
        {
            bool blnUpdateStorageFlag = false;
            bool blnUpdateReadStatus = false;

            if (messageIdModel.direction == "Received")
            {
                MessageModel messageModel = GetMessageModelByKeyAndId(messageIdModel.key, messageIdModel.id);
                if (messageModel != null)
                {
                    // check_deleteonread
                    if (ProcessDeleteOnReadSetting(messageModel))
                    {
                        // a 'deleteonread' message was updated.
                        blnUpdateStorageFlag = true;
                    }

                    // Read marking is attempted only while client_read is not yet "1", unlike the
                    // text path, which repeats it on each load.
                    if (string.IsNullOrEmpty(messageModel.client_read) || messageModel.client_read == "0")
                    {
                        if (ProcessMessageReadStatus(messageModel))
                        {
                            blnUpdateStorageFlag = true;
                            blnUpdateReadStatus = true;
                        }
                    }
                }

                // Process any changes to the messageModel.
                if (blnUpdateStorageFlag)
                {
                    SetStorageFlag();
                }

                if (blnUpdateReadStatus)
                {
                    // The Read push runs at once instead of waiting for the status timer.
                    UpdateServerStatusForMessages("Read");
                }
            }
        }


        /// <summary>
        /// Returns null when the store is not loaded or the key or id is missing; otherwise the
        /// first message with that id, found by linear search.
        /// </summary>
        private static MessageModel GetMessageModelByKeyAndId(string messageKey, long messageId)
        {
            MessageModel returnModel = null;

            if (_allMessages != null)
            {
                if (_allMessages.ContainsKey(messageKey))
                {
                    List<MessageModel> messages = _allMessages[messageKey];
                    foreach (MessageModel messageModel in messages)
                    {
                        if (messageModel.id == messageId)
                        {
                            returnModel = messageModel;
                            break;
                        }
                    }
                }
            }
            return returnModel;
        }


        /// <summary>
        /// Acts only when the key is non-empty and no conversation exists yet; otherwise the invite
        /// is not stored and no event is raised.
        /// </summary>
        public static void ProcessInviteMessage(MessageModel inviteMessageModel)
        {
            // Save the new message as the only message in the local storage, using key = recipient token.
            string recipientKey = Friend.GetFriendKey(inviteMessageModel.recipient);
            if (!string.IsNullOrEmpty(recipientKey) && !_allMessages.ContainsKey(recipientKey))
            {
                List<MessageModel> newInviteList = new List<MessageModel>();

                // The invite passes through FormatMessageModel, so its body is stored encrypted
                // and its expiration comes from expire_in.
                FormatMessageModel(inviteMessageModel, "Sent");
                newInviteList.Add(inviteMessageModel);

                // Add/Replace the new message for this token in the index.
                lock (_objToLock)
                {
                    _allMessages.Add(recipientKey, newInviteList);
                }

                SetStorageFlag();


                // Reports the invite as the conversation's one new message.
                RaiseConversationUpdatedEvent(recipientKey, inviteMessageModel.recipient, inviteMessageModel, 1);
            }
        }


        /// <summary>
        /// Returns true at once; the worker pairs non-friend conversations with friends, and the
        /// completion handler moves their messages.
        /// </summary>
        public static bool MergeMessages()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(MergeMessagesWorker);
            bw.RunWorkerAsync("");

            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(MergeMessagesWorkerCompleted);
            return true;
        }


        /// <summary>
        /// Pairs each non-friend key with the first friend whose cleaned phone string equals that
        /// key, returning a map from non-friend key to friend key.
        /// </summary>
        private static void MergeMessagesWorker(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, string> converstions = new Dictionary<string, string>();
            List<string> nonFriendMessages = new List<string>();
            List<string> friendMessages = new List<string>();
            try
            {
                FriendModel messageFriend = null;

                // Get a list of all keys that are friends and non-friend conversations.
                foreach (string key in _allMessages.Keys)
                {
                    messageFriend = Friend.GetFriendByKey(key);
                    // A key is a non-friend when it has no friend, the friend is "Pending", or
                    // Friend.IsValidFriendModel rejects it.
                    if (messageFriend == null || messageFriend.status == "Pending" || !Friend.IsValidFriendModel(messageFriend))
                    {
                        nonFriendMessages.Add(key);
                    }
                    else
                    {
                        friendMessages.Add(key);
                    }
                }


                // Loop through all "non-friend" messages, and see if there's a matching friend's token.
                foreach (string nonFriendKey in nonFriendMessages)
                {
                    foreach (string friendKey in friendMessages)
                    {
                        messageFriend = Friend.GetFriendByKey(friendKey);
                        if (PhoneHelper.GetCleanPhoneNumberString(messageFriend.friend.phone) == nonFriendKey)
                        {
                            // The break keeps only the first matching friend for each non-friend
                            // key.
                            converstions.Add(nonFriendKey, friendKey);
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }


            // Pairs found before an exception are still returned.
            e.Result = converstions;
        }


        /// <summary>
        /// Moves messages from each paired non-friend conversation into the friend's conversation,
        /// removes the old key and raises one update per pair.
        /// </summary>
        private static void MergeMessagesWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Dictionary<string, string> converstions = (Dictionary<string, string>)e.Result;
            if (converstions.Keys.Count > 0)
            {
                List<string> noDeleteKeys = new List<string>();

                lock (_objToLock)
                {
                    foreach (string nonFriendKey in converstions.Keys)
                    {
                        try
                        {
                            // The key is added before the lookups, so it reaches
                            // Conversation.DeleteKeys even if its merge throws.
                            noDeleteKeys.Add(nonFriendKey);

                            List<MessageModel> nonFriendMessages = _allMessages[nonFriendKey];
                            string friendKey = converstions[nonFriendKey];
                            List<MessageModel> friendMessages = _allMessages[friendKey];

                            // Add the messages whose id the friend conversation does not already hold.
                            nonFriendMessages = nonFriendMessages.Where(message => !friendMessages.Any(friendMessage => friendMessage.id == message.id)).ToList();
                            // Only messages whose id the friend list lacks are added; with friend
                            // ids 1 and 2 and non-friend ids 2 and 3, only 3 is appended.
                            friendMessages.AddRange(nonFriendMessages);

                            // Remove the non-friend conversation.
                            _allMessages.Remove(nonFriendKey);


                            // The count is the number of messages actually moved, while the latest
                            // message is chosen from the whole friend list.
                            RaiseConversationUpdatedEvent(friendKey, Friend.GetFriendByKey(friendKey).friend, friendMessages, nonFriendMessages.Count);
                        }
                        catch (Exception) { }
                    }
                }

                // Called after the lock is released, with every paired non-friend key.
                Conversation.DeleteKeys(noDeleteKeys);

                // Save the new messages to storage.
                SetStorageFlag();
            }

            BackgroundWorker bw = (BackgroundWorker)sender;
        }


        /// <summary>
        /// Counts unread messages in a worker only when the account has a notification token;
        /// otherwise no event is raised.
        /// </summary>
        private static void UpdateUnreadMessageCount()
        {
            AccountModel currentAccountModel = Account.GetCurrentAccount();
            if (!string.IsNullOrEmpty(currentAccountModel.notification_token))
            {
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(UpdateUnreadMessageCountWorker);
                bw.RunWorkerAsync("");

                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateUnreadMessageCountCompleted);
            }
        }


        private static void UpdateUnreadMessageCountWorker(object sender, DoWorkEventArgs e)
        {
            int unreadMessageCount = 0;

            try
            {
                // Count the number of unread messages.
                foreach (string key in _allMessages.Keys)
                {
                    List<MessageModel> messages = _allMessages[key];
                    foreach (MessageModel message in messages)
                    {
                        // Uses the same unread test as ProcessMessageReadStatus: received and not
                        // "Expired", "New-Expired" or "Read".
                        if (message.direction == "Received" && message.status != "Expired" && message.status != "New-Expired" && message.status != "Read")
                        {
                            unreadMessageCount++;
                        }
                    }
                }
            }
            catch (Exception) { }


            e.Result = unreadMessageCount;
        }


        private static void UpdateUnreadMessageCountCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker sets an int result even after an exception, so the cast holds.
            int unreadMessageCount = (int)e.Result;
            if (UnreadMessageCountUpdatedHandler != null)
            {
                UnreadMessageCountUpdatedHandler(unreadMessageCount);
            }

            BackgroundWorker bw = (BackgroundWorker)sender;
        }



        //
        // used by UI
        //
        public static string GetMessageStatus(string messageKey, long messageId)
        {
            // Returns an empty string for an unknown key or id, otherwise the stored status.
            string returnStatus = "";

            MessageModel messageModel = GetMessageModelByKeyAndId(messageKey, messageId);
            if (messageModel != null)
            {
                returnStatus = messageModel.status;
            }

            return returnStatus;
        }


        /// <summary>
        /// Wraps a single message as the latest one in an update for the given conversation.
        /// </summary>
        private static void RaiseConversationUpdatedEvent(string key, FriendAccountModel friendAccountModel, MessageModel messageModel, int newMessageCount)
        {
            UpdatedConversationModel updatedConversationModel = new UpdatedConversationModel()
            {
                messageKey = key,
                messageFriend = friendAccountModel,
                newMessageCount = newMessageCount,
                lastMessage = messageModel
            };

            RaiseConversationUpdatedEvent(updatedConversationModel);
        }


        private static void RaiseConversationUpdatedEvent(string key, FriendAccountModel friendAccountModel, List<MessageModel> newMessages, int newMessageCount)
        {
            // Chooses, among messages with a positive id, the one whose created_on string sorts
            // highest; if there is none, lastMessage is null.
            MessageModel lastMessage = newMessages.Where(message => message.id > 0).OrderByDescending(message => message.created_on).FirstOrDefault();


            UpdatedConversationModel updatedConversationModel = new UpdatedConversationModel()
            {
                messageKey = key,
                messageFriend = friendAccountModel,
                newMessageCount = newMessageCount,
                lastMessage = lastMessage
            };

            RaiseConversationUpdatedEvent(updatedConversationModel);
        }


        /// <summary>
        /// Single point that raises ConversationUpdatedHandler, and only when a handler is
        /// attached.
        /// </summary>
        private static void RaiseConversationUpdatedEvent(UpdatedConversationModel updatedConversationModel)
        {
            if (ConversationUpdatedHandler != null)
            {
                ConversationUpdatedHandler(updatedConversationModel);
            }
        }

        #endregion

    }
}
