namespace SolnoRen.BOL.Messages
{
    //Message Status List- Last Updated 5/24/12
    //New,                  Message has been received by the server, but it has not been downloaded.
    //Delivered,            Message has been downloaded, but the recipient has not yet viewed the message.
    //Undelivered,          Message is new, but the recipient has been eliminated from the system.
    //Read,                 Message has been viewed by a recipient, and is available to be viewed again
    //New-Expired,          Message is new, but was expired by server.
    //Expired,              Message has been expired, is not available to view or delete.
    public class MessageStatus
    {
        /// <summary>
        /// Values are compared as exact strings against what the message status lookup returns.
        /// </summary>
        public const string NEW = "New";
        public const string DELIVERED = "Delivered";
        public const string UNDELIVERED = "Undelivered";
        public const string READ = "Read";
        public const string NEWEXPIRED = "New-Expired";
        public const string EXPIRED = "Expired";
        /// <summary>
        /// Pending is used by the code but is not covered by the status list above.
        /// </summary>
        public const string PENDING = "Pending";
        
    }

    public class MessageDirection
    {
        public const string SENT = "Sent";
        public const string RECEIVED = "Received";
    }

    public class BinaryAttachmentType
    {
        public const string IMAGE = "Image";
    }

    /// <summary>
    /// Status strings for attachments, kept apart from message status even where the text is the
    /// same, as with New and Expired.
    /// </summary>
    public class BinaryAttachmentStatus
    {
        public const string NEW = "New";
        public const string PROCESSING = "Processing";
        public const string READY = "Ready";
        public const string EXPIRED = "Expired";
    }

}
