/*
 * Checks AAES end to end. It covers buffer and stream round trips for each key-derivation and
 * random-source choice, and chunked encryption that must equal one whole call. It also covers
 * decrypting a single block by its index, refusal of bad input, and fixed outputs for two salts
 * used within one process.
 */
using System.IO;
using System.Linq;
using System.Security.CryptographyX.Ciphers.AESX;
using System.Security.CryptographyX.Hash.NonCryptographic;
using System.Security.CryptographyX.KeyDerivation;
using System.Security.CryptographyX.Memory;
using System.Security.CryptographyX.Random;
using System.Text;
using Xunit;

namespace System.Security.CryptographyX.Tests
{
    public class AAESTests
    {
        /// <summary>
        /// A low count keeps the derivations quick; both instances in a round trip must use the
        /// same value for their keys to match.
        /// </summary>
        const int Iterations = 1000;
        static readonly byte[] Password = Encoding.UTF8.GetBytes("pw");
        static byte[] Salt(byte b) => Enumerable.Repeat(b, 16).ToArray();
        /// <summary>
        /// i*7 cut to a byte; since 7 is odd, it runs through every byte value once in each 256
        /// positions.
        /// </summary>
        static byte[] Data(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// Builds the instance either from raw bytes or from a ProtectedBytes of the same "pw"
        /// characters.
        /// </summary>
        static AAES Make(bool protectedPassword, bool withSalt, KeyDerivations kd, RandomSource rs)
        {
            byte[] salt = withSalt ? Salt(9) : null;
            if (!protectedPassword) return new AAES((byte[])Password.Clone(), salt, Iterations, kd, rs);
            char[] chars = "pw".ToCharArray();
            return new AAES(new ProtectedBytes(ref chars, false, ProtectedBytes.MemoryProtectionMode.AES), salt, Iterations, kd, rs);
        }

        [Theory]
        [InlineData(false, true, KeyDerivations.Rfc2898, RandomSource.Xoshiro_256_StarStar)]
        [InlineData(true, false, KeyDerivations.Argon2id, RandomSource.Xoroshiro_1024_starstar)]
        [InlineData(false, false, KeyDerivations.Mixed_Rfc2898_Argon2id, RandomSource.Mersenne_Twister_19937)]
        [InlineData(true, true, KeyDerivations.Mixed_Rfc2898_Argon2id, RandomSource.CSPRNG)]
        public void Buffer_RoundTrips_Through_A_Fresh_Instance(bool protectedPassword, bool withSalt, KeyDerivations kd, RandomSource rs)
        {
            byte[] data;
            byte[] encrypted;
            using (var aaes = Make(protectedPassword, withSalt, kd, rs))
            {
                // Two full blocks plus 13 bytes, so the last block is partial.
                data = Data(aaes.BLOCKSIZE * 2 + 13);
                encrypted = aaes.EncryptDecrypt(data, CryptoMode.Encrypt);
            }
            Assert.NotEqual(data, encrypted);
            // The second instance takes the other password form, so decryption succeeds only if
            // both forms derive the same key.
            using (var aaes = Make(!protectedPassword, withSalt, kd, rs))
                Assert.Equal(data, aaes.EncryptDecrypt(encrypted, CryptoMode.Decrypt));
        }

        [Fact]
        public void Wrong_Password_Does_Not_Give_The_Plaintext()
        {
            byte[] data = Data(5000);
            byte[] encrypted;
            using (var aaes = new AAES(Password, Salt(1), Iterations))
                encrypted = aaes.EncryptDecrypt(data, CryptoMode.Encrypt);
            // "pW" differs from the real password only in the case of one letter.
            using (var wrong = new AAES(Encoding.UTF8.GetBytes("pW"), Salt(1), Iterations))
                Assert.NotEqual(data, wrong.EncryptDecrypt(encrypted, CryptoMode.Decrypt));
        }

        [Fact]
        public void Chunks_Equal_The_Whole_And_A_Block_Decrypts_Alone()
        {
            using var aaes = new AAES(Password, Salt(1), Iterations);
            int bs = aaes.BLOCKSIZE;
            byte[] data = Data(bs * 3 + 100);
            byte[] whole = aaes.EncryptDecrypt(data, CryptoMode.Encrypt);

            // A false final argument marks the chunk as not the last. The test expects two blocks
            // encrypted this way, followed by the rest, to equal the whole.
            byte[] first = aaes.EncryptDecrypt(data.Take(bs * 2).ToArray(), CryptoMode.Encrypt, false);
            byte[] rest = aaes.EncryptDecrypt(data.Skip(bs * 2).ToArray(), CryptoMode.Encrypt);
            Assert.Equal(whole, first.Concat(rest).ToArray());
            // A non-final chunk whose length is not a multiple of BLOCKSIZE (here 3 blocks plus
            // 100 bytes) must throw ArgumentException.
            Assert.Throws<ArgumentException>(() => aaes.EncryptDecrypt(data, CryptoMode.Encrypt, false));

            // Takes the third block (index 2); the overload with an index must decrypt it without
            // the blocks before it.
            byte[] block2 = whole.Skip(bs * 2).Take(bs).ToArray();
            Assert.Equal(data.Skip(bs * 2).Take(bs).ToArray(), aaes.EncryptDecrypt(block2, 2, CryptoMode.Decrypt));
        }

        // Hands out at most 1000 bytes a read, as network and decompressing streams may.
        class ShortReads : MemoryStream
        {
            public ShortReads(byte[] data) : base(data) { }
            /// <summary>
            /// Both Read overloads are capped, so the cap holds whichever one AAES calls.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1000));
            public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 1000)]);
        }

        [Fact]
        public void Streams_RoundTrip()
        {
            using var aaes = new AAES(Password, Salt(1), Iterations);
            byte[] data = Data(aaes.BLOCKSIZE * 3 + 5);
            var encrypted = new MemoryStream();
            aaes.EncryptDecrypt(new MemoryStream(data), encrypted, CryptoMode.Encrypt);
            // The stream API must give exactly the buffer API's ciphertext for the same data.
            Assert.Equal(aaes.EncryptDecrypt(data, CryptoMode.Encrypt), encrypted.ToArray());
            var fromShortReads = new MemoryStream();
            // With reads capped at 1000 bytes, each block needs many reads, and the output must
            // still match.
            aaes.EncryptDecrypt(new ShortReads(data), fromShortReads, CryptoMode.Encrypt);
            Assert.Equal(encrypted.ToArray(), fromShortReads.ToArray());
            var decrypted = new MemoryStream();
            aaes.EncryptDecrypt(new MemoryStream(encrypted.ToArray()), decrypted, CryptoMode.Decrypt);
            Assert.Equal(data, decrypted.ToArray());
        }

        [Fact]
        public void Empty_Data_And_Short_Salt_Are_Refused()
        {
            using var aaes = new AAES(Password, Salt(1), Iterations);
            // Empty input throws ArgumentNullException rather than giving an empty result.
            Assert.Throws<ArgumentNullException>(() => aaes.EncryptDecrypt(new byte[0], CryptoMode.Encrypt));
            // An 8-byte salt is refused with NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new AAES(Password, new byte[8], Iterations));
            // An empty password is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new AAES(new byte[0]));
        }

        // Salt 1 gives the smaller BLOCKSIZE, salt 2 the larger: the second key must not come from
        // the first one's cached derivation, and each must encrypt as it does alone in a fresh process.
        [Fact]
        public void Two_Salts_In_One_Process_Encrypt_As_Each_Would_Alone()
        {
            byte[] data = Data(20000);
            // Salt 1 runs first, so any state it leaves behind would show up in the pinned
            // BLOCKSIZE or FNV-1a 64 hash for salt 2.
            var expected = new[] { (Salt(1), 11653, 5542590790206515674UL), (Salt(2), 16116, 15731368909904623251UL) };
            foreach (var (salt, blocksize, hash) in expected)
            {
                using var aaes = new AAES(Password, salt, Iterations);
                Assert.Equal(blocksize, aaes.BLOCKSIZE);
                byte[] encrypted = aaes.EncryptDecrypt(data, CryptoMode.Encrypt);
                Assert.Equal(hash, FNV1A.ComputeHash64(encrypted));
                Assert.Equal(data, aaes.EncryptDecrypt(encrypted, CryptoMode.Decrypt));
            }
        }
    }
}
