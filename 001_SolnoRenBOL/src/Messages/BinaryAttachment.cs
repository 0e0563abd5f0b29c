/*
 * Manages photo attachments of messages. Decrypted copies of viewed photos are kept in memory, and
 * AES-encrypted copies are stored in isolated storage under a key built from message id, type and
 * attachment number. An index of the stored attachments, grouped by message, is also written to
 * isolated storage. ViewAttachedPhoto serves a photo from memory, then from storage, and otherwise
 * starts a background download whose result is saved and announced through
 * DownloadPhotoCompletedHandler. Init must run before the static methods, since it creates the
 * dictionaries they use, subscribes to message expiry and starts a timed cleanup; Dispose undoes
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using SolnoRen.DAL.Messages;
using SolnoRen.Models;
using SolnoRen.Models.Messages;
using SolnoRen.Models.OAuth;
using SolnoRen.Models.User;
using SolnoRen.Utility;
using SolnoRen.BOL.Interfaces;

using SolnoRen.BOL.User;

namespace SolnoRen.BOL.Messages
{
    public class BinaryAttachment : ILocalStorage
    {
        /// <summary>
        /// Isolated storage key under which the whole _allAttachments index is saved and reloaded.
        /// </summary>
        private const string ALLATTACHMENTS_STORAGEKEY = "AllSavedAttachments";
        #region Delegates and Events
        /// <summary>
        /// PhotoViewed and PhotoDownloading are raised on the calling thread while _objToLock is
        /// held. DownloadPhotoCompleted is raised from the worker's completed handler.
        /// </summary>
        public delegate void DownloadPhotoCompleted(MessageIdModel messageIdModel);
        public static event DownloadPhotoCompleted DownloadPhotoCompletedHandler;

        public delegate void PhotoViewed(MessageIdModel messageIdModel);
        public static event PhotoViewed PhotoViewedHandler;

        public delegate void PhotoDownloading(MessageIdModel messageIdModel);
        public static event PhotoDownloading PhotoDownloadingHandler;
        #endregion

        private static AccountModel _currentAccount;

        /// <summary>
        /// Guards both dictionaries. AddViewedPhoto takes it again inside ViewAttachedPhoto, which
        /// works because Monitor locks are reentrant on the same thread.
        /// </summary>
        private static object _objToLock = new object();
        /// <summary>
        /// Index of stored attachment records by message id, holding no photo bytes. It is
        /// rewritten to isolated storage after every change.
        /// </summary>
        private static Dictionary<long, List<SavedBinaryAttachmentModel>> _allAttachments = null;
        /// <summary>
        /// Decrypted photos by message id. Entries are only ever added here; Dispose clears the
        /// whole cache.
        /// </summary>
        private static Dictionary<long, BinaryAttachmentModel> _viewedPhotos = null;

        private static BackgroundTimer _deleteExpiredPhotosFromStorageTimer = null;


        #region Public Methods

        public BinaryAttachment()
        {

        }

        /// <summary>
        /// Loads the saved index, or starts an empty one when none exists, and creates the viewed
        /// cache only if it is missing. Each call adds one more subscription to
        /// BinaryMessageExpiredHandler.
        /// </summary>
        public void Init()
        {
            _currentAccount = Account.GetCurrentAccount();

            Message.BinaryMessageExpiredHandler += new Message.BinaryMessageExpired(Message_BinaryMessageExpiredHandler);

            _allAttachments = IsolatedStorageHelper.GetObjectFromFile<Dictionary<long, List<SavedBinaryAttachmentModel>>>(ALLATTACHMENTS_STORAGEKEY);

            if (_allAttachments == null)
            {
                _allAttachments = new Dictionary<long, List<SavedBinaryAttachmentModel>>();
            }

            if (_viewedPhotos == null)
            {
                _viewedPhotos = new Dictionary<long, BinaryAttachmentModel>();
            }

            // Dispose drops the timer, so an Init after it starts a new one.
            StartBackgroundTimers(); 
        }

        /// <summary>
        /// Creates the cleanup timer only when none exists, so repeated Init calls do not start a
        /// second one.
        /// </summary>
        private void StartBackgroundTimers()
        {
            //Check for expired image binary attachments in storage
            if (_deleteExpiredPhotosFromStorageTimer == null)
            {
                _deleteExpiredPhotosFromStorageTimer = new BackgroundTimer(DeleteExpiredPhotosFromStorage, 30);
                _deleteExpiredPhotosFromStorageTimer.Start();
            }
        }

        /// <summary>
        /// Removing a new delegate works because delegates to the same static method compare equal.
        /// After Dispose, the static methods that read the dictionaries need another Init first.
        /// </summary>
        public void Dispose()
        {
            Message.BinaryMessageExpiredHandler -= new Message.BinaryMessageExpired(Message_BinaryMessageExpiredHandler);

            lock (_objToLock)
            {
                if (_allAttachments != null)
                {
                    _allAttachments.Clear();
                    _allAttachments = null;
                }

                if (_viewedPhotos != null)
                {
                    _viewedPhotos.Clear();
                    _viewedPhotos = null;
                }
            }

            if (_deleteExpiredPhotosFromStorageTimer != null)
            {
                // The timer is stopped and dropped, so a later Init starts it again.
                _deleteExpiredPhotosFromStorageTimer.Stop();
                _deleteExpiredPhotosFromStorageTimer = null;
            }
        }

        /// <summary>
        /// Ids of 0 or less get an empty model. A cache hit is returned as is. A stored attachment
        /// that is ready is decrypted into the cache and the cached copy is returned. Otherwise a
        /// download starts and the not-ready model from storage is returned, so the photo arrives
        /// only after DownloadPhotoCompletedHandler fires.
        /// </summary>
        public static BinaryAttachmentModel ViewAttachedPhoto(MessageIdModel messageIdModel)
        {
            BinaryAttachmentModel binaryAttachmentModel = new BinaryAttachmentModel();

            lock (_objToLock)
            {
                if (messageIdModel.id > 0)
                {
                    if (_viewedPhotos.ContainsKey(messageIdModel.id))
                    {
                        binaryAttachmentModel = _viewedPhotos[messageIdModel.id];

                        if(PhotoViewedHandler != null)
                        {
                            PhotoViewedHandler(messageIdModel);
                        }
                    }
                    else
                    {
                        binaryAttachmentModel = GetAttachmentFromStorage(messageIdModel.id, BinaryAttachmentType.IMAGE, 1);
                        if (binaryAttachmentModel != null && binaryAttachmentModel.is_attachment_ready == true)
                        {
                            if (PhotoViewedHandler != null)
                            {
                                PhotoViewedHandler(messageIdModel);
                            }

                            AddViewedPhoto(binaryAttachmentModel, true);
                            // Reads back the cache entry, not the storage model, because the
                            // stored body is still encrypted and only the cached clone holds the
                            // decrypted bytes.
                            binaryAttachmentModel = _viewedPhotos[messageIdModel.id];
                        }
                        else
                        {
                            LoadServerAttachmentForMessage(messageIdModel);
                        }
                    }
                }
            }

            return binaryAttachmentModel;
        }

        /// <summary>
        /// Any exception from reading the file is caught and reported as a not-ready model, which
        /// makes ViewAttachedPhoto go to the server instead.
        /// </summary>
        private static BinaryAttachmentModel GetAttachmentFromStorage(long messageId, string attachmentType, int attachmentId)
        {
            BinaryAttachmentModel binaryAttachmentModel = new BinaryAttachmentModel();

            try
            {
                binaryAttachmentModel = GetFromStorage(attachmentType, messageId, attachmentId);
            }
            catch (Exception exception)
            {
                binaryAttachmentModel.is_attachment_ready = false;
            }

            return binaryAttachmentModel;
        }

        /// <summary>
        /// A missing file gives a fresh model rather than null, so callers check
        /// is_attachment_ready instead of null.
        /// </summary>
        private static BinaryAttachmentModel GetFromStorage(string binaryAttachmentType, long messageId, int attachmentId)
        {
            string storageKey = GetStorageKey(binaryAttachmentType, messageId, attachmentId);

            BinaryAttachmentModel binaryAttachmentModel = IsolatedStorageHelper.GetObjectFromFile<BinaryAttachmentModel>(storageKey);

            if (binaryAttachmentModel == null)
            {
                binaryAttachmentModel = new BinaryAttachmentModel();
            }

            return binaryAttachmentModel;
        }

        #region Load Attachments from Server Methods
        /// <summary>
        /// Raises PhotoDownloading before the worker starts. The id model is the worker's argument
        /// and comes back as its result.
        /// </summary>
        private static void LoadServerAttachmentForMessage(MessageIdModel messageIdModel)
        {
            if (PhotoDownloadingHandler != null)
            {
                PhotoDownloadingHandler(messageIdModel);
            }

            BackgroundWorker worker = new BackgroundWorker();

            //Do work will contain all activities to perform on the background thread
            worker.DoWork += new DoWorkEventHandler(LoadAttachmentsForMessagesWorker);

            //When all background operations have completed, we call this on the main/UI thread
            worker.RunWorkerAsync(messageIdModel);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(LoadAttachmentsForMessagesCompleted);
        }

        private static void LoadAttachmentsForMessagesWorker(object sender, DoWorkEventArgs e)
        {
            MessageIdModel messageIdModel = (MessageIdModel)e.Argument;

            string strUrl = String.Format("{0}/api/v2/attachment?message_id={1}",
                             AppSettings.ApiUrl,
                             Convert.ToString(messageIdModel.id));

            TokenModel currentTokenModel = Account.GetCurrentToken();

            WebResponseModel webResponseModel = MessageDAL.GetBinaryAttachment(strUrl, currentTokenModel.token_encoded);

            // Only a 200 response with a body is parsed, and a failed parse saves nothing. Either
            // way the id is returned, so the completed handler always fires.
            if (webResponseModel.StatusCode == System.Net.HttpStatusCode.OK && !String.IsNullOrEmpty(webResponseModel.ResponseString))
            {
                try
                {
                    BinaryAttachmentModel binaryAttachmentModel = JsonHelper.Deserialize<BinaryAttachmentModel>(webResponseModel.ResponseString);
                    // Tags the response with the requested message id and key, so the storage key
                    // and index entry point to the right message.
                    binaryAttachmentModel.is_attachment_ready = true;
                    binaryAttachmentModel.message_id = messageIdModel.id;
                    binaryAttachmentModel.message_key = messageIdModel.key;

                    SaveToStorage(binaryAttachmentModel, BinaryAttachmentType.IMAGE, 1);
                }
                catch (Exception exception)
                {

                }
            }

            e.Result = messageIdModel;
        }

        private static void LoadAttachmentsForMessagesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The event carries only the id, not whether the download succeeded.
            MessageIdModel messageIdModel = (MessageIdModel)e.Result;

            if (DownloadPhotoCompletedHandler != null)
            {
                DownloadPhotoCompletedHandler(messageIdModel);
            }
        }

        #endregion Load Attachments from Server Methods

        #region Store Attachments Locally
        
        //This will save the attachment to 1.  storage with the given id and 2.  a collection of all attachments known
        private static bool SaveToStorage(BinaryAttachmentModel binaryAttachmentModel, string binaryAttachmentType, int attachmentId)
        {
            bool blnSuccess = false;

            string storageKey = GetStorageKey(binaryAttachmentType, binaryAttachmentModel.message_id, attachmentId);

            // The cache copy is taken before the body is reassigned to its encrypted form, so the
            // cache keeps the unencrypted body while the passed-in model ends up holding the
            // encrypted one.
            AddViewedPhoto(binaryAttachmentModel, false);
            binaryAttachmentModel.binary_message = EncryptionHelper.Instance(Account.GetEncryptionSaltSeed()).AesEncrypt(binaryAttachmentModel.binary_message);

            // The index is updated only when the file write succeeded. A second save for the same
            // message appends another record to its list.
            blnSuccess = IsolatedStorageHelper.SaveObjectToFile<BinaryAttachmentModel>(binaryAttachmentModel, storageKey);

            if (blnSuccess == true)
            {
                lock (_objToLock)
                {
                    List<SavedBinaryAttachmentModel> savedBinaryAttachmentModelList;

                    if (_allAttachments.ContainsKey(binaryAttachmentModel.message_id))
                    {
                        savedBinaryAttachmentModelList = _allAttachments[binaryAttachmentModel.message_id];
                    }
                    else
                    {
                        savedBinaryAttachmentModelList = new List<SavedBinaryAttachmentModel>();
                        _allAttachments.Add(binaryAttachmentModel.message_id, savedBinaryAttachmentModelList);
                    }

                    savedBinaryAttachmentModelList.Add(new SavedBinaryAttachmentModel()
                    {
                        message_key = binaryAttachmentModel.message_key,
                        message_id = binaryAttachmentModel.message_id,
                        attachment_id = attachmentId,
                        binary_attachment_type = binaryAttachmentType
                    });

                    // The whole index is rewritten on every change, inside the lock, so the save
                    // here and the delete cannot interleave their updates to the file.
                    IsolatedStorageHelper.SaveObjectToFile<Dictionary<long, List<SavedBinaryAttachmentModel>>>(_allAttachments, ALLATTACHMENTS_STORAGEKEY);
                }
            }

            return blnSuccess;
        }

        /// <summary>
        /// Adds a copy to the cache unless the message id is already present, in which case the
        /// existing entry is kept. Pass true when the body comes from storage encrypted, and false
        /// when it is already plain.
        /// </summary>
        private static void AddViewedPhoto(BinaryAttachmentModel binaryAttachmentModel, bool blnDecryptBody)
        {
            // The viewed cache is shared by the UI thread and the download workers.
            lock (_objToLock)
            {
                if(!_viewedPhotos.ContainsKey(binaryAttachmentModel.message_id))
                {
                    BinaryAttachmentModel clonedBinaryAttachmentModel = new BinaryAttachmentModel()
                    {
                        message_id = binaryAttachmentModel.message_id,
                        message_key = binaryAttachmentModel.message_key,
                        binary_mimetype = binaryAttachmentModel.binary_mimetype,
                        is_attachment_ready = true
                    };

                    if (blnDecryptBody)
                    {
                        clonedBinaryAttachmentModel.binary_message = EncryptionHelper.Instance(Account.GetEncryptionSaltSeed()).AesDecrypt(binaryAttachmentModel.binary_message);
                    }
                    else
                    {
                        clonedBinaryAttachmentModel.binary_message = binaryAttachmentModel.binary_message;
                    }

                    _viewedPhotos.Add(clonedBinaryAttachmentModel.message_id, clonedBinaryAttachmentModel);
                }
            }
        }

        /// <summary>
        /// For example, message 42, type Image and attachment 1 give BINARYATTACHMENT_42_Image_1.
        /// Every call in this class uses attachment 1.
        /// </summary>
        private static string GetStorageKey(string binaryAttachmentType, long messageId, int attachmentId)
        {
            return String.Format("BINARYATTACHMENT_{0}_{1}_{2}", messageId.ToString(), binaryAttachmentType, attachmentId.ToString());
        }

        #endregion Store Attachments Locally

        #region Build Graphic Attachment Models And Save to Storage
        /// <summary>
        /// Stores a sent photo as attachment 1 of type Image, giving it the same encryption,
        /// caching and expiry cleanup as a downloaded one.
        /// </summary>
        public static void SaveSentPhotoToStorage(BinaryAttachmentModel binaryAttachmentModel)
        {
            SaveSentAttachmentToStorage(binaryAttachmentModel, BinaryAttachmentType.IMAGE, 1);
        }

        private static void SaveSentAttachmentToStorage(BinaryAttachmentModel binaryAttachmentModel, string binaryAttachmentType, int attachmentId)
        {
            SaveToStorage(binaryAttachmentModel, binaryAttachmentType, attachmentId);
        }

        #endregion Build Graphic Attachment Models And Save to Storage
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Removes the stored image and its index entry when a message expires. Any decrypted copy
        /// in the viewed cache stays.
        /// </summary>
        public static void Message_BinaryMessageExpiredHandler(MessageModel expiredMessage)
        {
            DeleteStoredAttachment(expiredMessage.id);

        }

        private static void DeleteStoredAttachment(long messageId)
        {
            string storageKey = GetStorageKey(BinaryAttachmentType.IMAGE, messageId, 1);

            // The index entry is dropped only when removing the file reports success, and the
            // whole record list for the message goes at once.
            if (IsolatedStorageHelper.RemoveObjectFromFile(storageKey))
            {
                // The same lock as SaveToStorage, which changes and rewrites the same index.
                lock (_objToLock)
                {
                    if (_allAttachments.ContainsKey(messageId))
                    {
                        _allAttachments.Remove(messageId);

                        IsolatedStorageHelper.SaveObjectToFile<Dictionary<long, List<SavedBinaryAttachmentModel>>>(_allAttachments, ALLATTACHMENTS_STORAGEKEY);
                    }
                }
            }
        }

        #region Deleted Expired Photos From Storage
        /// <summary>
        /// Timer callback: starts one cleanup pass on a background worker and returns without
        /// waiting for it.
        /// </summary>
        private static bool DeleteExpiredPhotosFromStorage()
        {
            BackgroundWorker worker = new BackgroundWorker();

            //Do work will contain all activities to perform on the background thread
            worker.DoWork += new DoWorkEventHandler(DeleteExpiredPhotosFromStorageWorker);


            //When all background operations have completed, we call this on the main/UI thread
            worker.RunWorkerAsync("");
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DeleteExpiredPhotosFromStorageCompleted);

            return true;
        }

        private static void DeleteExpiredPhotosFromStorageWorker(object sender, DoWorkEventArgs e)
        {
           
            try
            {
                if (_allAttachments != null && _allAttachments.Count > 0)
                {
                    // Iterates over a copy of the keys, because DeleteStoredAttachment removes
                    // entries and changing a dictionary while enumerating it throws.
                    foreach (long messageId in new List<long>(_allAttachments.Keys))
                    {
                        List<SavedBinaryAttachmentModel> savedBinaryAttachmentList = _allAttachments[messageId];

                        if (savedBinaryAttachmentList != null && savedBinaryAttachmentList.Count > 0)
                        {
                            // Only the first record decides for the whole message. An empty or
                            // null status is treated the same as expired.
                            SavedBinaryAttachmentModel savedBinaryAttachmentModel = savedBinaryAttachmentList[0];
                            
                            string messageStatus = Message.GetMessageStatus(savedBinaryAttachmentModel.message_key, savedBinaryAttachmentModel.message_id);

                            if (String.IsNullOrEmpty(messageStatus) || messageStatus == MessageStatus.EXPIRED  || messageStatus == MessageStatus.NEWEXPIRED)
                            {
                                DeleteStoredAttachment(savedBinaryAttachmentModel.message_id);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                 
            }

            // An exception ends the pass early but is caught, so the completed handler still runs.
            e.Result = "";
        }

        /// <summary>
        /// Clears the timer's busy flag after each pass. The step is skipped if Dispose has already
        /// dropped the timer.
        /// </summary>
        private static void DeleteExpiredPhotosFromStorageCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_deleteExpiredPhotosFromStorageTimer != null)
            {
                _deleteExpiredPhotosFromStorageTimer.SetBusyState(false);
            }
        }
        #endregion Deleted Expired Photos From Storage

        #endregion Private Methods
    }
}
