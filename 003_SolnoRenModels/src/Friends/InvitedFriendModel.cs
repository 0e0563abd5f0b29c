/*
 * Record of an invitation sent to a phone number, holding the message id, the status and a linked
 * friend entry.
 */
using System.Runtime.Serialization;

namespace SolnoRen.Models.Friends
{
    public class InvitedFriendModel
    {

        [DataMember]
        public long message_id { get; set; }

        [DataMember]
        public string phone_number { get; set; }

        [DataMember]
        public string status { get; set; }

        [DataMember]
        public FriendModel friend { get; set; }
    }
}
