using System.Collections.Generic;
using SolnoRen.Models;
using SolnoRen.Utility;

namespace SolnoRen.DAL.User
{
    /// <summary>
    /// Provides methods to interact with the Account Service
    /// </summary>
    public class AccountDAL
    {
        /// <summary>
        /// Creates Account
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">PostData</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel Create(string url, string postData)
        {
            // No authorization header is sent, since the account does not exist yet and no token
            // is available.
            WebRequestHelper webRequest = new WebRequestHelper();
            // Uses the helper's default method and headers, so the body goes out as a plain
            // upload.
            return webRequest.UploadStringSync(url, postData);
        }

        /// <summary>
        /// Make login to Account
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">Postdata</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel Login(string url, string postData)
        {
            // Login also sends no token; the response is where a caller obtains one.
            WebRequestHelper webRequest = new WebRequestHelper();
            return webRequest.UploadStringSync(url, postData);
        }

        /// <summary>
        /// Update Account Settings
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">Postdata</param>
        /// <param name="token_encoded">EncodedToken</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel UpdateSettings(string url, string postData, string token_encoded)
        {
            // Capacity 1 because the only header added is the authorization value.
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            // The token is placed after the "OAuth " scheme prefix as given; it must already be
            // encoded, as nothing here encodes it.
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // Settings are replaced with PUT rather than posted.
            return webRequest.UploadStringSync(url, postData, dic, "PUT");
        }

        /// <summary>
        /// Resets Password
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">PostData</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel ResetPassword(string url, string postData)
        {
            // Password reset sends no authorization header, as the user cannot log in.
            WebRequestHelper webRequest = new WebRequestHelper();
            // Null headers are passed only to reach the method argument, which is PUT.
            return webRequest.UploadStringSync(url, postData, null, "PUT");
        }

        /// <summary>
        /// Checks the contact on the SolnoRen Network
        /// </summary>   
        /// <param name="url">Url</param>
        /// <param name="token_encoded">EncodedToken</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel CheckContact(string url, string token_encoded)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            // A null or empty token still yields a header holding only the "OAuth " prefix.
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // A GET with no body; the contact to check must be carried in the url.
            return webRequest.GetStringSync(url, dic);
        }

        /// <summary>
        /// Adds the Client log
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="token_encoded">EncodedToken</param>
        /// <param name="postData">PostData</param>
        /// <returns>Returns WebResponseModel instance</returns>
        public static WebResponseModel AddClientLog(string url, string token_encoded, string postData)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // Logs go out with the helper's default method, the same as account creation.
            return webRequest.UploadStringSync(url, postData, dic);
        }
    }
}
