/*
 * Groups messages into separate sent and received lists. Neither list is created here, so both
 * start null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolnoRen.Models.Messages
{
    [DataContract]
    public class MessageCollectionModel
    {
        [DataMember]
        public List<MessageModel> sent { get; set; }
        [DataMember]
        public List<MessageModel> received { get; set; }
    }
}
