/*
 * Keeps a static, in-memory cache of friend entries and saves it to isolated storage after each
 * change. Init loads the cache and starts a server fetch. That fetch runs on a BackgroundWorker,
 * which sorts the server list into new and changed entries. Its completion handler applies those
 * lists under _objToLock, creates any friends queued from messages, and then starts two
 * BackgroundTimers: one repeats the fetch and one runs the merge pass. The merge pass folds a
 * phone-keyed entry into another entry whose phone cleans to that key, keeping the alias. The
 * public methods call the friend API to create, update, delete or invite a friend, and then patch
 * the cache to match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using SolnoRen.BOL.Interfaces;
using SolnoRen.Models;
using SolnoRen.Models.Friends;
using SolnoRen.Models.Messages;
using SolnoRen.Models.OAuth;
using SolnoRen.Utility;
using SolnoRen.BOL.User;

namespace SolnoRen.BOL.Friends
{
    /// <summary>
    /// All state is static, so the instance used through ILocalStorage only drives Init and
    /// Dispose, and every static method reads and writes the same shared cache.
    /// </summary>
    public class Friend : ILocalStorage
    {
        /// <summary>
        /// Guards _allFriends while entries are added, removed or saved, and while the UI list is
        /// built; other reads do not take this lock.
        /// </summary>
        private static object _objToLock = new object();
        /// <summary>
        /// Set when the timers are created. While it is false, each fetch completion calls
        /// StartBackgroundTimers. Dispose resets it, so the fetch started by the next Init creates
        /// fresh timers.
        /// </summary>
        private static bool _blnBackgroundTimersRunning = false;
        /// <summary>
        /// Calls UpdateFriendsFromServer on its interval. UpdateFriendsCompleted clears its busy
        /// state, and UpdateMessageFriends sets the busy state when it forces an early fetch.
        /// </summary>
        private static BackgroundTimer _updateFriendsTimer = null;
        /// <summary>
        /// Calls MergeFriends on its interval, and MergeFriendsCompleted clears its busy state.
        /// </summary>
        private static BackgroundTimer _mergeFriendsTimer = null;
        /// <summary>
        /// Accounts seen in messages but absent from the cache, queued for creation. It is null
        /// when nothing is queued: UpdateMessageFriends fills it, and ProcessMessageFriends drains
        /// it and sets it back to null.
        /// </summary>
        private static List<FriendAccountModel> _messageFriends = null;
        /// <summary>
        /// Guards only _messageFriends and is never held together with _objToLock.
        /// </summary>
        private static object _messageFriendsObjToLock = new object();

        #region Class Members

        /// <summary>
        /// The same name is used for loading in Init and for saving in SaveToStorage, so a change
        /// here orphans the existing saved file.
        /// </summary>
        private const string ALLFRIENDSSTORAGEKEY = "AllFriends";
        /// <summary>
        /// Maps the string from GetFriendKey(FriendAccountModel) to the entry. It is null before
        /// Init and after Dispose, so the static lookups must only run between those calls.
        /// </summary>
        private static Dictionary<string, FriendModel> _allFriends;

        #endregion Class Members

        #region Public Properties

        /// <summary>
        /// Returns the live dictionary itself, not a copy. Changes made through it skip
        /// SaveToStorage, and its enumeration is not covered by _objToLock unless the caller takes
        /// it.
        /// </summary>
        public static Dictionary<string, FriendModel> GetAllFriends()
        {
            return _allFriends;
        }

        #endregion Public Properties

        #region ILocalStorage Methods

        /// <summary>
        /// An empty dictionary replaces a null result from the storage helper, so the later
        /// ContainsKey calls always have a cache to read. The server fetch started here is what
        /// eventually starts the background timers.
        /// </summary>
        public void Init()
        {
            _allFriends = IsolatedStorageHelper.GetObjectFromFile<Dictionary<string, FriendModel>>(ALLFRIENDSSTORAGEKEY);
            if (_allFriends == null)
            {
                _allFriends = new Dictionary<string, FriendModel>();
            }
            UpdateFriendsFromServer();
        }

        /// <summary>
        /// Stops both timers before emptying the cache, but keeps the timer references. The clear
        /// happens under _objToLock so it cannot cut into a locked pass such as GetUIFriendsList or
        /// a save.
        /// </summary>
        public void Dispose()
        {
            if (_updateFriendsTimer != null)
            {
                _updateFriendsTimer.Stop();
            }

            if (_mergeFriendsTimer != null)
            {
                _mergeFriendsTimer.Stop();
            }

            lock (_objToLock)
            {
                if (_allFriends != null)
                {
                    _allFriends.Clear();
                    _allFriends = null;
                }
            }

            // Lets the first fetch completion after the next Init create new timers instead of
            // reusing the stopped ones.
            _blnBackgroundTimersRunning = false;
        }

        #endregion ILocalStorage Methods

        #region Get Methods

        /// <summary>
        /// Returns a fresh, empty FriendModel instead of null for an unknown key. DeleteFriend
        /// relies on this and reads that empty model's default id.
        /// </summary>
        public static FriendModel GetFriendByKey(string key)
        {
            FriendModel friendModel = new FriendModel();
                        
            if (_allFriends.ContainsKey(key))
            {
                friendModel = _allFriends[key];
            }

            return friendModel;
        }

        /// <summary>
        /// Does a linear scan in dictionary order and returns the first exact, case-sensitive
        /// username match. On a miss it returns an empty FriendModel. Any exception during the scan
        /// is swallowed, and the result found before the exception is returned.
        /// </summary>
        public static FriendModel GetFriendByUsername(string username)
        {
            FriendModel friendModel = new FriendModel();

            try
            {
                foreach (string key in _allFriends.Keys)
                {
                    FriendModel tempFriend = _allFriends[key];
                    if (tempFriend.friend.username == username)
                    {
                        friendModel = tempFriend;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return friendModel;
        }

        /// <summary>
        /// Starts from null so that a miss can be told apart from a hit. A miss retries the same
        /// text as a username, so for "ann" with no matching display name, an entry whose username
        /// is "ann" is returned. The result is never null, because the username lookup always
        /// returns a model.
        /// </summary>
        public static FriendModel GetFriendByDisplayName(string displayName)
        {
            FriendModel friendModel = null;

            try
            {
                foreach (string key in _allFriends.Keys)
                {
                    FriendModel tempFriend = _allFriends[key];
                    if (tempFriend.friend.display_name == displayName)
                    {
                        friendModel = tempFriend;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            if (friendModel != null)
            {
                return friendModel;
            }

            return GetFriendByUsername(displayName);
        }

        /// <summary>
        /// Passes both the stored phone and the argument through
        /// PhoneHelper.GetCleanPhoneNumberString before comparing them, so two spellings that clean
        /// to the same string match. An empty FriendModel comes back when nothing matches.
        /// </summary>
        public static FriendModel GetFriendByPhone(string phone)
        {
            FriendModel friendModel = new FriendModel();

            try
            {
                foreach (string key in _allFriends.Keys)
                {
                    FriendModel tempFriend = _allFriends[key];
                    if (PhoneHelper.GetCleanPhoneNumberString(tempFriend.friend.phone) == PhoneHelper.GetCleanPhoneNumberString(phone))
                    {
                        friendModel = tempFriend;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return friendModel;
        }

        /// <summary>
        /// A null model yields an empty TokenModel instead of throwing. Otherwise the work goes to
        /// the account overload.
        /// </summary>
        public static TokenModel GetDefaultToken(FriendModel friendModel)
        {
            TokenModel tokenModel = new TokenModel();

            if (friendModel != null)
            {
                return GetDefaultToken(friendModel.friend);
            }

            return tokenModel;
        }

        /// <summary>
        /// The default token is always the first membership token. Its raw token field is also what
        /// GetFriendKey uses as the cache key, while requests send its token_encoded field.
        /// </summary>
        public static TokenModel GetDefaultToken(FriendAccountModel friendAccountModel)
        {
            TokenModel tokenModel = new TokenModel();

            if (friendAccountModel != null 
                && friendAccountModel.membership_tokens != null 
                && friendAccountModel.membership_tokens.Count > 0)
            {
                tokenModel = friendAccountModel.membership_tokens[0];
            }            

            return tokenModel;
        }

        #endregion Get Methods

        #region Friend Sync

        /// <summary>
        /// Guarded by the flag, so only the first fetch completion after Init creates the timers.
        /// The values 30 and 5 are the intervals handed to BackgroundTimer for the fetch and merge
        /// callbacks.
        /// </summary>
        private static void StartBackgroundTimers()
        {
            if (_blnBackgroundTimersRunning == false)
            {
                _blnBackgroundTimersRunning = true;
                _updateFriendsTimer = new BackgroundTimer(UpdateFriendsFromServer, 30);
                _updateFriendsTimer.Start();

                _mergeFriendsTimer = new BackgroundTimer(MergeFriends, 5);
                _mergeFriendsTimer.Start();
            }
        }

        /// <summary>
        /// The current account token is read on the calling thread and passed to the worker as its
        /// argument. The method returns true at once, so its result says nothing about whether the
        /// fetch worked.
        /// </summary>
        private static bool UpdateFriendsFromServer()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(UpdateFriendsWorker);
            bw.RunWorkerAsync(Account.GetCurrentToken());
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateFriendsCompleted);
            return true;
        }

        /// <summary>
        /// Runs on the worker thread. It only reads _allFriends to classify the server entries, and
        /// leaves every cache change to UpdateFriendsCompleted on completion.
        /// </summary>
        private static void UpdateFriendsWorker(object sender, DoWorkEventArgs e)
        {
            WebResponseModel response = new WebResponseModel();
            List<FriendModel> friendsToAdd = new List<FriendModel>();
            List<FriendModel> updatedFriends = new List<FriendModel>();
            List<FriendModel> tempFriendsList = new List<FriendModel>();

            TokenModel currentTokenModel = (TokenModel)e.Argument;
            string url = string.Format("{0}/api/v2/friends", AppSettings.ApiUrl);

            try
            {
                // Only a 200 response with a non-empty body is parsed. Any other status leaves
                // both result lists empty.
                response = DAL.Friends.FriendDAL.GetFriends(url, currentTokenModel.token_encoded);
                if (response.StatusCode == HttpStatusCode.OK
                    && string.IsNullOrEmpty(response.ResponseString) == false)
                {
                    tempFriendsList = JsonHelper.Deserialize<List<FriendModel>>(response.ResponseString);

                    if (tempFriendsList != null && tempFriendsList.Count > 0)
                    {
                        foreach (FriendModel tempFriend in tempFriendsList)
                        {
                            if (tempFriend.friend != null)
                            {
                                // A server username of "none" in any case is blanked before the
                                // comparison below. This means an entry that was blanked when it
                                // was cached does not look changed on every fetch.
                                if (string.IsNullOrEmpty(tempFriend.friend.username) == false
                                    && tempFriend.friend.username.ToLower() == "none")
                                {
                                    tempFriend.friend.username = "";
                                }

                                // A friend with membership tokens is keyed by the first token, and
                                // one without tokens is keyed by its cleaned phone. So a friend
                                // first cached by phone and later returned with tokens lands in
                                // the added list, and the merge pass deals with the duplicate.
                                string friendKey = GetFriendKey(tempFriend);

                                if (_allFriends.ContainsKey(friendKey))
                                {
                                    FriendModel existingFriend = _allFriends[friendKey];
                                    // An entry counts as changed only when the status, username,
                                    // display name or id differs. Alias and token changes from the
                                    // server are never detected.
                                    if (tempFriend.status != existingFriend.status
                                        || tempFriend.friend.username != existingFriend.friend.username
                                        || tempFriend.friend.display_name != existingFriend.friend.display_name
                                        || tempFriend.id != existingFriend.id)
                                    {
                                        updatedFriends.Add(tempFriend);
                                    }
                                }
                                else
                                {
                                    // Only entries that are new to the cache have their tokens
                                    // passed to Account.EncodeAccountTokens before they are
                                    // cached. Updated entries never carry their tokens into the
                                    // cache.
                                    if (tempFriend.friend.membership_tokens != null
                                        && tempFriend.friend.membership_tokens.Count > 0)
                                    {
                                        Account.EncodeAccountTokens(tempFriend.friend.membership_tokens);
                                    }

                                    friendsToAdd.Add(tempFriend);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any lists built before the exception are still returned below, so part of a
                // response can still be applied.
                response.ExceptionMessage = ExceptionHelper.GetExceptionString(ex);
            }

            // Both keys are always present, even after a failure. The completion handler indexes
            // "added" and "updated" without checking for them.
            Dictionary<string, List<FriendModel>> friendDic = new Dictionary<string, List<FriendModel>>();
            friendDic.Add("added", friendsToAdd);
            friendDic.Add("updated", updatedFriends);
            e.Result = friendDic;
        }

        /// <summary>
        /// Applies the results in a fixed order: add, then update, then the message-friend queue,
        /// then timer handling. Processing the queue after the cache is updated means a friend the
        /// server has just returned is filtered out and not created again.
        /// </summary>
        private static void UpdateFriendsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Dictionary<string, List<FriendModel>> friendDic = (Dictionary<string, List<FriendModel>>)e.Result;

            List<FriendModel> friendsToAdd = friendDic["added"];
            ProcessNewFriends(friendsToAdd);

            List<FriendModel> updatedFriends = friendDic["updated"];
            ProcessUpdatedFriends(updatedFriends);

            ProcessMessageFriends();

            // On the first completion after Init the timers do not exist yet, so they are started
            // here. Later completions clear the fetch timer's busy state so the next fetch can
            // run.
            if (_blnBackgroundTimersRunning == true)
            {
                if (_updateFriendsTimer != null)
                {
                    _updateFriendsTimer.SetBusyState(false);
                }
            }
            else
            {
                StartBackgroundTimers();
            }

            BackgroundWorker bw = (BackgroundWorker)sender;
        }

        /// <summary>
        /// Checks each key again under the lock, because the cache may have changed since the
        /// worker classified the entry. If two entries in the list share a key, the first one wins.
        /// Callers include CreateFriend and SendInvitation, as well as the fetch completion.
        /// </summary>
        private static void ProcessNewFriends(List<FriendModel> friendsToAdd)
        {
            if (friendsToAdd != null && friendsToAdd.Count > 0)
            {
                bool blnAddedNewFriends = false;

                // lock variables to ensure no corruption
                lock (_objToLock)
                {
                    try
                    {
                        foreach (FriendModel friendToAdd in friendsToAdd)
                        {
                            string key = GetFriendKey(friendToAdd);
                            if (_allFriends.ContainsKey(key) == false)
                            {
                                // Entries from CreateFriend and SendInvitation do not pass through
                                // the fetch worker, so the "none" username is blanked here as
                                // well.
                                if (string.IsNullOrEmpty(friendToAdd.friend.username) == false
                                    && friendToAdd.friend.username.ToLower() == "none")
                                {
                                    friendToAdd.friend.username = "";
                                }

                                _allFriends.Add(key, friendToAdd);
                                blnAddedNewFriends = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // The save runs after the lock is released, and SaveToStorage takes _objToLock
                // again on its own.
                if (blnAddedNewFriends == true)
                {
                    SaveToStorage();
                }
            }
        }

        /// <summary>
        /// Skips entries that have left the cache since the worker classified them. The changed
        /// fields are copied onto the cached object, not swapped in, and the file is saved once
        /// after the whole batch.
        /// </summary>
        private static void ProcessUpdatedFriends(List<FriendModel> updatedFriends)
        {
            if (updatedFriends != null && updatedFriends.Count > 0)
            {
                Dictionary<string, string> oldNewInviteUsernames = new Dictionary<string, string>();

                bool blnUpdated = false;

                // lock variables to ensure no corruption
                lock (_objToLock)
                {
                    try
                    {
                        foreach (FriendModel updatedFriend in updatedFriends)
                        {
                            string key = GetFriendKey(updatedFriend);
                            if (_allFriends.ContainsKey(key))
                            {
                                // Update just the parameters that have changed
                                FriendModel existingFriend = _allFriends[key];
                                // Id, status, display name and username are copied onto the
                                // cached entry; the alias and tokens stay as they are.
                                existingFriend.id = updatedFriend.id;
                                existingFriend.status = updatedFriend.status;
                                existingFriend.friend.display_name = updatedFriend.friend.display_name;

                                // A server "none" blanks the cached username.
                                if (string.IsNullOrEmpty(updatedFriend.friend.username) == false
                                    && updatedFriend.friend.username.ToLower() == "none")
                                {
                                    existingFriend.friend.username = "";
                                }

                                // A pending phone entry has no username to map from.
                                if (existingFriend.friend.username != null && !oldNewInviteUsernames.ContainsKey(existingFriend.friend.username))
                                {
                                    oldNewInviteUsernames.Add(existingFriend.friend.username, updatedFriend.friend.username);
                                }

                                // The worker has already blanked a "none" from the server.
                                existingFriend.friend.username = updatedFriend.friend.username;

                                blnUpdated = true;
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                }

                if (blnUpdated == true)
                {
                    SaveToStorage();
                }
            }
        }

        /// <summary>
        /// Returns an empty string for a key that is not in the cache. Otherwise it uses the same
        /// precedence as the model overload.
        /// </summary>
        public static string GetAlias(string key)
        {
            string alias = "";

            if (_allFriends.ContainsKey(key))
            {
                alias = GetAlias(_allFriends[key]);
            }

            return alias;
        }

        public static string GetAlias(FriendModel friendModel)
        {
            // Should be what the user sees most times,
            // and it's either their alias, or Display Name,
            // or Username.
            if (string.IsNullOrEmpty(friendModel.alias) == false)
            {
                return friendModel.alias;
            }

            return GetAlias(friendModel.friend);
        }

        /// <summary>
        /// The final fallback to GetUsername adds the phone number as a last resort. With an empty
        /// alias, an empty display name and the username "none", the phone "12345" is returned.
        /// </summary>
        public static string GetAlias(FriendAccountModel friendAccountModel)
        {
            if (string.IsNullOrEmpty(friendAccountModel.display_name) == false)
            {
                return friendAccountModel.display_name;
            }

            return GetUsername(friendAccountModel);
        }

        /// <summary>
        /// A username of "none" in any case counts as absent, so the phone is used next. When both
        /// are empty the result is an empty string, never null.
        /// </summary>
        public static string GetUsername(FriendAccountModel friendAccountModel)
        {
            string strUsername = "";

            // Should only be used for displaying possible "username" field in case
            // alias or display name are available to see.
            if (string.IsNullOrEmpty(friendAccountModel.username) == false
                && friendAccountModel.username.ToLower() != "none")
            {
                strUsername = friendAccountModel.username;
            }
            else if (string.IsNullOrEmpty(friendAccountModel.phone) == false)
            {
                strUsername = friendAccountModel.phone;
            }

            return strUsername;
        }

        /// <summary>
        /// Writes the whole dictionary under _objToLock, so no locked add, update or remove can
        /// change it during serialisation. Monitor locks are reentrant, so a caller that already
        /// holds the lock can still call this.
        /// </summary>
        private static void SaveToStorage()
        {
            // lock variables to ensure no corruption
            lock (_objToLock)
            {
                IsolatedStorageHelper.SaveObjectToFile(_allFriends, ALLFRIENDSSTORAGEKEY);
            }
        }

        /// <summary>
        /// Builds the view models under the lock, sorts them with FriendViewModel's default
        /// comparison, and only then copies them into the ObservableCollection, so the bound list
        /// arrives already in order. An exception before the copy returns an empty collection.
        /// </summary>
        public static ObservableCollection<FriendViewModel> GetUIFriendsList()
        {
            ObservableCollection<FriendViewModel> friendModels = new ObservableCollection<FriendViewModel>();
            List<FriendViewModel> friendViewModels = new List<FriendViewModel>();

            // Built under the lock, so an entry added or removed on another thread cannot end
            // the loop early.
            lock (_objToLock)
            {
                try
                {
                    foreach (string key in _allFriends.Keys)
                    {
                        FriendModel tempFriend = _allFriends[key];

                        string strUsername = GetUsername(tempFriend.friend);
                        // Only the exact status "Pending" swaps the username for the invite
                        // display text from MessageUtility.
                        if (tempFriend.status == "Pending")
                        {
                            strUsername = string.Format("{0}", Messages.MessageUtility.GetInviteMessageDisplayText());
                        }

                        string strAlias = GetAlias(tempFriend);

                        // The username shown is wrapped in parentheses, so "ann" is displayed as
                        // "(ann)". A pending entry shows the invite text in parentheses instead.
                        friendViewModels.Add(new FriendViewModel()
                        {
                            key = key,
                            alias = strAlias,
                            phone = tempFriend.friend.phone,
                            username = string.Format("({0})", strUsername)
                        });
                    }

                    friendViewModels.Sort();

                    foreach (FriendViewModel friendViewModel in friendViewModels)
                    {
                        friendModels.Add(friendViewModel);
                    }
                }
                catch (Exception)
                {
                }
            }

            return friendModels;
        }

        #endregion Friend Sync

        #region Friend Methods

        /// <summary>
        /// The request sends a friend_username when a real username exists, and otherwise a cleaned
        /// friend_phone. When neither exists, an empty parameter string is still posted. A 200 or
        /// 201 response with a body is parsed, and the entry is cached only when it yields a
        /// non-empty key.
        /// </summary>
        public static WebResponseModel CreateFriend(FriendAccountModel inputFriendModel)
        {
            string strParam = "";

            if (string.IsNullOrEmpty(inputFriendModel.username) == false
                && inputFriendModel.username.ToLower() != "none")
            {
                strParam = string.Format("friend_username={0}", Uri.EscapeDataString(inputFriendModel.username));
            }
            else if (string.IsNullOrEmpty(inputFriendModel.phone) == false)
            {
                strParam = string.Format("friend_phone={0}", PhoneHelper.GetCleanPhoneNumberString(inputFriendModel.phone));
            }

            string url = string.Format("{0}/api/v2/friend", AppSettings.ApiUrl);
            WebResponseModel response = DAL.Friends.FriendDAL.SaveFriend(url, strParam, Account.GetCurrentToken().token_encoded);
            if ((response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created) && string.IsNullOrEmpty(response.ResponseString) == false)
            {
                FriendModel friendModel = new FriendModel();

                try
                {
                    friendModel = JsonHelper.Deserialize<FriendModel>(response.ResponseString);
                    if (IsValidFriendModel(friendModel))
                    {
                        // Tokens are encoded before caching, the same way the fetch worker treats
                        // new entries.
                        Account.EncodeAccountTokens(friendModel.friend.membership_tokens);

                        List<FriendModel> friendsToAdd = new List<FriendModel>();
                        friendsToAdd.Add(friendModel);
                        ProcessNewFriends(friendsToAdd);
                    }
                }
                catch (Exception ex)
                {
                    // The status is overwritten so that a caller testing for OK or Created sees a
                    // parse failure as a failure. ResponseObject then holds an empty model.
                    response.StatusCode = HttpStatusCode.InternalServerError;
                    friendModel = new FriendModel();
                    response.ExceptionMessage = ExceptionHelper.GetExceptionString(ex);
                }

                // ResponseObject carries the parsed model even when IsValidFriendModel rejected it
                // and nothing was cached.
                response.ResponseObject = friendModel;
            }

            return response;
        }

        /// <summary>
        /// Sends the friend's default encoded token as friend_token, and adds friend_alias only
        /// when an alias is set. The cached alias is then overwritten and saved whatever the
        /// response status, so clearing an alias clears it locally. The key must already be in the
        /// cache, because the indexer throws KeyNotFoundException otherwise.
        /// </summary>
        public static WebResponseModel UpdateFriend(FriendModel inputFriendModel)
        {
            string strParam = string.Format("friend_token={0}", GetDefaultToken(inputFriendModel).token_encoded);

            if (string.IsNullOrEmpty(inputFriendModel.alias) == false)
            {
                strParam += string.Format("&friend_alias={0}", Uri.EscapeDataString(inputFriendModel.alias));
            }

            string url = string.Format("{0}/api/v2/friend", AppSettings.ApiUrl);
            WebResponseModel response = DAL.Friends.FriendDAL.SaveFriend(url, strParam, Account.GetCurrentToken().token_encoded);

            string friendKey = GetFriendKey(inputFriendModel);
            FriendModel existingFriend = _allFriends[friendKey];
            existingFriend.alias = inputFriendModel.alias;
            SaveToStorage();

            return response;
        }

        /// <summary>
        /// The id comes from the cached entry, or from an empty model's default id when the key is
        /// unknown. The entry is removed locally only on a 204 NoContent response while the key is
        /// still present, and it is saved after the lock is released.
        /// </summary>
        public static WebResponseModel DeleteFriend(string friendKey)
        {
            FriendModel existingFriend = GetFriendByKey(friendKey);

            string url = string.Format("{0}/api/v2/friend?friend_id={1}", AppSettings.ApiUrl, existingFriend.id.ToString());

            WebResponseModel response = DAL.Friends.FriendDAL.DeleteFriend(url, "", Account.GetCurrentToken().token_encoded);
            if (response.StatusCode == HttpStatusCode.NoContent && _allFriends.ContainsKey(friendKey))
            {
                lock (_objToLock)
                {
                    _allFriends.Remove(friendKey);
                }
                SaveToStorage();
            }

            return response;
        }

        /// <summary>
        /// Returns true only when the invite is created, the first invited entry has a positive
        /// message_id, and that message is fetched and parses with a positive id. Every exception
        /// is turned into false.
        /// </summary>
        public static bool SendInvitation(InviteFriendParamsModel inviteFriendParamsModel)
        {
            bool blnSuccess = false;

            string strParams = "";
            string url = string.Format("{0}/api/v2/invite", AppSettings.ApiUrl);

            if (string.IsNullOrEmpty(inviteFriendParamsModel.display_name))
            {
                // The recipient value has the form "phone,name": the cleaned phone, a comma, then
                // the escaped display name, which is empty here.
                strParams = string.Format("recipient={0},", PhoneHelper.GetCleanPhoneNumberString(inviteFriendParamsModel.phone));
            }
            else
            {
                strParams = string.Format("recipient={0},{1}", PhoneHelper.GetCleanPhoneNumberString(inviteFriendParamsModel.phone), Uri.EscapeDataString(inviteFriendParamsModel.display_name));
            }

            // The fallback invitation text used when the caller supplies no message.
            string strMessage = "I just installed SolnoRen.  Get it so we can text privately.  ";
            if (string.IsNullOrEmpty(inviteFriendParamsModel.message) == false)
            {
                strMessage = inviteFriendParamsModel.message;
            }

            strParams += string.Format("&message={0}", Uri.EscapeDataString(strMessage));

            WebResponseModel response = DAL.Friends.FriendDAL.InviteFriend(url, strParams, Account.GetCurrentToken().token_encoded);
            if (response.StatusCode == HttpStatusCode.Created
                && string.IsNullOrEmpty(response.ResponseString) == false)
            {
                FriendModel friendModel = new FriendModel();
                friendModel.id = 0;

                try
                {
                    List<InvitedFriendModel> friendModels = JsonHelper.Deserialize<List<InvitedFriendModel>>(response.ResponseString);
                    if (friendModels != null && friendModels.Count > 0)
                    {
                        InvitedFriendModel invitedFriendModel = friendModels[0];
                        if (invitedFriendModel != null
                            && invitedFriendModel.message_id > 0)
                        {
                            url = string.Format("{0}/api/v2/message?message_id={1}", AppSettings.ApiUrl, invitedFriendModel.message_id.ToString());
                            // The response variable is reused, so from here on its status
                            // describes the message fetch, not the invite call.
                            response = DAL.Messages.MessageDAL.GetMessages(url, Account.GetCurrentToken().token_encoded);

                            if (response.StatusCode == HttpStatusCode.OK
                                && string.IsNullOrEmpty(response.ResponseString) == false)
                            {
                                List<FriendModel> friends = new List<FriendModel>();
                                friends.Add(invitedFriendModel.friend);
                                // The invited friend is cached before the message is parsed, so it
                                // stays in the cache even when the parse or the message handling
                                // fails afterwards.
                                ProcessNewFriends(friends);

                                MessageModel messageModel = JsonHelper.Deserialize<MessageModel>(response.ResponseString);
                                if (messageModel.id > 0)
                                {
                                    // Expire invites after 24 hours
                                    messageModel.expire_in = 24 * 60 * 60;
                                    // Here expire_in has just been set to 86400 (24 × 60 × 60),
                                    // replacing any value from the server before
                                    // ProcessInviteMessage handles the message.
                                    Messages.Message.ProcessInviteMessage(messageModel);
                                    blnSuccess = true;
                                }
                            } 
                        }
                    }
                }
                catch (Exception)
                {
                    blnSuccess = false;
                }
            }

            return blnSuccess;
        }

        /// <summary>
        /// Queues accounts from messages whose keys are missing from the cache, encoding their
        /// tokens as they are queued. The check below runs even for a null or empty argument, so it
        /// can also fire for a queue left by earlier calls.
        /// </summary>
        public static void UpdateMessageFriends(List<FriendAccountModel> messageFriends)
        {
            if (messageFriends != null
                && messageFriends.Count > 0)
            {
                List<FriendAccountModel> friendsToAdd = new List<FriendAccountModel>();

                foreach (FriendAccountModel messageFriend in messageFriends)
                {
                    string strFriendKey = GetFriendKey(messageFriend);
                    if (_allFriends.ContainsKey(strFriendKey) == false)
                    {
                        Account.EncodeAccountTokens(messageFriend.membership_tokens);
                        friendsToAdd.Add(messageFriend);
                    }
                }

                // add new friends if necessary
                if (friendsToAdd.Count > 0)
                {
                    lock (_messageFriendsObjToLock)
                    {
                        if (_messageFriends == null)
                        {
                            _messageFriends = new List<FriendAccountModel>();
                        }

                        foreach (FriendAccountModel tempFriendAccountModel in friendsToAdd)
                        {
                            _messageFriends.Add(tempFriendAccountModel);
                        }
                    }
                }
            }

            // get out of here if the timer is busy (or the object is null)
            if (_messageFriends != null
                && _messageFriends.Count > 0
                && _updateFriendsTimer != null
                && _updateFriendsTimer.IsBusy() == false)
            {
                _updateFriendsTimer.SetBusyState(true);
                UpdateFriendsFromServer();
            }
        }

        /// <summary>
        /// Runs at the end of each fetch completion. It snapshots the queue under its lock, drops
        /// keys that are now cached, and resets the queue to null. The remaining accounts are
        /// created on a worker, and MergeMessages runs afterwards, or at once when nothing was
        /// queued.
        /// </summary>
        private static void ProcessMessageFriends()
        {
            if (_messageFriends != null && _messageFriends.Count > 0)
            {
                List<FriendAccountModel> friendsToAdd = new List<FriendAccountModel>();

                lock (_messageFriendsObjToLock)
                {
                    foreach (FriendAccountModel messageFriend in _messageFriends)
                    {
                        string strKey = GetFriendKey(messageFriend);
                        if (_allFriends.ContainsKey(strKey) == false)
                        {
                            friendsToAdd.Add(messageFriend);
                        }
                    }

                    _messageFriends = null;
                }

                // add the friends on a background worker thread
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(bw_DoWorkCreateMessagFriend);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoWorkCreateMessagFriendCompleted);
                // The worker starts even when every queued account was filtered out. With an empty
                // list the result is just a short hop to MergeMessages.
                bw.RunWorkerAsync(friendsToAdd);
            }
            else
            {
                // run this anyway if there are no friends to add
                Messages.Message.MergeMessages();
            }
        }

        /// <summary>
        /// Calls CreateFriend once for each account, one after another. Each successful call adds
        /// its entry through ProcessNewFriends, and the responses themselves are discarded.
        /// </summary>
        private static void bw_DoWorkCreateMessagFriend(object sender, DoWorkEventArgs e)
        {
            List<FriendAccountModel> friendsToAdd = (List<FriendAccountModel>)e.Argument;
            foreach (FriendAccountModel friend in friendsToAdd)
            {
                CreateFriend(friend);
            }
            e.Result = "";
        }

        /// <summary>
        /// MergeMessages runs only after every create attempt has finished, so it sees the entries
        /// those calls cached.
        /// </summary>
        private static void bw_DoWorkCreateMessagFriendCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker bw = (BackgroundWorker)sender;

            Messages.Message.MergeMessages();
        }

        /// <summary>
        /// Returns an empty string when the model or its friend is null, which IsValidFriendModel
        /// treats as invalid.
        /// </summary>
        public static string GetFriendKey(FriendModel friendModel)
        {
            string key = "";

            if (friendModel != null && friendModel.friend != null)
            {
                return GetFriendKey(friendModel.friend);
            }

            return key;
        }

        /// <summary>
        /// A message whose direction is "Received" is keyed by its sender, and any other non-empty
        /// direction by its recipient. A null message or empty direction gives an empty key.
        /// </summary>
        public static string GetFriendKey(MessageModel messageModel)
        {
            string key = "";

            if (messageModel != null && string.IsNullOrEmpty(messageModel.direction) == false)
            {
                key = (messageModel.direction == "Received") ? GetFriendKey(messageModel.sender) : GetFriendKey(messageModel.recipient);
            }

            return key;
        }

        /// <summary>
        /// Keys are chosen in this order: the raw token of the first membership token, then the
        /// cleaned phone, then an empty string. An account with tokens [A, B] is keyed by A's
        /// token, while the same person known only by phone is keyed by the cleaned number. This is
        /// how duplicates arise that MergeFriendsWorker pairs up.
        /// </summary>
        public static string GetFriendKey(FriendAccountModel friendAccountModel)
        {
            string key = "";

            if (friendAccountModel != null)
            {
                if (friendAccountModel.membership_tokens != null && friendAccountModel.membership_tokens.Count > 0)
                {
                    key = friendAccountModel.membership_tokens[0].token;
                }
                else if (string.IsNullOrEmpty(friendAccountModel.phone) == false)
                {
                    key = PhoneHelper.GetCleanPhoneNumberString(friendAccountModel.phone);
                }
            }

            return key;
        }

        public static bool IsValidFriendModel(FriendModel friendModel)
        {
            string key = GetFriendKey(friendModel);

            return string.IsNullOrEmpty(key) == false;
        }

        /// <summary>
        /// Starts the merge scan on a worker and returns true at once. The timer's busy state is
        /// cleared in MergeFriendsCompleted.
        /// </summary>
        private static bool MergeFriends()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(MergeFriendsWorker);
            bw.RunWorkerAsync(Account.GetCurrentToken());
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(MergeFriendsCompleted);
            return true;
        }

        /// <summary>
        /// Pairs each phone-derived key with another entry whose phone cleans to that key. For
        /// example, an entry keyed "5550100" and a token-keyed entry whose phone cleans to
        /// "5550100" give mergeKeys["5550100"] = that token key. The first match wins. Any
        /// exception returns the pairs found so far.
        /// </summary>
        private static void MergeFriendsWorker(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, string> mergeKeys = new Dictionary<string, string>();

            try
            {
                List<string> mergeablePhoneKeys = new List<string>();

                // create merge key list first
                foreach (string key in _allFriends.Keys)
                {
                    // The outer loop walks a copied list of keys, so only the inner loop
                    // enumerates the dictionary itself.
                    mergeablePhoneKeys.Add(key);
                }

                foreach (string mergeKey in mergeablePhoneKeys)
                {
                    foreach (string key in _allFriends.Keys)
                    {
                        if (key != mergeKey
                            && PhoneHelper.GetCleanPhoneNumberString(_allFriends[key].friend.phone) == mergeKey)
                        {
                            mergeKeys.Add(mergeKey, key);
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            { 
            }

            e.Result = mergeKeys;
        }

        /// <summary>
        /// Applies each pair under _objToLock, checking both keys again and copying the alias only
        /// when the target has none, so the token entry's own alias wins. It then drops the
        /// phone-keyed entry, saves once, and always frees the merge timer.
        /// </summary>
        private static void MergeFriendsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Dictionary<string, string> mergeKeys = (Dictionary<string, string>)e.Result;

            if (mergeKeys.Keys.Count > 0)
            {
                // we really only need to merge the aliases
                lock (_objToLock)
                {
                    foreach (string mergeKey in mergeKeys.Keys)
                    {
                        // Either entry may have been deleted or merged since the worker's scan.
                        if (!_allFriends.ContainsKey(mergeKey) || !_allFriends.ContainsKey(mergeKeys[mergeKey]))
                        {
                            continue;
                        }

                        FriendModel friendFrom = _allFriends[mergeKey];
                        FriendModel friendTo = _allFriends[mergeKeys[mergeKey]];

                        if (string.IsNullOrEmpty(friendTo.alias) && string.IsNullOrEmpty(friendFrom.alias) == false)
                        {
                            // The alias is the only field carried across. The phone entry's
                            // status, id and username are discarded when it is removed below.
                            friendTo.alias = friendFrom.alias;   
                        }

                        try
                        {
                            _allFriends.Remove(mergeKey);
                        }
                        catch (Exception)
                        {
                            // this shouldn't ever happen...
                        }
                    }
                }

                SaveToStorage();
            }

            // The busy state is cleared even when nothing was merged, so the next timer tick can
            // start another scan.
            if (_mergeFriendsTimer != null)
            {
                _mergeFriendsTimer.SetBusyState(false);
            }

            BackgroundWorker bw = (BackgroundWorker)sender;
        }

        #endregion Friend Methods
    }
}
