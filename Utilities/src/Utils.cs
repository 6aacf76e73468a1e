using System;
using System.Security.Cryptography;

namespace Utilities
{
    public static class Utils
    {
        /// <summary>
        /// The MD5 of the data as a lowercase hex string.
        /// </summary>
        public static string GetMD5(byte[] data)
        {
            return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
        }

        public static bool IsReleaseBuild()
        {
#if DEBUG
            return false;
#else
            return true;
#endif
        }
    }
}
