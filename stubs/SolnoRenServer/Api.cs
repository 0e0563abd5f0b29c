// Stand-in for the SolnoRen web API: how the replacement server reads requests and writes the
// JSON that the client's models expect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace SolnoRenServer
{
    /// <summary>
    /// A form body: name and value pairs in the order sent, a name possibly repeated.
    /// </summary>
    public class Form
    {
        private readonly List<KeyValuePair<string, string>> _pairs = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Splits on '&amp;' and the first '=' and URL-decodes each part, whatever the content type,
        /// since the client sends some values unescaped and no content type.
        /// </summary>
        public Form(string body)
        {
            foreach (string part in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equalsIndex = part.IndexOf('=');
                string name = equalsIndex < 0 ? part : part.Substring(0, equalsIndex);
                string value = equalsIndex < 0 ? "" : part.Substring(equalsIndex + 1);
                _pairs.Add(new KeyValuePair<string, string>(WebUtility.UrlDecode(name), WebUtility.UrlDecode(value)));
            }
        }

        /// <summary>
        /// The first value of the name, or null.
        /// </summary>
        public string this[string name]
        {
            get
            {
                foreach (KeyValuePair<string, string> pair in _pairs)
                {
                    if (pair.Key == name)
                    {
                        return pair.Value;
                    }
                }
                return null;
            }
        }

        public List<string> All(string name)
        {
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, string> pair in _pairs)
            {
                if (pair.Key == name)
                {
                    values.Add(pair.Value);
                }
            }
            return values;
        }

        public static async Task<Form> ReadAsync(HttpRequest request)
        {
            using (StreamReader reader = new StreamReader(request.Body, Encoding.UTF8))
            {
                return new Form(await reader.ReadToEndAsync());
            }
        }
    }

    public static class Api
    {
        /// <summary>
        /// The account whose login token is Base64-encoded in "Authorization: OAuth ...", or null.
        /// </summary>
        private static ServerAccount Authenticate(HttpRequest request, ServerStore store)
        {
            string header = request.Headers.Authorization;
            if (string.IsNullOrEmpty(header) || !header.StartsWith("OAuth "))
            {
                return null;
            }
            try
            {
                string loginToken = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring("OAuth ".Length).Trim()));
                return store.FindByLoginToken(loginToken);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Answers for the authenticated caller under the store's lock, or 401 when the request
        /// names no account.
        /// </summary>
        public static IResult AsCaller(HttpRequest request, ServerStore store, Func<ServerAccount, IResult> answer)
        {
            lock (store.Lock)
            {
                ServerAccount caller = Authenticate(request, store);
                return caller == null ? Results.StatusCode(401) : answer(caller);
            }
        }

        /// <summary>
        /// True when "Authorization: Basic ..." carries the push key and the given secret.
        /// </summary>
        public static bool HasPushCredentials(HttpRequest request, ServerStore store, string secret)
        {
            string expected = Convert.ToBase64String(Encoding.UTF8.GetBytes(store.Settings.PushKey + ":" + secret));
            return request.Headers.Authorization == "Basic " + expected;
        }

        /// <summary>
        /// A UTC date as the client parses it: yyyyMMddTHHmmssZ.
        /// </summary>
        public static string DateString(DateTime utcDate)
        {
            return utcDate.ToString("yyyyMMdd'T'HHmmss'Z'");
        }

        public static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static object AccountJson(ServerAccount account)
        {
            return new
            {
                id = account.Id,
                username = account.Username,
                display_name = account.DisplayName,
                status = account.Status,
                phone = account.Phone,
                country_code = account.CountryCode,
                ttl_setting = account.TtlSetting,
                deleteonread_setting = account.DeleteOnReadSetting,
                deletehistory_settings = account.DeleteHistorySettings,
                notification_token = account.NotificationToken,
                notification_type = account.NotificationType,
                profile_public = account.ProfilePublic,
                login_tokens = new[] { new { token = account.LoginToken } },
                created_on = account.CreatedOn,
                verification_date = account.CreatedOn
            };
        }

        /// <summary>
        /// An account as its friends see it.
        /// </summary>
        public static object FriendAccountJson(ServerAccount account)
        {
            return new
            {
                friend_key = account.MembershipToken,
                username = account.Username,
                phone = account.Phone,
                display_name = account.DisplayName,
                membership_tokens = new[] { new { token = account.MembershipToken } }
            };
        }

        /// <summary>
        /// A phone that has no account, as a friend account with no membership token.
        /// </summary>
        public static object PhoneAccountJson(string phone, string displayName)
        {
            return new
            {
                friend_key = phone,
                username = (string)null,
                phone = phone,
                display_name = displayName,
                membership_tokens = new object[0]
            };
        }

        public static object FriendJson(ServerFriend friend)
        {
            return new
            {
                id = friend.Id,
                alias = friend.Alias,
                status = friend.Status,
                created_on = friend.CreatedOn,
                friend = friend.Account != null ? FriendAccountJson(friend.Account) : PhoneAccountJson(friend.Phone, friend.DisplayName)
            };
        }

        /// <summary>
        /// A message as either side sees it, after the expiry rule; call under the store's lock.
        /// </summary>
        public static object MessageJson(ServerStore store, ServerMessage message)
        {
            store.ExpireIfDue(message);
            ServerAccount recipient = store.RecipientOf(message);
            return new
            {
                id = message.Id,
                expire_in = Math.Max(0, Math.Round((message.ExpiresOn - DateTime.UtcNow).TotalSeconds)),
                time_to_live = message.TimeToLive,
                delete_on_read = message.DeleteOnRead,
                sender = FriendAccountJson(message.Sender),
                recipient = recipient != null ? FriendAccountJson(recipient) : PhoneAccountJson(message.RecipientPhone, message.RecipientDisplayName),
                message = message.Body,
                created_on = DateString(message.CreatedOn),
                status = message.Status,
                binary_mimetype = message.BinaryMimetype
            };
        }
    }
}
