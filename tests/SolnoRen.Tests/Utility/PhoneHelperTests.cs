/*
 * Checks how dialed numbers become bare digits led by a country code, under the en-US culture set
 * at startup.
 */
using SolnoRen.Utility;
using Xunit;

namespace SolnoRen.Tests.Utility
{
    /// <summary>
    /// Under en-US, the culture the tests fix: country code 1, international prefix 011.
    /// </summary>
    public class PhoneHelperTests
    {
        [Fact]
        public void CleanNumberIsDigitsWithTheCountryCode()
        {
            // Dropping 011 leaves 44 as the country code, a local number gets 1 in front, and
            // input with no digits gives an empty string.
            Assert.Equal("442079460958", PhoneHelper.GetCleanPhoneNumberString("011 44 20 7946 0958"));
            Assert.Equal("15551234567", PhoneHelper.GetCleanPhoneNumberString("(555) 123-4567"));
            Assert.Equal("15551234567", PhoneHelper.GetCleanPhoneNumberString("+1 555.123.4567"));
            Assert.Equal("", PhoneHelper.GetCleanPhoneNumberString("alice"));
            Assert.Equal("", PhoneHelper.GetCleanPhoneNumberString(""));
        }
    }
}
