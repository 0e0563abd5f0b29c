/*
 * Checks MessageUtility's two time-to-live helpers on their own, with no account or server: the
 * index into the choice list for a time in minutes, and the words for a remaining time in seconds.
 */
using SolnoRen.BOL.Messages;
using Xunit;

namespace SolnoRen.Tests.BOL
{
    public class MessageUtilityTests
    {
        [Fact]
        public void TtlIndexIsTheLargestChoiceNotAboveTheValue()
        {
            // 100 falls between two choices, so the lower one's index, 5, is expected; 99999 is
            // beyond every choice and gets the last index, 16.
            Assert.Equal(5, MessageUtility.GetTtlDisplayListIndex(100));
            Assert.Equal(0, MessageUtility.GetTtlDisplayListIndex(1));
            Assert.Equal(16, MessageUtility.GetTtlDisplayListIndex(99999));
            Assert.Equal("1 hour", MessageUtility.GetTtlDisplayList()[MessageUtility.GetTtlDisplayListIndex(60)].ttl_display);
        }

        [Fact]
        public void ExpirationTextChangesUnitAboveEachBoundaryAndRoundsHalvesDown()
        {
            // 86400 seconds is exactly a day yet stays in hours; 129600 is 1.5 days and rounds
            // down to 1, one second more gives 2; 5401 is just over 1.5 hours and gives 2.
            Assert.Equal("24 hours", MessageUtility.GetExpirationText(86400));
            Assert.Equal("1 day", MessageUtility.GetExpirationText(129600));
            Assert.Equal("2 days", MessageUtility.GetExpirationText(129601));
            Assert.Equal("60 minutes", MessageUtility.GetExpirationText(3600));
            Assert.Equal("2 hours", MessageUtility.GetExpirationText(5401));
            Assert.Equal("60 seconds", MessageUtility.GetExpirationText(60));
            Assert.Equal("1 second", MessageUtility.GetExpirationText(1));
        }
    }
}
