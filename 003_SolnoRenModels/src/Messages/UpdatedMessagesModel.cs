/*
 * Containers for a batch of newly fetched messages: lists of messages grouped under string keys
 * with the friend involved, lists of message ids whose attachments still need downloading, and
 * per-conversation summaries that sort by the last message's creation text.
 * ExpiredConversationSummaryModel names a single message by key and id. None of these fields are
 * initialised, so every dictionary and list starts null.
 */
using System;
using System.Collections.Generic;
using SolnoRen.Models.Friends;

namespace SolnoRen.Models.Messages
{
    public class UpdatedMessagesModel
    {
        public Dictionary<string, UpdatedFriendMessagesModel> newMessageDictionary;
        /// <summary>
        /// A dictionary of "attachment" messages that need their attachment downloaded
        /// </summary>
        public Dictionary<string, List<long>> attachmentMessageIdDictionary;
    }

    public class UpdatedFriendMessagesModel
    {
        public FriendAccountModel messageFriend;
        public List<MessageModel> messageList;
    }

    public class UpdatedConversationModel
        : IComparable<UpdatedConversationModel>
    {
        public string messageKey;
        public FriendAccountModel messageFriend;
        public MessageModel lastMessage;
        public int newMessageCount;

        public int CompareTo(UpdatedConversationModel other)
        {
            // Sorts ascending by the created_on string, so "2" sorts after "10". A null
            // lastMessage on either side throws.
            return lastMessage.created_on.CompareTo(other.lastMessage.created_on);
        }
    }

    public class ExpiredConversationSummaryModel
    {
        public string messageKey;
        public long messageId;
    }
}
