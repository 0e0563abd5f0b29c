/*
 * Pairs a numeric time-to-live value with its display text.
 */
namespace SolnoRen.Models.Messages
{
    public class MessageTtlModel
    {
        public int ttl_value { get; set; }
        public string ttl_display { get; set; }
    }
}
