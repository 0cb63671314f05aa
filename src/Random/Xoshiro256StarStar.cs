using System;

namespace System.Security.CryptographyX.Random
{
    /// <summary>
    /// Implementation of the xoshiro256** 1.0 generator, with a state of 4 * 64 bits.
    /// </summary>
    public class Xoshiro256StarStar : IRandom
    {
        private ulong[] s = new ulong[4];

        public Xoshiro256StarStar(ulong seed)
        {
            // SplitMix64 advances seed through the ref on each call, so the 4 words differ.
            for (int i = 0; i < s.Length; i++)
                s[i] = Utils.Splitmix64(ref seed);
        }

        public override ulong NextULong()
        {
            ulong result_starstar = Utils.RotateLeft(s[1] * 5, 7) * 9;
            ulong t = s[1] << 17;

            s[2] ^= s[0];
            s[3] ^= s[1];
            s[1] ^= s[2];
            s[0] ^= s[3];
            s[2] ^= t;
            s[3] = Utils.RotateLeft(s[3], 45);
            return result_starstar;
        }

        /// <summary>
        /// Fills 8 bytes a draw, low byte first; the tail takes the low bytes of one more draw.
        /// </summary>
        public override void NextBytes(byte[] buffer_2_fill)
        {
            int x = 0;
            for (; x + sizeof(ulong) <= buffer_2_fill.Length; x += sizeof(ulong))
                Utils.UInt64ToBytes(NextULong(), ref buffer_2_fill, x);
            if (x < buffer_2_fill.Length)
            {
                var l = NextULong();
                while (x < buffer_2_fill.Length)
                {
                    buffer_2_fill[x++] = (byte)l;
                    l >>= 8;
                }
            }
        }
    }
}
