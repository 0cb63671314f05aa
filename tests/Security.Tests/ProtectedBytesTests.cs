/*
 * Checks ProtectedBytes in AES and unprotected modes. Bytes and UTF-8 strings come back unchanged,
 * equality follows the content, ToBackwardCompatible cuts strings to 36 characters, and a disposed
 * instance gives nothing back.
 */
using System.Linq;
using System.Security.CryptographyX.Memory;
using System.Text;
using Xunit;
using Mode = System.Security.CryptographyX.Memory.ProtectedBytes.MemoryProtectionMode;

namespace System.Security.CryptographyX.Tests
{
    public class ProtectedBytesTests
    {
        static ProtectedBytes FromString(string s, Mode mode = Mode.AES)
        {
            char[] chars = s.ToCharArray();
            return new ProtectedBytes(ref chars, false, mode);
        }

        [Theory]
        [InlineData(Mode.AES)]
        [InlineData(Mode.None)]
        public void Bytes_And_Chars_Are_Given_Back(Mode mode)
        {
            // Lengths from 0 to 100000 cover empty data and large buffers.
            foreach (int length in new[] { 0, 10, 512, 100000 })
            {
                byte[] data = Enumerable.Range(0, length).Select(i => (byte)i).ToArray();
                byte[] source = (byte[])data.Clone();
                // With true as the second argument, the source array is expected to be zeroed once
                // it is taken in.
                var p = new ProtectedBytes(ref source, true, mode, false);
                Assert.Equal(data, p.GetBytes());
                // Reading twice shows that reading neither uses up nor changes the stored data.
                Assert.Equal(data, p.GetBytes());
                // For byte input, LengthChar equals the byte count.
                Assert.Equal(length, p.LengthChar);
                Assert.All(source, b => Assert.Equal(0, b));
            }
            var text = FromString("héllo wörld", mode);
            Assert.True(text.IsStringData);
            Assert.Equal(11, text.LengthChar);
            // 11 characters but 13 UTF-8 bytes, since é and ö take two bytes each.
            Assert.Equal(13, text.LengthBytes);
            Assert.Equal(Encoding.UTF8.GetBytes("héllo wörld"), text.GetBytes());
            Assert.Equal("héllo wörld", text.ToString_Not_Recommended_And_Unsafe_if_not_a_string_bytes());
        }

        [Fact]
        public void Equality_Follows_The_Content()
        {
            // Equality ignores the protection mode.
            Assert.Equal(FromString("secret"), FromString("secret", Mode.None));
            Assert.NotEqual(FromString("secret"), FromString("Secret"));
            // Comparing with a plain string is false even when the text matches.
            Assert.False(FromString("secret").Equals("secret"));
        }

        [Fact]
        public void ToBackwardCompatible_Cuts_Strings_Over_36_Chars()
        {
            var shortOne = FromString(new string('a', 36));
            // At 36 characters or fewer, the same instance comes back.
            Assert.Same(shortOne, shortOne.ToBackwardCompatible());
            var cut = FromString(new string('a', 30) + "bcdefgHIJK", Mode.None).ToBackwardCompatible();
            Assert.Equal(new string('a', 30) + "bcdefg", cut.ToString_Not_Recommended_And_Unsafe_if_not_a_string_bytes());
            Assert.True(cut.IsStringData);
        }

        [Fact]
        public void Disposed_Instance_Gives_Nothing_Back()
        {
            var p = FromString("secret");
            p.Dispose();
            // After Dispose, ID is null, the string is empty and GetBytes throws.
            Assert.Null(p.ID);
            Assert.Equal("", p.ToString_Not_Recommended_And_Unsafe_if_not_a_string_bytes());
            Assert.ThrowsAny<Exception>(() => p.GetBytes());
        }
    }
}
