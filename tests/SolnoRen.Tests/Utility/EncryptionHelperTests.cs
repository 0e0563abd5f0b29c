/*
 * Checks that text encrypted under one seed decrypts only while that seed's cached helper is in
 * use.
 */
using SolnoRen.Utility;
using Xunit;

namespace SolnoRen.Tests.Utility
{
    public class EncryptionHelperTests
    {
        [Fact]
        public void TextRoundTripsUnderOneSeedOnly()
        {
            EncryptionHelper.ClearInstance();
            string encrypted = EncryptionHelper.Instance("c2VlZG9uZQ").AesEncrypt("meet at noon");

            Assert.NotEqual("meet at noon", encrypted);
            // Instance keeps its first seed until ClearInstance runs, so the argument given here
            // has no effect.
            Assert.Equal("meet at noon", EncryptionHelper.Instance("ignored now").AesDecrypt(encrypted));

            EncryptionHelper.ClearInstance();
            Assert.NotEqual("meet at noon", EncryptionHelper.Instance("c2VlZHR3bw").AesDecrypt(encrypted));
            EncryptionHelper.ClearInstance();
        }
    }
}
