/*
 * Pairs a message id with its creation time, stored as text.
 */
namespace SolnoRen.Models.Messages
{
    public class LastMessageInfoModel
    {
        public long message_id { get; set; }
        public string created_on { get; set; }
    }
}
