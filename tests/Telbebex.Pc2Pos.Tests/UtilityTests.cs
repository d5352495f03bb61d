/*
 * Checks that GetMasked hides the middle of long digit strings, and that values encrypted through
 * MethodExtensions decrypt back to the same text.
 */
using Infrastructure;
using Telbebex.Pc2Pos.Encryption;
using Xunit;

namespace Telbebex.Pc2Pos.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void GetMasked_ShowsFirstSixAndLastFourDigits()
        {
            Assert.Equal("603799-**-7890", "6037991234567890".GetMasked());
            Assert.Equal("603799-**-7890", "6037991234567890000".GetMasked());
            // A 19-digit value still shows its first six and last four digits.
            Assert.Equal("603799-**-0123", "6037991234567890123".GetMasked());
            // An eight-digit value comes back unchanged, with no mask.
            Assert.Equal("60379912", "60379912".GetMasked());
        }

        [Fact]
        public void Encrypt_ThenDecrypt_GivesTheValueBack()
        {
            string cipher = MethodExtensions.Encrypt(123456);

            Assert.NotEqual("123456", cipher);
            Assert.Equal("123456", MethodExtensions.Decrypt(cipher));
            // Text that isn't a cipher gives null rather than throwing.
            Assert.Null(MethodExtensions.Decrypt("not a cipher"));
            // The key comes from the host's EncryptionKey setting, not the built-in one.
            Assert.NotEqual("123456", Encryption64.Decrypt(cipher, MethodExtensions._Key));
        }
    }
}
