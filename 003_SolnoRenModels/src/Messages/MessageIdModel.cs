/*
 * Identifies a message by its numeric id, string key and direction.
 */
namespace SolnoRen.Models.Messages
{
    public class MessageIdModel
    {
        public long id { get; set; }
        public string key { get; set; }
        public string direction { get; set; }
    }
}
