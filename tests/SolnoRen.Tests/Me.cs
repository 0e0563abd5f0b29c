using System.Collections.Generic;
using SolnoRen.BOL;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL.Messages;
using SolnoRen.BOL.User;
using SolnoRen.Models;
using SolnoRen.Models.Friends;
using SolnoRen.Models.Messages;
using SolnoRen.Models.User;
using SolnoRen.ViewModels.Messages;
using SolnoRenServer;
using WelriTor.Class_Library;

namespace SolnoRen.Tests
{
    /// <summary>
    /// This phone's user, signed up and started as the Create page and App do it.
    /// </summary>
    internal static class Me
    {
        public const string PASSWORD = "my-password";

        public static AccountParamsModel NewAccountParams()
        {
            return new AccountParamsModel
            {
                username = OtherPhone.UniqueName("me"),
                password = PASSWORD,
                phone = OtherPhone.UniquePhone(),
                display_name = "Me"
            };
        }

        public static WebResponseModel Create(AccountParamsModel accountParams)
        {
            return Account.Create(AppSettings.ApiKey, accountParams, "Phone", AppSettings.DeviceType, "Windows Phone 7.1", "test-device");
        }

        /// <summary>
        /// The public token my friends know me by.
        /// </summary>
        public static string MembershipToken
        {
            get
            {
                lock (TestSetup.Store.Lock)
                {
                    return TestSetup.Store.FindAccount(Account.GetCurrentAccount().username, null).MembershipToken;
                }
            }
        }

        /// <summary>
        /// The server's copy of a message.
        /// </summary>
        public static ServerMessage ServerMessage(long id)
        {
            lock (TestSetup.Store.Lock)
            {
                return TestSetup.Store.Messages.Find(message => message.Id == id);
            }
        }

        /// <summary>
        /// The messages of a conversation as Message holds them.
        /// </summary>
        public static List<MessageModel> StoredConversation(string key)
        {
            List<MessageModel> conversation = null;
            Message.ConversationLoaded handler = messages => conversation = messages;
            Message.ConversationLoadedHandler += handler;
            TestSetup.OnUi(() => Message.LoadConversation(key));
            Message.ConversationLoadedHandler -= handler;
            return conversation;
        }

        public static FriendModel AddFriend(OtherPhone other)
        {
            return (FriendModel)Friend.CreateFriend(new FriendAccountModel { username = other.Username }).ResponseObject;
        }

        /// <summary>
        /// The conversation list as the Conversations tab loads it.
        /// </summary>
        public static ConversationsViewModel OpenConversations()
        {
            return TestSetup.OnUi(() =>
            {
                ConversationsViewModel conversations = new ConversationsViewModel();
                conversations.Init();
                conversations.LoadConversations();
                return conversations;
            });
        }

        /// <summary>
        /// A conversation as the Conversation page opens it, before its list loads.
        /// </summary>
        public static ConversationViewModel OpenConversation(string key)
        {
            return TestSetup.OnUi(() =>
            {
                ConversationViewModel conversation = new ConversationViewModel();
                conversation.Init(key);
                return conversation;
            });
        }

        /// <summary>
        /// Logs out whoever was here, creates a new account and starts the app's classes, waiting
        /// for the first message sync.
        /// </summary>
        public static AccountModel SignUpAndStart()
        {
            TestSetup.OnUi(() => AppManager.Logout());
            AccountModel account = (AccountModel)Create(NewAccountParams()).ResponseObject;
            TestSetup.OnUi(() => AppManager.Init());
            TestSetup.WaitUntil(() => Conversation.LoadConversations());
            return account;
        }
    }
}
