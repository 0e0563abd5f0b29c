using System.Collections.Generic;
using SolnoRen.Models;
using SolnoRen.Utility;

namespace SolnoRen.DAL.Friends
{
    /// <summary>
    /// Provides methods to interact with the Friend Service
    /// </summary>
    public class FriendDAL
    {
        /// <summary>
        /// Gets Friends
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel GetFriends(string url, string token_encoded)
        {
            // Every friend call builds the same single-entry authorization header from the encoded
            // token.
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // The friend list is read with a GET; no body is sent.
            return webRequest.GetStringSync(url, dic);
        }

        /// <summary>
        /// Saves Friend
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">PostData</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel SaveFriend(string url, string postData, string token_encoded)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // Saving uses PUT, while inviting below uses the default upload method.
            return webRequest.UploadStringSync(url, postData, dic, "PUT");
        }

        /// <summary>
        /// Invites the Friend
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">PostData</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel InviteFriend(string url, string postData, string token_encoded)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // Invitations use the default method, so they are kept distinct from saving a friend.
            return webRequest.UploadStringSync(url, postData, dic);
        }

        /// <summary>
        /// Deletes Friend
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">PostData</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel DeleteFriend(string url, string postData, string token_encoded)
        {
            // The friend to remove is identified by the body, not only by the url.
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // DELETE is sent with a body, which the helper must allow for this method.
            return webRequest.UploadStringSync(url, postData, dic, "DELETE");
        }
    }
}
