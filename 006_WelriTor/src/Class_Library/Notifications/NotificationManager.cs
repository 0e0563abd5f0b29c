/*
 * Ties a stored on/off notification choice to one named push channel held in a static field, and
 * keeps the current account's notification token and type matching that channel's URI. Init opens
 * the channel when the stored choice is on and subscribes to unread-count changes.
 * SaveNotificationSettings writes the choice and then opens or closes the channel. When the
 * channel reports a URI, the handler checks AccountNotificationTokenUpdateRequired; if an update
 * is needed, a background worker registers the URI with the push API and then saves it to the
 * account settings. Unread-count changes go to the same channel as tile XML, sent from another
 * worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Text;
using Microsoft.Phone.Notification;
using SolnoRen.BOL;
using SolnoRen.BOL.Interfaces;
using SolnoRen.BOL.Messages;
using SolnoRen.BOL.User;
using SolnoRen.DAL.Notifications;
using SolnoRen.Models;
using SolnoRen.Models.Notifications;
using SolnoRen.Models.User;
using SolnoRen.Utility;

namespace WelriTor.Class_Library.Notifications
{
    /// <summary>
    /// Keeps the user's notification choice, the phone's push channel, the account's notification
    /// token and the live tile's unread count in step.
    /// </summary>
    public class NotificationManager : ILocalStorage
    {
        /// <summary>
        /// Isolated-storage file key for the NotificationsSettingsModel; SaveNotificationSettings
        /// writes it and NotificationsAreOn reads it back.
        /// </summary>
        private const string NOTIFICATIONSSETTINGS_STORAGEKEY = "NotificationsSettings";
        /// <summary>
        /// Both the lookup of an existing channel and the creation of a new one use this name, so
        /// they always refer to the same channel.
        /// </summary>
        private const string CHANNEL_NAME = "SolnoRenChannel";

        /// <summary>
        /// Shared by all instances and static methods. Null means this process holds no channel,
        /// which makes the token check return false and the tile handler skip.
        /// </summary>
        private static HttpNotificationChannel _channel = null;

        public delegate void AccountNotificationTokenUpdated(WebResponseModel responseModel);

        /// <summary>
        /// Raised on the UI thread when UpdateAccountNotificationToken is done, with the last
        /// response.
        /// </summary>
        public static event AccountNotificationTokenUpdated AccountNotificationTokenUpdatedHandler;

        #region ILocalStorage Methods

        /// <summary>
        /// The channel is opened before the token check because that check returns false while
        /// _channel or its URI is null. If the channel has no URI yet, the check is false here and
        /// the update waits for Channel_ChannelUriUpdated.
        /// </summary>
        public void Init()
        {
            if (NotificationsAreOn())
            {
                OpenChannel();

                if (AccountNotificationTokenUpdateRequired())
                {
                    UpdateAccountNotificationToken();
                }
            }

            // Subscribed whether or not notifications are on; while no channel with a URI is held,
            // the handler does nothing. Dispose removes the same handler.
            Message.UnreadMessageCountUpdatedHandler += Message_UnreadMessageCountUpdatedHandler;
        }

        public void Dispose()
        {
            Message.UnreadMessageCountUpdatedHandler -= Message_UnreadMessageCountUpdatedHandler;
        }

        #endregion ILocalStorage Methods

        #region Settings and Channel

        /// <summary>
        /// Stores the choice; on, it opens the push channel, off, it closes it.
        /// </summary>
        public static void SaveNotificationSettings(bool blnNotificationsOn)
        {
            // The choice is saved before the channel opens because the URI-updated handler goes
            // through AccountNotificationTokenUpdateRequired, which rereads this file. With the
            // old off value still stored, it would skip the token update.
            IsolatedStorageHelper.SaveObjectToFile<NotificationsSettingsModel>(new NotificationsSettingsModel { notifications_on = blnNotificationsOn }, NOTIFICATIONSSETTINGS_STORAGEKEY);

            if (blnNotificationsOn)
            {
                OpenChannel();
            }
            else
            {
                CloseChannel();
            }
        }

        private static bool NotificationsAreOn()
        {
            NotificationsSettingsModel settingsModel = IsolatedStorageHelper.GetObjectFromFile<NotificationsSettingsModel>(NOTIFICATIONSSETTINGS_STORAGEKEY);

            // A missing file gives null and so counts as off.
            return settingsModel != null && settingsModel.notifications_on;
        }

        private static void OpenChannel()
        {
            // A channel already held is left as it is, so repeated calls do not attach the handler
            // twice.
            if (_channel == null)
            {
                // Find gives back a channel the phone already has under this name, or null when
                // there is none.
                _channel = HttpNotificationChannel.Find(CHANNEL_NAME);
                if (_channel == null)
                {
                    // Open and the toast and tile bindings run only for a newly created channel; a
                    // found channel only gets the handler attached.
                    _channel = new HttpNotificationChannel(CHANNEL_NAME);
                    _channel.ChannelUriUpdated += Channel_ChannelUriUpdated;
                    _channel.Open();
                    _channel.BindToShellToast();
                    _channel.BindToShellTile();
                }
                else
                {
                    _channel.ChannelUriUpdated += Channel_ChannelUriUpdated;
                }
            }
        }

        private static void CloseChannel()
        {
            // Looks the channel up by name when none is held, so switching notifications off also
            // closes a channel that was never opened in this run.
            if (_channel == null)
            {
                _channel = HttpNotificationChannel.Find(CHANNEL_NAME);
            }

            if (_channel != null)
            {
                // The handler is detached before Close. Clearing _channel afterwards makes the
                // token check and the tile handler behave as if notifications are off.
                _channel.ChannelUriUpdated -= Channel_ChannelUriUpdated;
                _channel.Close();
                _channel = null;
            }
        }

        /// <summary>
        /// The phone gives the channel its URI after it opens, and may give it a new one later.
        /// </summary>
        private static void Channel_ChannelUriUpdated(object sender, NotificationChannelUriEventArgs e)
        {
            // The check stops a repeat upload when the account already holds this URI and device
            // type, and skips the update while notifications are stored as off.
            if (AccountNotificationTokenUpdateRequired())
            {
                UpdateAccountNotificationToken();
            }
        }

        #endregion Settings and Channel

        #region Account Notification Token

        /// <summary>
        /// True when notifications are on, the channel has a URI, and the account does not yet
        /// hold that URI for this device type.
        /// </summary>
        public static bool AccountNotificationTokenUpdateRequired()
        {
            AccountModel accountModel = Account.GetCurrentAccount();

            if (accountModel == null || _channel == null || _channel.ChannelUri == null || !NotificationsAreOn())
            {
                return false;
            }

            // A different URI string or a different device type each forces an update; for
            // example, an account whose token is empty differs from any channel URI.
            return accountModel.notification_token != _channel.ChannelUri.ToString()
                || accountModel.notification_type != AppSettings.DeviceType;
        }

        /// <summary>
        /// Registers the channel with the push service, then saves it as the account's notification
        /// token; AccountNotificationTokenUpdatedHandler tells the outcome.
        /// </summary>
        public static void UpdateAccountNotificationToken()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(UpdateAccountNotificationTokenWorker);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateAccountNotificationTokenCompleted);
            // Callers must ensure that _channel and its ChannelUri are not null, as
            // AccountNotificationTokenUpdateRequired does. The URI is turned into a string here
            // and passed as the worker argument, so the worker never reads _channel.
            bw.RunWorkerAsync(_channel.ChannelUri.ToString());
        }

        private static void UpdateAccountNotificationTokenWorker(object sender, DoWorkEventArgs e)
        {
            string strChannelUri = (string)e.Argument;

            string url = string.Format("{0}/api/v2/device", AppSettings.PushApiUrl);
            string postData = string.Format("device_type={0}&channel_uri={1}", Uri.EscapeDataString(AppSettings.DeviceType), Uri.EscapeDataString(strChannelUri));

            // Registration authenticates with PushSecret, while the tile push below uses
            // PushMasterSecret.
            WebResponseModel response = NotificationsDAL.RegisterWithTTNS(url, postData, GetPushHeaders(AppSettings.PushSecret));
            // Only 200 or 201 goes on to save the token; any other status reaches the handler as
            // the push API's own response.
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
            {
                AccountSettingsViewModel settingsViewModel = Account.GetCurrentSettingsViewModel();
                settingsViewModel.notification_type = AppSettings.DeviceType;
                settingsViewModel.notification_token = strChannelUri;
                // On success, the result becomes the account update's response, so the event
                // reports whether the token was saved rather than how registration went.
                response = Account.UpdateSettings(settingsViewModel);
            }

            e.Result = response;
        }

        private static void UpdateAccountNotificationTokenCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // With no subscriber, the result is simply dropped.
            if (AccountNotificationTokenUpdatedHandler != null)
            {
                AccountNotificationTokenUpdatedHandler((WebResponseModel)e.Result);
            }
        }

        /// <summary>
        /// Basic authorization with the push key and the given secret.
        /// </summary>
        private static Dictionary<string, string> GetPushHeaders(string pushSecret)
        {
            // For a push key 'k' and secret 's', the credentials are 'k:s', which gives the header
            // 'Basic azpz'.
            string credentials = string.Format("{0}:{1}", AppSettings.PushKey, pushSecret);

            Dictionary<string, string> headers = new Dictionary<string, string>(1);
            headers.Add("Authorization", string.Format("Basic {0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials))));
            return headers;
        }

        #endregion Account Notification Token

        #region Live Tile

        /// <summary>
        /// Sends the unread count to this device's live tile through the push service.
        /// </summary>
        private static void Message_UnreadMessageCountUpdatedHandler(int unreadMessageCount)
        {
            // A count that arrives while no channel or URI is held is dropped, not queued, so the
            // tile keeps its old count until a later update.
            if (_channel != null && _channel.ChannelUri != null)
            {
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(SendTileCountWorker);
                // The URI and the count are paired on the calling thread and passed as the worker
                // argument.
                bw.RunWorkerAsync(new KeyValuePair<string, int>(_channel.ChannelUri.ToString(), unreadMessageCount));
            }
        }

        private static void SendTileCountWorker(object sender, DoWorkEventArgs e)
        {
            KeyValuePair<string, int> channelCount = (KeyValuePair<string, int>)e.Argument;

            string url = string.Format("{0}/api/v2/push?channel_uri={1}", AppSettings.PushApiUrl, Uri.EscapeDataString(channelCount.Key));
            // For a count of 3, the body holds <wp:Count>3</wp:Count> inside a wp:Tile element;
            // only the count is set.
            string tileXml = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><wp:Notification xmlns:wp=\"WPNotification\"><wp:Tile><wp:Count>{0}</wp:Count></wp:Tile></wp:Notification>", channelCount.Value);

            e.Result = NotificationsDAL.SendPushNotification(url, tileXml, GetPushHeaders(AppSettings.PushMasterSecret));
        }

        #endregion Live Tile
    }
}
