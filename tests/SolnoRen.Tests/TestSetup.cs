using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using SolnoRen.BOL;
using SolnoRen.Utility;
using SolnoRenServer;
using Xunit;

// The BOL keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolnoRen.Tests
{
    /// <summary>
    /// Starts what the phone starts before any page, against the replacement server started here:
    /// the culture (phone numbers and country codes depend on it), the application with App.xaml's
    /// settings pointed at the server, and storage.
    /// </summary>
    internal static class TestSetup
    {
        public static ServerStore Store { get; private set; }

        public static string ServerUrl { get; private set; }

        [ModuleInitializer]
        internal static void Start()
        {
            CultureInfo culture = new CultureInfo("en-US");
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.CurrentCulture = culture;

            WebApplication server = Server.Build(new[] { "--urls", "http://127.0.0.1:0" });
            server.Start();
            Store = (ServerStore)server.Services.GetService(typeof(ServerStore));
            ServerUrl = server.Urls.First();

            Application app = new Application { RootVisual = new FrameworkElement() };
            Application.LoadComponent(app, new Uri(Path.Combine(AppContext.BaseDirectory, "App.xaml")));
            app.Resources["ApiUrl"] = ServerUrl;
            app.Resources["PushApiUrl"] = ServerUrl;
            AppSettings.Init();
            IsolatedStorageHelper.Init();
        }

        /// <summary>
        /// Runs the function on the UI thread, as the phone runs page code, and returns its result.
        /// </summary>
        public static T OnUi<T>(Func<T> function)
        {
            if (Application.Current.RootVisual.Dispatcher.CheckAccess())
            {
                return function();
            }
            T result = default(T);
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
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
                    done.Set();
                });
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "the UI thread did not answer");
            }
            if (error != null)
            {
                throw new Exception("on the UI thread", error);
            }
            return result;
        }

        public static void OnUi(Action action)
        {
            OnUi(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Waits until the condition, read on the UI thread, holds.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 15)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!OnUi(condition))
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the condition");
                Thread.Sleep(100);
            }
        }
    }
}
