/*
 * Saves objects as JSON files in the application's isolated user store and reads them back, adding
 * ".dat" to every given name. Save, load and remove each open the store themselves and catch their
 * own failures, which come back as false or default values. A static flag blocks saving after
 * Dispose until Init clears it. Dispose also deletes every file in the store root.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;

namespace SolnoRen.Utility
{

    public class IsolatedStorageHelper
    {
        /// <summary>
        /// Set by Dispose and cleared by Init. Only SaveObjectToFile checks it, so reads and
        /// removals still run while it is set.
        /// </summary>
        private static bool _blnDisposed;
 
        public static bool SaveObjectToFile<T>(T objToSave, string filename)
        {
            bool blnReturn = true;
            if (_blnDisposed)
            {
                return false;
            }
            try
            {
                using (IsolatedStorageFile RnFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (IsolatedStorageFileStream oISFS = new IsolatedStorageFileStream(filename + ".dat", FileMode.Create, RnFile))
                    {
                        // The serializer is built from the runtime type, so a derived object is
                        // written with its own members, not only those of T.
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(objToSave.GetType());
                        serializer.WriteObject(oISFS, objToSave);
                    }
                }
            }
            catch (Exception)
            {
                blnReturn = false;
            }

            return blnReturn;
        }

        public static T GetObjectFromFile<T>(string filename)
        {
            // T needs a parameterless constructor. This line sits outside the try, so a failure
            // here reaches the caller. The instance only supplies the type for the serializer.
            T objDeserializedObject = System.Activator.CreateInstance<T>();

            try
            {
                using (IsolatedStorageFile RnFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    using (IsolatedStorageFileStream oISFS = new IsolatedStorageFileStream(filename + ".dat", FileMode.Open, RnFile))
                    {
                        // An empty file yields default(T) instead of a parse error. A missing file
                        // throws on open and also ends in default(T).
                        if (oISFS.Length > 0)
                        {
                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(objDeserializedObject.GetType());
                            objDeserializedObject = (T)serializer.ReadObject(oISFS);
                        }
                        else
                        {
                            objDeserializedObject = default(T);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return default(T);
            }

            return objDeserializedObject;
        }

        public static bool RemoveObjectFromFile(string filename)
        {
            bool retVal = false;
            try
            {
                using (IsolatedStorageFile RnFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    filename += ".dat";
                    // Returns true only when the file existed and was deleted. A missing file and
                    // any caught error both give false.
                    if (RnFile.FileExists(filename))
                    {
                        RnFile.DeleteFile(filename);
                        retVal = true;
                    }
                }
            }
            catch (Exception)
            {

            }

            return retVal;
        }

        public static void Init()
        {
            _blnDisposed = false;
        }

        public static void Dispose()
        {
            _blnDisposed = true;

            using (IsolatedStorageFile RnFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // The "*" pattern lists every file in the store root, not only ".dat" ones.
                string[] files = RnFile.GetFileNames("*");
                foreach (string file in files)
                {
                    RnFile.DeleteFile(file);
                }
                RnFile.Dispose();
            }
        }
    }
}
