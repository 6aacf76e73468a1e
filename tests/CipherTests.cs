/*
 * Exercises the shared cipher and the lower-level crypto helpers. Text, Base64, raw bytes and
 * files must round-trip. Changing the stored hash or the last block must give null rather than an
 * exception. PBKDF2 is checked against a fixed vector and for its dependence on the salt. AES-256
 * with a random key and IV must round-trip and must return null for a null input or key.
 */
using System.Text;
using Utilities;
using Xunit;

namespace Tests
{
    public class CipherTests
    {
        /// <summary>
        /// The umlauts make the round trip cover multi-byte UTF-8 characters.
        /// </summary>
        private const string Text = "Recovery image key: äöü 123";

        [Fact]
        public void CommonCipherRoundTripsTextBase64AndBytes()
        {
            SecureCipher cipher = CommonCipher.GetInstance();

            byte[] encrypted = cipher.EncryptDataString(Text);
            // Decoding arbitrary bytes as UTF-8 does not throw, so this only checks that the plain
            // word is not readable in the output.
            Assert.DoesNotContain("Recovery", Encoding.UTF8.GetString(encrypted));
            Assert.Equal(Text, cipher.DecryptDataToString(encrypted));

            string base64 = cipher.EncryptAndEncodeAsBase64(Text);
            Assert.Equal(Text, cipher.DecryptBase64EncodedData(base64));

            byte[] data = { 1, 2, 3, 250 };
            Assert.Equal(data, cipher.DecryptData(cipher.EncryptData(data)));
        }

        [Fact]
        public void CommonCipherRoundTripsAFile()
        {
            string plain = Path.GetTempFileName();
            string sealedFile = Path.GetTempFileName();
            try
            {
                File.WriteAllText(plain, Text);
                File.WriteAllBytes(sealedFile, CommonCipher.GetInstance().EncryptFile(plain));
                Assert.Equal(Text, CommonCipher.GetInstance().DecryptFile(sealedFile));
            }
            finally
            {
                File.Delete(plain);
                File.Delete(sealedFile);
            }
        }

        [Theory]
        [InlineData(0)]   // in the SHA-256 of the text: the hashes differ
        [InlineData(-1)]  // in the last cipher block: the padding breaks
        public void AChangedByteGivesNull(int position)
        {
            byte[] encrypted = CommonCipher.GetInstance().EncryptDataString(Text);
            // XOR with the nonzero 0x5A always changes the byte. A negative position counts from
            // the end, so for a buffer of length n, -1 selects index n - 1.
            encrypted[position < 0 ? encrypted.Length + position : position] ^= 0x5A;
            Assert.Null(CommonCipher.GetInstance().DecryptDataToString(encrypted));
        }

        [Fact]
        public void TextThatIsNotBase64GivesNull()
        {
            Assert.Null(CommonCipher.GetInstance().DecryptBase64EncodedData("not base64!"));
        }

        [Fact]
        public void Pbkdf2MatchesThePublishedVectorAndDependsOnTheSalt()
        {
            // PBKDF2-HMAC-SHA1, password "password", salt "salt", 2 iterations, 20 bytes (RFC 6070).
            byte[] hash = CryptographyUtils.PBKDF2GenerateHashValue("password", Encoding.ASCII.GetBytes("salt"), 2, 20);
            // Convert.ToHexString gives uppercase, hence the lowering before comparing with the
            // lowercase vector.
            Assert.Equal("ea6c014dc72d6f8ccd1ed92ace1d41f0d8de8957", Convert.ToHexString(hash).ToLowerInvariant());

            byte[] salt = CryptographyUtils.GenerateRandomSalt(16);
            // The same password, salt, count and length must give the same bytes, so the
            // derivation is deterministic for a given salt.
            Assert.Equal(CryptographyUtils.PBKDF2GenerateHashValue("password", salt, 1000, 32),
                CryptographyUtils.PBKDF2GenerateHashValue("password", salt, 1000, 32));
            Assert.NotEqual(hash, CryptographyUtils.PBKDF2GenerateHashValue("password", Encoding.ASCII.GetBytes("pepper"), 2, 20));
        }

        [Fact]
        public void Aes256RoundTripsAndRefusesNull()
        {
            byte[] key = CryptographyUtils.GenerateRandomSalt(32);
            // AES blocks are 16 bytes, so the IV is 16 bytes, and a 32-byte key selects AES-256.
            byte[] iv = CryptographyUtils.GenerateRandomSalt(16);
            byte[] data = Encoding.UTF8.GetBytes(Text);

            byte[] encrypted = CryptographyUtils.AES256_Encrypt(data, key, iv);
            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, CryptographyUtils.AES256_Decrypt(encrypted, key, iv));

            // Bad input is reported as null, not as an exception, for both encrypt and decrypt.
            Assert.Null(CryptographyUtils.AES256_Encrypt(null, key, iv));
            Assert.Null(CryptographyUtils.AES256_Decrypt(encrypted, null, iv));
        }
    }
}
