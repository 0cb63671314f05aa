/*
 * Checks key derivation. DeriveBytesRfc2898 is compared with a fixed vector and with the
 * framework's Rfc2898DeriveBytes.Pbkdf2, along with its stream and reset behaviour and its BLAKE
 * key handling. Argon2IDKdf is compared with a fixed tag. The DeriveBytesHelper V0 and V1 helpers
 * are checked too, including V1's cache.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.CryptographyX.Hash;
using System.Security.CryptographyX.KeyDerivation;
using System.Security.CryptographyX.Memory;
using System.Text;
using CryptographyX.HashHelper;
using Xunit;

namespace System.Security.CryptographyX.Tests
{
    public class KeyDerivationTests
    {
        /// <summary>
        /// Builds ProtectedBytes from a string's characters, the form the helpers take passwords
        /// in.
        /// </summary>
        static ProtectedBytes Secure(string s)
        {
            char[] chars = s.ToCharArray();
            return new ProtectedBytes(ref chars, false, ProtectedBytes.MemoryProtectionMode.AES);
        }

        /// <summary>
        /// The framework's PBKDF2 serves as the independent reference for the HMAC path.
        /// </summary>
        static byte[] Framework(byte[] password, byte[] salt, int iterations, HashAlgorithmName hash, int count)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, hash, count);
        }

        [Fact]
        public void Rfc2898_Meets_RFC6070_And_The_Framework()
        {
            var p = Encoding.UTF8.GetBytes("password");
            var s = Encoding.UTF8.GetBytes("salt");
            using (var d = new DeriveBytesRfc2898(p, s, 1, HashAlgorithmNameX.SHA1))
                Assert.Equal(Convert.FromHexString("0c60c80f961f0e71f3a9b524af6012062fe037a6"), d.GetBytes(20));
            // 150 bytes of SHA-512 output span three 64-byte blocks, the last one partial, so the
            // block counter and the splitting are both checked.
            using (var d = new DeriveBytesRfc2898(p, s, 3, HashAlgorithmNameX.SHA512))
                Assert.Equal(Framework(p, s, 3, HashAlgorithmName.SHA512, 150), d.GetBytes(150));
        }

        [Fact]
        public void Rfc2898_Goes_On_Along_One_Stream_Until_Salt_Is_Set()
        {
            var p = Encoding.UTF8.GetBytes("password");
            var s = Encoding.UTF8.GetBytes("saltsaltsaltsalt");
            var expected = Framework(p, s, 2, HashAlgorithmName.SHA256, 45);
            using var d = new DeriveBytesRfc2898(p, s, 2, HashAlgorithmNameX.SHA256);
            // 5 + 30 + 10 = 45 bytes over 32-byte SHA-256 blocks. The second call crosses a block
            // edge and must go on from where the first call stopped.
            Assert.Equal(expected, d.GetBytes(5).Concat(d.GetBytes(30)).Concat(d.GetBytes(10)).ToArray());
            // Setting the same salt again restarts the stream at its first byte.
            d.Salt = s;
            Assert.Equal(expected.Take(8).ToArray(), d.GetBytes(8));
            d.Salt = Encoding.UTF8.GetBytes("other salt");
            Assert.NotEqual(expected.Take(8).ToArray(), d.GetBytes(8));
        }

        [Fact]
        public void Rfc2898_Blake_Keys_Are_Hashed_Only_When_They_Do_Not_Fit()
        {
            var s = Encoding.UTF8.GetBytes("saltsaltsaltsalt");
            // Python's hashlib.blake2b(key=...) with the same PBKDF2 loop; a 100-byte password is first hashed.
            using (var d = new DeriveBytesRfc2898(Enumerable.Repeat((byte)'p', 100).ToArray(), s, 3, HashAlgorithmNameX.Blake2b))
                Assert.Equal(Convert.FromHexString("d942faba6331ba7a2927294c731bbd57a12049032a60b2ad1b213d9c3c26826a03d033af8d601ef4813af713db915c183c29920cb9c932e85f29eaaf06f5525c0e4911e0b972b51288eb3ee14c10b460"), d.GetBytes(80));
            // An 8-byte password fits within a BLAKE2b key and is used as it is.
            using (var d = new DeriveBytesRfc2898(Encoding.UTF8.GetBytes("password"), s, 2, HashAlgorithmNameX.Blake2b))
                Assert.Equal(Convert.FromHexString("d47e8de230e39d09700eff543a10a0a75b9b066ba1b9d0ba76b01adc145e2ebf"), d.GetBytes(32));

            // A 32-byte key goes straight to BLAKE3 keyed mode. With one iteration, the first
            // block is the keyed hash of salt || INT(1).
            var key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            using (var keyed = Blake3.Hasher.NewKeyed(key))
            using (var d = new DeriveBytesRfc2898(key, s, 1, HashAlgorithmNameX.Blake3))
            {
                // 0, 0, 0, 1 is INT(1) in big-endian order.
                keyed.Update(s.Concat(new byte[] { 0, 0, 0, 1 }).ToArray());
                Assert.Equal(keyed.Finalize().AsSpan().ToArray(), d.GetBytes(32));
            }
            // A 2-byte password is hashed to 32 bytes first, so it must give the same stream as
            // passing that hash directly.
            using (var d = new DeriveBytesRfc2898(Encoding.UTF8.GetBytes("pw"), s, 1, HashAlgorithmNameX.Blake3))
            using (var e = new DeriveBytesRfc2898(Blake3.Hasher.Hash(Encoding.UTF8.GetBytes("pw")).AsSpan().ToArray(), s, 1, HashAlgorithmNameX.Blake3))
                Assert.Equal(e.GetBytes(40), d.GetBytes(40));
        }

        [Fact]
        public void Argon2id_Meets_RFC9106()
        {
            // The inputs are a 32-byte password, 16-byte salt, 8-byte secret and 12 bytes of
            // associated data, with a 32-byte tag, 4 lanes and 3 passes. The 32768 bytes of memory
            // become 32768 / 1024 = 32 KiB.
            byte[] tag = new Argon2IDKdf().Transform(Enumerable.Repeat((byte)1, 32).ToArray(), Enumerable.Repeat((byte)2, 16).ToArray(),
                Enumerable.Repeat((byte)3, 8).ToArray(), Enumerable.Repeat((byte)4, 12).ToArray(), 32, 4, 3, 32768);
            Assert.Equal(Convert.FromHexString("0d640df58d78766c08c037a34a8b53c9d01ef0452d75b65eb52520e96b01e659"), tag);
        }

        [Fact]
        public void Drive_Bytes_Rfc2898_V0_Cuts_Long_Passwords_To_36()
        {
            // 40 characters; V0 is expected to use only the first 36.
            var longer = "0123456789012345678901234567890123456789";
            IVKey key = DeriveBytesHelper.Drive_Bytes_Rfc2898_V0(Secure(longer), 0);
            var cut = Encoding.UTF8.GetBytes(longer.Substring(0, 36));
            // Reference: PBKDF2-SHA1 with 1000 iterations and the SHA-512 of the cut password as
            // salt, giving 32 bytes; the IV must be the first 16 of them.
            var expected = Framework(cut, SHA512.HashData(cut), 1000, HashAlgorithmName.SHA1, 32);
            Assert.Equal(expected, key.KEY.GetBytes());
            Assert.Equal(expected.Take(16).ToArray(), key.IV.GetBytes());
            // A password of exactly those 36 characters gives the same key, so nothing past 36
            // counts.
            Assert.Equal(expected, DeriveBytesHelper.Drive_Bytes_Rfc2898_V0(Secure(longer.Substring(0, 36)), 0).KEY.GetBytes());
        }

        [Fact]
        public void Drive_Bytes_V1_Caches_Only_The_Same_Parameters()
        {
            var salt = Encoding.UTF8.GetBytes("V1 salt of 16 by");
            IVKey k32 = DeriveBytesHelper.Drive_Bytes_Rfc2898_V1(Secure("cache"), salt, 10, HashAlgorithmNameX.SHA256, 32);
            var expected = Framework(Encoding.UTF8.GetBytes("cache"), salt, 10, HashAlgorithmName.SHA256, 32);
            // V1's key is expected to be the PBKDF2 output in reverse byte order.
            Array.Reverse(expected);
            Assert.Equal(expected, k32.KEY.GetBytes());
            // Equal password, salt, count, hash and length return the very same IVKey object.
            Assert.Same(k32, DeriveBytesHelper.Drive_Bytes_Rfc2898_V1(Secure("cache"), salt, 10, HashAlgorithmNameX.SHA256, 32));
            // A different length must not be served from the cache.
            Assert.Equal(64, DeriveBytesHelper.Drive_Bytes_Rfc2898_V1(Secure("cache"), salt, 10, HashAlgorithmNameX.SHA256, 64).KEY.LengthBytes);
            // A different iteration count must give a different key.
            Assert.NotEqual(k32.KEY.GetBytes(), DeriveBytesHelper.Drive_Bytes_Rfc2898_V1(Secure("cache"), salt, 11, HashAlgorithmNameX.SHA256, 32).KEY.GetBytes());

            IVKey a32 = DeriveBytesHelper.Drive_Bytes_Argon2id_V1(Secure("cache"), salt, 2, 32);
            // Without a further argument, the test expects hash length 32, parallelism 2, time
            // cost 2 and 8192 bytes of memory, with no secret or associated data.
            Assert.Equal(new Argon2IDKdf().Transform(Encoding.UTF8.GetBytes("cache"), salt, null, null, 32, 2, 2, 8192), a32.KEY.GetBytes());
            Assert.Same(a32, DeriveBytesHelper.Drive_Bytes_Argon2id_V1(Secure("cache"), salt, 2, 32));
            Assert.Equal(64, DeriveBytesHelper.Drive_Bytes_Argon2id_V1(Secure("cache"), salt, 2, 64).KEY.LengthBytes);
            // An extra 16384 argument changes the key, so it takes part in the cache lookup as
            // well.
            Assert.NotEqual(a32.KEY.GetBytes(), DeriveBytesHelper.Drive_Bytes_Argon2id_V1(Secure("cache"), salt, 2, 32, 16384).KEY.GetBytes());
        }
    }
}
