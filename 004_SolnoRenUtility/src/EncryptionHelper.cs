using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace SolnoRen.Utility
{
    /// <summary>
    /// Encrypts and decrypts strings with one AES key and IV. Both are derived once from a fixed
    /// password and a salt built from the seed.
    /// </summary>
    public class EncryptionHelper
    {
        private const string _password = "PASSWORD_PLACEHOLDER";
        // random numbers...used to build a more complex salt hash
        private const int xorKey1 = 35;
        private const int xorKey2 = 129;

        static object _objToLock = new object();

        private static EncryptionHelper _instance; // hold on to a single instance of the encryption helper object for the scope of the current app execution
        /// <summary>
        /// Only the first seed is used. Later calls return the existing instance whatever seed they
        /// pass, until ClearInstance is called.
        /// </summary>
        public static EncryptionHelper Instance(string saltSeed)
        {
            if (_instance == null)
            {
                // Double-checked lock, so that concurrent first calls build only one instance.
                lock (_objToLock)
                {
                    if (_instance == null)
                    {
                        _instance = new EncryptionHelper(saltSeed);
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Drops the instance so the next Instance call derives a new key from a new seed.
        /// </summary>
        public static void ClearInstance()
        {
            lock (_objToLock)
            {
                _instance = null;
            }
        }

        private AesManaged _aesManaged;
        private string _saltString = "";

        /// <summary>
        /// Anything encrypted under one seed can be decrypted only by an instance built with the
        /// same seed.
        /// </summary>
        private EncryptionHelper(string saltSeed)
        {
            //build once, then store for current app execution
            if (_aesManaged == null)
            {
                // convert salt seed to a byte array
                byte[] salt = Encoding.UTF8.GetBytes(GetSaltString(saltSeed));

                // derive the key and Initalization Vector (IV) using an iterative salt and hash function
                Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(_password, salt);

                // build a new instance of the managed AES object, which will serve as the encryption object for our library
                _aesManaged = new AesManaged();

                // A 128-bit key takes 16 derived bytes. The IV takes the next 16 bytes (BlockSize
                // 128 / 8) from the same derivation stream, so the order of these two calls is
                // fixed.
                _aesManaged.KeySize = 128;
                _aesManaged.Key = rfc2898DeriveBytes.GetBytes(_aesManaged.KeySize / 8);
                _aesManaged.IV = rfc2898DeriveBytes.GetBytes(_aesManaged.BlockSize / 8);
            }
        }

        /// <summary>
        /// Builds the salt string from the salt seed.  Every character of the seed is written out
        /// three times: first xored with the first key, then unchanged, then xored with the second key.
        /// The result is used to derive the key and IV for the AesEncrypt and AesDecrypt methods.
        /// </summary>
        /// <returns></returns>
        private string GetSaltString(string saltSeed)
        {
            // The salt is cached after the first build. An empty seed gives an empty salt, which
            // is rebuilt on every call.
            if (string.IsNullOrEmpty(_saltString))
            {
                StringBuilder saltStringBuilder = new StringBuilder();
                StringBuilder saltBuffer = new StringBuilder(saltSeed);
                // Each seed character becomes three. For example, 'A' (65) becomes 65^35=98 'b',
                // then 'A', then 65^129=192.
                for (int index = 0; index < saltBuffer.Length; index++)
                {
                    char c = saltBuffer[index];
                    saltStringBuilder.Append((char)(c ^ xorKey1));
                    saltStringBuilder.Append((char)(c));
                    saltStringBuilder.Append((char)(c ^ xorKey2));
                }
                _saltString = saltStringBuilder.ToString();
            }
            return _saltString;
        }

        /// <summary>
        /// Simple method to encrypt any string into a AES encrypted string 
        /// </summary>
        /// <param name="dataToEncrypt"></param>
        /// <returns></returns>
        public string AesEncrypt(string dataToEncrypt)
        {
            string encryptedString = "";
            // Null or empty input returns "" without encrypting.
            if (!string.IsNullOrEmpty(dataToEncrypt))
            {
                try
                {
                    byte[] encryptedBytes;
                    byte[] dataToEncryptArray = Encoding.UTF8.GetBytes(dataToEncrypt);

                    // Create the streams used for encryption.
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, _aesManaged.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(dataToEncryptArray, 0, dataToEncryptArray.Length);
                        }
                        // ToArray is read after the CryptoStream is disposed, because disposing
                        // writes the final padded block.
                        encryptedBytes = memoryStream.ToArray();
                        encryptedString = Convert.ToBase64String(encryptedBytes);
                    }
                }
                catch (Exception)
                {
                    // don't do anything...just return a blank string
                    encryptedString = "";
                }
            }
            return encryptedString;
        }

        /// <summary>
        /// Simple method to decrypt an AES encrypted string
        /// </summary>
        /// <param name="dataToDecrypt"></param>
        /// <returns></returns>
        public string AesDecrypt(string dataToDecrypt)
        {
            string decryptedString = "";
            if (!string.IsNullOrEmpty(dataToDecrypt))
            {
                try
                {
                    byte[] decryptedBytes;
                    // Create the streams used for decryption.
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // Decrypts by writing the ciphertext through a decryptor into memory.
                        // Invalid Base64 or bad padding throws and ends in the "" result below.
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, _aesManaged.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            byte[] cipherText = Convert.FromBase64String(dataToDecrypt);
                            cryptoStream.Write(cipherText, 0, cipherText.Length);
                        }
                        decryptedBytes = memoryStream.ToArray();
                        decryptedString = Encoding.UTF8.GetString(decryptedBytes, 0, decryptedBytes.Length);
                    }
                }
                catch (Exception)
                {
                    // don't do anything...just return a blank string
                    decryptedString = "";
                }
            }
            return decryptedString;
        }
    }
}
