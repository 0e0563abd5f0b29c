/*
 * Provides message helpers that need no server call. There is a fixed list of time-to-live
 * choices, built lazily into one shared static list, and a lookup that maps a stored TTL back to a
 * position in that list. There are also the fixed invitation texts, plus formatting and checks for
 * message expiry times. GetTtlDisplayList and GetTtlDisplayListIndex both call LoadTtlDisplayList
 * first, so the list exists whichever is called first, and the returned index refers to the same
 * list.
 */
using System;
using System.Collections.Generic;

using SolnoRen.Models.Messages;

namespace SolnoRen.BOL.Messages
{
    public class MessageUtility
    {
        private const string INVITEMESSAGE_TEXT = "I added you to my SolnoRen contact list.";
        private const string INVITEMESSAGE_DISPLAYTEXT = "Awaiting Invitation reply";

        /// <summary>
        /// Built once and then returned by reference, so every caller shares, and can alter, the
        /// same list instance.
        /// </summary>
        private static List<MessageTtlModel> _ttlList;

        #region Get TTL For Sending Message
        public static List<MessageTtlModel> GetTtlDisplayList()
        {
            LoadTtlDisplayList();

            return _ttlList;
        }

        /// <summary>
        /// ttl_value is in minutes, as the pairs show: 60 for 1 hour, 1440 for 24 hours, 43200 for
        /// 30 days. The ascending order matters to GetTtlDisplayListIndex.
        /// </summary>
        private static void LoadTtlDisplayList()
        {
            if (_ttlList == null)
            {
                _ttlList = new List<MessageTtlModel>();

                _ttlList.Add(new MessageTtlModel() { ttl_display = "5 minutes", ttl_value = 5 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "10 minutes", ttl_value = 10 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "15 minutes", ttl_value = 15 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "30 minutes", ttl_value = 30 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "45 minutes", ttl_value = 45 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "1 hour", ttl_value = 60 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "2 hours", ttl_value = 120 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "4 hours", ttl_value = 240 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "6 hours", ttl_value = 360 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "12 hours", ttl_value = 720 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "24 hours", ttl_value = 1440 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "2 days", ttl_value = 2880 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "4 days", ttl_value = 5760 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "5 days", ttl_value = 7200 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "10 days", ttl_value = 14400 });
                _ttlList.Add(new MessageTtlModel() { ttl_display = "20 days", ttl_value = 28800});
                _ttlList.Add(new MessageTtlModel() { ttl_display = "30 days", ttl_value = 43200 });

            }
        }

        /// <summary>
        /// Returns the position of the last entry whose ttl_value does not exceed message_ttl. For
        /// 100, the entries up to 60 qualify, giving index 5 (1 hour). Any value below 5 gives 0,
        /// and any value from 43200 up gives 16.
        /// </summary>
        public static int GetTtlDisplayListIndex(int message_ttl)
        {
            LoadTtlDisplayList();

            int intReturnVal = 0;
            int intItemCounter = 0;

            foreach (MessageTtlModel ttlModel in _ttlList)
            {
                if (message_ttl >= ttlModel.ttl_value)
                {
                    intReturnVal = intItemCounter;
                }

                intItemCounter++;
            }

            return intReturnVal;
        }

        #endregion Get TTL For Sending Message

        public static string GetInviteMessageText()
        {
            return INVITEMESSAGE_TEXT; 
        }

        public static string GetInviteMessageDisplayText()
        {
            return INVITEMESSAGE_DISPLAYTEXT;
        }

        /// <summary>
        /// Picks the largest unit the value exceeds, then rounds up when the remainder is over half
        /// that unit. For example, 90000 seconds is 1 day with 3600 left over, giving 1 day, while
        /// 130000 leaves 43600 and gives 2 days. Exactly 86400 falls to the hour branch and reads
        /// 24 hours. Below 60, the {0:0} format rounds fractional seconds, and negative input also
        /// lands in that branch.
        /// </summary>
        public static string GetExpirationText(double totalSeconds)
        {
            string strReturnVal = "";
            string strUnit = "";

            if (totalSeconds > 86400)
            {
                //Day
                double dayPart = Math.Floor(totalSeconds / 86400);
                double remainder = totalSeconds % 86400;

                if (remainder > 43200)
                {
                    dayPart++;
                }

                strUnit = dayPart == 1 ? "day" : "days";
                strReturnVal = String.Format("{0:0} {1}", dayPart, strUnit);
            }
            else if (totalSeconds > 3600)
            {
                //Hour
                double hourPart = Math.Floor(totalSeconds / 3600);
                double remainder = totalSeconds % 3600;

                if (remainder > 1800)
                {
                    hourPart++;
                }

                strUnit = hourPart == 1 ? "hour" : "hours";
                strReturnVal = String.Format("{0:0} {1}", hourPart, strUnit);
            }
            else if (totalSeconds > 60)
            {
                // Minute
                double minPart = Math.Floor(totalSeconds / 60);
                double remainder = totalSeconds % 60;

                if (remainder > 30)
                {
                    minPart++;
                }

                strUnit = minPart == 1 ? "minute" : "minutes";
                strReturnVal = String.Format("{0:0} {1}", minPart, strUnit);
            }
            else
            {
                strUnit = totalSeconds == 1 ? "second" : "seconds";
                strReturnVal = String.Format("{0:0} {1}", totalSeconds ,strUnit);
            }

            return strReturnVal;
        }

        public static bool ExpirationDateHasPassed(DateTime utc_expiration_date, int secondsPastExpirationDate)
        {
            TimeSpan ts = utc_expiration_date.Subtract(DateTime.UtcNow);

            // True only once the current UTC time is more than secondsPastExpirationDate seconds
            // past the expiry, so with 30 it stays false until 30 seconds after it. Subtract
            // ignores DateTime.Kind, so the argument must already be in UTC.
            return ts.TotalSeconds < (-1*secondsPastExpirationDate) ? true : false;
        }
    }
}
