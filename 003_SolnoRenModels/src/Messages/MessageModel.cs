/*
 * Full message record: sender and recipient accounts, a text body, an optional binary payload with
 * its MIME type and status, expiry values, and a set of delivery and read flags for both
 * directions. Expiry is held in three forms: a double, a long and a UTC DateTime. The flags and
 * dates are plain strings, so any meaning given to them comes from the code that reads them.
 */
using System;
using System.Runtime.Serialization;
using SolnoRen.Models.Friends;

namespace SolnoRen.Models.Messages
{
    [DataContract]
    public class MessageModel
    {
        [DataMember]
        public long id { get; set; }

        [DataMember]
        public double expire_in { get; set; }

        [DataMember]
        public long time_to_live { get; set; }
        [DataMember]
        public string delete_on_read { get; set; }

        [DataMember]
        public FriendAccountModel sender { get; set; }

        [DataMember]
        public FriendAccountModel recipient { get; set; }

        [DataMember]
        public string direction { get; set; }

        [DataMember]
        public string internal_id { get; set; }

        [DataMember]
        public DateTime utc_expiration_date { get; set; }

        [DataMember]
        public string message { get; set; }

        /// <summary>
        /// Kept as text. UpdatedConversationModel orders conversations by comparing this string
        /// directly, so the order follows the characters rather than a parsed date.
        /// </summary>
        [DataMember]
        public string created_on { get; set; }

        [DataMember]
        public string status { get; set; }

        [DataMember]
        public string binary_mimetype { get; set; }

        [DataMember]
        public string binary_message { get; set; }

        [DataMember]
        public string binary_message_status { get; set; }

        [DataMember]
        public string client_delivered { get; set; }

        [DataMember]
        public string client_read { get; set; }

        [DataMember]
        public string server_delivered { get; set; }

        [DataMember]
        public string server_read { get; set; }

        [DataMember]
        public string sent_message_client_delivered { get; set; }
        [DataMember]
        public string sent_message_server_delivered { get; set; }
        [DataMember]
        public string sent_message_recipient_delivered { get; set; }
        [DataMember]
        public string sent_message_recipient_read { get; set; }


    }
}
