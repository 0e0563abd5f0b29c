/*
 * Drives the client's library classes from a console process in the order the phone's pages would:
 * log in or create an account, start the app's managers, add a friend found by username or phone,
 * optionally send one text, print friends and conversation summaries, and log out. Calls that the
 * phone makes from page code go to the UI thread's dispatcher through OnUi, while the main thread
 * blocks until each one finishes. Exit code 2 means wrong arguments, 1 a failed step, and 0
 * success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using SolnoRen.BOL;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL.Messages;
using SolnoRen.BOL.User;
using SolnoRen.Models;
using SolnoRen.Models.Friends;
using SolnoRen.Models.Messages;
using SolnoRen.Models.User;
using SolnoRen.Utility;
using SolnoRen.ViewModels.DataContracts;
using SolnoRen.ViewModels.Messages;
using WelriTor.Class_Library;

namespace Quickstart
{
    /// <summary>
    /// Logs in (or signs up), adds a friend, sends it a text, prints the friends and conversations,
    /// and logs out: the phone's part, through the app's own classes.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Three to five arguments are accepted. With 'alice pw bob' the text is empty and no
            // message is sent; a fifth argument replaces the ApiUrl resource.
            if (args.Length < 3 || args.Length > 5)
            {
                Console.Error.WriteLine("usage: Quickstart <username> <password> <friend username or phone> [<text> [<api url>]]");
                return 2;
            }
            string username = args[0];
            string password = args[1];
            string friendName = args[2];
            string text = args.Length > 3 ? args[3] : "";

            // The phone runtime starts the app with App.xaml's settings.
            Application app = new Application { RootVisual = new FrameworkElement() };
            Application.LoadComponent(app, new Uri(Path.Combine(AppContext.BaseDirectory, "App.xaml")));
            if (args.Length > 4)
            {
                // The override goes into the resources before AppSettings.Init and
                // IsolatedStorageHelper.Init are called.
                app.Resources["ApiUrl"] = args[4];
            }
            AppSettings.Init();
            IsolatedStorageHelper.Init();

            // Login page.
            Dictionary<string, string> usernamePhone = UIHelper.GetUsernameAndPhoneValues(username);
            // The single name argument is split by GetUsernameAndPhoneValues, and both of its
            // entries go to Login.
            WebResponseModel response = Account.Login(AppSettings.ApiKey, usernamePhone["username"], password, usernamePhone["phone"]);
            // Only 401 leads to creating an account; any status other than 200 ends the run with
            // 1.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Create page, then the Privacy page's "let friends find me".
                response = Account.Create(AppSettings.ApiKey, new AccountParamsModel { username = username, password = password }, "console", AppSettings.DeviceType, Environment.OSVersion.ToString(), Environment.MachineName);
                // Only 201 counts as created; any other status, such as 409 for a taken name or
                // phone, exits with 1.
                if (response.StatusCode != HttpStatusCode.Created)
                {
                    Console.Error.WriteLine("Could not create account {0}: {1} {2}", username, response.StatusCode, response.ExceptionMessage);
                    return 1;
                }
                AccountSettingsViewModel settings = Account.GetCurrentSettingsViewModel();
                settings.profile_public = "1";
                // Sets profile_public to '1' through the same settings update that stores the
                // notification token.
                Account.UpdateSettings(settings);
                Console.WriteLine("Created account {0}.", username);
            }
            else if (response.StatusCode != HttpStatusCode.OK)
            {
                Console.Error.WriteLine("Could not log in as {0}: {1} {2}", username, response.StatusCode, response.ExceptionMessage);
                return 1;
            }
            else
            {
                Console.WriteLine("Logged in as {0}.", username);
            }

            // Once login has succeeded, the finally block logs out on every path, including the
            // early return when the friend is not found and any exception thrown through OnUi.
            try
            {
                // AppManager.Init runs on the UI thread before anything reads conversations.
                OnUi(() => AppManager.Init());
                // The Conversations tab waits for the first sync.
                while (!OnUi(() => Conversation.LoadConversations()))
                {
                    Thread.Sleep(100);
                }

                // Add page.
                Dictionary<string, string> friendValues = UIHelper.GetUsernameAndPhoneValues(friendName);
                FriendAccountModel contact = Account.ContactCheck(new FriendAccountModel { username = friendValues["username"], phone = friendValues["phone"] });
                // The contact counts as found only when it is non-null, carries membership tokens,
                // and has a username or a phone.
                if (contact == null || contact.membership_tokens == null || (string.IsNullOrEmpty(contact.username) && string.IsNullOrEmpty(contact.phone)))
                {
                    Console.Error.WriteLine("{0} is not a SolnoRen user who can be found.", friendName);
                    return 1;
                }
                // The friend is created from the username and phone the lookup returned, not from
                // the raw argument.
                FriendModel friend = (FriendModel)Friend.CreateFriend(new FriendAccountModel { username = contact.username, phone = contact.phone }).ResponseObject;
                Console.WriteLine("Added friend {0}.", Friend.GetAlias(friend));

                // Compose page.
                if (text != "")
                {
                    using (ManualResetEventSlim sent = new ManualResetEventSlim())
                    {
                        MessageModel sentMessage = null;
                        // The handler is subscribed before SendMessage runs, so a completion
                        // raised right away is still caught; it hands back the sent message and
                        // releases the wait.
                        Message.SendMessageToServerCompleted handler = message =>
                        {
                            sentMessage = message;
                            sent.Set();
                        };
                        Message.SendMessageToServerCompletedHandler += handler;
                        // The account is read once here, and its TTL and delete-on-read settings
                        // go onto the message.
                        AccountModel account = Account.GetCurrentAccount();
                        OnUi(() =>
                        {
                            Message.SendMessage(new MessageModel
                            {
                                recipient = friend.friend,
                                message = text,
                                internal_id = Guid.NewGuid().ToString(),
                                time_to_live = account.ttl_setting,
                                delete_on_read = account.deleteonread_setting
                            });
                            // OnUi needs a value to return, so the action returns true.
                            return true;
                        });
                        // Blocks the main thread with no timeout until the send completes, while
                        // the UI thread keeps running dispatched work.
                        sent.Wait();
                        // Unsubscribed after the wait so the static event no longer holds the
                        // handler.
                        Message.SendMessageToServerCompletedHandler -= handler;
                        Console.WriteLine("Sent \"{0}\": {1}.", text, sentMessage.status);
                    }
                }

                // Friends and Conversations tabs.
                Console.WriteLine("Friends:");
                foreach (FriendViewModel friendViewModel in OnUi(() => Friend.GetUIFriendsList()))
                {
                    Console.WriteLine("  {0} {1}", friendViewModel.alias, friendViewModel.username);
                }
                // The view model is created, initialised and loaded on the UI thread, and it is
                // read only there afterwards.
                ConversationsViewModel conversations = OnUi(() =>
                {
                    ConversationsViewModel viewModel = new ConversationsViewModel();
                    viewModel.Init();
                    viewModel.LoadConversations();
                    return viewModel;
                });
                Console.WriteLine("Conversations:");
                // The view model fills its list on the UI thread after loading.
                OnUi(() =>
                {
                    foreach (ConversationSummaryViewModel summary in conversations.Conversations)
                    {
                        Console.WriteLine("  {0}: {1}  ({2})", summary.friend_display, summary.message_body, summary.message_date_str);
                    }
                    // Disposed in the same UI-thread call that printed it.
                    conversations.Dispose();
                    return true;
                });
            }
            finally
            {
                // Logout page: the next run starts clean.
                OnUi(() => AppManager.Logout());
            }
            return 0;
        }

        /// <summary>
        /// Runs the function on the UI thread, as the phone runs page code, and returns its result.
        /// </summary>
        private static T OnUi<T>(Func<T> function)
        {
            // result keeps default(T) only until the function returns, and it is read only after
            // done has been set.
            T result = default(T);
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // BeginInvoke only queues the call, so OnUi must be called from a thread other
                // than the dispatcher's. If it were called on the UI thread, the Wait below would
                // block the very thread that has to run the function.
                Application.Current.RootVisual.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    // Set after the catch, so the waiting thread is released whether the function
                    // returned or threw.
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                // The exception caught on the UI thread becomes the inner exception of a new one
                // thrown on the calling thread, so a failure inside Main's try still reaches its
                // finally.
                throw new Exception("on the UI thread", error);
            }
            return result;
        }
    }
}
