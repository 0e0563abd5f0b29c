/*
 * Keeps app-wide startup and logout in one static place. Init runs once per session, guarded by a
 * static flag: it prepares isolated storage, records the current app version, initializes each
 * registered ILocalStorage class and starts the Flurry analytics session. Logout disposes the same
 * storage classes, clears the flag so a later Init runs again in full, and then resets isolated
 * storage and the encryption helper's instance.
 */
using System;
using System.Collections.Generic;
using FlurryWP7SDK;
using SolnoRen.BOL;
using SolnoRen.BOL.Interfaces;
using SolnoRen.BOL.Friends;
using SolnoRen.BOL.Messages;
using WelriTor.Class_Library.Notifications;
using SolnoRen.Utility;
using System.IO.IsolatedStorage;
using SolnoRen.Models.User;
using SolnoRen.BOL.User;


namespace WelriTor.Class_Library
{
    public class AppManager
    {
        private const string _flurryApiKey = "YOUR_FLURRY_API_KEY";

        /// <summary>
        /// Set at the end of Init and cleared by Logout; while it is true, Init does nothing and
        /// just returns true.
        /// </summary>
        private static bool _blnAppInitialized = false;

        //Some classes need to be initialized needed on app load; abstract that out and save chunk of code here
        //Some classes need to be destroyed on logout; abstract that and save chunk of code here
        private static List<ILocalStorage> _localStorageClasses = null;
        /// <summary>
        /// Builds the six storage classes lazily; the order they are added is the order in which
        /// Init and Logout visit them.
        /// </summary>
        private static void LoadStorageClasses()
        {
            //Only load storage classes once
            if (_localStorageClasses == null || _localStorageClasses.Count <= 0)
            {
                _localStorageClasses = new List<ILocalStorage>();
                _localStorageClasses.Add(new Friend());
                _localStorageClasses.Add(new Conversation());
                _localStorageClasses.Add(new Message());
                _localStorageClasses.Add(new BinaryAttachment());
                _localStorageClasses.Add(new Account());
                _localStorageClasses.Add(new NotificationManager());
            }
        }

        static AppManager() { }

        public static bool Init()
        {
            if (!_blnAppInitialized)
            {
                IsolatedStorageHelper.Init();

                AppSettings.SaveCurrentAppVersion();

                LoadStorageClasses();
                foreach (ILocalStorage storageClass in _localStorageClasses)
                {
                    storageClass.Init();
                }

                FlurryWP7SDK.Api.StartSession(_flurryApiKey);

                _blnAppInitialized = true;
            }

            return true;
        }

        public static bool Logout()
        {
            IsolatedStorageHelper.Dispose();

            // Called here too so the list exists even when Logout runs before any Init.
            LoadStorageClasses();
            foreach (ILocalStorage storageClass in _localStorageClasses)
            {
                storageClass.Dispose();
            }

            _blnAppInitialized = false;

            // Isolated storage is set up again only after every storage class is disposed and the
            // flag is cleared; the encryption instance is cleared last.
            IsolatedStorageHelper.Init();
            EncryptionHelper.ClearInstance();

            return true;
        }

    }
}
