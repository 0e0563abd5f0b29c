/*
 * End-to-end tests of sending, receiving, reading, expiring and deleting messages through the
 * app's message classes and view models. Each test starts a fresh account with Me.SignUpAndStart
 * and uses OtherPhone to play the other party over the web API. Results are checked in three
 * places: the view model's Messages list, the server's copy through Me.ServerMessage, and the
 * encrypted storage file through SavedCopy. View-model work runs through TestSetup.OnUi. Results
 * that arrive later are polled with TestSetup.WaitUntil, and each view model a test opens is
 * disposed at its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL.Messages;
using SolnoRen.BOL.User;
using SolnoRen.Models.Friends;
using SolnoRen.Models.Messages;
using SolnoRen.Models.User;
using SolnoRen.Utility;
using SolnoRen.ViewModels.DataContracts;
using SolnoRen.ViewModels.Messages;
using WelriTor.Class_Library.Notifications;
using Xunit;

namespace SolnoRen.Tests.Jobs
{
    public class MessageJobTests
    {
        /// <summary>
        /// The message as the storage file holds it, or null before it is saved.
        /// </summary>
        private static MessageModel SavedCopy(string key, long id)
        {
            // Reads the whole "AllMessages" file as lists keyed by conversation key; the tests
            // pass the friend's membership token as that key. A missing file, key or id all give
            // null, so WaitUntil can poll this until the save happens.
            Dictionary<string, List<MessageModel>> saved = IsolatedStorageHelper.GetObjectFromFile<Dictionary<string, List<MessageModel>>>("AllMessages");
            return saved == null || !saved.ContainsKey(key) ? null : saved[key].FirstOrDefault(message => message.id == id);
        }

        private static void Send(ConversationViewModel conversation, string text, AccountSettingsViewModel settings)
        {
            // Text, settings and the send share one UI call, so the settings are in place when
            // SendMessage reads them; null settings send with the account's defaults.
            TestSetup.OnUi(() =>
            {
                conversation.MessageToSend = new ConversationMessageViewModel { message = text };
                conversation.MessageToSendSettings = settings;
                conversation.SendMessage();
            });
        }

        [Fact]
        public void SendATextWithPerMessageSettingsOnce()
        {
            Me.SignUpAndStart();
            OtherPhone olive = OtherPhone.Create("Olive", true);
            Me.AddFriend(olive);
            ConversationViewModel conversation = Me.OpenConversation(olive.MembershipToken);

            // The status is read inside the same UI call as the send, before the server's reply
            // can change it.
            string statusAtOnce = TestSetup.OnUi(() =>
            {
                conversation.MessageToSend = new ConversationMessageViewModel { message = "hello olive" };
                conversation.SendMessage();
                return conversation.MessageToSend.status;
            });
            Assert.Equal("Pending", statusAtOnce);
            // An id above zero shows the server has accepted the message and the reply has reached
            // the view model.
            TestSetup.WaitUntil(() => conversation.Messages.Count == 1 && conversation.Messages[0].id > 0 && conversation.Messages[0].status == "New");
            long id = conversation.Messages[0].id;
            Assert.Equal("hello olive", Me.ServerMessage(id).Body);
            TestSetup.WaitUntil(() => SavedCopy(olive.MembershipToken, id) != null);
            MessageModel storedCopy = SavedCopy(olive.MembershipToken, id);
            // The stored text is AES-encrypted with a key built from the account's salt seed, so
            // it differs from the plain text but decrypts back to it.
            Assert.NotEqual("hello olive", storedCopy.message);
            Assert.Equal("hello olive", EncryptionHelper.Instance(Account.GetEncryptionSaltSeed()).AesDecrypt(storedCopy.message));

            // Per-message settings override the defaults for this send only: a TTL of 5 and
            // delete-on-read "0".
            Send(conversation, "for five minutes", new AccountSettingsViewModel { ttl_setting = 5, deleteonread_setting = "0" });
            // SendMessage clears MessageToSendSettings, so the next send falls back to the
            // defaults.
            Assert.Null(conversation.MessageToSendSettings);
            Send(conversation, "with my defaults", null);
            TestSetup.WaitUntil(() => conversation.Messages.Count == 3 && conversation.Messages.All(message => message.id > 0));
            Assert.Equal(5, Me.ServerMessage(conversation.Messages[1].id).TimeToLive);
            Assert.Equal("0", Me.ServerMessage(conversation.Messages[1].id).DeleteOnRead);
            // With null settings the server gets the defaults of a new account, 60 and "1".
            Assert.Equal(60, Me.ServerMessage(conversation.Messages[2].id).TimeToLive);
            Assert.Equal("1", Me.ServerMessage(conversation.Messages[2].id).DeleteOnRead);
            TestSetup.OnUi(() => conversation.Dispose());
        }

        [Fact]
        public void ConversationReopenedWhileAMessageIsPendingTakesTheServersReply()
        {
            Me.SignUpAndStart();
            OtherPhone olive = OtherPhone.Create("Olive", true);
            Me.AddFriend(olive);
            string key = olive.MembershipToken;
            ConversationViewModel first = Me.OpenConversation(key);
            ConversationViewModel reopened = null;

            // The server holds the send until the conversation has been reopened.
            lock (TestSetup.Store.Lock)
            {
                // Everything here runs while the store lock is held. The first view model sends
                // and is disposed, and a second one is created and loaded for the same key before
                // the server can answer.
                TestSetup.OnUi(() =>
                {
                    first.MessageToSend = new ConversationMessageViewModel { message = "still pending" };
                    first.SendMessage();
                    first.Dispose();
                    reopened = new ConversationViewModel();
                    reopened.Init(key);
                    reopened.LoadMessages();
                });
            }

            // Once the lock is released, the reply must land in the reopened view model: its one
            // message gets an id and the status "New".
            TestSetup.WaitUntil(() => reopened.Messages.Count == 1 && reopened.Messages[0].status == "New" && reopened.Messages[0].id > 0);
            TestSetup.OnUi(() => reopened.Dispose());
        }

        [Fact]
        public void ReceiveAMessageIntoTheConversationList()
        {
            Me.SignUpAndStart();
            OtherPhone olive = OtherPhone.Create("Olive", true);
            Me.AddFriend(olive);
            ConversationsViewModel conversations = Me.OpenConversations();

            // Olive sends straight through the web API, and the app's sync brings the message in.
            long id = olive.SendTo(Me.MembershipToken, "hi there");

            TestSetup.WaitUntil(() => conversations.Conversations.Any(summary => summary.message_key == olive.MembershipToken && summary.message_body == "hi there"));
            // The list's display text is the friend's display name followed by "(1)" for the one
            // message received.
            Assert.Equal("Olive (1)", conversations.Conversations.Single(summary => summary.message_key == olive.MembershipToken).friend_display);
            // The server marks the message Delivered once this phone has fetched it.
            TestSetup.WaitUntil(() => Me.ServerMessage(id).Status == "Delivered");
            // The status call answers with a JSON object mapping each id to its status, e.g.
            // {"42":"Delivered"}.
            Assert.Equal("{\"" + id + "\":\"Delivered\"}", olive.Call(HttpMethod.Get, "/api/v2/messages/status?message_id=" + id, null, HttpStatusCode.OK));

            // Two replies whose sends both come back while the UI thread is busy: both updates
            // arrive before the list changes, and the conversation is still listed once.
            ConversationViewModel conversation = Me.OpenConversation(olive.MembershipToken);
            // Both sends and the sleep run in one UI call, so the UI thread stays busy while the
            // server's replies come back.
            TestSetup.OnUi(() =>
            {
                Send(conversation, "one", null);
                Send(conversation, "two", null);
                // The 3 seconds give both replies time to arrive before the UI thread is free to
                // handle them.
                Thread.Sleep(3000);
            });
            TestSetup.WaitUntil(() => conversation.Messages.Count == 2 && conversation.Messages.All(message => message.id > 0));
            TestSetup.OnUi(() => { }); // runs after the list changes the updates queued
            // Both updates are for the same key, so the list must still hold one summary for
            // Olive, not two.
            Assert.Single(conversations.Conversations, summary => summary.message_key == olive.MembershipToken);
            TestSetup.OnUi(() => conversation.Dispose());
            TestSetup.OnUi(() => conversations.Dispose());
        }

        [Fact]
        public void ReadingADeleteOnReadMessageShortensItsLife()
        {
            Me.SignUpAndStart();
            OtherPhone olive = OtherPhone.Create("Olive", true);
            Me.AddFriend(olive);
            // The third argument "1" sets delete-on-read, with the 60 TTL that SendTo always
            // sends.
            long id = olive.SendTo(Me.MembershipToken, "read me once", "1");
            TestSetup.WaitUntil(() => Me.ServerMessage(id).Status == "Delivered");

            ConversationViewModel conversation = Me.OpenConversation(olive.MembershipToken);
            // Loading the conversation shows the message, and that counts as reading it.
            TestSetup.OnUi(() => conversation.LoadMessages());

            TestSetup.WaitUntil(() => conversation.Messages.Count == 1);
            Assert.Equal("read me once", conversation.Messages[0].message);
            TestSetup.WaitUntil(() => Me.ServerMessage(id).Status == "Read");
            // After the read, the server's expiry is no more than 60 seconds from now.
            Assert.True(Me.ServerMessage(id).ExpiresOn <= DateTime.UtcNow.AddSeconds(60));
            TestSetup.OnUi(() => conversation.Dispose());
        }

        [Fact]
        public void SentStatusFollowsTheOtherPhoneReadingIt()
        {
            Me.SignUpAndStart();
            OtherPhone olive = OtherPhone.Create("Olive", true);
            Me.AddFriend(olive);
            ConversationViewModel conversation = Me.OpenConversation(olive.MembershipToken);
            Send(conversation, "did you read this", null);
            TestSetup.WaitUntil(() => conversation.Messages.Count == 1 && conversation.Messages[0].id > 0);

            // Olive marks the message Read on the server through the web API.
            olive.Call(HttpMethod.Put, "/api/v2/messages", "status=Read&message_id=" + conversation.Messages[0].id, HttpStatusCode.OK);

            // The 25 is WaitUntil's limit for this wait; the sender's view model must pick up the
            // Read status.
            TestSetup.WaitUntil(() => conversation.Messages[0].status == "Read", 25);
            // Message's own record of the status must agree with the view model.
            Assert.Equal("Read", Message.GetMessageStatus(olive.MembershipToken, conversation.Messages[0].id));
            TestSetup.OnUi(() => conversation.Dispose());
        }

        [Fact]
        public void ExpiredMessageIsBlankedAndDroppedOnRelaunch()
        {
            Me.SignUpAndStart();
            OtherPhone olive = OtherPhone.Create("Olive", true);
            Me.AddFriend(olive);
            ConversationsViewModel conversations = Me.OpenConversations();
            long id = olive.SendTo(Me.MembershipToken, "soon gone");
            TestSetup.WaitUntil(() => conversations.Conversations.Any(summary => summary.message_id == id));

            // The expiry is pushed 10 seconds into the past on the message as StoredConversation
            // returns it.
            Me.StoredConversation(olive.MembershipToken).Single(message => message.id == id).utc_expiration_date = DateTime.UtcNow.AddSeconds(-10);

            // Once the message is expired, three things follow: its status becomes "Expired", its
            // text is blanked to "", and the conversation list shows "Expired Message".
            TestSetup.WaitUntil(() => Message.GetMessageStatus(olive.MembershipToken, id) == "Expired");
            Assert.Equal("", Me.StoredConversation(olive.MembershipToken).Single(message => message.id == id).message);
            TestSetup.WaitUntil(() => conversations.Conversations.Single(summary => summary.message_id == id).message_body == "Expired Message");
            // The storage file must also be saved with the Expired status.
            TestSetup.WaitUntil(() => SavedCopy(olive.MembershipToken, id).status == "Expired");

            TestSetup.OnUi(() =>
            {
                // Disposing and initialising a new Message stands in for a relaunch, which drops
                // expired messages.
                new Message().Dispose();
                new Message().Init();
            });
            Assert.DoesNotContain(Me.StoredConversation(olive.MembershipToken), message => message.id == id);
            TestSetup.OnUi(() => conversations.Dispose());
        }

        [Fact]
        public void DeleteAConversation()
        {
            Me.SignUpAndStart();
            OtherPhone olive = OtherPhone.Create("Olive", true);
            OtherPhone pete = OtherPhone.Create("Pete", true);
            Me.AddFriend(olive);
            Me.AddFriend(pete);
            ConversationsViewModel conversations = Me.OpenConversations();
            long id = olive.SendTo(Me.MembershipToken, "delete us");
            pete.SendTo(Me.MembershipToken, "keep us");
            // One summary per sender: Olive and Pete.
            TestSetup.WaitUntil(() => conversations.Conversations.Count == 2);
            // The list is disposed before the delete and then opened again, as the page does.
            TestSetup.OnUi(() => conversations.Dispose());

            // The call returns true once the server messages for Olive's key are deleted.
            Assert.True(Message.DeleteAllServerMessagesForFriend(olive.MembershipToken));

            // The Conversation page then goes to the conversation list, which loads anew.
            conversations = Me.OpenConversations();
            // Pete's summary shows that the reload has finished, so the absence of Olive's summary
            // below can be trusted.
            TestSetup.WaitUntil(() => conversations.Conversations.Any(summary => summary.message_key == pete.MembershipToken));
            Assert.DoesNotContain(conversations.Conversations, summary => summary.message_key == olive.MembershipToken);
            // The server's copy of Olive's message is gone.
            Assert.Null(Me.ServerMessage(id));
            TestSetup.OnUi(() => conversations.Dispose());
        }

        [Fact]
        public void ComposeToANewRecipient()
        {
            Me.SignUpAndStart();
            OtherPhone pete = OtherPhone.Create("Pete", true);

            // The contact is checked by username alone, with an empty phone, and the checked
            // username and phone are then used to create the friend.
            FriendAccountModel checkedContact = Account.ContactCheck(new FriendAccountModel { username = pete.Username, phone = "" });
            FriendModel newFriend = (FriendModel)Friend.CreateFriend(new FriendAccountModel { username = checkedContact.username, phone = checkedContact.phone }).ResponseObject;
            // Message.SendMessage is called directly, as the compose path does, with a TTL of 60
            // and delete-on-read "1".
            TestSetup.OnUi(() => Message.SendMessage(new MessageModel
            {
                recipient = newFriend.friend,
                message = "first words",
                time_to_live = 60,
                delete_on_read = "1"
            }));

            // The sent message is stored under Pete's membership token once it has an id and the
            // status "New".
            TestSetup.WaitUntil(() => Me.StoredConversation(pete.MembershipToken).Any(message => message.id > 0 && message.status == "New"));
            Assert.Equal("first words", Me.ServerMessage(Me.StoredConversation(pete.MembershipToken)[0].id).Body);
        }

        [Fact]
        public void MessageFromAStrangerMakesThemAFriend()
        {
            Me.SignUpAndStart();
            OtherPhone stranger = OtherPhone.Create("Stranger", true);

            // The stranger was never added as a friend.
            long id = stranger.SendTo(Me.MembershipToken, "hello, you don't know me");

            // Receiving the message must add the sender to the friends list; 45 is the wait limit.
            TestSetup.WaitUntil(() => Friend.GetAllFriends().ContainsKey(stranger.MembershipToken), 45);
            Assert.Contains(Me.StoredConversation(stranger.MembershipToken), message => message.id == id);
        }

        [Fact]
        public void LiveTileHoldsTheUnreadCount()
        {
            // The account is created by hand rather than with SignUpAndStart, so notifications can
            // be switched on before AppManager.Init runs.
            TestSetup.OnUi(() => WelriTor.Class_Library.AppManager.Logout());
            Me.Create(Me.NewAccountParams());
            // As the Agreement page does when the user agrees to notifications.
            TestSetup.OnUi(() =>
            {
                NotificationManager.SaveNotificationSettings(true);
                WelriTor.Class_Library.AppManager.Init();
            });
            // The wait ends when the account holds a push channel and no token update is still
            // pending.
            TestSetup.WaitUntil(() => Account.GetCurrentAccount().notification_token != "" && !NotificationManager.AccountNotificationTokenUpdateRequired());
            string channelUri = Account.GetCurrentAccount().notification_token;
            OtherPhone olive = OtherPhone.Create("Olive", true);
            OtherPhone pete = OtherPhone.Create("Pete", true);
            Me.AddFriend(olive);
            Me.AddFriend(pete);
            long oliveId = olive.SendTo(Me.MembershipToken, "read me");
            long peteId = pete.SendTo(Me.MembershipToken, "leave me unread");
            TestSetup.WaitUntil(() => Me.ServerMessage(oliveId).Status == "Delivered" && Me.ServerMessage(peteId).Status == "Delivered");
            // The server keeps a tile count per push channel; the two delivered messages, both
            // unread, give 2.
            Assert.Equal(2, TestSetup.Store.TileCounts[channelUri]);

            ConversationViewModel conversation = Me.OpenConversation(olive.MembershipToken);
            TestSetup.OnUi(() => conversation.LoadMessages());

            // Loading Olive's conversation reads her message, so the count drops to 1.
            TestSetup.WaitUntil(() => TestSetup.Store.TileCounts[channelUri] == 1);
            TestSetup.OnUi(() =>
            {
                conversation.Dispose();
                // Notifications are switched back off after the test.
                NotificationManager.SaveNotificationSettings(false);
            });
        }
    }
}
