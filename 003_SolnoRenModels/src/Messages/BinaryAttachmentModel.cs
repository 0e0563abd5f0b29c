/*
 * Two attachment records. The first carries the attachment content as a string, together with its
 * MIME type and a readiness flag that starts false. The second describes an attachment already
 * saved and identifies it by an integer attachment id. Both link back to their message through its
 * key and id.
 */
using System.Runtime.Serialization;

namespace SolnoRen.Models.Messages
{
    [DataContract]
    public class BinaryAttachmentModel
    {
        public BinaryAttachmentModel()
        {
            is_attachment_ready = false;
        }
        
        [DataMember]
        public string message_key { get; set; }

        [DataMember]
        public long message_id { get; set; }

        [DataMember]
        public string binary_mimetype { get; set; }

        [DataMember]
        public string binary_message { get; set; }
        [DataMember]
        public bool is_attachment_ready { get; set; }
    }

    [DataContract]
    public class SavedBinaryAttachmentModel
    {
        [DataMember]
        public string message_key { get; set; }

        [DataMember]
        public long message_id { get; set; }

        [DataMember]
        public string binary_attachment_type { get; set; }

        [DataMember]
        public int attachment_id { get; set; }
    }
}
