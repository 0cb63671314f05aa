using System;

namespace System.Security.CryptographyX.Ciphers.AESX
{
    /// <summary>
    /// A permutation of the 256 byte values and its inverse.
    /// </summary>
    internal class ByteMapTable
    {
        private byte[] Values = new byte[256];
        private byte[] Indexes = new byte[256];
        public ByteMapTable(byte[] ShuffledByteTable)
        {
            for (int i = 0; i < 256; i++)
            {
                Values[i] = ShuffledByteTable[i];
                Indexes[ShuffledByteTable[i]] = (byte)i;
            }
        }
        public byte ValueOf(byte b)
        {
            return Values[b];
        }
        /// <summary>
        /// The position that holds v, so IndexOf(ValueOf(b)) == b.
        /// </summary>
        public byte IndexOf(byte v)
        {
            return Indexes[v];
        }
    }
}
