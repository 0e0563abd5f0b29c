/*
 * Holds one row of a conversation list: the friend, the latest message's body, direction, status
 * and date, and a message count, copied from a ConversationSummaryModel under a key the caller
 * supplies. Only friend_display, message_body and sent_message_status raise change notifications,
 * so only those can visibly update in place on a bound view. Sorting puts the newest conversation
 * first.
 */
using System;
using SolnoRen.Models.Friends;
using SolnoRen.Models.Messages;
using SolnoRen.Utility;

namespace SolnoRen.ViewModels.DataContracts
{
    public class ConversationSummaryViewModel : ViewModelBase, IComparable<ConversationSummaryViewModel>
    {
        private string _friend_display;
        private string _message_body;
        private string _sent_message_status;

        public FriendAccountModel friend { get; set; }
        public string message_key { get; set; }
        public long message_id { get; set; }
        public string binary_mimetype { get; set; }
        public int message_count { get; set; }
        public string username { get; set; }
        public string message_direction { get; set; }
        public string received_message_status { get; set; }

        public string message_date { get; set; }
        public string message_date_str { get; set; }

        public string sent_message_status
        {
            get { return _sent_message_status; }
            set
            {
                _sent_message_status = value;
                NotifyPropertyChanged("sent_message_status");
            }
        }

        public string message_body
        {
            get { return _message_body; }
            set
            {
                _message_body = value;
                NotifyPropertyChanged("message_body");
            }
        }

        public string friend_display
        {
            get { return _friend_display; }
            set
            {
                _friend_display = value;
                NotifyPropertyChanged("friend_display");
            }
        }

        public ConversationSummaryViewModel()
        {
        }

        /// <summary>
        /// The key is stored as message_key rather than taken from the model; username and
        /// friend_display are not set here and stay null until assigned.
        /// </summary>
        public ConversationSummaryViewModel(string key, ConversationSummaryModel conversationSummaryModel)
        {
            message_key = key;
            message_id = conversationSummaryModel.message_id;
            friend = conversationSummaryModel.friend;
            message_count = conversationSummaryModel.message_count;
            message_direction = conversationSummaryModel.message_direction;
            binary_mimetype = conversationSummaryModel.binary_mimetype;
            received_message_status = conversationSummaryModel.received_message_status;
            sent_message_status = conversationSummaryModel.sent_message_status;
            message_date = conversationSummaryModel.message_date;
            message_date_str = DateHelper.GetLocalDateStringForUI(conversationSummaryModel.message_date);
            message_body = conversationSummaryModel.message_body; 
        }

        public int CompareTo(ConversationSummaryViewModel other)
        {
            // The arguments are swapped relative to the usual order, so List.Sort yields
            // descending message_date strings. For example, with this "2" and other "1",
            // "1".CompareTo("2") is negative, so this sorts first.
            return other.message_date.CompareTo(message_date);
        }
    }
}
