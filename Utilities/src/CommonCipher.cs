/*
 * Exposes one shared SecureCipher whose key and IV come from three fixed seed strings, set once in
 * the private constructor.
 */
namespace Utilities
{
    public class CommonCipher : SecureCipher
    {
        private static CommonCipher _instance = null;

        CommonCipher()
        {
            SetCryptoSeeds("SEED1_PLACEHOLDER", "SEED2_PLACEHOLDER", "SEED3_PLACEHOLDER");
        }

        public static CommonCipher GetInstance()
        {
            if (_instance == null)
            {
                // Double-checked locking on SecureCipher's shared _syncRoot builds the instance
                // only once.
                lock (_syncRoot)
                {
                    if (_instance == null)
                        _instance = new CommonCipher();
                }
            }

            return _instance;
        }
    }
}
