using SolnoRen.BOL;
using SolnoRen.BOL.Messages;
using SolnoRen.BOL.User;
using SolnoRen.Models;
using SolnoRen.Models.User;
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
