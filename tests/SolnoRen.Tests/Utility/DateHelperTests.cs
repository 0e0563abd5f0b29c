/*
 * Checks that the server date string round-trips with UTC dates, and that the UI shows a time only
 * for today's messages.
 */
using System;
using SolnoRen.Utility;
using Xunit;

namespace SolnoRen.Tests.Utility
{
    public class DateHelperTests
    {
        /// <summary>
        /// Formats a local time as the server would send it, by turning it to UTC first.
        /// </summary>
        private static string ServerStringForLocal(DateTime localDate)
        {
            return DateHelper.GetServerDateStringFromDate(localDate.ToUniversalTime());
        }

        [Fact]
        public void ServerDateStringRoundTrips()
        {
            DateTime date = new DateTime(2024, 3, 5, 7, 15, 2, DateTimeKind.Utc);

            string serverString = DateHelper.GetServerDateStringFromDate(date);

            // 2024-03-05 07:15:02 UTC is written as the date, then T, then the time, then Z.
            Assert.Equal("20240305T071502Z", serverString);
            Assert.Equal(date, DateHelper.GetUtcDateFromUtcString(serverString));
            // A string that cannot be parsed gives DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, DateHelper.GetLocalDateFromUtcString("garbage"));
        }

        [Fact]
        public void UIStringShowsTheTimeOnlyForToday()
        {
            DateTime todayJustAfterMidnight = DateTime.Today.AddMinutes(5);
            DateTime yesterday = DateTime.Today.AddDays(-1).AddHours(13);
            DateTime sameDayLastYear = DateTime.Today.AddYears(-1).AddHours(10);

            // Five past midnight shows as 12:05a, while earlier days, even a year back, show
            // month/day with no year.
            Assert.Equal("12:05a", DateHelper.GetLocalDateStringForUI(ServerStringForLocal(todayJustAfterMidnight)));
            Assert.Equal(string.Format("{0}/{1}", yesterday.Month, yesterday.Day), DateHelper.GetLocalDateStringForUI(ServerStringForLocal(yesterday)));
            Assert.Equal(string.Format("{0}/{1}", sameDayLastYear.Month, sameDayLastYear.Day), DateHelper.GetLocalDateStringForUI(ServerStringForLocal(sameDayLastYear)));
        }
    }
}
