/*
 * Checks two helpers in isolation: Functions.FormatDates over each accepted input length, and
 * clsEncryption.AesDecryptString on a known ciphertext with the right key and a wrong one.
 */
using System.Security.Cryptography;
using Xunit;

namespace lorbeLor.Tests
{
    [Collection("stand-ins")]
    public class RulesTests
    {
        /// <summary>
        /// All eight layouts encode the same instant, so every length must come out as the same
        /// dd-MM-yyyy text.
        /// </summary>
        [Theory]
        [InlineData("261209101112123")]   // yyMMddHHmmssfff
        [InlineData("20261209101112")]    // yyyyMMddHHmmss
        [InlineData("261209101112")]      // yyMMddHHmmss
        [InlineData("202612091011")]      // yyyyMMddHHmm
        [InlineData("2612091011")]        // yyMMddHHmm
        [InlineData("261209")]            // yyMMdd
        [InlineData("09122026")]          // ddMMyyyy
        [InlineData("20261209101112123")] // yyyyMMddHHmmssfff
        public void FormatDatesReadsEachLength(string date)
        {
            Assert.Equal("09-12-2026", new Functions().FormatDates(date));
        }

        [Fact]
        public void FormatDatesLeavesOtherLengthsAsTheyAre()
        {
            // " 2026 " trims to four characters, a length with no layout, and comes back as it is.
            Assert.Equal("2026", new Functions().FormatDates(" 2026 "));
        }

        [Fact]
        public void DecryptsAValueMadeWithOpenssl()
        {
            var encryption = new clsEncryption();
            // made as the README shows: openssl enc -aes-256-cbc with the SHA-256 of the key, IV first, base64
            Assert.Equal("96170000001", encryption.AesDecryptString("MMlQ9VzP93GuwDmH4ZWCaFXXXyORjnQq2M09+t0QFyE=", "<MOBILE_NUMBER_KEY>"));
            // A different key yields a different SHA-256 AES key, and for this ciphertext the
            // PKCS7 padding check then fails. ThrowsAny also accepts subclasses.
            Assert.ThrowsAny<CryptographicException>(() => encryption.AesDecryptString("MMlQ9VzP93GuwDmH4ZWCaFXXXyORjnQq2M09+t0QFyE=", "another key"));
        }
    }
}
