namespace System.Security.CryptographyX.Hash.NonCryptographic
{

    /// <summary>
    /// The aim of the FNV Non-Cryptographic Hash Algorithm is to be a way to quickly assign a hash value (like a 'signature' or a 'finger print') to a string.
    /// </summary>
    public static class FNV1A
    {
        /* Parameters for 32-bit */
        internal const uint FnvPrime = 16777619;
        internal const uint FnvInit = 2166136261;

        /* Parameters for 64-bit */
        internal const ulong FnvPrime64 = 1099511628211;
        internal const ulong FnvInit64 = 14695981039346656037;

        public static ulong ComputeHash64(byte[] data)
        {
            ulong hash = FnvInit64;

            for (int i = 0; i < data.Length; i++)
            {
                hash ^= data[i];
                hash *= FnvPrime64;
            }

            // FNV hash value
            return hash;
        }
        public static UInt32 ComputeHash32(byte[] data)
        {

            uint hash = FnvInit;
            for (int i = 0; i < data.Length; i++)
            {
                hash ^= data[i];
                hash *= FnvPrime;
            }
            return hash;

        }

    }
}
