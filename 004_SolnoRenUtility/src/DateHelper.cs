/*
 * Converts between compact UTC timestamp text, laid out as yyyyMMdd then HHmmss with an optional T
 * between and Z after, and DateTime values, and formats the result for display.
 * GetLocalDateStringForUI parses through GetLocalDateFromUtcString, which wraps
 * GetUtcDateFromUtcString and turns any parse failure into DateTime.MinValue.
 * GetServerDateStringFromDate writes the form the parser reads.
 */
using System;
using System.Globalization;
using SolnoRen.Models;
using System.IO.IsolatedStorage;

namespace SolnoRen.Utility
{
    public class DateHelper
    {
        public static DateTime GetLocalDateFromUtcString(string utcDateString)
        {
            try
            {
                // Too-short input makes Substring throw, and non-digits make Convert.ToDateTime
                // throw; both land in the catch below, so callers test for MinValue instead of
                // catching.
                DateTime utcDate = GetUtcDateFromUtcString(utcDateString);
                // The parsed value has Kind Unspecified, which ToLocalTime treats as UTC.
                return utcDate.ToLocalTime(); // convert to local time for return value
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        public static DateTime GetUtcDateFromUtcString(string utcDateString)
        {
            DateTime utcDate = DateTime.MinValue;
            if (!string.IsNullOrEmpty(utcDateString))
            {
                // Every T and Z is removed, leaving fourteen digits in yyyyMMddHHmmss order, and
                // the substrings below take fixed positions from them.
                string tempDateString = utcDateString.Replace("T", "").Replace("Z", ""); // take out T and Z if they exist in the date
                // Rebuilt as month/day/year with a colon-separated time so the invariant culture
                // can read it; for example, trailing digits 142530 give 14:25:30.
                string dateString = string.Format("{0}/{1}/{2} {3}:{4}:{5}",
                    tempDateString.Substring(4, 2), // month
                    tempDateString.Substring(6, 2), // day
                    tempDateString.Substring(0, 4), // year
                    tempDateString.Substring(8, 2), // hour
                    tempDateString.Substring(10, 2), // minute
                    tempDateString.Substring(12, 2)); // second
                utcDate = Convert.ToDateTime(dateString, CultureInfo.InvariantCulture);
            }
            return utcDate;
        }

        public static string GetServerDateStringFromDate(DateTime objDateTime)
        {
            // Writes yyyyMMddTHHmmssZ from the value's own fields without converting the time
            // zone, so the Z holds only for a UTC value; month through second are padded to two
            // digits.
            return string.Format("{0}{1}{2}T{3}{4}{5}Z",
                objDateTime.Year.ToString(),
                objDateTime.Month.ToString().PadLeft(2, '0'),
                objDateTime.Day.ToString().PadLeft(2, '0'),
                objDateTime.Hour.ToString().PadLeft(2, '0'),
                objDateTime.Minute.ToString().PadLeft(2, '0'),
                objDateTime.Second.ToString().PadLeft(2, '0'));
        }

        public static string GetDisplayStringForDate(DateTime localDateTime)
        {
            string displayDate = string.Empty;

            return displayDate;
        }

        public static DateTime GetUtcExpirationDate(double timeToExpiration)
        {
            // A negative count gives a time already past.
            return DateTime.UtcNow.AddSeconds(timeToExpiration);
        }

        public static string GetLocalDateStringForUI(string utcDateString)
        {
            string returnString = "";
            DateTime messageDateTime = GetLocalDateFromUtcString(utcDateString);
            // MinValue marks a failed parse, which yields the empty string.
            if (messageDateTime > DateTime.MinValue)
            {
                string uiHourString = "";
                string amPmString = "";
                // Uses a twelve-hour clock: hour 13 becomes "1" with "p", and the checks below
                // turn hour 0 into 12a and hour 12 into 12p, so 13:05 today shows as "1:05p".
                if (messageDateTime.Hour < 12)
                {
                    uiHourString = (messageDateTime.Hour).ToString();
                    amPmString = "a";
                }
                else
                {
                    uiHourString = (messageDateTime.Hour - 12).ToString();
                    amPmString = "p";
                }
                if (messageDateTime.Hour == 0)
                {
                    uiHourString = "12";
                }
                if (messageDateTime.Hour == 12)
                {
                    uiHourString = "12";
                }
                // The whole date is compared, so the same day of another year does not count as
                // today.
                if (DateTime.Now.Date == messageDateTime.Date)
                {
                    returnString = string.Format("{0}:{1}{2}", uiHourString, messageDateTime.Minute.ToString().PadLeft(2, '0'), amPmString);
                }
                else
                {
                    // Other days show month/day without zero padding.
                    returnString = string.Format("{0}/{1}", messageDateTime.Month.ToString(), messageDateTime.Day.ToString());
                }
            }
            return returnString;
        }
    }
}
