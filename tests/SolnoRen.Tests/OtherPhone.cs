using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using SolnoRen.BOL;
using SolnoRenServer;

namespace SolnoRen.Tests
{
    /// <summary>
    /// A second account on the same server, driven straight through the web API, playing the
    /// other phone.
    /// </summary>
    internal class OtherPhone
    {
        private static int _counter;
        private static readonly HttpClient _client = new HttpClient();

        public string Username { get; private set; }
        public string Password { get; private set; }
        public string Phone { get; private set; }
        public string DisplayName { get; private set; }
        public string LoginToken { get; private set; }

        /// <summary>
        /// The public token friends know this account by, and the key of its conversation.
        /// </summary>
        public string MembershipToken
        {
            get { return Account.MembershipToken; }
        }

        public ServerAccount Account
        {
            get
            {
                lock (TestSetup.Store.Lock)
                {
                    return TestSetup.Store.FindAccount(Username, null);
                }
            }
        }

        /// <summary>
        /// A name no other test uses.
        /// </summary>
        public static string UniqueName(string prefix)
        {
            return prefix + Interlocked.Increment(ref _counter) + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// A US number no other test uses, as the cleaned phone keeps it: "1555" and seven digits.
        /// </summary>
        public static string UniquePhone()
        {
            return "1555" + new Random().Next(1000000, 9999999);
        }

        public static OtherPhone Create(string displayName, bool blnProfilePublic, string phone = null)
        {
            OtherPhone other = new OtherPhone
            {
                Username = UniqueName("other"),
                Password = "other-password",
                Phone = phone ?? UniquePhone(),
                DisplayName = displayName
            };
            string created = other.Call(HttpMethod.Post, "/api/v2/account", string.Format(
                "key={0}&username={1}&password={2}&display_name={3}&phone={4}",
                AppSettings.ApiKey, other.Username, other.Password, Uri.EscapeDataString(displayName), other.Phone), HttpStatusCode.Created);
            other.LoginToken = JsonDocument.Parse(created).RootElement.GetProperty("login_tokens")[0].GetProperty("token").GetString();
            if (blnProfilePublic)
            {
                other.Call(HttpMethod.Put, "/api/v2/account", "profile_public=1", HttpStatusCode.OK);
            }
            return other;
        }

        /// <summary>
        /// Sends a message to the account with that membership token and returns its id.
        /// </summary>
        public long SendTo(string recipientToken, string text, string deleteOnRead = "0", string binaryMimetype = null, string binaryMessage = null)
        {
            string body = string.Format("recipient_token={0}&message_body={1}&message_ttl=60&message_dor={2}", recipientToken, Uri.EscapeDataString(text), deleteOnRead);
            if (binaryMimetype != null)
            {
                body += string.Format("&binary_mimetype={0}&binary_message={1}", Uri.EscapeDataString(binaryMimetype), Uri.EscapeDataString(binaryMessage));
            }
            string sent = Call(HttpMethod.Post, "/api/v2/message", body, HttpStatusCode.Created);
            return JsonDocument.Parse(sent).RootElement.GetProperty("id").GetInt64();
        }

        /// <summary>
        /// Makes the call as this account and checks its status; returns the body.
        /// </summary>
        public string Call(HttpMethod method, string path, string body, HttpStatusCode expectedStatus)
        {
            return Call(LoginToken, method, path, body, expectedStatus);
        }

        /// <summary>
        /// Makes the call as the account with that login token, or none, and checks its status.
        /// </summary>
        public static string Call(string loginToken, HttpMethod method, string path, string body, HttpStatusCode expectedStatus)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, TestSetup.ServerUrl + path);
            if (loginToken != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", "OAuth " + Convert.ToBase64String(Encoding.UTF8.GetBytes(loginToken)));
            }
            if (body != null)
            {
                request.Content = new StringContent(body);
            }
            HttpResponseMessage response = _client.Send(request);
            string responseBody = response.Content.ReadAsStringAsync().Result;
            if (response.StatusCode != expectedStatus)
            {
                throw new InvalidOperationException(string.Format("{0} {1} answered {2}: {3}", method, path, response.StatusCode, responseBody));
            }
            return responseBody;
        }
    }
}
