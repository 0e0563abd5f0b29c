/*
 * Reports a status string for a message identified by key and id.
 */
namespace SolnoRen.Models.Messages
{
    public class MessageStatusModel
    {
        public string message_key { get; set; }
        public long message_id { get; set; }
        public string status { get; set; }
    }
}
