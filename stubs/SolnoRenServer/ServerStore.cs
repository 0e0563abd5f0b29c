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
    /// A friend of the owner: an account, or a phone that was invited and has no account.
    /// </summary>
    public class ServerFriend
    {
        public long Id { get; set; }
        public long OwnerId { get; set; }
        public ServerAccount Account { get; set; }
        public string Phone { get; set; }
        public string DisplayName { get; set; }
        public string Alias { get; set; }
        public string Status { get; set; }
        public string CreatedOn { get; set; }
    }

    public class ServerMessage
    {
        public long Id { get; set; }
        public ServerAccount Sender { get; set; }
        /// <summary>
        /// Null for a message to a phone that had no account when it was sent.
        /// </summary>
        public ServerAccount Recipient { get; set; }
        public string RecipientPhone { get; set; }
        public string RecipientDisplayName { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// In minutes.
        /// </summary>
        public long TimeToLive { get; set; }
        public string DeleteOnRead { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ExpiresOn { get; set; }
        public string Status { get; set; }
        public string BinaryMimetype { get; set; }
        public string BinaryMessage { get; set; }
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
            Friends = new List<ServerFriend>();
            Messages = new List<ServerMessage>();
            ClientLogs = new List<string>();
            Devices = new Dictionary<string, string>();
            TileCounts = new Dictionary<string, int>();
        }

        public ServerSettings Settings { get; private set; }

        public object Lock { get; private set; }

        public List<ServerAccount> Accounts { get; private set; }

        public List<ServerFriend> Friends { get; private set; }

        public List<ServerMessage> Messages { get; private set; }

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

        public ServerAccount FindByMembershipToken(string membershipToken)
        {
            return Accounts.Find(account => account.MembershipToken == membershipToken);
        }

        /// <summary>
        /// The recipient account; a message to a phone reaches an account created later with it.
        /// </summary>
        public ServerAccount RecipientOf(ServerMessage message)
        {
            return message.Recipient ?? (string.IsNullOrEmpty(message.RecipientPhone) ? null : FindAccount(null, message.RecipientPhone));
        }

        /// <summary>
        /// Records a message from the sender, to an account or else to a phone.
        /// </summary>
        public ServerMessage AddMessage(ServerAccount sender, ServerAccount recipient, string recipientPhone, string recipientDisplayName, string body, long timeToLive, string deleteOnRead)
        {
            DateTime now = DateTime.UtcNow;
            ServerMessage message = new ServerMessage
            {
                Id = NextId(),
                Sender = sender,
                Recipient = recipient,
                RecipientPhone = recipient == null ? recipientPhone : recipient.Phone,
                RecipientDisplayName = recipientDisplayName,
                Body = body,
                TimeToLive = timeToLive,
                DeleteOnRead = deleteOnRead,
                CreatedOn = now,
                ExpiresOn = now.AddMinutes(timeToLive),
                Status = "New"
            };
            Messages.Add(message);
            return message;
        }

        /// <summary>
        /// A message past its expiry becomes New-Expired, or Expired once delivered, and loses its
        /// text and photo.
        /// </summary>
        public void ExpireIfDue(ServerMessage message)
        {
            if (DateTime.UtcNow >= message.ExpiresOn && message.Status != "New-Expired" && message.Status != "Expired")
            {
                message.Status = message.Status == "New" ? "New-Expired" : "Expired";
                message.Body = "";
                message.BinaryMessage = null;
            }
        }
    }
}
