/*
 * Runs the account jobs end to end against the server whose records TestSetup.Store holds:
 * creating an account, logging in by username or phone, changing settings and passwords, starting
 * up, logging out and sending a client log. Each test calls Account and Me directly, runs
 * AppManager calls through TestSetup.OnUi on the UI thread, and checks the server's side in the
 * store. Several tests log out first so that no earlier account is current.
 */
using System;
using System.Net;
using SolnoRen.BOL;
using SolnoRen.BOL.User;
using SolnoRen.Models;
using SolnoRen.Models.Friends;
using SolnoRen.Models.User;
using SolnoRen.Utility;
using WelriTor.Class_Library;
using Xunit;

namespace SolnoRen.Tests.Jobs
{
    public class AccountJobTests
    {
        [Fact]
        public void CreateAccountMakesItCurrentWithDefaultsAndRefusesATakenUsername()
        {
            // With no account current, the one made by Create must be the one that becomes
            // current.
            TestSetup.OnUi(() => AppManager.Logout());
            AccountParamsModel accountParams = Me.NewAccountParams();
            // The +, & and spaces must come back unchanged after the round trip to the server.
            accountParams.display_name = "Me + You & Co";

            WebResponseModel response = Me.Create(accountParams);

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            AccountModel current = Account.GetCurrentAccount();
            Assert.Equal(accountParams.username, current.username);
            Assert.Equal("Me + You & Co", current.display_name);
            Assert.True(Account.IsValidAccount(current));
            // Defaults of a new account: a time-to-live of 60, the "1 hour" choice, and both
            // delete settings "1".
            Assert.Equal(60, current.ttl_setting);
            Assert.Equal("1", current.deletehistory_settings);
            Assert.Equal("1", current.deleteonread_setting);
            Assert.Equal(AppSettings.DeviceType, current.notification_type);
            // The login token saved in isolated storage under "CurrentAccount" must match the one
            // in memory.
            Assert.Equal(current.login_tokens[0].token_encoded, IsolatedStorageHelper.GetObjectFromFile<AccountModel>("CurrentAccount").login_tokens[0].token_encoded);

            // A second account that reuses only the username is refused with 409 Conflict.
            AccountParamsModel sameUsername = Me.NewAccountParams();
            sameUsername.username = accountParams.username;
            Assert.Equal(HttpStatusCode.Conflict, Me.Create(sameUsername).StatusCode);
        }

        [Fact]
        public void LogInByUsernameAndByPhone()
        {
            AccountParamsModel accountParams = Me.NewAccountParams();
            // The &, =, + and % would change the meaning of a form body if sent unescaped, so a
            // login with the same string checks they reach the server intact.
            accountParams.password = "pa&ss=w+rd%";
            Me.Create(accountParams);

            TestSetup.OnUi(() => AppManager.Logout());
            Assert.Null(Account.GetCurrentAccount());
            Assert.Equal(HttpStatusCode.OK, Account.Login(AppSettings.ApiKey, accountParams.username, "pa&ss=w+rd%", null).StatusCode);
            Assert.Equal(accountParams.username, Account.GetCurrentAccount().username);
            // A prefix of the right password gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Account.Login(AppSettings.ApiKey, accountParams.username, "pa", null).StatusCode);

            TestSetup.OnUi(() => AppManager.Logout());
            // An empty username with the phone number logs in to the same account.
            Assert.Equal(HttpStatusCode.OK, Account.Login(AppSettings.ApiKey, "", "pa&ss=w+rd%", accountParams.phone).StatusCode);
            Assert.Equal(accountParams.username, Account.GetCurrentAccount().username);

            Assert.Equal(HttpStatusCode.Unauthorized, Account.Login(AppSettings.ApiKey, accountParams.username, "wrong", null).StatusCode);
        }

        [Fact]
        public void StartUpSavesTheVersionAndLogoutWipesStorage()
        {
            TestSetup.OnUi(() => AppManager.Logout());
            // Logout wipes storage, so no saved version is found and it reads as changed; starting
            // up saves it again.
            Assert.True(AppSettings.AppVersionHasChanged());

            Me.SignUpAndStart();
            Assert.False(AppSettings.AppVersionHasChanged());

            TestSetup.OnUi(() => AppManager.Logout());
            Assert.Null(Account.GetCurrentAccount());
            Assert.True(AppSettings.AppVersionHasChanged());
        }

        [Fact]
        public void SettingsReachTheServerAndProfileVisibilityDecidesContactCheck()
        {
            OtherPhone searcher = OtherPhone.Create("Searcher", false);
            AccountParamsModel accountParams = Me.NewAccountParams();
            Me.Create(accountParams);

            // Each value differs from the creation defaults checked above, so reading them back
            // after a fresh login shows the server stored them.
            AccountSettingsViewModel settings = Account.GetCurrentSettingsViewModel();
            settings.display_name = "Me & You";
            settings.ttl_setting = 1440;
            settings.deleteonread_setting = "0";
            settings.deletehistory_settings = "0";
            settings.profile_public = "0";
            Assert.Equal(HttpStatusCode.OK, Account.UpdateSettings(settings).StatusCode);
            Assert.Equal("Me & You", Account.GetCurrentAccount().display_name);

            TestSetup.OnUi(() => AppManager.Logout());
            // Logout cleared the current account, so the values below come from this login.
            Account.Login(AppSettings.ApiKey, accountParams.username, Me.PASSWORD, null);
            AccountModel fromServer = Account.GetCurrentAccount();
            Assert.Equal("Me & You", fromServer.display_name);
            Assert.Equal(1440, fromServer.ttl_setting);
            Assert.Equal("0", fromServer.deleteonread_setting);
            Assert.Equal("0", fromServer.deletehistory_settings);

            // With a public profile the searcher finds me by username; with a private one the
            // check returns a model whose username is null.
            Assert.Equal(accountParams.username, FindAs(searcher, accountParams.username, true).username);
            Assert.Null(FindAs(searcher, accountParams.username, false).username);
        }

        /// <summary>
        /// Sets my profile's visibility as the Privacy page does, then logs in as the searcher
        /// and looks me up as the Add page does.
        /// </summary>
        private static FriendAccountModel FindAs(OtherPhone searcher, string myUsername, bool blnPublicProfile)
        {
            // The setting is made on the UI thread and reaches the server's record later, so the
            // test polls until ProfilePublic reads "1" or "0".
            TestSetup.OnUi(() => Account.SetProfilePublic(blnPublicProfile));
            TestSetup.WaitUntil(() => TestSetup.Store.FindAccount(myUsername, null).ProfilePublic == (blnPublicProfile ? "1" : "0"));

            TestSetup.OnUi(() => AppManager.Logout());
            Account.Login(AppSettings.ApiKey, searcher.Username, searcher.Password, null);
            FriendAccountModel found = Account.ContactCheck(new FriendAccountModel { username = myUsername });
            // Only a found account carries a membership token to check.
            if (found.username != null)
            {
                Assert.NotEmpty(found.membership_tokens[0].token);
            }

            // Logs back in as me so the calling test goes on as the account's owner.
            TestSetup.OnUi(() => AppManager.Logout());
            Account.Login(AppSettings.ApiKey, myUsername, Me.PASSWORD, null);
            return found;
        }

        [Fact]
        public void ChangeAndResetPassword()
        {
            AccountParamsModel accountParams = Me.NewAccountParams();
            Me.Create(accountParams);

            // The new password has form-special characters and must be stored on the server
            // exactly.
            Assert.Equal(HttpStatusCode.OK, Account.UpdatePassword("changed&pass+word%").StatusCode);
            Assert.Equal("changed&pass+word%", TestSetup.Store.FindAccount(accountParams.username, null).Password);
            Assert.Equal(HttpStatusCode.OK, Account.Login(AppSettings.ApiKey, accountParams.username, "changed&pass+word%", null).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Account.Login(AppSettings.ApiKey, accountParams.username, Me.PASSWORD, null).StatusCode);

            // A reset replaces the password: the changed one now fails, and the new value read
            // from the store logs in.
            Assert.Equal(HttpStatusCode.OK, Account.ResetPassword(accountParams.username, null).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Account.Login(AppSettings.ApiKey, accountParams.username, "changed&pass+word%", null).StatusCode);
            string resetPassword = TestSetup.Store.FindAccount(accountParams.username, null).Password;
            Assert.Equal(HttpStatusCode.OK, Account.Login(AppSettings.ApiKey, accountParams.username, resetPassword, null).StatusCode);

            // A fresh unique name has no account, so the reset gets 412 Precondition Failed.
            Assert.Equal(HttpStatusCode.PreconditionFailed, Account.ResetPassword(OtherPhone.UniqueName("nobody"), null).StatusCode);
        }

        [Fact]
        public void ClientLogReachesTheServer()
        {
            Me.Create(Me.NewAccountParams());

            // The exception's message must show up in one of the server's client logs.
            Assert.True(Account.LogClientException(new InvalidOperationException("page failed")));
            Assert.Contains(TestSetup.Store.ClientLogs, log => log.Contains("page failed"));
        }
    }
}
