/*
 * Maps a RandomSource value and a 64-bit seed to a generator behind the IRandom base, whose
 * virtual members return 0 and write nothing unless overridden.
 */
using System.Security.CryptographyX.Random.PRNG;

namespace System.Security.CryptographyX.Random
{
    public class IRandom
    {
        public virtual ulong NextULong()
        {
            return 0;
        }

        public virtual void NextBytes(byte[] buff)
        {

        }
    }
    public static class RandomUtils
    {
        public static IRandom GetRadomSource(ulong seed, RandomSource rsrc)
        {
            if (rsrc == RandomSource.Xoshiro_256_StarStar)
                return new Xoshiro256StarStar(seed);

            if (rsrc == RandomSource.Xoroshiro_1024_starstar)
                return new Xoroshiro1024starstar(seed);

            if (rsrc == RandomSource.Mersenne_Twister_19937)
                return new MT19937(seed);

            if (rsrc == RandomSource.CSPRNG)
                return new CSPRNG(Utils.UInt64ToBytes(seed));

            // Any RandomSource value not matched above falls back to the Mersenne Twister with the
            // same seed.
            return new MT19937(seed);
        }
    }
}
