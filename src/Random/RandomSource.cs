namespace System.Security.CryptographyX.Random
{
    /// <summary>
    /// The random source of mapping block bytes.
    /// </summary>
    public enum RandomSource
    {
        Xoshiro_256_StarStar,
        Xoroshiro_1024_starstar,
        Mersenne_Twister_19937,
        CSPRNG
    }
}
