/*
 * Checks helper functions: MaskBytes undoes itself with the same arguments, FNV-1a matches the
 * reference, and the byte conversions and their bounds hold. It also covers array joining,
 * repeating XOR, chunk splitting, rotation, and wiping arrays in memory.
 */
using System.Linq;
using System.Security.CryptographyX.Hash.NonCryptographic;
using System.Security.CryptographyX.Random;
using System.Text;
using Xunit;

namespace System.Security.CryptographyX.Tests
{
    public class UtilsTests
    {
        [Theory]
        [InlineData(RandomSource.Xoshiro_256_StarStar)]
        [InlineData(RandomSource.CSPRNG)]
        public void MaskBytes_Unmasks_Back(RandomSource source)
        {
            byte[] data = Enumerable.Range(0, 203).Select(i => (byte)i).ToArray();
            byte[] pass = Encoding.UTF8.GetBytes("pw");
            byte[] salt = Encoding.UTF8.GetBytes("salt of sixteen!");
            byte[] masked = Utils.MaskBytes(data, 3, pass, salt, true, source);
            Assert.NotEqual(data, masked);
            Assert.Equal(data, Utils.MaskBytes(masked, 3, pass, salt, false, source));
            // Another value of the second argument must not unmask the data.
            Assert.NotEqual(data, Utils.MaskBytes(masked, 4, pass, salt, false, source));
        }

        [Fact]
        public void FNV1A_Meets_The_Reference()
        {
            Assert.Equal(0xe40c292cu, FNV1A.ComputeHash32(Encoding.ASCII.GetBytes("a")));
            Assert.Equal(0xaf63dc4c8601ec8cUL, FNV1A.ComputeHash64(Encoding.ASCII.GetBytes("a")));
        }

        [Fact]
        public void Byte_Helpers()
        {
            byte[] eight = Utils.UInt64ToBytes(0x0102030405060708UL);
            // Low byte first.
            Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, eight);
            Assert.Equal(0x0102030405060708UL, Utils.ToUInt64(eight));
            Assert.Equal(0x05060708u, Utils.ToUInt32(eight, 0));
            // An offset that leaves fewer bytes than needed throws: offset 1 leaves 7 of 8 bytes,
            // and offset 5 leaves 3 of 4.
            Assert.Throws<ArgumentOutOfRangeException>(() => Utils.ToUInt64(eight, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => Utils.ToUInt32(eight, 5));

            // Null and empty parts are skipped.
            Assert.Equal(new byte[] { 1, 2, 3 }, Utils.CombineByteArrays(new byte[] { 1 }, null, new byte[0], new byte[] { 2, 3 }));
            byte[] x = { 1, 2, 3, 4, 5 };
            Utils.XOR_With(x, new byte[] { 1, 2 });
            // The second array repeats along the first: 1^1=0, 2^2=0, 3^1=2, 4^2=6, 5^1=4.
            Assert.Equal(new byte[] { 0, 0, 2, 6, 4 }, x);
            // Expected chunk lengths are 4, 4 and 2, which is 10 of the 11 bytes.
            Assert.Equal(new[] { 4, 4, 2 }, Utils.SplitToChunks(new byte[11], 1, 10, 4).Select(c => c.Length));
            Assert.Equal(0x80UL, Utils.RotateLeft(1UL, 7));
            // The top bit wraps round to bit 0.
            Assert.Equal(1UL, Utils.RotateLeft(0x8000000000000000UL, 1));

            byte[] secret = { 9, 9 };
            byte[] kept = secret;
            // Clearing zeroes the array and nulls the reference, so other references to it see
            // zeros.
            Utils.ClearByteArrayFromMemory(ref secret, true);
            Assert.Null(secret);
            Assert.Equal(new byte[2], kept);
        }
    }
}
