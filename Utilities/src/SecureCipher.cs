using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Utilities
{
    public class SecureCipher
    {
        private const string Salt = "SALT_PLACEHOLDER";
        private const int KeySize = 256;
        private const int MaxIVLength = 16;
        private const int SHA256Length = 32;

        internal static readonly object _syncRoot = new object();
        private static HashAlgorithm _iSHA = new SHA256CryptoServiceProvider();

        private ICryptoTransform _encryptor;
        private ICryptoTransform _decryptor;

        private string _seed1;
        private string _seed2;
        private string _seed3;

        /// <summary>
        /// Encrypt a file
        /// </summary>
        /// <param name="strFile">The path of file to be encrypted</param>
        /// <returns>The binary data of encrypted file as an array of bytes.</returns>
        public byte[] EncryptFile(string strFile)
        {
            byte[] binaryData = null;

            if (string.IsNullOrEmpty(strFile) || !File.Exists(strFile))
            {
                Log.Info("encrypt file not exist!");
                return binaryData;
            }
            //read source file data
            using (StreamReader sr = new StreamReader(strFile))
            {
                string strSrcFileContent = sr.ReadToEnd();
                //encrypt
                binaryData = EncryptDataString(strSrcFileContent);
            }

            return binaryData;
        }

        /// <summary>
        /// Decrypt encrypted file
        /// </summary>
        /// <param name="strFile">The path of file to be decrypted</param>
        /// <returns>The string of decrypted file</returns>
        public string DecryptFile(string strFile)
        {
            string src = string.Empty;
            if (string.IsNullOrEmpty(strFile) || !File.Exists(strFile))
            {
                Log.Info("encrypt file not exist!");
                return src;
            }

            //read and decrypt cipher file
            using (FileStream fs = new FileStream(strFile, FileMode.Open, FileAccess.Read))
            {
                byte[] bytData = new byte[fs.Length];
                fs.Read(bytData, 0, (int)fs.Length);
                src = DecryptDataToString(bytData);
            }

            return src;
        }

        /// <summary>
        /// Set the seeds used to generate key and IV
        /// </summary>
        /// <param name="seed1">a string that used to int generating key and IV array of encryptor </param>
        /// <param name="seed2">a string that used to int generating key and IV array of encryptor</param>
        /// <param name="seed3">a string that used to int generating key and IV array of encryptor</param>
        /// <returns>True if set successfully, or false if failed.</returns>
        public bool SetCryptoSeeds(string seed1, string seed2, string seed3)
        {
            //only can set seeds when we haven't initialized the encryptor and decryptor.
            if (_encryptor != null || _decryptor != null)
            {
                return false;
            }

            _seed1 = seed1;
            _seed2 = seed2;
            _seed3 = seed3;

            return Init();
        }

        /// <summary>
        /// Encrypt data string
        /// </summary>
        /// <param name="data">The string of data to be encrypted</param>
        /// <returns>The encrypted data as an array of bytes. Returns null if the data is null.</returns>
        public byte[] EncryptDataString(string data)
        {
            if (data == null)
            {
                return null;
            }

            //Convert string to bytes array
            byte[] bytesOriginalData = System.Text.Encoding.UTF8.GetBytes(data);

            //Hash the original data
            byte[] bytesOriginalHash = GenerateSHA256Hash(bytesOriginalData);

            //Encrypt original data 
            byte[] bytesOriginalDataEncrypted = EncryptData(bytesOriginalData);

            //Attach SHA256 at the front of encrypted data
            byte[] finalEncryption = null;
            if (bytesOriginalDataEncrypted != null && bytesOriginalHash != null)
            {
                finalEncryption = new byte[bytesOriginalDataEncrypted.Length + bytesOriginalHash.Length];
                Array.Copy(bytesOriginalHash, finalEncryption, bytesOriginalHash.Length);
                Array.Copy(bytesOriginalDataEncrypted, 0, finalEncryption, bytesOriginalHash.Length, bytesOriginalDataEncrypted.Length);
            }
            return finalEncryption;
        }

        public string EncryptAndEncodeAsBase64(string data)
        {
            string result = null;
            byte[] bytes = EncryptDataString(data);
            //Encode bytes array to a base64 string
            if (bytes != null)
            {
                result = Convert.ToBase64String(bytes);
            }

            return result;
        }

        /// <summary>
        /// Decrypt data array to string
        /// </summary>
        /// <param name="bytData">The data to be decrytpted</param>
        /// <returns>The original string data as decrypted</returns>
        public string DecryptDataToString(byte[] bytData)
        {
            if (bytData == null)
            {
                return null;
            }

            //Extraxt top 32 bytes as SHA256 and remaining as encrypted original data
            if (bytData.Length < SHA256Length)
            {
                return null;
            }
            byte[] bytesOriginalHash = new byte[SHA256Length];
            Array.Copy(bytData, bytesOriginalHash, SHA256Length);
            byte[] bytesOriginalDataEncrypted = new byte[bytData.Length - SHA256Length];
            Array.Copy(bytData, SHA256Length, bytesOriginalDataEncrypted, 0, bytesOriginalDataEncrypted.Length);

            // Decrypt Data
            byte[] OriginalData = DecryptData(bytesOriginalDataEncrypted);
            if (OriginalData == null)
            {
                return null;
            }

            //Hash decrypted data and compare with extracted SHA256 it is should match
            byte[] OriginalHash = GenerateSHA256Hash(OriginalData);
            if (!bytesOriginalHash.SequenceEqual(OriginalHash))
            {
                return null;
            }

            //Convert to string and return as decrypted
            return System.Text.Encoding.UTF8.GetString(OriginalData);
        }

        public string DecryptBase64EncodedData(string base64EncodedData)
        {
            string result = null;
            try
            {
                byte[] bytes = Convert.FromBase64String(base64EncodedData);
                result = DecryptDataToString(bytes);
            }
            catch (Exception ex)
            {
                Log.Fatal("SecureCipher.DecryptBase64EncodedData failed with " + ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Encrypt data
        /// </summary>
        /// <param name="data">The array of bytes data to be encrypted</param>
        /// <returns>The encrypted data as an array of bytes</returns>
        public byte[] EncryptData(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return data;
            }

            byte[] encDataOut = null;

            //Encrypt the given data
            try
            {
                encDataOut = _encryptor.TransformFinalBlock(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Log.Fatal("SecureCipher.EncryptData failed with " + ex.ToString());
            }

            return encDataOut;
        }

        /// <summary>
        /// Decrypt data
        /// </summary>
        /// <param name="data">The array of encrypted data to be decrytpted</param>
        /// <returns>The decryted data as an array of bytes</returns>
        public byte[] DecryptData(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return data;
            }

            byte[] decDataOut = null;

            try
            {
                decDataOut = _decryptor.TransformFinalBlock(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Log.Fatal("SecureCipher.DecryptData failed with " + ex.ToString());
            }

            return decDataOut;
        }

        /// <summary>
        /// Initialize Crptography object by setting Key and IV
        /// </summary>
        private bool Init()
        {
            byte[] hashedSeed1 = null;
            byte[] hashedSeed2 = null;
            byte[] hashedSeed3 = null;

            if (!_convertSeed(ref hashedSeed1, ref hashedSeed2, ref hashedSeed3))
            {
                return false;
            }

            //Get key array
            byte[] keyBytes = _generateKey(hashedSeed1, hashedSeed2);

            if (keyBytes == null)
            {
                return false;
            }

            byte[] ivBytes = _generateIV(hashedSeed3, hashedSeed2);
            if (ivBytes == null)
            {
                return false;
            }

            using (var cryptoProvider = new RijndaelManaged())
            {
                cryptoProvider.KeySize = KeySize;
                cryptoProvider.Key = keyBytes;
                cryptoProvider.IV = ivBytes;
                cryptoProvider.Mode = CipherMode.CBC;
                cryptoProvider.Padding = PaddingMode.PKCS7;

                //Get encryptor and decryptor 
                _encryptor = cryptoProvider.CreateEncryptor();
                _decryptor = cryptoProvider.CreateDecryptor();
            }

            return true;
        }

        /// <summary>
        /// Convert three string seeds to arrays of bytes seeds.
        /// </summary>
        /// <returns>True if seeds are not null and the conversion is successfully.</returns>
        private bool _convertSeed(ref byte[] tempseed1, ref byte[] tempseed2, ref byte[] tempseed3)
        {
            if (_seed1 == null || _seed2 == null || _seed3 == null)
            {
                return false;
            }

            //Hash seed to get 32 Bytes from them.
            byte[] _seed1Hash = GenerateSHA256Hash(System.Text.Encoding.UTF8.GetBytes(_seed1));
            byte[] _seed2Hash = GenerateSHA256Hash(System.Text.Encoding.UTF8.GetBytes(_seed2));
            byte[] _seed3Hash = GenerateSHA256Hash(System.Text.Encoding.UTF8.GetBytes(_seed3));

            //Compute Hash on Salt text got two different seeds and get 32 Bytes
            byte[] _saltTextHash1 = GenerateSHA256Hash(System.Text.Encoding.UTF8.GetBytes(Salt));
            byte[] _saltTextHash2 = GenerateSHA256Hash(System.Text.Encoding.UTF8.GetBytes(Salt.ToLower()));

            //Append _Salt Text though Salt seed and get 64 bytes. This total 64 bytes we are going to hash to get another seed of
            //32 bytes.
            //Hash-1 Will be for seed 1
            byte[] saltAppended = new byte[64];
            _seed1Hash.CopyTo(saltAppended, 0);
            Array.Copy(_saltTextHash2, 0, saltAppended, SHA256Length, SHA256Length);
            tempseed1 = GenerateSHA256Hash(saltAppended);

            //Hash-2 Will be for seed 2
            _seed2Hash.CopyTo(saltAppended, 0);
            Array.Copy(_saltTextHash1, 0, saltAppended, SHA256Length, SHA256Length);
            tempseed2 = GenerateSHA256Hash(saltAppended);

            //Hash-3 Will be for seed 3
            _saltTextHash2.CopyTo(saltAppended, 0);
            Array.Copy(_seed3Hash, 0, saltAppended, SHA256Length, SHA256Length);
            tempseed3 = GenerateSHA256Hash(saltAppended);

            return true;
        }

        /// <summary>
        /// Generate SHA256 hash value for an array of bytes
        /// </summary>
        /// <param name="bytes">The array of bytes to hash</param>
        /// <returns>The 32 bytes hash value as an array of bytes</returns>
        public static byte[] GenerateSHA256Hash(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }

            byte[] hash = null;
            lock (_syncRoot)
            {
                hash = _iSHA.ComputeHash(bytes);
            }
            return hash;
        }

        private byte[] _generateKey(byte[] seed1, byte[] seed2)
        {
            if (_seed1 == null || _seed2 == null)
            {
                return null;
            }

            //Get key bytes from 32bytes seed1 and 32bytes seed2 and 
            byte[] x = new byte[64];
            seed1.CopyTo(x, 0);
            Array.Copy(seed2, 0, x, SHA256Length, SHA256Length);

            //return SHA256 = 32 Bytes
            return GenerateSHA256Hash(x);
        }

        private byte[] _generateIV(byte[] seed1, byte[] seed2)
        {
            if (_seed1 == null || _seed2 == null)
            {
                return null;
            }
            //Get IV bytes from 32bytes seed1 and 32bytes seed2
            byte[] x = new byte[64];
            seed1.CopyTo(x, 0);
            Array.Copy(seed2, 0, x, SHA256Length, SHA256Length);

            byte[] all = GenerateSHA256Hash(x);

            byte[] iv = new byte[MaxIVLength];
            Array.Copy(all, 0, iv, 0, MaxIVLength);

            return iv;
        }
    }
}
