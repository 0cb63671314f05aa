using System;
using System.Diagnostics;

namespace System.Security.CryptographyX.Random
{
    /// <summary>
    ///     A C# Version of Mersenne Twister algorithm
    /// </summary>
    public class MT19937 : IRandom
    {
        // Period parameters 
        private const int NN = 312;
        /// <summary>
        /// Half of NN. Regeneration pairs each word with the one MM places ahead and wraps modulo
        /// NN.
        /// </summary>
        private const int MM = 156;
        private ulong MATRIX_A = 0xB5026F5AA96619E9UL; // Constant vector a
        /// <summary>
        /// UM and LM split a word into its upper 33 and lower 31 bits. Regeneration joins the top
        /// of one word with the bottom of the next.
        /// </summary>
        private ulong UM = 0xFFFFFFFF80000000UL; // Most significant 33 bits
        private ulong LM = 0x7FFFFFFFUL; // Least significant 31 bits
        private ulong[] mt = new ulong[NN]; // the array for the state vector 
        /// <summary>
        /// Any value of NN or more forces a full regeneration on the next draw. NN + 1 also makes
        /// genrand64_int64 seed with 5489 first.
        /// </summary>
        private int mti = NN + 1; // mti = NN + 1 means mt[NN] is not initialized.

        /// <summary>
        /// Constructor using an integer as SEED
        /// </summary>
        /// <param name="seed"> The SEED used to initialize the algorithm </param>
        public MT19937(int seed) : this((ulong)seed)
        {
        }

        /// <summary>
        /// Constructor using an integer as SEED
        /// </summary>
        /// <param name="seed"> The SEED used to initialize the algorithm </param>
        public MT19937(uint seed) : this((ulong)seed)
        {
        }

        /// <summary>
        ///  Constructor using an unsigned long as SEED
        /// </summary>
        /// <param name="seed"> The SEED used to initialize the algorithm </param>
        public MT19937(ulong seed)
        {
            init_genrand64(seed);
        }

        /// <summary>
        /// Constructor using an array of unsigned long as SEED
        /// </summary> 
        /// <param name="init_key"> The array  to initialize the algorithm </param>
        public MT19937(ulong[] init_key)
        {
            // The key needs at least one element, because the first mixing pass reads init_key[0].
            init_by_array64(init_key, (ulong)init_key.Length);
        }

        /// <summary>
        ///  Initialize mt[NN] with a seed
        /// </summary>
        /// <param name="seed"> The seed used to initialize the state vector </param>
        void init_genrand64(ulong seed)
        {
            mt[0] = seed;
            // Arithmetic wraps modulo 2^64. With seed 0, mt[1] = 6364136223846793005 * 0 + 1 = 1.
            // The loop leaves mti at NN, so the first draw regenerates the whole state.
            for (mti = 1; mti < NN; mti++)
                mt[mti] = (6364136223846793005UL * (mt[mti - 1] ^ (mt[mti - 1] >> 62)) + (ulong)mti);
        }

        /// <summary>
        ///  Initialize by an array with array-length
        /// </summary>
        /// <param name="init_key"> The array for initializing keys </param>
        /// <param name="key_length"> The array-length</param>
        void init_by_array64(ulong[] init_key, ulong key_length)
        {
            ulong i, j;
            ulong k;
            // The state is filled from a fixed seed first, and only then is the key mixed in.
            init_genrand64(19650218UL);

            i = 1;
            j = 0;

            // Runs max(NN, key_length) steps, so every key word and every state word is touched at
            // least once.
            k = (NN > key_length ? NN : key_length);
            for (; k != 0; k--)
            {
                mt[i] = (mt[i] ^ ((mt[i - 1] ^ (mt[i - 1] >> 62)) * 3935559000370003845UL))
                  + init_key[j] + j; // non linear 
                i++;
                j++;
                // i restarts at 1, not 0, and mt[0] gets a copy of the last word. That way mt[i -
                // 1] is always the word just written.
                if (i >= NN)
                {
                    mt[0] = mt[NN - 1];
                    i = 1;
                }

                // A key shorter than NN is reused cyclically.
                if (j >= key_length) j = 0;
            }
            // The second pass runs NN - 1 steps and does not read the key. It continues from the i
            // left by the first pass.
            for (k = NN - 1; k != 0; k--)
            {
                mt[i] = (mt[i] ^ ((mt[i - 1] ^ (mt[i - 1] >> 62)) * 2862933555777941757UL))
                 - i; // non linear
                i++;
                if (i >= NN)
                {
                    mt[0] = mt[NN - 1];
                    i = 1;
                }
            }

            // Setting the top bit guarantees the state is not all zero, whatever the key produced.
            mt[0] = 1UL << 63; // MSB is 1; assuring non-zero initial array
        }

        /// <summary>
        /// Sample A Uniformly distributed unsgned integer between 0 and 2^64
        /// </summary>
        /// <returns> Uniformly distributed unsgned integer between 0 and 2^64 </returns>
        public ulong genrand64_int64()
        {
            int i;
            ulong x;
            // The low bit of x selects 0 or MATRIX_A without a branch.
            ulong[] mag01 = new ulong[2] { 0UL, MATRIX_A };

            if (mti >= NN)
            { /* generate NN words at one time */

                /* if init_genrand64() has not been called, */
                /* a default initial seed is used */

                if (mti == NN + 1)
                    init_genrand64(5489UL);

                // In this range, i + MM < NN, so mt[i + MM] still holds the previous generation.
                for (i = 0; i < NN - MM; i++)
                {
                    x = (mt[i] & UM) | (mt[i + 1] & LM);
                    mt[i] = mt[i + MM] ^ (x >> 1) ^ mag01[(int)(x & 1UL)];
                }

                // Here i + MM - NN points into words already regenerated in this pass. Keep the
                // two loops in this order.
                for (; i < NN - 1; i++)
                {
                    x = (mt[i] & UM) | (mt[i + 1] & LM);
                    mt[i] = mt[i + (MM - NN)] ^ (x >> 1) ^ mag01[(int)(x & 1UL)];
                }

                // The last word pairs with mt[0], which already holds its new value.
                x = (mt[NN - 1] & UM) | (mt[0] & LM);
                mt[NN - 1] = mt[MM - 1] ^ (x >> 1) ^ mag01[(int)(x & 1UL)];

                mti = 0;
            }

            x = mt[mti++];

            // Tempering shifts and masks. Each step is invertible, and the order must stay as is
            // to reproduce the reference sequence.
            x ^= (x >> 29) & 0x5555555555555555UL;
            x ^= (x << 17) & 0x71D67FFFEDA60000UL;
            x ^= (x << 37) & 0xFFF7EEE000000000UL;
            x ^= (x >> 43);

            return x;
        }

        /// <summary>
        /// Sample A Uniformly distributed unsgned integer between 0 and 2^64
        /// </summary>
        /// <returns> Uniformly distributed unsgned integer between 0 and 2^64 </returns>
        public override ulong NextULong()
        {
            return genrand64_int64();
        }

        /// <summary>
        /// Generates random bytes
        /// </summary>
        /// <param name="buffer_2_fill"> The buffer to fill with the generated bytes </param>
        public override void NextBytes(byte[] buffer_2_fill)
        {
            DoSampleBytes(buffer_2_fill);
        }

        /// <summary>
        /// Generates a random unsgned integer of size N bits
        /// </summary>
        /// <param name="bitCount"> The number of bits </param>
        /// <returns> A random unsigned int of size N bits </returns>
        protected int DoSampleInt32WithNBits(int bitCount)
        {
            // Returns the top bitCount bits. Keep bitCount within 1..32. The int cast keeps only
            // the low 32 bits.
            return (int)(genrand64_int64() >> (64 - (bitCount)));
        }

        /// <summary>
        /// Generates a random unsgned integer of size N bits
        /// </summary>
        /// <param name="bitCount"> The number of bits </param>
        /// <returns> A random unsigned int of size N bits </returns>
        protected long DoSampleInt64WithNBits(int bitCount)
        {
            return (long)(genrand64_int64() >> (64 - (bitCount)));
        }

        /// <summary>
        /// Generates random bytes
        /// </summary>
        /// <param name="buffer_2_fill"> The buffer to fill with the generated bytes </param>
        protected void DoSampleBytes(byte[] buffer_2_fill)
        {
            // n is Length - 7, so the loop writes only whole 8-byte chunks, low byte first. For 20
            // bytes: chunks at 0 and 8, then 4 tail bytes. A buffer of under 8 bytes skips the
            // loop.
            int x = 0, n = buffer_2_fill.Length - sizeof(ulong) + 1;
            while (x < n)
            {
                var l = genrand64_int64();

                buffer_2_fill[x] = (byte)l;
                buffer_2_fill[x + 1] = (byte)(l >> 8);
                buffer_2_fill[x + 2] = (byte)(l >> 16);
                buffer_2_fill[x + 3] = (byte)(l >> 24);
                buffer_2_fill[x + 4] = (byte)(l >> 32);
                buffer_2_fill[x + 5] = (byte)(l >> 40);
                buffer_2_fill[x + 6] = (byte)(l >> 48);
                buffer_2_fill[x + 7] = (byte)(l >> 56);
                x += sizeof(ulong);
            }
            // The tail takes the low bytes of one extra draw, and its remaining bytes are
            // discarded. An empty buffer consumes no draw.
            if (x < buffer_2_fill.Length)
            {
                var l = genrand64_int64();
                while (x < buffer_2_fill.Length)
                {
                    buffer_2_fill[x++] = (byte)l;
                    l >>= 8;
                }
            }
        }
        /// <summary>
        /// Generates a numbers between 0 and 2^63-1
        /// </summary>
        /// <returns> A random number between 0 and 0x7fffffffffffffff</returns>
        public ulong genrand64_int63()
        {
            return (genrand64_int64() >> 1);
        }

        /// <summary>
        ///  generates a random number on [0,1]-real-interval
        /// </summary>
        /// <returns> A random number on [0,1]-real-interval</returns>
        public double genrand64_real1()
        {
            // Takes 53 bits and divides by 2^53 - 1, so an all-ones draw yields exactly 1.0.
            return (genrand64_int64() >> 11) * (1.0 / 9007199254740991.0);
        }

        /// <summary>
        /// Generates a random number on [0,1)-real-interval
        /// </summary>
        /// <returns> A random number on [0,1)-real-interval </returns>
        public double genrand64_real2()
        {
            // Divides by 2^53, so the largest result is (2^53 - 1) / 2^53, below 1.
            return (genrand64_int64() >> 11) * (1.0 / 9007199254740992.0);
        }


        /// <summary>
        ///  Generates a random number on (0,1)-real-interval
        /// </summary>
        /// <returns> A random number  on (0,1)-real-interval </returns>
        public double genrand64_real3()
        {
            // Takes 52 bits plus 0.5, divided by 2^52. The smallest result is 2^-53 and the
            // largest is 1 - 2^-53, so neither end is reached.
            return ((genrand64_int64() >> 12) + 0.5) * (1.0 / 4503599627370496.0);
        }

        /// <summary>
        /// Test the component
        /// </summary>
        public static void Test()
        {
            int i;
            ulong[] init = { 0x12345UL, 0x23456UL, 0x34567UL, 0x45678UL };
            // A fixed key gives a repeatable sequence to compare between runs.
            MT19937 mt = new MT19937(init);

            // Debug.Write is conditional on DEBUG, so release builds print nothing.
            Debug.Write("100 outputs of genrand64_int64()\n");
            for (i = 0; i < 100; i++)
            {
                Debug.Write($"{mt.genrand64_int64()} ");
                if (i % 5 == 4) Debug.Write("\n");
            }

            Debug.Write("\n100 outputs of genrand64_real2()\n");
            for (i = 0; i < 100; i++)
            {
                Debug.Write($"{mt.genrand64_real2()} ");
                if (i % 5 == 4) Debug.Write("\n");
            }
        }

        /// <summary>
        /// Generates a random number on [0,1]-real-interval
        /// </summary>
        /// <returns> A random number on [0,1]-real-interval </returns>
        protected double DoSample()
        {
            return genrand64_real1();
        }

        /// <summary>
        /// Generates a random number on [0, 2^31-1]
        /// </summary>
        /// <returns> A random number on [0, 2^31-1] </returns>
        protected int DoSampleInteger()
        {
            ulong next;
            do
            {
                // Clears the sign bit and redraws when the result equals 0x7fffffffffffffff.
                next = genrand64_int64() & 0x7fffffffffffffffUL;
            }
            while (next == 0x7fffffffffffffffL);
            return (int)(next >> 32);
        }
    }
}
