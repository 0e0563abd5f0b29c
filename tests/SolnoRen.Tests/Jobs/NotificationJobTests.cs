/*
 * Checks that turning notifications on and then updating the account's notification token stores
 * the push channel both in the account and on the server. The server must also record the device
 * type for that channel, and turning notifications off must leave no update pending.
 */
using System.Collections.Generic;
using System.Net;
using SolnoRen.BOL;
using SolnoRen.BOL.User;
using SolnoRen.Models;
using WelriTor.Class_Library.Notifications;
using Xunit;

namespace SolnoRen.Tests.Jobs
{
    public class NotificationJobTests
    {
        [Fact]
        public void TurningNotificationsOnMakesThePushChannelTheAccountToken()
        {
            Me.SignUpAndStart();
            List<WebResponseModel> responses = new List<WebResponseModel>();
            // Collects each response the token update reports.
            NotificationManager.AccountNotificationTokenUpdated handler = response => responses.Add(response);
            NotificationManager.AccountNotificationTokenUpdatedHandler += handler;
            try
            {
                // As the Settings tab does once the settings are saved with notifications on.
                TestSetup.OnUi(() =>
                {
                    NotificationManager.SaveNotificationSettings(true);
                    if (NotificationManager.AccountNotificationTokenUpdateRequired())
                    {
                        NotificationManager.UpdateAccountNotificationToken();
                    }
                });
                // The wait ends once at least one response has arrived and no further update is
                // required.
                TestSetup.WaitUntil(() => responses.Count > 0 && !NotificationManager.AccountNotificationTokenUpdateRequired());

                Assert.All(responses, response => Assert.Equal(HttpStatusCode.OK, response.StatusCode));
                string channelUri = Account.GetCurrentAccount().notification_token;
                Assert.Equal(channelUri, TestSetup.Store.FindAccount(Account.GetCurrentAccount().username, null).NotificationToken);
                // The server records the device type against the channel.
                Assert.Equal(AppSettings.DeviceType, TestSetup.Store.Devices[channelUri]);

                TestSetup.OnUi(() => NotificationManager.SaveNotificationSettings(false));
                Assert.False(TestSetup.OnUi(() => NotificationManager.AccountNotificationTokenUpdateRequired()));
            }
            finally
            {
                // The handler is removed in finally, so it does not stay subscribed after the test
                // even if it fails.
                NotificationManager.AccountNotificationTokenUpdatedHandler -= handler;
            }
        }
    }
}
