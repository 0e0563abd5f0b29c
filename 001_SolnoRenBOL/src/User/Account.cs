/*
 * Keeps the signed-in account as one static, lock-guarded AccountModel that the static methods
 * share. Create and Login post form-encoded strings through AccountDAL and deserialize the reply.
 * They then Base64-encode each token, fill in default settings and write the model to isolated
 * storage under "CurrentAccount". GetCurrentAccount lazily reloads that file after Dispose clears
 * the cache, and GetCurrentToken takes the first token, whose encoded form authorizes the
 * settings, password, contact and log calls. Settings changes go to the server first and are
 * copied into the cached model and saved only when the reply is 200.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Net;
using SolnoRen.DAL.User;
using SolnoRen.Models;
using SolnoRen.Models.User;
using SolnoRen.Utility;
using SolnoRen.BOL.Interfaces;
using SolnoRen.Models.OAuth;
using SolnoRen.Models.Friends;
using SolnoRen.BOL;

namespace SolnoRen.BOL.User
{
    public class Account : ILocalStorage
    {
        /// <summary>
        /// Guards writes of _currentAccount and the storage file; being static, one lock serves
        /// every instance.
        /// </summary>
        private static Object _objToLock = new Object();

        /// <summary>
        /// Cached account: null until Create, Login or GetCurrentAccount fills it, and set back to
        /// null by Dispose.
        /// </summary>
        private static AccountModel _currentAccount = null;

        #region CONSTRUCTOR
        public Account()
        {
        }
        #endregion

        #region ILocalStorage members
        /// <summary>
        /// Nothing is loaded here; GetCurrentAccount reads the saved account from storage on first
        /// use.
        /// </summary>
        public void Init()
        {

        }

        /// <summary>
        /// Drops only the in-memory copy; the "CurrentAccount" file stays, so the next
        /// GetCurrentAccount call reloads it.
        /// </summary>
        public void Dispose()
        {
            lock (_objToLock)
            {
                _currentAccount = null;
            }
        }
        #endregion
        #region CREATE / LOGIN / AUTHENTICATE
        /// <summary>
        /// An empty display_name falls back to the username, and an empty country_code to the
        /// device culture's code. Only a 201 reply with a body replaces the current account. Any
        /// other status returns the DAL response unchanged, with no ResponseObject set here.
        /// </summary>
        public static WebResponseModel Create(string key, AccountParamsModel paramsModel, string device_category, string device_type, string device_os, string device_id)
        {
            if (string.IsNullOrEmpty(paramsModel.display_name))
            {
                paramsModel.display_name = paramsModel.username;
            }

            if (string.IsNullOrEmpty(paramsModel.country_code))
            {
                paramsModel.country_code = GetCurrentCountryCode();
            }

            // The user's own values are escaped, as display_name is in UpdateSettings;
            // device_type comes from AppSettings, not the parameter passed in.
            var requestString = string.Format("key={0}&username={1}&display_name={2}&password={3}&country_code={4}&phone={5}&device_category={6}&device_type={7}&device_os={8}&device_id={9}",
                                              key,
                                              Uri.EscapeDataString(paramsModel.username),
                                              Uri.EscapeDataString(paramsModel.display_name),
                                              Uri.EscapeDataString(paramsModel.password),
                                              paramsModel.country_code,
                                              PhoneHelper.GetCleanPhoneNumberString(paramsModel.phone),
                                              device_category,
                                              AppSettings.DeviceType,
                                              device_os,
                                              device_id);

            var postUrl = string.Format("{0}/api/v2/account", AppSettings.ApiUrl);

            var responseModel = AccountDAL.Create(postUrl, requestString);

            if ((int)responseModel.StatusCode == 201 && !string.IsNullOrEmpty(responseModel.ResponseString))
            {
                try
                {
                    _currentAccount = JsonHelper.Deserialize<AccountModel>(responseModel.ResponseString);

                    // Encoding has to run before InitCurrentAccount saves, so the stored file
                    // already carries token_encoded for later GetCurrentToken callers.
                    EncodeAccountTokens(_currentAccount.login_tokens);

                    InitCurrentAccount();

                    responseModel.ResponseObject = _currentAccount;
                }
                catch (Exception ex)
                {
                    // A parse or save failure becomes a 500 whose ResponseObject is an
                    // AccountModel with id 0, and the exception text is kept rather than thrown.
                    responseModel.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                    responseModel.ResponseObject = new AccountModel { id = 0 };
                    responseModel.ExceptionMessage = ExceptionHelper.GetExceptionString(ex);
                }
            }

            return responseModel;
        }

        /// <summary>
        /// Logs in by username when one is given, otherwise by the cleaned phone number. The
        /// country code always comes from the device culture. The success path matches Create but
        /// expects status 200.
        /// </summary>
        public static WebResponseModel Login(string key, string username, string password, string phone)
        {
            var parameterString = string.Format("key={0}&password={1}&country_code={2}", key, Uri.EscapeDataString(password), GetCurrentCountryCode());

            if (!string.IsNullOrEmpty(username))
            {
                parameterString += string.Format("&username={0}", Uri.EscapeDataString(username));
            }
            else
            {
                parameterString += string.Format("&phone={0}", PhoneHelper.GetCleanPhoneNumberString(phone));
            }
         
            var postUrl = string.Format("{0}/api/v2/login", AppSettings.ApiUrl);

            var responseModel = AccountDAL.Login(postUrl, parameterString);
      
            if ((int)responseModel.StatusCode == 200 && !string.IsNullOrEmpty(responseModel.ResponseString))
            {
                try
                {
                    _currentAccount = JsonHelper.Deserialize<AccountModel>(responseModel.ResponseString);

                    EncodeAccountTokens(_currentAccount.login_tokens);

                    InitCurrentAccount();

                    responseModel.ResponseObject = _currentAccount;
                }
                catch (Exception ex)
                {
                    responseModel.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                    responseModel.ResponseObject = new AccountModel { id = 0 };
                    responseModel.ExceptionMessage = ExceptionHelper.GetExceptionString(ex);
                }
            }
            return responseModel;
        }

        /// <summary>
        /// Works in place: each token's token_encoded becomes the Base64 of its UTF-8 bytes, and
        /// tokens with empty text are skipped. For example, token "abc" gives "YWJj". A null or
        /// empty list does nothing.
        /// </summary>
        public static void EncodeAccountTokens(List<TokenModel> tokenModels)
        {
            if (tokenModels != null && tokenModels.Count > 0)
            {
                var plainBytes = new byte[] { };
                foreach (var tokenModel in tokenModels)
                {
                    if (!string.IsNullOrEmpty(tokenModel.token))
                    {
                        plainBytes = System.Text.Encoding.UTF8.GetBytes(tokenModel.token);
                        tokenModel.token_encoded = System.Convert.ToBase64String(plainBytes);
                    }
                }
            }
        }

        /// <summary>
        /// Requires _currentAccount to be set already. It fills settings that are still unset with
        /// defaults, then saves and returns whether the file was written.
        /// </summary>
        public static bool InitCurrentAccount()
        {
            //Sets defaults of some fields in case they have no value yet
            if (string.IsNullOrEmpty(_currentAccount.deletehistory_settings))
            {
                _currentAccount.deletehistory_settings = "1";
            }

            if (string.IsNullOrEmpty(_currentAccount.deleteonread_setting))
            {
                _currentAccount.deleteonread_setting = "1";
            }

            // A zero or negative TTL counts as unset, so it is replaced.
            if (_currentAccount.ttl_setting <= 0)
            {
                _currentAccount.ttl_setting = 60;
            }

            if (string.IsNullOrEmpty(_currentAccount.notification_type))
            {
                _currentAccount.notification_type = AppSettings.DeviceType;
            }

            if (string.IsNullOrEmpty(_currentAccount.notification_token))
            {
                _currentAccount.notification_token = "";
            }

            return SaveCurrentAccount();
        }

        /// <summary>
        /// Writes the cached model to isolated storage under the name "CurrentAccount" while
        /// holding the lock. The result is whatever the helper reports.
        /// </summary>
        private static bool SaveCurrentAccount()
        {
            bool blnFileSaved = false;
            lock (_objToLock)
            {
                blnFileSaved = IsolatedStorageHelper.SaveObjectToFile<AccountModel>(_currentAccount, "CurrentAccount");
            }
            return blnFileSaved;
        }

        /// <summary>
        /// Returns the cached account and reads the "CurrentAccount" file only while the cache is
        /// null. If the read yields null, the next call tries the file again.
        /// </summary>
        public static AccountModel GetCurrentAccount()
        {
            if (_currentAccount == null)
            {
                lock (_objToLock)
                {
                    _currentAccount = IsolatedStorageHelper.GetObjectFromFile<AccountModel>("CurrentAccount");
                }
            }
            return _currentAccount;
        }

        /// <summary>
        /// An account counts as valid once it has at least one login token; no other field is
        /// checked.
        /// </summary>
        public static bool IsValidAccount(AccountModel accountModel)
        {
            if (accountModel != null && accountModel.login_tokens != null && accountModel.login_tokens.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first token is the default. Returns null when the model or its token list is null or
        /// empty.
        /// </summary>
        public static TokenModel GetDefaultToken(AccountModel accountModel)
        {
            if (accountModel != null && accountModel.login_tokens != null && accountModel.login_tokens.Count > 0)
            {
                return accountModel.login_tokens[0];
            }
            return null;
        }

        /// <summary>
        /// Returns null when no account is loaded or it has no tokens. Callers that read
        /// .token_encoded on the result (UpdateSettings, UpdatePassword, ContactCheck,
        /// LogClientException) therefore need a signed-in account.
        /// </summary>
        public static TokenModel GetCurrentToken()
        {
            return GetDefaultToken(GetCurrentAccount());
        }
        #endregion
        #region SETTINGS CRUD METHODS
        /// <summary>
        /// Reads the cached field directly, without calling GetCurrentAccount, so the account must
        /// already be loaded. A null display_name becomes "" here.
        /// </summary>
        public static AccountSettingsViewModel GetCurrentSettingsViewModel()
        {
            return new AccountSettingsViewModel
            {
                display_name = string.IsNullOrEmpty(_currentAccount.display_name) ? "" : _currentAccount.display_name,
                deletehistory_settings = _currentAccount.deletehistory_settings,
                deleteonread_setting = _currentAccount.deleteonread_setting,
                notification_token = _currentAccount.notification_token,
                notification_type = _currentAccount.notification_type,
                ttl_setting = _currentAccount.ttl_setting,
                profile_public = _currentAccount.profile_public
            };
        }

        /// <summary>
        /// Sends the full current settings snapshot with only profile_public changed, "1" for
        /// public and "0" otherwise, and returns without waiting for the server.
        /// </summary>
        public static void SetProfilePublic(bool blnPublicProfile)
        {
            var accountSettingsViewModel = GetCurrentSettingsViewModel();
            accountSettingsViewModel.profile_public = blnPublicProfile ? "1" : "0";
            UpdateSettingsInBackground(accountSettingsViewModel);
        }

        /// <summary>
        /// Runs UpdateSettings on a BackgroundWorker thread. The completion handler is empty, so
        /// the response, failures included, is discarded.
        /// </summary>
        public static void UpdateSettingsInBackground(AccountSettingsViewModel inputSettingsViewModel)
        {
            BackgroundWorker bgWorker = new BackgroundWorker();
            bgWorker.DoWork += new DoWorkEventHandler(UpdateSettingsInBackgroundWorker);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateSettingsInBackgroundCompleted);
            bgWorker.RunWorkerAsync(inputSettingsViewModel);
        }

        private static void UpdateSettingsInBackgroundWorker(object sender, DoWorkEventArgs e)
        {
            var settingsViewModel = (AccountSettingsViewModel)e.Argument;
            UpdateSettings(settingsViewModel);
        }

        private static void UpdateSettingsInBackgroundCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Posts every setting in one request with the current encoded token. Only a 200 reply
        /// copies the values into the cached account under the lock and then saves it. Any other
        /// status leaves both the cache and the file as they were.
        /// </summary>
        public static WebResponseModel UpdateSettings(AccountSettingsViewModel inputSettingsViewModel)
        {
            // display_name and notification_token are URL-escaped; Uri.EscapeDataString throws
            // on null, which the settings snapshot and InitCurrentAccount avoid.
            var requestString = string.Format("setting_ttl={0}&setting_dor={1}&setting_dh={2}&display_name={3}&notification_type={4}&notification_token={5}&profile_public={6}",
                                                inputSettingsViewModel.ttl_setting.ToString(),
                                                inputSettingsViewModel.deleteonread_setting, 
                                                inputSettingsViewModel.deletehistory_settings, 
                                                Uri.EscapeDataString(inputSettingsViewModel.display_name),
                                                inputSettingsViewModel.notification_type, 
                                                Uri.EscapeDataString(inputSettingsViewModel.notification_token),
                                                inputSettingsViewModel.profile_public);

            var postUrl = string.Format("{0}/api/v2/account", AppSettings.ApiUrl);

            var responseModel = AccountDAL.UpdateSettings(postUrl, requestString, GetCurrentToken().token_encoded);

            if ((int)responseModel.StatusCode == 200)
            {
                lock (_objToLock)
                {
                    _currentAccount.display_name = inputSettingsViewModel.display_name;
                    _currentAccount.deletehistory_settings = inputSettingsViewModel.deletehistory_settings;
                    _currentAccount.deleteonread_setting = inputSettingsViewModel.deleteonread_setting;
                    _currentAccount.ttl_setting = inputSettingsViewModel.ttl_setting;
                    _currentAccount.notification_token = inputSettingsViewModel.notification_token;
                    _currentAccount.notification_type = inputSettingsViewModel.notification_type;
                    _currentAccount.profile_public = inputSettingsViewModel.profile_public;
                }

                SaveCurrentAccount();
            }
            return responseModel;
        }

        /// <summary>
        /// Sends only the new password with the current token. The cached account is not touched,
        /// whatever the reply.
        /// </summary>
        public static WebResponseModel UpdatePassword(string newPassword)
        {
            var requestString = string.Format("password={0}", Uri.EscapeDataString(newPassword));

            var postUrl = string.Format("{0}/api/v2/account", AppSettings.ApiUrl);

            var responseModel = AccountDAL.UpdateSettings(postUrl, requestString, GetCurrentToken().token_encoded);

            return responseModel;
        }

        /// <summary>
        /// Asks for a reset by username when one is given, else by the cleaned phone number. No
        /// token is sent, and the DAL response is returned as is.
        /// </summary>
        public static WebResponseModel ResetPassword(string username, string phone)
        {
            var parameterString = "";
            if (!string.IsNullOrEmpty(username))
            {
                parameterString += string.Format("username={0}", Uri.EscapeDataString(username));
            }
            else
            {
                parameterString += string.Format("phone={0}", PhoneHelper.GetCleanPhoneNumberString(phone));
            }

            var postUrl = string.Format("{0}/api/v2/account/password", AppSettings.ApiUrl);

            return AccountDAL.ResetPassword(postUrl, parameterString);
        }
        #endregion

        /// <summary>
        /// Looks up one contact by username, or by cleaned phone when the username is empty. The
        /// result is the first match when the reply is 200 with a non-empty list. It is an empty
        /// new model when there is no address, the status is not 200, or the list is empty, and
        /// null only when parsing throws.
        /// </summary>
        public static FriendAccountModel ContactCheck(FriendAccountModel inputAccountModel)
        {
            FriendAccountModel returnModel = new FriendAccountModel();

            var strContact = string.Empty;
            if (!string.IsNullOrEmpty(inputAccountModel.username))
            {
                strContact = inputAccountModel.username;
            }
            else if (!string.IsNullOrEmpty(inputAccountModel.phone))
            {
                strContact = PhoneHelper.GetCleanPhoneNumberString(inputAccountModel.phone);
            }

            if (!string.IsNullOrEmpty(strContact))
            {
                // The address is escaped because it goes into the query string of a GET, not a
                // form body.
                var getUrl = string.Format("{0}/api/v2/contact?address={1}", AppSettings.ApiUrl, Uri.EscapeDataString(strContact));

                var responseModel = AccountDAL.CheckContact(getUrl, GetCurrentToken().token_encoded);

                if ((int)responseModel.StatusCode == 200 && !string.IsNullOrEmpty(responseModel.ResponseString))
                {
                    try
                    {
                        List<FriendAccountModel> resultList = JsonHelper.Deserialize<List<FriendAccountModel>>(responseModel.ResponseString);

                        if (resultList != null && resultList.Count > 0)
                        {
                            returnModel = resultList[0];
                        }
                    }
                    catch (Exception)
                    {
                        returnModel = null;
                    }
                    
                }
            }

            return returnModel;
        }

        /// <summary>
        /// Takes the last two characters of the culture name, e.g. "en-US" gives "US"; a neutral
        /// culture like "en" names no country and gives "".
        /// </summary>
        public static string GetCurrentCountryCode()
        {
            var countryCode = "";
            var cultureInfo = CultureInfo.CurrentCulture;
            if (cultureInfo != null && !cultureInfo.IsNeutralCulture && !string.IsNullOrEmpty(cultureInfo.Name) && cultureInfo.Name.Length >= 2)
            {
                countryCode = cultureInfo.Name.Substring(cultureInfo.Name.Length - 2, 2);
            }
            return countryCode;
        }

        /// <summary>
        /// Maps the culture's country code to a CountryModel through CountryHelper. For a neutral
        /// culture the code passed in is "".
        /// </summary>
        public static CountryModel GetCurrentCountry()
        {
            var countryModel = CountryHelper.GetCountryModelByCode(GetCurrentCountryCode());

            return countryModel;
        }

        /// <summary>
        /// Sends the exception message, plus the inner message and stack trace when present, tagged
        /// with the cached username. Returns true only for status 200, 201 or 204. Any exception,
        /// including one from having no signed-in account, is swallowed and gives false.
        /// </summary>
        public static bool LogClientException(Exception exToLog)
        {
            bool blnSuccess = false;
            if (exToLog != null && !string.IsNullOrEmpty(exToLog.Message))
            {
                try
                {
                    var sb = new StringBuilder(200);
                    // Sections are separated by blank lines (CR LF twice) so the logged text keeps
                    // one part per paragraph.
                    sb.Append("Exception Message:  ").Append(exToLog.Message);
                    if (exToLog.InnerException != null && !string.IsNullOrEmpty(exToLog.InnerException.Message))
                    {
                        sb.Append("\r\n\r\nInner Exception Message:  ").Append(exToLog.InnerException.Message);
                    }
                    if (!string.IsNullOrEmpty(exToLog.StackTrace))
                    {
                        sb.Append("\r\n\r\nStack Trace:  ").Append(exToLog.StackTrace);
                    }

                    var strLogRequest = string.Format("username={0}&log={1}",
                                                      Uri.EscapeDataString(GetCurrentAccount().username),
                                                      Uri.EscapeDataString(sb.ToString()));

                    var postUri = string.Format("{0}/api/v2/product/log", AppSettings.ApiUrl);
                    var responseModel = AccountDAL.AddClientLog(postUri, GetCurrentToken().token_encoded, strLogRequest);
                    if ((int)responseModel.StatusCode == 200 || (int)responseModel.StatusCode == 204 || (int)responseModel.StatusCode == 201)
                    {
                        blnSuccess = true;
                    }
                }
                catch (Exception)
                {
                    //absorb, if we can't log an error, don't sweat it.
                }
            }

            return blnSuccess;
        }

        /// <summary>
        /// Needs a loaded account whose first token already went through EncodeAccountTokens, with
        /// token_encoded at least 10 characters long, or Substring throws. A 7-byte token such as
        /// "abcdefg" encodes to 12 characters and works. A 6-byte token encodes to only 8 and
        /// fails.
        /// </summary>
        public static string GetEncryptionSaltSeed()
        {
            //first 10 chars of the base64 encoded version of the first token "token_encoded"
            return GetCurrentAccount().login_tokens[0].token_encoded.Substring(0, 10);
        }
    }
}
