/*
 * Wraps one chat message for display in a conversation list, copying the fields of a MessageModel
 * and adding bindable display state. The setters of message, created_on_str, status,
 * expire_in_text, binary_message_status and show_photo_image_source raise PropertyChanged through
 * ViewModelBase, so bound views refresh when ConversationViewModel rewrites them during expiry
 * countdowns, photo downloads and send confirmations. Instances sort by their creation string and
 * tell a template selector which of five template keys to use.
 */
using System;
using SolnoRen.BOL.Messages;
using SolnoRen.Models.Messages;
using SolnoRen.Utility;

namespace SolnoRen.ViewModels.DataContracts
{
    public class ConversationMessageViewModel : ViewModelBase, IComparable<ConversationMessageViewModel>, IDataTemplateSelector
    {
        /// <summary>
        /// Keys handed out by GetDataTemplateKey: one for each combination of direction and text or
        /// photo, plus a fallback.
        /// </summary>
        public const string DATATEMPLATE_RECEIVEDTEXT = "ReceivedTextDataTemplate";
        public const string DATATEMPLATE_RECEIVEDPHOTO = "ReceivedPhotoDataTemplate";
        public const string DATATEMPLATE_SENTTEXT = "SentTextDataTemplate";
        public const string DATATEMPLATE_SENTPHOTO = "SentPhotoDataTemplate";
        public const string DATATEMPLATE_INVALID = "InvalidDataTemplate";

        private string _message_body;
        private string _created_on_str;
        private string _status;
        private string _expire_in_text;
        private string _binary_message_status;
        /// <summary>
        /// Starts as an empty string rather than null, and text messages keep it that way because
        /// the constructor only sets it when binary_mimetype is present.
        /// </summary>
        private string _show_photo_image_source = "";

        public long id { get; set; }
        public string internal_id { get; set; }
        public double expire_in { get; set; }
        public string delete_on_read { get; set; }
        public string direction { get; set; }
        public DateTime utc_expiration_date { get; set; }
        public string binary_mimetype { get; set; }
        public string binary_message { get; set; }
        
        /// <summary>
        /// Kept as the raw model string, and CompareTo orders messages by comparing these strings,
        /// so chronological order holds only if the format sorts textually.
        /// </summary>
        public string created_on { get; set; }
        public string message
        {
            get
            {
                return _message_body;
            }
            set
            {
                _message_body = value;
                NotifyPropertyChanged("message");
            }
        }

        public string created_on_str
        {
            get { return _created_on_str; }
            set
            {
                _created_on_str = value;
                NotifyPropertyChanged("created_on_str");
            }
        }

        public string status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                NotifyPropertyChanged("status");
            }
        }

        public string expire_in_text
        {
            get 
            {
                return _expire_in_text;
            }
            set
            {
                _expire_in_text = value;
                NotifyPropertyChanged("expire_in_text");
            }
        }

        public string binary_message_status
        {
            get
            {
                return _binary_message_status;
            }
            set
            {
                _binary_message_status = value;
                NotifyPropertyChanged("binary_message_status");
            }
        }

        public string show_photo_image_source
        {
            get 
            {
                return _show_photo_image_source;
            }
            set
            {
                _show_photo_image_source = value;
                NotifyPropertyChanged("show_photo_image_source");
            }
        }
        
        public ConversationMessageViewModel()
        {
        }

        /// <summary>
        /// Copies the model's scalar fields, then derives the display date and, for messages with a
        /// mimetype, the photo icon: status "Ready" gets the shutter image and any other status
        /// gets the download icon. For example, a mimetype with status "Processing" gives the
        /// download icon.
        /// </summary>
        public ConversationMessageViewModel(MessageModel messageModel)
        {
            id = messageModel.id;
            internal_id = messageModel.internal_id;
            expire_in = messageModel.expire_in;
            delete_on_read = messageModel.delete_on_read;
            direction = messageModel.direction;
            utc_expiration_date = messageModel.utc_expiration_date;
            binary_mimetype = messageModel.binary_mimetype;
            
            message = messageModel.message;
            
            created_on = messageModel.created_on;
            created_on_str = DateHelper.GetLocalDateStringForUI(messageModel.created_on);
           
            status = messageModel.status;
            binary_message_status = messageModel.binary_message_status;
            if (!string.IsNullOrEmpty(messageModel.binary_mimetype))
            {
                if (messageModel.binary_message_status == "Ready")
                {
                    show_photo_image_source = "/Images/shutter_button.png";
                }
                else
                {
                    show_photo_image_source = "/Images/download_attachment_icon2x.png";
                }
            }
        }

        public bool HasExpired()
        {
            return MessageUtility.ExpirationDateHasPassed(utc_expiration_date, 1);
        }

        /// <summary>
        /// Ascending culture-sensitive comparison of the created_on strings; a null created_on on
        /// this instance throws NullReferenceException.
        /// </summary>
        public int CompareTo(ConversationMessageViewModel other)
        {
            return created_on.CompareTo(other.created_on);
        }

        /// <summary>
        /// Picks the template from direction and whether binary_mimetype is non-empty. Direction
        /// must equal "Received" or "Sent" exactly, and any other value, including null, gets the
        /// invalid key. For example, "Sent" with mimetype "image/jpeg" yields
        /// SentPhotoDataTemplate.
        /// </summary>
        public string GetDataTemplateKey()
        {
            if (direction == "Received" && string.IsNullOrEmpty(binary_mimetype))
            {
                return DATATEMPLATE_RECEIVEDTEXT;
            }
            
            if (direction == "Received" && !string.IsNullOrEmpty(binary_mimetype))
            {
                return DATATEMPLATE_RECEIVEDPHOTO;
            }

            if (direction == "Sent" && string.IsNullOrEmpty(binary_mimetype))
            {
                return DATATEMPLATE_SENTTEXT;
            }

            if (direction == "Sent" && !string.IsNullOrEmpty(binary_mimetype))
            {
                return DATATEMPLATE_SENTPHOTO;
            }

            return DATATEMPLATE_INVALID;
        }
    }
}
