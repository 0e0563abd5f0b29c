using System.Collections.Generic;
using SolnoRen.Models;
using SolnoRen.Utility;

namespace SolnoRen.DAL.Messages
{
    /// <summary>
    /// Provides methods to interact with the Message Service
    /// </summary>
    public class MessageDAL
    {
        /// <summary>
        /// Gets messages
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns Webresponse instance</returns>
        public static WebResponseModel GetMessages(string url,string token_encoded)
        {
            // The same scheme prefix is used on every message call; changing it here alone would
            // make this service out of step with the rest.
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // Messages are fetched with a GET and returned as text in the response model.
            return webRequest.GetStringSync(url,dic);
        }

        /// <summary>
        /// Gets the binary attachment
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns Webresponse instance</returns>
        public static WebResponseModel GetBinaryAttachment(string url, string token_encoded)
        {
            // Attachments need the same authorization as messages.
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // The attachment is read through the string getter, so binary content comes back as
            // text and callers must decode it.
            return webRequest.GetStringSync(url, dic);
        }

        /// <summary>
        /// Sends message
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">Post data</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns Webresponse instance</returns>
        public static WebResponseModel SendMessage(string url, string postData, string token_encoded)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));
            
            WebRequestHelper webRequest = new WebRequestHelper();
            // Sending uses the helper's default upload method.
            return webRequest.UploadStringSync(url, postData, dic);
        }

        /// <summary>
        /// Updates status for list
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">Post data</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns Webresponse instance</returns>
        public static WebResponseModel UpdateStatusForList(string url, string postData, string token_encoded)
        {
            // One request updates the status of a whole list of messages.
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));
           
            WebRequestHelper webRequest = new WebRequestHelper();
            // The list is replaced with PUT; the body carries the entries to update.
            return webRequest.UploadStringSync(url, postData, dic, "PUT");
        }

        /// <summary>
        /// Gets status for the list
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns Webresponse instance</returns>
        public static WebResponseModel GetStatusForList(string url, string token_encoded)
        {
            // Reading status takes no body, so the list to read must be named in the url.
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // A GET with the authorization header only.
            return webRequest.GetStringSync(url, dic);
        }

        /// <summary>
        /// Deletes the messages
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">Post data</param>
        /// <param name="token_encoded">Encoded Token</param>
        /// <returns>Returns Webresponse instance</returns>
        public static WebResponseModel DeleteMessages(string url, string postData, string token_encoded)
        {
            // Deletion is done in bulk; the body names the messages to remove.
            Dictionary<string, string> dic = new Dictionary<string, string>(1);
            dic.Add("Authorization", string.Format("OAuth {0}", token_encoded));

            WebRequestHelper webRequest = new WebRequestHelper();
            // DELETE is sent with a body, as when deleting a friend.
            return webRequest.UploadStringSync(url, postData, dic, "DELETE");
        }
    }
}
