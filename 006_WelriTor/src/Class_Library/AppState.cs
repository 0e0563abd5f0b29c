using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;

namespace WelriTor.Class_Library
{
    /// <summary>
    /// A class for storing state information.
    /// For more info on App.xaml and app lifecycle scenaios, goto: http://msdn.microsoft.com/en-us/library/ff817008(v=vs.92).aspx#page
    /// </summary>
    public class AppState
    {
        /// <summary>
        /// Current Uri that the app is on at any given time
        /// </summary>
        public static Uri CurrentUri
        {
            get
            {
                return GetObject<Uri>(CURRENTURI);
            }

            set
            {
                SaveObject(CURRENTURI, value);
            }
        }
        public const string CURRENTURI = "CurrentUri";

        /// <summary>
        /// Current message that the app is managing at any given time
        /// </summary>
        public static SolnoRen.Models.Messages.MessageModel CurrentMessage
        {
            get
            {
                return GetObject<SolnoRen.Models.Messages.MessageModel>(CURRENT_MESSAGE);
            }

            set
            {
                SaveObject(CURRENT_MESSAGE, value);
            }
        }
        public const string CURRENT_MESSAGE = "CurrentMessage";

        /// <summary>
        /// Returns default(T) when the key is missing and when the read or cast fails, so callers
        /// cannot tell a missing value from a stored null.
        /// </summary>
        private static T GetObject<T>(string key)
        {
            try
            {
                //If setting exists, return it. Else return default value for the data type
                if (PhoneApplicationService.Current.State.ContainsKey(key))
                {
                    // Throws on a type mismatch, and the catch below turns that into default(T).
                    return (T)PhoneApplicationService.Current.State[key];
                }
                else
                {
                    return default(T);
                }
            }
            catch (Exception ex)
            {
                //Swallow the exception and return the default value
                return default(T);
            }
        }

        /// <summary>
        /// SaveObject: Save an object to the state dictionary
        /// </summary>
        private static bool SaveObject<T>(string key, T objectToSave)
        {
            bool State = true;

            try
            {
                if (PhoneApplicationService.Current.State.ContainsKey(key))
                {
                    PhoneApplicationService.Current.State[key] = objectToSave;
                }
                else
                {
                    PhoneApplicationService.Current.State.Add(key, objectToSave);                    
                }
            }
            catch (Exception ex)
            {
                State = false;
            }

            return State;
        }

        /// <summary>
        /// RemoveObject: Remove an object from the state dictionary
        /// </summary>
        public static bool RemoveObject(string key)
        {
            bool State = true;

            try
            {
                //If setting exists, remove it
                if (PhoneApplicationService.Current.State.ContainsKey(key))
                {
                    PhoneApplicationService.Current.State.Remove(key);
                }
            }
            catch (Exception ex)
            {
                State = false;
            }

            return State;
        }
    }
}
