/*
 * Produces random integers, doubles and byte arrays by reading successive bytes from one PBKDF2
 * stream built from a password, salt, hash algorithm and iteration count. Every value method pulls
 * fresh bytes from that shared seeder, so each call advances the same stream. A missing password
 * is replaced with 64 bytes from the system cryptographic generator, and a missing salt with 16
 * zero bytes. Doubles come from shifting a signed view of random bits and dividing by its span,
 * and ranged integers scale those doubles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.CryptographyX.Hash;
using System.Security.CryptographyX.KeyDerivation;
using System.Security.CryptographyX.Random.PRNG;
using System.Text;

namespace System.Security.CryptographyX.Random.PRNG
{   
    [System.Runtime.InteropServices.ComVisible(true)]
    public class CSPRNG: IRandom, IDisposable
    {

        // Typical tests of randomness look at:
        // High Entropy - Char distribution
        // High Entropy - Byte values distribution 
        // Low Auto Covariance
        // Low Serial Correlation
        // Period length 

        public CSPRNG()
            : this(null, null)
        {
        }

        public CSPRNG(byte[] password)
        : this(password, null)
        {
        }

        public CSPRNG(byte[] password, byte[] salt)
            : this(password, salt, HashAlgorithmNameX.SHA256)
        {
        }

        private byte[] password_ = null;
        private byte[] salt_ = null;
        private int iterationcount_ = 1;
        private HashAlgorithmNameX HashAlgorithmN_ = HashAlgorithmNameX.SHA256;
        private IRandom rnd_ = null;

        /// <summary>
        /// The password and salt arrays are kept by reference, not copied, so Dispose zeroes the
        /// caller's own arrays.
        /// </summary>
        public CSPRNG(byte[] password, byte[] salt, HashAlgorithmNameX HashAlgorithmN, uint iterationcount = 1, IRandom rnd = null)
        {
            password_ = password;
            salt_ = salt;
            iterationcount_ = (int)iterationcount;
            HashAlgorithmN_ = HashAlgorithmN;
            rnd_ = rnd;
            Initialize();
        }

        private DeriveBytesRfc2898 Seeder_Rfc2898;

        private void Initialize()
        {
            // Any earlier seeder is disposed before a new one is built.
            if (Seeder_Rfc2898 != null) Seeder_Rfc2898.Dispose();

            // Note: PBKDF2 default salt size (16)
            if (salt_ == null) salt_ = new byte[16];

            // Note: PBKDF2 default derived key bytes size (64)
            if (password_ == null) password_ = GetRandomBytes(64);

            Seeder_Rfc2898 = new DeriveBytesRfc2898(password_, salt_, iterationcount_, HashAlgorithmN_, rnd_);
        }

        public double Next_Double()
        {
            return Next_Double_large();
        }

        private double Next_Double_small()
        {
            ulong tmp = Next_Ulong();

            // The cast keeps the low 32 bits as a signed int. For example, tmp 5 stays 5, which
            // becomes 2147483651 / 4294967293, about 0.5, after scaling.
            int result = (int)tmp;

            // get sign 
            if (tmp > int.MaxValue) result = -result;
            // int.MaxValue alone would map to exactly 1, so it takes the next value down.
            if (result == int.MaxValue) result--;

            double dresult = result;

            // The shift and divide map int.MinValue to int.MaxValue - 1 onto a range about 0 to
            // below 1; for example 0 becomes about 0.5.
            dresult += ((double)int.MaxValue - 1);
            dresult /= ((double)int.MaxValue * 2 - 1);

            return dresult;
        }

        /// <summary>
        /// The 64 random bits are read as a signed long, raised by long.MaxValue and divided by
        /// ulong.MaxValue; tmp 0 gives about 9.22e18 / 1.84e19, roughly 0.5.
        /// </summary>
        private double Next_Double_large()
        {
            ulong tmp = Next_Ulong();
            long result = (long)tmp;

            double dresult = result;
            dresult += ((double)long.MaxValue);// half of max value
            dresult /= ((double)ulong.MaxValue);// max possible value 

            return dresult;
        }

        /// <summary>
        /// Scales Next_Double_small by maxValue and truncates: a double of 0.5 with maxValue 10
        /// gives 5, and maxValue 0 always gives 0.
        /// </summary>
        public virtual int Next_int(int maxValue)
        {
            if (maxValue < 0) throw new ArgumentOutOfRangeException("maxValue", "ArgumentOutOfRange_MustBePositive");
            return (int)(Next_Double_small() * maxValue);
        }

        public int Next_int(int minValue, int maxValue)
        {
            if (minValue > maxValue) throw new ArgumentOutOfRangeException("minValue", "Argument_MinMaxValue");
            // The difference is taken in long so a full range cannot overflow: int.MinValue to
            // int.MaxValue gives 4294967295, which exceeds int.MaxValue and uses the 64-bit
            // Next_Double path.
            long num = (long)maxValue - minValue;
            if (num <= int.MaxValue)
            {
                return (int)(Next_Double_small() * num) + minValue;
            }
            return (int)((long)(Next_Double() * num) + minValue);
        }

        public ulong Next_Ulong()
        {
            // Each call consumes 8 more stream bytes and assembles them little-endian, with byte 0
            // lowest.
            byte[] value = Seeder_Rfc2898.GetBytes(8);

            return (
                ((ulong)value[0]) |
                ((ulong)value[1] << 8) |
                ((ulong)value[2] << 16) |
                ((ulong)value[3] << 24) |
                ((ulong)value[4] << 32) |
                ((ulong)value[5] << 40) |
                ((ulong)value[6] << 48) |
                ((ulong)value[7] << 56)
                );
        }

        public override ulong NextULong()
        {
            return Next_Ulong();
        }

        public uint Next_Uint()
        {
            byte[] value = Seeder_Rfc2898.GetBytes(4);

            return (uint)(
                (value[0]) |
                (value[1] << 8) |
                (value[2] << 16) |
                (value[3] << 24)
                );
        }

        public ushort Next_Uint16()
        {
            byte[] value = Seeder_Rfc2898.GetBytes(2);

            return (ushort)(
                (value[0]) |
                (value[1] << 8)
                );
        }

        public uint Next_Byte()
        {
            byte[] value = Seeder_Rfc2898.GetBytes(1);

            return value[0];
        }

        public byte[] NextBytes(int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException("count", "ArgumentOutOfRange_MustBePositive");

            byte[] bytes = new byte[count];

            this.NextBytes(bytes);

            return bytes;
        }

        /// <summary>
        /// Builds a permutation of all 256 byte values. It draws 32 random bytes at a time and
        /// keeps each value the first time it appears, in draw order. The outer loop ends only once
        /// all 256 values are taken. After dx reaches 256 every later byte is already in the set,
        /// so the inner loop never writes past the table.
        /// </summary>
        public byte[] GetShuffledByteTable()
        {
            HashSet<byte> lookup_table = new HashSet<byte>();       

            byte[] shuffled = new byte[256];
            byte[] rndbuffer;
            int dx = 0;

            while (dx < 256)
            {
                rndbuffer = new byte[32];
                this.NextBytes(rndbuffer);

                for (int i = 0; i < rndbuffer.Length; i++)
                {
                    byte tmpb = rndbuffer[i];

                    if (!lookup_table.Contains(tmpb))
                    {
                        lookup_table.Add(tmpb);
                        shuffled[dx] = tmpb;
                        dx++;
                    }
                }
            }

            return shuffled;
        }

        private byte[] GetRandomBytes(int count)
        {
            // Uses the system cryptographic generator rather than the PBKDF2 stream, since this
            // supplies the default password that the stream is built from.
            if (count < 0) throw new ArgumentOutOfRangeException("count", "ArgumentOutOfRange_MustBePositive");

            byte[] salt = new byte[count];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }

            return salt;
        }

        public override void NextBytes(byte[] buffer_2_fill)
        {
            if (buffer_2_fill == null) throw new ArgumentNullException("buffer", "buffer is null");

            int index = 0;
            // loopbound is the length minus 7, so whole 8-byte chunks are written only while all 8
            // bytes fit. For a 10-byte buffer it is 3: one chunk fills bytes 0 to 7, and the loop
            // stops at index 8. Buffers shorter than 8 bytes skip the loop.
            int loopbound = buffer_2_fill.Length - sizeof(ulong) + 1;

            while (index < loopbound)
            {
                ulong tmp = Next_Ulong();
                buffer_2_fill[index] = (byte)tmp;
                buffer_2_fill[index + 1] = (byte)(tmp >> 8);
                buffer_2_fill[index + 2] = (byte)(tmp >> 16);
                buffer_2_fill[index + 3] = (byte)(tmp >> 24);
                buffer_2_fill[index + 4] = (byte)(tmp >> 32);
                buffer_2_fill[index + 5] = (byte)(tmp >> 40);
                buffer_2_fill[index + 6] = (byte)(tmp >> 48);
                buffer_2_fill[index + 7] = (byte)(tmp >> 56);
                index += 8;

            }
            // A tail of 1 to 7 bytes takes the low bytes of one more ulong, lowest first; in the
            // 10-byte case bytes 8 and 9 get its two lowest bytes.
            if (index < buffer_2_fill.Length)
            {
                ulong tmp = Next_Ulong();
                while (index < buffer_2_fill.Length)
                {
                    buffer_2_fill[index++] = (byte)tmp;
                    tmp >>= 8;
                }
            }
        }

        protected bool Disposed {get; private set;} // To detect redundant calls 
        ~CSPRNG()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);          // Suppress finalization 
        }

        /// <summary>
        /// Only the disposing path releases the seeder and wipes the password and salt; a finalizer
        /// call just sets Disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    if (Seeder_Rfc2898 != null)
                    {
                        Seeder_Rfc2898.Dispose();
                        Seeder_Rfc2898 = null;
                    }
                    // wipe key 
                    if (password_ != null && password_.Length > 0) Array.Clear(password_, 0, password_.Length);
                    password_ = null;

                    // wipe the salt 
                    if (salt_ != null && salt_.Length > 0) Array.Clear(salt_, 0, salt_.Length);
                    salt_ = null;
                }
            }
            Disposed = true;
        }
    }
}
