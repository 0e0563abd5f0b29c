/*
 * Holds whether notifications are on; a new instance starts with them off.
 */
using System.Runtime.Serialization;

namespace SolnoRen.Models.Notifications
{
    [DataContract]
    public class NotificationsSettingsModel
    {
        [DataMember]
        public bool notifications_on { get; set; }

        public NotificationsSettingsModel()
        {
            notifications_on = false;
        }
    }
}
