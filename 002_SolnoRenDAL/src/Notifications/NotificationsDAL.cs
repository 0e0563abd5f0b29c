using System.Collections.Generic;
using SolnoRen.Models;
using SolnoRen.Utility;

namespace SolnoRen.DAL.Notifications
{
    /// <summary>
    /// Provides methods to interact with the Notifications Service
    /// </summary>
    public class NotificationsDAL
    {
        /// <summary>
        /// Registers with SolnoRen Notification Service
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">PostData</param>
        /// <param name="headers">Headers</param>
        /// <returns>Returns instance of WebResponseModel</returns>
        public static WebResponseModel RegisterWithTTNS(string url, string postData,Dictionary<string,string> headers)
        {
            // Each call builds its own helper, so no request state is shared between
            // registrations.
            WebRequestHelper webRequest = new WebRequestHelper();
            // Registration is sent as PUT with caller-supplied headers; any authorization header
            // must already be in the dictionary.
            return webRequest.UploadStringSync(url, postData, headers, "PUT");
        }

        /// <summary>
        /// Sends Push Notification
        /// </summary>
        /// <param name="url">Url</param>
        /// <param name="postData">PostData</param>
        /// <param name="headers">Headers</param>
        /// <returns>Returns instance of WebResponseModel</returns>
        public static WebResponseModel SendPushNotification(string url, string postData, Dictionary<string, string> headers)
        {
            WebRequestHelper webRequest = new WebRequestHelper();
            // Unlike registration, this body is posted as XML, so the content type is set
            // explicitly to UTF-8 XML.
            return webRequest.UploadStringSync(url, postData, headers, "POST", "text/xml; charset=utf-8");
        }
    }
}
