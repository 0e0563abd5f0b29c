/*
 * Runs the friend jobs end to end: finding and adding by username, the background sync that pulls
 * friends from the server, aliases, deleting, inviting a phone number and merging that invitation
 * into the account that later joins. Other people are OtherPhone accounts made on the server.
 * Results are checked in the phone's friend list, keyed by membership token, or by phone number
 * for an invitation, and in TestSetup.Store's records, and background work is awaited with
 * TestSetup.WaitUntil.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL.User;
using SolnoRen.Models;
using SolnoRen.Models.Friends;
using SolnoRen.Models.Messages;
using SolnoRen.Utility;
using SolnoRenServer;
using WelriTor.Class_Library;
using Xunit;

namespace SolnoRen.Tests.Jobs
{
    public class FriendJobTests
    {
        /// <summary>
        /// The server's record of the other phone as my friend, or null.
        /// </summary>
        private static ServerFriend ServerFriendOf(OtherPhone other)
        {
            // Read under the store's lock; matching on my account id as well as the friend's
            // account keeps another user's record of the same person from being picked.
            lock (TestSetup.Store.Lock)
            {
                long myId = TestSetup.Store.FindAccount(Account.GetCurrentAccount().username, null).Id;
                return TestSetup.Store.Friends.Find(friend => friend.Account == other.Account && friend.OwnerId == myId);
            }
        }

        [Fact]
        public void AddAFriendFoundByUsername()
        {
            Me.SignUpAndStart();
            OtherPhone fay = OtherPhone.Create("Fay Friend", true);

            // The check hands back the friend's membership token, the key the phone's list uses.
            FriendAccountModel found = Account.ContactCheck(new FriendAccountModel { username = fay.Username, phone = "" });
            Assert.Equal(fay.MembershipToken, found.membership_tokens[0].token);
            Assert.True(Friend.IsValidFriendModel(Me.AddFriend(fay)));

            // The list is built on the UI thread and shows the name as alias and the username in
            // brackets.
            FriendViewModel listed = TestSetup.OnUi(() => Friend.GetUIFriendsList()).Single(friend => friend.key == fay.MembershipToken);
            Assert.Equal("Fay Friend", listed.alias);
            Assert.Equal("(" + fay.Username + ")", listed.username);
        }

        [Fact]
        public void BackgroundSyncAddsServerFriendsAndUpdatesNamesKeepingTheAlias()
        {
            TestSetup.OnUi(() => AppManager.Logout());
            Me.Create(Me.NewAccountParams());
            OtherPhone sam = OtherPhone.Create("Sam", true);
            string samKey = sam.MembershipToken;
            // The friendship is made on the server only, through the API with my token, so it can
            // reach the phone only through the sync that Init starts.
            OtherPhone.Call(Account.GetCurrentAccount().login_tokens[0].token, HttpMethod.Put, "/api/v2/friend", "friend_username=" + sam.Username, HttpStatusCode.Created);

            TestSetup.OnUi(() => AppManager.Init());
            TestSetup.WaitUntil(() => Friend.GetAllFriends().ContainsKey(samKey));

            FriendModel stored = Friend.GetFriendByKey(samKey);
            // The alias is set on the phone first; then Sam changes his display name through the
            // API and his username directly in the store, under its lock.
            Friend.UpdateFriend(new FriendModel { id = stored.id, alias = "Samwise", friend = stored.friend });
            sam.Call(HttpMethod.Put, "/api/v2/account", "display_name=Sam%20Changed", HttpStatusCode.OK);
            string newUsername = OtherPhone.UniqueName("samuel");
            lock (TestSetup.Store.Lock)
            {
                sam.Account.Username = newUsername;
            }

            // A later sync must bring both server changes, with a longer wait, while the alias set
            // on the phone stays.
            TestSetup.WaitUntil(() => Friend.GetFriendByKey(samKey).friend.display_name == "Sam Changed", 45);
            Assert.Equal(newUsername, Friend.GetFriendByKey(samKey).friend.username);
            Assert.Equal("Samwise", Friend.GetAlias(samKey));
        }

        [Fact]
        public void SetAnAliasLocallyAndOnTheServer()
        {
            Me.SignUpAndStart();
            OtherPhone fay = OtherPhone.Create("Fay", true);
            FriendModel stored = Me.AddFriend(fay);

            // The alias's + and space must be kept exactly, on the phone and on the server.
            WebResponseModel response = Friend.UpdateFriend(new FriendModel { id = stored.id, alias = "Fay + Co", friend = stored.friend });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Fay + Co", Friend.GetAlias(fay.MembershipToken));
            Assert.Equal("Fay + Co", ServerFriendOf(fay).Alias);
        }

        [Fact]
        public void DeleteAFriendAndLeaveTheListAsItWasForAnUnknownOne()
        {
            Me.SignUpAndStart();
            OtherPhone fay = OtherPhone.Create("Fay", true);
            OtherPhone gus = OtherPhone.Create("Gus", true);
            Me.AddFriend(fay);
            Me.AddFriend(gus);

            // Deleting returns 204 and removes the friend from both the phone and the server.
            Assert.Equal(HttpStatusCode.NoContent, Friend.DeleteFriend(fay.MembershipToken).StatusCode);
            Assert.False(Friend.GetAllFriends().ContainsKey(fay.MembershipToken));
            Assert.Null(ServerFriendOf(fay));

            // An unknown key gets 404 and leaves the list with Gus alone.
            Assert.Equal(HttpStatusCode.NotFound, Friend.DeleteFriend("unknown-key").StatusCode);
            Assert.Equal(new[] { gus.MembershipToken }, Friend.GetAllFriends().Keys.ToArray());
        }

        [Fact]
        public void InviteAPhoneNumber()
        {
            Me.SignUpAndStart();
            string phone = OtherPhone.UniquePhone();

            // The number has no account, so the invitation is filed under the number itself.
            Assert.True(Friend.SendInvitation(new InviteFriendParamsModel { phone = phone, display_name = "Aunt May" }));

            // Until the number joins, the list shows the given name with a waiting marker where
            // the username would be.
            FriendViewModel pending = TestSetup.OnUi(() => Friend.GetUIFriendsList()).Single(friend => friend.key == phone);
            Assert.Equal("Aunt May", pending.alias);
            Assert.Equal("(Awaiting Invitation reply)", pending.username);

            // The one stored message is the invitation, encrypted with the account's salt seed and
            // expiring 24 hours after sending, within a minute.
            MessageModel invitation = Assert.Single(Me.StoredConversation(phone));
            Assert.Equal("I just installed SolnoRen.  Get it so we can text privately.  ", EncryptionHelper.Instance(Account.GetEncryptionSaltSeed()).AesDecrypt(invitation.message));
            Assert.InRange(invitation.utc_expiration_date, DateTime.UtcNow.AddHours(24).AddMinutes(-1), DateTime.UtcNow.AddHours(24));

            // Once someone registers with the number, the invitation text is among their received
            // messages.
            OtherPhone joined = OtherPhone.Create("May", false, phone);
            Assert.Contains("Get it so we can text privately.", joined.Call(HttpMethod.Get, "/api/v2/messages?direction=received&status=all", null, HttpStatusCode.OK));
        }

        [Fact]
        public void MergeKeepsTheTokenEntryWithThePhoneEntrysAlias()
        {
            Me.SignUpAndStart();
            string phone = OtherPhone.UniquePhone();
            // The alias set on the phone-number entry is the one that must survive the merge.
            Friend.SendInvitation(new InviteFriendParamsModel { phone = phone, display_name = "May" });
            FriendModel phoneEntry = Friend.GetFriendByKey(phone);
            Friend.UpdateFriend(new FriendModel { id = phoneEntry.id, alias = "Aunt May", friend = phoneEntry.friend });
            OtherPhone may = OtherPhone.Create("May", true, phone);
            // May registers with the same number and is added, giving a second entry under her
            // token.
            Me.AddFriend(may);

            // The sync drops the phone-number entry and carries its alias over to the token entry.
            TestSetup.WaitUntil(() => !Friend.GetAllFriends().ContainsKey(phone));
            Assert.Equal("Aunt May", Friend.GetAlias(may.MembershipToken));

            // The sync files the sent invitation under the token too, before the next friend sync
            // merges the phone number's conversation into it.
            TestSetup.WaitUntil(() => Me.StoredConversation(phone).Count == 0, 60);
            // The invitation is the only message, now under the token.
            Assert.Single(Me.StoredConversation(may.MembershipToken));
        }
    }
}
