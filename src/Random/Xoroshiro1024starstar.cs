/*
 * Produces 64-bit pseudo-random values from sixteen state words seeded by Splitmix64, with p
 * marking where each step starts. NextULong scrambles the word after p into the output and
 * rewrites that word and the one at p; every sampler here draws through it, so they share one
 * stream. Doubles and DoubleSequence run the same step on private state, and Jump replaces the
 * state with an XOR of states visited while stepping.
 */
using System;
using System.Collections.Generic;
using System.Runtime;

namespace System.Security.CryptographyX.Random
{
    /// <summary>
    /// Implementation of the xoroshiro1024** 1.0 generator, with a state of 16 * 64 bits.
    /// http://xoshiro.di.unimi.it/xoroshiro1024starstar.c
    /// </summary>
    public class Xoroshiro1024starstar : IRandom
    {
        /// <summary>
        /// Each table is 16 words, so Jump walks 1024 bits and calls NextULong 1024 times for
        /// either one.
        /// </summary>
        private ulong[] LONG_JUMP_ = new ulong[] { 8319297928229023759ul, 5057756716036506102ul, 7373545129600583345ul, 10734259119672202849ul, 2871084607885011757ul, 10881104684005404687ul, 3398312999033111725ul, 11989007842373589174ul, 7505262487910875276ul, 5788604780749952089ul, 3441325262644128410ul, 5267131003631869839ul, 10567234499912215745ul, 17611362476476711210ul, 5958275733011374469ul, 2187407462152143809ul };
        private ulong[] JUMP_ = new ulong[] { 10597418355958185751ul, 13084121165991218271ul, 17323776544142158011ul, 12445880369088697345ul, 1310634114059809896ul, 13249562648448174366ul, 4637439795396209428ul, 3813095890516987466ul, 16205282134817629030ul, 10324200502485124535ul, 3642273948006143743ul, 14482854791763394499ul, 16760660940457145938ul, 5040521015619105285ul, 253977588014850237ul, 12001990233302348676ul };

        /// <summary>
        /// Scales a 53-bit integer into [0,1): the largest, 2^53-1, gives 1-2^-53.
        /// </summary>
        private const double REAL_UNIT_UINT = 1.0 / (1ul << 53);

        /// <summary>
        /// The int is sign-extended, so seed -1 becomes 0xFFFFFFFFFFFFFFFF, unlike uint 4294967295,
        /// which stays 0x00000000FFFFFFFF.
        /// </summary>
        public Xoroshiro1024starstar(int seed) : this((ulong)seed) { }

        public Xoroshiro1024starstar(uint seed) : this((ulong)seed) { }

        private ulong seed_;
        /// <summary>
        /// Index of the current state word, always kept in 0..15 by masking with 15.
        /// </summary>
        private int p = 0;
        private ulong[] s;

        public Xoroshiro1024starstar(ulong seed)
        {
            Initialise(seed);
        }

        private void Initialise(ulong seed)
        {
            seed_ = seed;
            s = initialize(seed);
        }

        internal static ulong[] initialize(ulong seed)
        {
            ulong[] x = new ulong[16];
            for (int i = 0; i < x.Length; i++)
            {
                // Splitmix64 advances this local copy of seed on each call, so the sixteen words
                // differ; the caller's seed is untouched.
                x[i] = Splitmix64(ref seed);
            }

            return x;
        }

        public override void NextBytes(byte[] buffer_2_fill)
        {
            DoSampleBytes(buffer_2_fill);
        }

        public override ulong NextULong()
        {
            var p0 = p;
            p = (p + 1) & 15;
            ulong s_p0 = s[p];
            ulong s_p = s[p0];
            // The output depends only on the word read, multiplied by 5, rotated left 7 and
            // multiplied by 9.
            ulong result_starstar = RotateLeft(s_p0 * 5, 7) * 9;

            s_p ^= s_p0;
            // Only the words at p0 and the new p change per step; the other fourteen stay as they
            // were.
            s[p0] = RotateLeft(s_p0, 25) ^ s_p ^ (s_p << 27); // a, b
            s[p] = RotateLeft(s_p, 36); // c
            return result_starstar;
        }

        public static void Doubles(double[] values, int seed)
        {
            var s = initialize((ulong)seed);
            int p = 0;
            for (int i = 0; i < values.Length; i++)
            {
                // The output is taken before stepping from s[(p+1)&15], the word the step
                // scrambles, so values match DoSample on a new instance with the same int seed.
                values[i] = (RotateLeft(s[(p + 1) & 15] * 5, 7) * 9 >> 11) * REAL_UNIT_UINT;
                int p0 = p;
                p = (p + 1) & 15;
                ulong s_p0 = s[p];
                ulong s_p = s[p0];

                s_p ^= s_p0;
                s[p0] = RotateLeft(s_p0, 25) ^ s_p ^ (s_p << 27); // a, b
                s[p] = RotateLeft(s_p, 36); // c
            }
        }

        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public static double[] Doubles(int length, int seed)
        {
            double[] values = new double[length];
            Doubles(values, seed);
            return values;
        }

        /// <summary>
        /// The iterator never ends, so callers must bound it; each enumeration starts again from
        /// the seed.
        /// </summary>
        public static IEnumerable<double> DoubleSequence(int seed)
        {
            var s = initialize((ulong)seed);
            int p = 0;
            while (true)
            {
                int p0 = p;
                p = (p + 1) & 15;
                ulong s_p0 = s[p];
                ulong s_p = s[p0];
                ulong result_starstar = RotateLeft(s_p0 * 5, 7) * 9;

                s_p ^= s_p0;
                s[p0] = RotateLeft(s_p0, 25) ^ s_p ^ (s_p << 27); // a, b
                s[p] = RotateLeft(s_p, 36); // c
                yield return (result_starstar >> 11) * REAL_UNIT_UINT;
            }
        }

        protected double DoSample()
        {
            // Keeps the top 53 bits of one draw, giving a value in [0,1).
            return (NextInnerULong() >> 11) * REAL_UNIT_UINT;
        }

        /// <summary>
        /// Generates a random number on [0, 2^31-1]
        /// </summary>
        /// <returns> A random number on [0, 2^31-1] </returns>
        protected int DoSampleInteger()
        {
            // Draws 63-bit values, redrawing only when all 63 bits are set, and returns the top 31
            // of them, a value in 0..2^31-1.
            ulong next;
            do
            {
                next = NextInnerULong() & 0x7fffffffffffffffUL;
            }
            while (next == 0x7fffffffffffffffL);
            return (int)(next >> 32);
        }

        protected void DoSampleBytes(byte[] buffer)
        {
            // n is Length-7, so whole little-endian words are written while eight bytes remain;
            // e.g. Length 10 fills bytes 0-7 from one draw and 8-9 from the low bytes of a second;
            // Length 0 draws nothing.
            int x = 0, n = buffer.Length - sizeof(ulong) + 1;
            while (x < n)
            {
                var l = NextULong();

                buffer[x] = (byte)l;
                buffer[x + 1] = (byte)(l >> 8);
                buffer[x + 2] = (byte)(l >> 16);
                buffer[x + 3] = (byte)(l >> 24);
                buffer[x + 4] = (byte)(l >> 32);
                buffer[x + 5] = (byte)(l >> 40);
                buffer[x + 6] = (byte)(l >> 48);
                buffer[x + 7] = (byte)(l >> 56);
                x += sizeof(ulong);
            }
            if (x < buffer.Length)
            {
                var l = NextULong();
                while (x < buffer.Length)
                {
                    buffer[x++] = (byte)l;
                    l >>= 8;
                }
            }
        }

        /// <summary>
        /// Generates a random unsgned integer of size N bits
        /// </summary>
        /// <param name="bitCount"> The number of bits </param>
        /// <returns> A random unsigned int of size N bits </returns>
        protected int DoSampleInt32WithNBits(int bitCount)
        {
            // Keeps the top bitCount bits of one draw, e.g. bitCount 8 gives 0..255.
            return (int)(NextInnerULong() >> (64 - (bitCount)));
        }

        /// <summary>
        /// Generates a random unsgned integer of size N bits
        /// </summary>
        /// <param name="bitCount"> The number of bits </param>
        /// <returns> A random unsigned int of size N bits </returns>
        protected long DoSampleInt64WithNBits(int bitCount)
        {
            return (long)(NextInnerULong() >> (64 - (bitCount)));
        }

        public void Jump(bool reset_states = true)
        {
            Jump(JUMP_, reset_states);
        }

        public void JumpLong(bool reset_states = true)
        {
            Jump(LONG_JUMP_, reset_states);
        }

        public void Jump(ulong jump, bool reset_states = true)
        {
            Jump(new ulong[] { jump }, reset_states);
        }

        public void Jump(ulong[] JUMP, bool reset_states = true)
        {
            if (reset_states)
            {
                // With reset, the jump is taken from the seeded start, not the current position,
                // so repeated calls land on the same state.
                this.s = initialize(seed_);
                p = 0;
            }

            ulong[] t = new ulong[this.s.Length];
            for (int i = 0; i < JUMP.Length; i++)
                for (int b = 0; b < 64; b++)
                {
                    // For each set bit, the current state, read starting at p, is XORed into t, so
                    // t[0] holds the word at p.
                    if ((JUMP[i] & (1ul << b)) != 0)
                        for (int j = 0; j < this.s.Length; j++)
                            t[j] ^= s[(j + p) & (this.s.Length - 1)];
                    // The generator steps once per bit whether or not the bit is set.
                    NextULong();
                }

            // t is written back at the same offset p used for reading; the mask needs a
            // power-of-two length, as 16 is.
            for (int i = 0; i < this.s.Length; i++)
                this.s[(i + p) & (this.s.Length - 1)] = t[i];
        }

        /// <summary>
        /// The same step as NextULong, so the samplers follow its sequence.
        /// </summary>
        private ulong NextInnerULong()
        {
            return NextULong();
        }

        /// <summary>
        /// Generates 64-long random unsigned interger
        /// </summary>
        /// <returns> Unsigned interger </returns>
        public static ulong Splitmix64(ref ulong x)
        {
            // Adds a fixed odd constant to x through ref, then mixes the sum with xor-shift and
            // multiply rounds.
            ulong z = (x += 0x9e3779b97f4a7c15);
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9;
            z = (z ^ (z >> 27)) * 0x94d049bb133111eb;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// Rotation to left with K bits, according to Xoshiro256+ algorithm
        /// </summary>
        /// <param name="x"> Input data </param>
        /// <param name="k"> Integer k </param>
        /// <returns> Rotated result </returns>
        public static ulong RotateLeft(ulong x, int k)
        {
            // Masking the shift counts keeps them in 0..63; for k=0 both shifts are 0 and x is
            // returned unchanged.
            return (x << (k & 63)) | (x >> ((64 - k) & 63));
        }
    }
}
