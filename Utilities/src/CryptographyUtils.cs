/*
 * Static helpers for cryptographic random salts, PBKDF2 password hashing and AES in CBC mode over
 * whole byte arrays; each call is independent and keeps no state.
 */
using System.IO;
using System.Security.Cryptography;

namespace Utilities
{
    public static class CryptographyUtils
    {
        public static byte[] GenerateRandomSalt(int saltByteLength)
        {
            using RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider();
            // A negative length throws when the array is created; zero gives an empty array.
            byte[] salt = new byte[saltByteLength];
            provider.GetBytes(salt);
            return salt;
        }
        
        public static byte[] PBKDF2GenerateHashValue(string password, byte[] salt, int iterationCount, int outputBytes)
        {
            byte[] bytes;
            // A null or empty password is hashed as the empty string. Repeated GetBytes calls on
            // one instance would continue the same output stream, so a fresh instance per call
            // keeps the result fixed by its inputs.
            using (Rfc2898DeriveBytes rfc2898DeriveBytes =
                new Rfc2898DeriveBytes(string.IsNullOrEmpty(password) ? string.Empty : password, salt, iterationCount))
            {
                bytes = rfc2898DeriveBytes.GetBytes(outputBytes);
            }
            return bytes;
        }

        public static byte[] AES256_Encrypt(byte[] bytesToBeEncrypted, byte[] key, byte[] iv)
        {
            byte[] encryptedBytes = null;
            if (bytesToBeEncrypted == null || key == null || iv == null)
            {
                Log.Error("Arguments can't be set to null in AES256 Encrypt function.");
                return null;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                using (Aes aes = Aes.Create())
                {
                    // The key length selects the AES variant: 16, 24 or 32 bytes are accepted and
                    // any other length throws, as does an IV that is not 16 bytes.
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;

                    // Aes.Create defaults to PKCS7 padding, so the output is the input rounded up
                    // to the next whole 16-byte block: 20 bytes in gives 32 out, and 16 in also
                    // gives 32.
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        cs.FlushFinalBlock();
                        cs.Close();
                    }
                    // ToArray still works after the CryptoStream has closed the MemoryStream.
                    encryptedBytes = ms.ToArray();
                }
            }
            return encryptedBytes;
        }

        public static byte[] AES256_Decrypt(byte[] bytesToBeDecrypted, byte[] key, byte[] iv)
        {
            byte[] decryptedBytes = null;
            if (bytesToBeDecrypted == null || key == null || iv == null)
            {
                Log.Error("Arguments can't be set to null in AES256 Decrypt function.");
                return null;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);
                        // Padding is checked and removed here. Bad padding, as from a wrong key or
                        // truncated input, throws a CryptographicException that is not caught and
                        // reaches the caller.
                        cs.FlushFinalBlock();
                        cs.Close();
                    }
                    decryptedBytes = ms.ToArray();
                }
            }
            return decryptedBytes;
        }
    }
}
