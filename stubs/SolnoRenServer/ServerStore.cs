// Stand-in for the SolnoRen web API: the replacement server's in-memory data.
using System;
using System.Collections.Generic;

namespace SolnoRenServer
{
    public class ServerAccount
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public string Phone { get; set; }
        public string CountryCode { get; set; }
        public string Status { get; set; }
        public int TtlSetting { get; set; }
        public string DeleteOnReadSetting { get; set; }
        public string DeleteHistorySettings { get; set; }
        public string NotificationToken { get; set; }
        public string NotificationType { get; set; }
        public string ProfilePublic { get; set; }
        /// <summary>
        /// The secret token that the client authenticates with.
        /// </summary>
        public string LoginToken { get; set; }
        /// <summary>
        /// The public token that friends know the account by.
        /// </summary>
        public string MembershipToken { get; set; }
        public string CreatedOn { get; set; }
    }

    /// <summary>
    /// Everything the server holds; callers take Lock while they read or change it.
    /// </summary>
    public class ServerStore
    {
        private long _lastId;

        public ServerStore(ServerSettings settings)
        {
            Settings = settings;
            Lock = new object();
            Accounts = new List<ServerAccount>();
            ClientLogs = new List<string>();
            Devices = new Dictionary<string, string>();
            TileCounts = new Dictionary<string, int>();
        }

        public ServerSettings Settings { get; private set; }

        public object Lock { get; private set; }

        public List<ServerAccount> Accounts { get; private set; }

        public List<string> ClientLogs { get; private set; }

        /// <summary>
        /// The device type of each registered push channel URI.
        /// </summary>
        public Dictionary<string, string> Devices { get; private set; }

        /// <summary>
        /// The live tile count last pushed to each channel URI.
        /// </summary>
        public Dictionary<string, int> TileCounts { get; private set; }

        public long NextId()
        {
            return ++_lastId;
        }

        /// <summary>
        /// The account with that username, or else with that phone; null when neither matches.
        /// </summary>
        public ServerAccount FindAccount(string username, string phone)
        {
            foreach (ServerAccount account in Accounts)
            {
                if (!string.IsNullOrEmpty(username) && string.Equals(account.Username, username, StringComparison.OrdinalIgnoreCase))
                {
                    return account;
                }
                if (string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(phone) && account.Phone == phone)
                {
                    return account;
                }
            }
            return null;
        }

        public ServerAccount FindByLoginToken(string loginToken)
        {
            return Accounts.Find(account => account.LoginToken == loginToken);
        }
    }
}
