/*
 * Checks the random generators. CSPRNG must repeat for the same password and salt, keep its ranges
 * and give a shuffled byte table. NextBytes must keep its byte order, and MT19937, xoshiro256**
 * and xoroshiro1024** must match reference sequences and jumps. The protected samplers and the
 * RandomSource lookup through RandomUtils and Utils are checked too.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.CryptographyX.Hash;
using System.Security.CryptographyX.Random;
using System.Security.CryptographyX.Random.PRNG;
using System.Text;
using Xunit;

namespace System.Security.CryptographyX.Tests
{
    public class RandomTests
    {
        /// <summary>
        /// Both salts used in this class are exactly 16 bytes.
        /// </summary>
        static CSPRNG Csprng(string salt = "salt of sixteen!") => new CSPRNG(Encoding.UTF8.GetBytes("pw"), Encoding.UTF8.GetBytes(salt));
        static ulong[] Take(IRandom r, int n) => Enumerable.Range(0, n).Select(_ => r.NextULong()).ToArray();

        [Fact]
        public void CSPRNG_Repeats_For_The_Same_Password_And_Salt()
        {
            Assert.Equal(Take(Csprng(), 20), Take(Csprng(), 20));
            Assert.NotEqual(Take(Csprng(), 20), Take(Csprng("other salt here!"), 20));
            // Null salt with Blake2b; the test only asserts that its output differs from the
            // default two-argument form.
            using var blake = new CSPRNG(Encoding.UTF8.GetBytes("pw"), null, HashAlgorithmNameX.Blake2b);
            Assert.NotEqual(Take(Csprng(), 20), Take(blake, 20));
        }

        [Fact]
        public void CSPRNG_Ranges_Span_Their_Whole_Width()
        {
            var r = Csprng();
            var doubles = Enumerable.Range(0, 4000).Select(_ => r.Next_Double()).ToList();
            Assert.All(doubles, d => Assert.InRange(d, 0.0, 1.0));
            // 4000 doubles should put about 2000 below 0.5; the 1800 to 2200 window allows ten
            // percent drift.
            Assert.InRange(doubles.Count(d => d < 0.5), 1800, 2200);

            // Over the full int range, about half the values must be negative, which a narrowed or
            // shifted range would fail.
            var wide = Enumerable.Range(0, 4000).Select(_ => r.Next_int(int.MinValue, int.MaxValue)).ToList();
            Assert.InRange(wide.Count(i => i < 0), 1800, 2200);

            // Both bounds are inclusive, so -5 to 5 gives 11 possible values.
            var small = Enumerable.Range(0, 2000).Select(_ => r.Next_int(-5, 5)).ToList();
            Assert.All(small, i => Assert.InRange(i, -5, 5));
            // 2000 draws must reach at least 9 of those 11 values.
            Assert.True(small.Distinct().Count() >= 9);
            Assert.All(Enumerable.Range(0, 500).Select(_ => r.Next_int(10)), i => Assert.InRange(i, 0, 9));
            // A bound of 0 gives 0; a negative bound, or a minimum above the maximum, throws
            // ArgumentOutOfRangeException.
            Assert.Equal(0, r.Next_int(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => r.Next_int(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => r.Next_int(5, 4));
        }

        [Fact]
        public void CSPRNG_ShuffledByteTable_Is_A_Permutation()
        {
            var r = Csprng();
            byte[] table = r.GetShuffledByteTable();
            // Sorted, the table must be 0 to 255 with each value exactly once.
            Assert.Equal(Enumerable.Range(0, 256), table.Select(b => (int)b).OrderBy(b => b));
            // A second call on the advanced generator must give a different shuffle.
            Assert.NotEqual(table, r.GetShuffledByteTable());
        }

        // Whole 8-byte words low byte first, then the tail from the low bytes of one more draw.
        [Fact]
        public void NextBytes_Fill_Words_Then_The_Tail()
        {
            foreach (var (a, b) in new (IRandom, IRandom)[] { (Csprng(), Csprng()), (new Xoshiro256StarStar(7), new Xoshiro256StarStar(7)) })
            {
                byte[] bytes = new byte[13];
                a.NextBytes(bytes);
                // 13 bytes: the first word whole, then the low 5 bytes of the second, drawn from
                // an identical generator.
                var words = Take(b, 2).SelectMany(BitConverter.GetBytes).Take(13);
                Assert.Equal(words, bytes);
            }
        }

        [Fact]
        public void MT19937_Meets_The_Reference_Sequence()
        {
            // Seeded from an array of four words; the first two 64-bit outputs are checked.
            var mt = new MT19937(new ulong[] { 0x12345, 0x23456, 0x34567, 0x45678 });
            Assert.Equal(new ulong[] { 7266447313870364031, 4946485549665804864 }, Take(mt, 2));
        }

        [Fact]
        public void Xoshiro256StarStar_Meets_The_Reference_Sequence()
        {
            Assert.Equal(new ulong[] { 11091344671253066420, 13793997310169335082, 1900383378846508768 }, Take(new Xoshiro256StarStar(0), 3));
        }

        // Expected values from an independent xoroshiro1024** 1.0 with the same SplitMix64 seeding.
        [Fact]
        public void Xoroshiro1024starstar_Sequences_And_Jumps()
        {
            Assert.Equal(new ulong[] { 1546998764402558742, 13696896915399030466, 9934072995221898556 }, Take(new Xoroshiro1024starstar(42), 3));
            // DoubleSequence yields doubles for a seed; Doubles(40, seed) must equal its first 40.
            var expected = new[] { 0.08386297105988216, 0.7425102695992816, 0.5385271761524582, 0.0537707918184962, 0.9937209080264894 };
            Assert.Equal(expected, Xoroshiro1024starstar.DoubleSequence(42).Take(5));
            Assert.Equal(Xoroshiro1024starstar.DoubleSequence(42).Take(40), Xoroshiro1024starstar.Doubles(40, 42));

            var x = new Xoroshiro1024starstar(42);
            // Jump and then JumpLong move the state ahead; the next two words are checked after
            // each.
            x.Jump();
            Assert.Equal(new ulong[] { 2755613728215131154, 9089360370024643833 }, Take(x, 2));
            x.JumpLong();
            Assert.Equal(new ulong[] { 2823927322122118004, 3190175949426974722 }, Take(x, 2));
        }

        class MTSamples : MT19937
        {
            public MTSamples(ulong seed) : base(seed) { }
            /// <summary>
            /// Exposes the protected samplers so the test can call them.
            /// </summary>
            public int Integer() => DoSampleInteger();
        }

        class XoroshiroSamples : Xoroshiro1024starstar
        {
            public XoroshiroSamples(ulong seed) : base(seed) { }
            public int Integer() => DoSampleInteger();
            public double Sample() => DoSample();
        }

        // The protected samplers give integers in [0, 2^31-1], and xoroshiro's doubles follow its own sequence.
        [Fact]
        public void Samplers_Stay_In_Range_And_On_The_Sequence()
        {
            var mt = new MTSamples(3);
            var xoroshiro = new XoroshiroSamples(3);
            // 64 rounds of one draw from each generator; every integer must be non-negative.
            Assert.All(Enumerable.Range(0, 64).SelectMany(_ => new[] { mt.Integer(), xoroshiro.Integer() }), i => Assert.True(i >= 0));

            var sampler = new XoroshiroSamples(3);
            // Expected doubles keep the top 53 bits of each word, scaled by 2^-53 into [0, 1).
            var expected = Take(new Xoroshiro1024starstar(3), 20).Select(u => (u >> 11) * (1.0 / (1ul << 53)));
            Assert.Equal(expected, Enumerable.Range(0, 20).Select(_ => sampler.Sample()));
        }

        [Fact]
        public void Random_Sources_By_Name()
        {
            var kinds = new Dictionary<RandomSource, Type>
            {
                [RandomSource.Xoshiro_256_StarStar] = typeof(Xoshiro256StarStar),
                [RandomSource.Xoroshiro_1024_starstar] = typeof(Xoroshiro1024starstar),
                [RandomSource.Mersenne_Twister_19937] = typeof(MT19937),
                [RandomSource.CSPRNG] = typeof(CSPRNG),
            };
            foreach (var kind in kinds)
            {
                // The lookup must return the named type and repeat its sequence for seed 5.
                Assert.IsType(kind.Value, RandomUtils.GetRadomSource(5, kind.Key));
                Assert.Equal(Take(RandomUtils.GetRadomSource(5, kind.Key), 3), Take(RandomUtils.GetRadomSource(5, kind.Key), 3));
                // Utils.GetRandom must give the same sequence for every source except CSPRNG.
                if (kind.Key != RandomSource.CSPRNG)
                    Assert.Equal(Take(RandomUtils.GetRadomSource(5, kind.Key), 3), Take(Utils.GetRandom(5, kind.Key), 3));
            }
            // Utils.GetRandom refuses CSPRNG with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Utils.GetRandom(5, RandomSource.CSPRNG));
        }
    }
}
