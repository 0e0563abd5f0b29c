/*
 * Summary of one conversation: the friend, and the latest message's key, id, text, date, direction
 * and MIME type, plus a message count. It is created either through the parameterless constructor
 * with a zero count or from an UpdatedConversationModel.
 */
using System.Runtime.Serialization;
using SolnoRen.Models.Friends;

namespace SolnoRen.Models.Messages
{
    [DataContract]
    public class ConversationSummaryModel
    {
        [DataMember]
        public FriendAccountModel friend { get; set; }

        [DataMember]
        public string message_key { get; set; }

        [DataMember]
        public long message_id { get; set; }

        [DataMember]
        public int message_count { get; set; }

        [DataMember]
        public string binary_mimetype { get; set; }

        [DataMember]
        public string message_direction { get; set; }
        [DataMember]
        public string received_message_status { get; set; }
        [DataMember]
        public string sent_message_status { get; set; }

        [DataMember]
        public string message_date { get; set; }

        [DataMember]
        public string message_body { get; set; }

        public ConversationSummaryModel()
        {
            message_count = 0;
        }

        /// <summary>
        /// Copies fields from the conversation's last message, so lastMessage must be non-null or a
        /// NullReferenceException is thrown. message_count takes the number of new messages, and
        /// the received and sent status fields stay null.
        /// </summary>
        public ConversationSummaryModel(UpdatedConversationModel updatedConversationModel)
        {
            message_key = updatedConversationModel.messageKey;
            message_body = updatedConversationModel.lastMessage.message;
            message_date = updatedConversationModel.lastMessage.created_on;
            message_id = updatedConversationModel.lastMessage.id;
            message_direction = updatedConversationModel.lastMessage.direction;
            binary_mimetype = updatedConversationModel.lastMessage.binary_mimetype;
            friend = updatedConversationModel.messageFriend;
            message_count = updatedConversationModel.newMessageCount;
        }
    }
}
