/*
 * Reads application-wide settings once from the current application's resource dictionary into
 * static fields and exposes them through read-only static properties. Init must run before any
 * property is read. Until then every string is null, the flag is false and the photo limits are
 * zero. The class also works out the phone theme from the foreground color resource. It stores the
 * running app version in isolated storage, so a later launch can compare it with the value Init
 * loaded.
 */
using System;

using System.Windows;
using System.Windows.Media;

using SolnoRen.Utility;
using SolnoRen.Models;

namespace SolnoRen.BOL
{
    public class AppSettings
    {
        private static bool _blnShowDebugInfo;
        private static string _deviceType;
        private static string _apiUrl;
        private static string _apiKey;
        private static string _defaultUsername;
        private static string _defaultPassword;

        private static string _pushApiUrl;
        private static string _pushKey;
        private static string _pushSecret;
        private static string _pushMasterSecret;

        private static string _appName;
        private static string _appVersion;
        private static string _appSupportEmail;

        private static string _encryptionPassword;

        /// <summary>
        /// Upload photo limits, read with Convert.ToInt32, so a null resource value becomes 0 and a
        /// non-numeric string throws.
        /// </summary>
        private static int _maxUploadPhotoWidth;
        private static int _maxUploadPhotoHeight;
        private static int _maxUploadPhotoSize;


        /// <summary>
        /// Each value is converted by key. Convert returns false, an empty string or 0 for a null
        /// value, and throws on a value it cannot parse, which leaves the settings after it
        /// unloaded.
        /// </summary>
        public static void Init()
        {
            var Res = Application.Current.Resources;

            _blnShowDebugInfo = Convert.ToBoolean(Res["ShowDebugInfo"]);
            _deviceType = Convert.ToString(Res["DeviceType"]);
            _apiUrl = Convert.ToString(Res["ApiUrl"]);
            _apiKey = Convert.ToString(Res["ApiKey"]);
            _defaultUsername = Convert.ToString(Res["DefaultUsername"]);
            _defaultPassword = Convert.ToString(Res["DefaultPassword"]);

            _pushApiUrl = Convert.ToString(Res["PushApiUrl"]);
            _pushKey = Convert.ToString(Res["PushKey"]);
            _pushSecret = Convert.ToString(Res["PushSecret"]);
            _pushMasterSecret = Convert.ToString(Res["PushMasterSecret"]);

            _appName = Convert.ToString(Res["AppName"]);
            _appVersion = Convert.ToString(Res["AppVersion"]);
            _appSupportEmail = Convert.ToString(Res["AppSupportEmail"]);

            _maxUploadPhotoWidth =  Convert.ToInt32(Res["MaxUploadPhotoWidth"]);
            _maxUploadPhotoHeight = Convert.ToInt32(Res["MaxUploadPhotoHeight"]);
            _maxUploadPhotoSize = Convert.ToInt32(Res["MaxUploadPhotoSize"]);

        }


        public static bool ShowDebugInfo
        {
            get { return _blnShowDebugInfo; }
        }

        public static string DeviceType
        {
            get { return _deviceType; }
        }

        public static string ApiUrl
        {
            get { return _apiUrl; }
        }

        public static string ApiKey
        {
            get { return _apiKey; }
        }

        public static string DefaultUsername
        {
            get { return _defaultUsername; }
        }

        public static string DefaultPassword
        {
            get { return _defaultPassword; }
        }

        public static string PushApiUrl
        {
            get { return _pushApiUrl; }
        }

        public static string PushKey
        {
            get { return _pushKey; }
        }

        public static string PushSecret
        {
            get { return _pushSecret; }
        }

        public static string PushMasterSecret
        {
            get { return _pushMasterSecret; }
        }

        public static string AppName
        {
            get { return _appName; }
        }

        public static string AppVersion
        {
            get { return _appVersion; }
        }

        public static string AppSupportEmail
        {
            get { return _appSupportEmail; }
        }

        public static int MaxUploadPhotoWidth
        {
            get { return _maxUploadPhotoWidth; }
        }

        public static int MaxUploadPhotoHeight
        {
            get { return _maxUploadPhotoHeight; }
        }

        public static int MaxUploadPhotoSize
        {
            get { return _maxUploadPhotoSize; }
        }


        /// <summary>
        /// The theme counts as dark only when the foreground is opaque white. Color.ToString
        /// renders as #AARRGGBB, so any other foreground, even a near-white one, counts as light.
        /// The cast throws if the resource is absent or is not a Color.
        /// </summary>
        public static bool UserHasDarkTheme()
        {
            bool blnDarkTheme = false;
            Color clrPhoneForeground = (Color)Application.Current.Resources["PhoneForegroundColor"];

            if (clrPhoneForeground.ToString() == "#FFFFFFFF")
            {
                blnDarkTheme = true;
            }

            return blnDarkTheme;
        }


        /// <summary>
        /// Saves under the same file key that AppVersionHasChanged reads. Call it after Init,
        /// otherwise an empty version is saved and the next check reports a change.
        /// </summary>
        public static void SaveCurrentAppVersion()
        {
            AppVersionModel currentAppVersionModel = new AppVersionModel();
            currentAppVersionModel.AppVersion = AppVersion;

            IsolatedStorageHelper.SaveObjectToFile<AppVersionModel>(currentAppVersionModel, "CurrentAppVersionModel");
        }

        /// <summary>
        /// Returns true when nothing was saved, when the saved version is empty, or when it differs
        /// from the version Init loaded. A saved value equal to AppVersion is the only case that
        /// returns false.
        /// </summary>
        public static bool AppVersionHasChanged()
        {
            AppVersionModel currentAppVersionModel = IsolatedStorageHelper.GetObjectFromFile<AppVersionModel>("CurrentAppVersionModel");

            if (currentAppVersionModel == null || 
                String.IsNullOrEmpty(currentAppVersionModel.AppVersion) ||
                currentAppVersionModel.AppVersion != AppVersion)
            {
                return true;
            }

            return false;
        }

    }


    //Custom exception class - in C#, all custom exceptions should derive from the Exception class
    public class AppExitException : Exception
    {
        public AppExitException()
        {

        }
    }

}
