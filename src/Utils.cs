/*
 * Provides byte-level helpers for a custom cipher library: keyed masking routines that combine a
 * seeded random stream with password-derived bytes, plus hashing, integer packing, chunking and
 * clearing utilities. NextBytes dispatches to table-based encrypt and decrypt loops. Each loop
 * draws one 64-bit value from RandomUtils.GetRadomSource per 8 output bytes and moves to the next
 * ByteMapTable every 256 bytes. MaskBytes derives a seed per block index through GetSEED, hashes
 * password and salt with SHA-512, and runs an XOR chain over eight slots that carry earlier
 * ciphertext bytes. Each encrypt and decrypt pair must be driven with the same seed, random
 * source, password bytes and tables, because both sides consume the random stream in the same
 * order and update their chain state from the ciphertext.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.CryptographyX.Ciphers.AESX;
using System.Security.CryptographyX.Hash;
using System.Security.CryptographyX.KeyDerivation;
using System.Security.CryptographyX.Random;

namespace System.Security.CryptographyX
{
    /// <summary>
    /// Declared static so that its this-parameter methods act as extension methods on arrays
    /// throughout the library.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Routes to one of four byte-transform loops by direction, and buffer_2_fill receives the
        /// output. Only the first min(output, salted password, data) bytes are written. Both
        /// directions need the same seed, source, salted password and table list for decryption to
        /// recover the data.
        /// </summary>
        internal static void NextBytes(ulong seed, ref byte[] buffer_2_fill, byte[] buffer_saltedPassword, byte[] buffer_Data, List<ByteMapTable> tables, bool IsEncrypting, RandomSource rnd_source)
        {
            // With EnCBC set to true, the chained variants below are the ones reached; the
            // unchained pair runs only if this flag is changed.
            bool EnCBC = true;

            if (EnCBC == false)
            {
                if (IsEncrypting)
                    NextBytes_Encrypt(seed, rnd_source, ref buffer_2_fill, buffer_saltedPassword, buffer_Data, tables);
                else
                    NextBytes_Decrypt(seed, rnd_source, ref buffer_2_fill, buffer_saltedPassword, buffer_Data, tables);
            }
            else
            {
                if (IsEncrypting)
                    NextBytes_Encrypt_CBC(seed, rnd_source, ref buffer_2_fill, buffer_saltedPassword, buffer_Data, tables);
                else
                    NextBytes_Decrypt_CBC(seed, rnd_source, ref buffer_2_fill, buffer_saltedPassword, buffer_Data, tables);
            }
        }
        /// <summary>
        /// Unchained encryption. Each output byte is a random-stream byte XOR the salted password
        /// byte at the same position XOR the current table's ValueOf of the data byte. One
        /// NextULong feeds 8 bytes, low byte first, so for minBufLen 20 the loop fills bytes 0–15
        /// from two values and a third value supplies bytes 16–19.
        /// </summary>
        static void NextBytes_Encrypt(ulong seed, RandomSource rsrc, ref byte[] buffer_data_encrypted, byte[] buffer_saltedPassword, byte[] buffer_Data, List<ByteMapTable> tables)
        {
            // The generator depends only on seed and rsrc, so the decrypt side rebuilds an
            // identical stream from the same pair.
            var random_var = RandomUtils.GetRadomSource(seed, rsrc);

            byte[] mixedBytes = buffer_Data;

            // Output is limited to the shortest of the three buffers; bytes of
            // buffer_data_encrypted beyond that length are left untouched.
            var minBufLen = Math.Min(buffer_data_encrypted.Length, Math.Min(buffer_saltedPassword.Length, mixedBytes.Length));

            var len = 0;
            var tblCounter = 0;
            var tbl_number = 0;
            // Reading tables[0] here means the list must hold at least one table even when nothing
            // is written.
            var tbl = tables[tbl_number];

            // The condition len < minBufLen - 7 holds only while at least 8 bytes remain, so the
            // unrolled body never indexes past minBufLen. When minBufLen is below 8 the bound is
            // zero or negative, and every byte goes through the tail loop.
            var loopbound = minBufLen - 7;
            while (len < loopbound)
            {

                var bytesOfRandomSource = random_var.NextULong();

                var index = len;
                // The table is re-read each round because tbl_number may have advanced at the end
                // of the previous round.
                tbl = tables[tbl_number];
                buffer_data_encrypted[index] = (byte)((byte)bytesOfRandomSource ^ buffer_saltedPassword[index] ^ tbl.ValueOf(mixedBytes[index]));
                index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 8) ^ buffer_saltedPassword[index] ^ tbl.ValueOf(mixedBytes[index]));
                index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 16) ^ buffer_saltedPassword[index] ^ tbl.ValueOf(mixedBytes[index]));
                index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 24) ^ buffer_saltedPassword[index] ^ tbl.ValueOf(mixedBytes[index]));
                index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 32) ^ buffer_saltedPassword[index] ^ tbl.ValueOf(mixedBytes[index]));
                index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 40) ^ buffer_saltedPassword[index] ^ tbl.ValueOf(mixedBytes[index]));
                index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 48) ^ buffer_saltedPassword[index] ^ tbl.ValueOf(mixedBytes[index]));
                index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 56) ^ buffer_saltedPassword[index] ^ tbl.ValueOf(mixedBytes[index]));
                len += 8;

                // 256 is a multiple of 8, so the counter reaches exactly 256 after 32 rounds, and
                // the next 256 bytes use the next table. Writing N bytes therefore needs
                // ceil(N/256) tables; for example, 600 bytes reads tables 0, 1 and 2.
                tblCounter += 8;
                if (tblCounter == 256)
                {
                    tblCounter = 0;
                    tbl_number++;
                }
            }

            //*** remaining bytes

            if (len < minBufLen)
            {
                // One fresh random value covers the at most 7 remaining bytes. Shifting it right
                // by 8 after each byte gives the same low-byte-first order as the unrolled loop.
                var bytesOfRandomSource = random_var.NextULong();
                while (len < minBufLen)
                {
                    tbl = tables[tbl_number];
                    buffer_data_encrypted[len] = (byte)((byte)bytesOfRandomSource ^ buffer_saltedPassword[len] ^ tbl.ValueOf(mixedBytes[len]));

                    bytesOfRandomSource >>= 8;
                    len++;
                    tblCounter++;
                    // The tail continues the same 256-byte table schedule, counting from where the
                    // main loop stopped.
                    if (tblCounter == 256)
                    {
                        tblCounter = 0;
                        tbl_number++;
                    }
                }
            }
        }

        /// <summary>
        /// Inverse of NextBytes_Encrypt. It regenerates the same random stream and table schedule,
        /// XORs away the random and salted password bytes, then maps the result back through
        /// IndexOf. The original data byte is recovered only where IndexOf undoes ValueOf for the
        /// table in use.
        /// </summary>
        static void NextBytes_Decrypt(ulong seed, RandomSource rsrc, ref byte[] buffer_data_decrypted, byte[] buffer_saltedPassword, byte[] buffer_data_encrypted, List<ByteMapTable> tables)
        {
            var random_var = RandomUtils.GetRadomSource(seed, rsrc);

            var minBufLen = Math.Min(buffer_data_decrypted.Length, Math.Min(buffer_saltedPassword.Length, buffer_data_encrypted.Length));

            var len = 0;
            var tblCounter = 0;
            var tbl_number = 0;
            var tbl = tables[tbl_number];

            var loopbound = minBufLen - 7;
            while (len < loopbound)
            {

                // Drawing values in the same order and count as the encryption side keeps each
                // byte aligned with the random byte that masked it.
                var bytesOfRandomSource = random_var.NextULong();

                var index = len;
                tbl = tables[tbl_number];
                // IndexOf comes last here because encryption applied the table mapping first,
                // before the XORs.
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)bytesOfRandomSource ^ buffer_saltedPassword[index] ^ buffer_data_encrypted[index]));
                index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 8) ^ buffer_saltedPassword[index] ^ buffer_data_encrypted[index]));
                index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 16) ^ buffer_saltedPassword[index] ^ buffer_data_encrypted[index]));
                index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 24) ^ buffer_saltedPassword[index] ^ buffer_data_encrypted[index]));
                index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 32) ^ buffer_saltedPassword[index] ^ buffer_data_encrypted[index]));
                index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 40) ^ buffer_saltedPassword[index] ^ buffer_data_encrypted[index]));
                index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 48) ^ buffer_saltedPassword[index] ^ buffer_data_encrypted[index]));
                index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 56) ^ buffer_saltedPassword[index] ^ buffer_data_encrypted[index]));
                len += 8;

                tblCounter += 8;
                if (tblCounter == 256)
                {
                    tblCounter = 0;
                    tbl_number++;
                }
            }

            //*** remaining bytes

            if (len < minBufLen)
            {
                var bytesOfRandomSource = random_var.NextULong();
                while (len < minBufLen)
                {
                    tbl = tables[tbl_number];
                    buffer_data_decrypted[len] = tbl.IndexOf((byte)((byte)bytesOfRandomSource ^ buffer_saltedPassword[len] ^ buffer_data_encrypted[len]));

                    bytesOfRandomSource >>= 8;
                    len++;
                    tblCounter++;
                    if (tblCounter == 256)
                    {
                        tblCounter = 0;
                        tbl_number++;
                    }
                }
            }
        }

        /// <summary>
        /// Chained encryption, like NextBytes_Encrypt except that each byte is also XORed with one
        /// of eight chain slots. After the byte is written, that slot is replaced by the table's
        /// ValueOf of the new ciphertext byte. Slot k links byte positions k, k+8, k+16 and so on,
        /// so each ciphertext byte depends on every earlier data byte in its slot.
        /// </summary>
        static void NextBytes_Encrypt_CBC(ulong seed, RandomSource rsrc, ref byte[] buffer_data_encrypted, byte[] buffer_saltedPassword, byte[] buffer_Data, List<ByteMapTable> tables)
        {
            var random_var = RandomUtils.GetRadomSource(seed, rsrc);

            byte[] mixedBytes = buffer_Data;

            var minBufLen = Math.Min(buffer_data_encrypted.Length, Math.Min(buffer_saltedPassword.Length, mixedBytes.Length));

            var len = 0;
            var tblCounter = 0;
            var tbl_number = 0;
            var tbl = tables[tbl_number];

            // counter picks the chain slot for the current byte and cycles from 0 to 7 within each
            // 8-byte round.
            var counter = 0;
            var arrLast8 = new byte[8]; // *** small 8 bytes blocks of last encrypted results
            // The eight slots start from the first table's mapping of the first 8 salted password
            // bytes, so buffer_saltedPassword needs at least 8 bytes even when the data is
            // shorter.
            for (int i = 0; i < 8; i++)
                arrLast8[i] = tbl.ValueOf(buffer_saltedPassword[i]);

            var loopbound = minBufLen - 7;
            while (len < loopbound)
            {
                var bytesOfRandomSource = random_var.NextULong();

                var index = len;
                tbl = tables[tbl_number];
                buffer_data_encrypted[index] = (byte)((byte)bytesOfRandomSource ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ tbl.ValueOf(mixedBytes[index]));
                // The slot is updated from the ciphertext byte, not the data byte. The decryption
                // side can rebuild that value from what it reads, which keeps both chains in step.
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 8) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ tbl.ValueOf(mixedBytes[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 16) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ tbl.ValueOf(mixedBytes[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 24) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ tbl.ValueOf(mixedBytes[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 32) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ tbl.ValueOf(mixedBytes[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 40) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ tbl.ValueOf(mixedBytes[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 48) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ tbl.ValueOf(mixedBytes[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 56) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ tbl.ValueOf(mixedBytes[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter = 0; //*** MUST BE RESET HERE 
                len += 8;

                tblCounter += 8;
                if (tblCounter == 256)
                {
                    tblCounter = 0;
                    tbl_number++;
                }
            }

            //*** remaining bytes
            if (len < minBufLen)
            {
                // Tail bytes read their slots but never write them back. At most 7 bytes remain
                // after a reset, so counter stays within 0 to 6.
                var bytesOfRandomSource = random_var.NextULong();
                while (len < minBufLen)
                {
                    tbl = tables[tbl_number];
                    buffer_data_encrypted[len] = (byte)((byte)bytesOfRandomSource ^ buffer_saltedPassword[len] ^ arrLast8[counter] ^ tbl.ValueOf(mixedBytes[len]));
                    counter++;
                    bytesOfRandomSource >>= 8;
                    len++;
                    tblCounter++;
                    if (tblCounter == 256)
                    {
                        tblCounter = 0;
                        tbl_number++;
                    }
                }
            }
        }

        /// <summary>
        /// Inverse of NextBytes_Encrypt_CBC. It XORs out the random byte, the salted password byte
        /// and the chain slot, then maps the result through IndexOf. Each slot is then set to
        /// ValueOf of the ciphertext byte just read, which is the same value the encryption side
        /// stored.
        /// </summary>
        static void NextBytes_Decrypt_CBC(ulong seed, RandomSource rsrc, ref byte[] buffer_data_decrypted, byte[] buffer_saltedPassword, byte[] buffer_data_encrypted, List<ByteMapTable> tables)
        {
            var random_var = RandomUtils.GetRadomSource(seed, rsrc);
            var minBufLen = Math.Min(buffer_data_decrypted.Length, Math.Min(buffer_saltedPassword.Length, buffer_data_encrypted.Length));

            var len = 0;
            var tblCounter = 0;
            var tbl_number = 0;
            var tbl = tables[tbl_number];

            var counter = 0;
            var arrLast8 = new byte[8]; // *** small 8 bytes blocks of last encrypted results
            // Uses the same initial slots as the encryptor, computed from the first table and the
            // salted password.
            for (int i = 0; i < 8; i++)
                arrLast8[i] = tbl.ValueOf(buffer_saltedPassword[i]);

            var loopbound = minBufLen - 7;
            while (len < loopbound)
            {
                var bytesOfRandomSource = random_var.NextULong();

                var index = len;
                tbl = tables[tbl_number];
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)bytesOfRandomSource ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ buffer_data_encrypted[index]));
                // Updating from buffer_data_encrypted rather than from the decrypted output makes
                // the slot equal to the one the encryptor wrote at this position.
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 8) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ buffer_data_encrypted[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 16) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ buffer_data_encrypted[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 24) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ buffer_data_encrypted[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 32) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ buffer_data_encrypted[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 40) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ buffer_data_encrypted[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 48) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ buffer_data_encrypted[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter++; index++;
                buffer_data_decrypted[index] = tbl.IndexOf((byte)((byte)(bytesOfRandomSource >> 56) ^ buffer_saltedPassword[index] ^ arrLast8[counter] ^ buffer_data_encrypted[index]));
                arrLast8[counter] = tbl.ValueOf(buffer_data_encrypted[index]); counter = 0; //*** MUST BE RESET HERE 
                len += 8;

                tblCounter += 8;
                if (tblCounter == 256)
                {
                    tblCounter = 0;
                    tbl_number++;
                }
            }

            //*** remaining bytes
            if (len < minBufLen)
            {
                // As on the encryption side, the tail uses one fresh random value and reads the
                // slots without updating them for the last bytes, up to 7.
                var bytesOfRandomSource = random_var.NextULong();
                while (len < minBufLen)
                {
                    tbl = tables[tbl_number];
                    buffer_data_decrypted[len] = tbl.IndexOf((byte)((byte)bytesOfRandomSource ^ buffer_saltedPassword[len] ^ arrLast8[counter] ^ buffer_data_encrypted[len]));
                    counter++;
                    bytesOfRandomSource >>= 8;
                    len++;
                    tblCounter++;
                    if (tblCounter == 256)
                    {
                        tblCounter = 0;
                        tbl_number++;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a RandomSource value to a seeded generator. Any value other than the three checked
        /// ones falls through to Xoshiro256StarStar.
        /// </summary>
        public static IRandom GetRandom(ulong seed, RandomSource Random_Source)
        {
            // A CSPRNG cannot be built from a seed alone, so this path throws
            // NotSupportedException.
            if (Random_Source == RandomSource.CSPRNG)
                throw new NotSupportedException("RandomSource.CSPRNG requires additional parameter like pass, salt");

            if (Random_Source == RandomSource.Mersenne_Twister_19937)
                return new MT19937(seed);

            else if (Random_Source == RandomSource.Xoroshiro_1024_starstar)
                return new Xoroshiro1024starstar(seed);

            return new Xoshiro256StarStar(seed);
        }

        /// <summary>
        /// Extension that zeroes every element of the array in place; the array object itself stays
        /// referenced by the caller. Null or empty arrays are skipped, so a null argument raises no
        /// exception.
        /// </summary>
        public static void Dispose<T>(this T[] arr)
        {
            if (arr != null && arr.Length > 0)
                Array.Clear(arr, 0, arr.Length);
        }

        /// <summary>
        /// Zeroes the caller's array, then replaces the caller's reference through ref. With
        /// SetToNull the reference becomes null; otherwise it becomes a fresh zeroed array of the
        /// original length. A 16-byte array ends as a new 16-byte zero array, an empty array is
        /// replaced by a new empty one, and null stays null when SetToNull is false. Any exception
        /// in the clearing step is swallowed, and the finally block still runs.
        /// </summary>
        public static void ClearByteArrayFromMemory(ref byte[] b, bool SetToNull)
        {
            int len = 0;
            try
            {
                if (b != null && b.Length > 0)
                {
                    len = b.Length;
                    Array.Clear(b, 0, b.Length);
                    b = new byte[len];
                }
            }
            catch (Exception) { }
            finally
            {
                if (SetToNull) b = null;
                else
                    if (b != null)
                    b = new byte[len];
            }
        }

        /// <summary>
        /// Applies the same clearing and reference replacement as the byte overload, for a char
        /// array.
        /// </summary>
        public static void ClearByteArrayFromMemory(ref char[] b, bool SetToNull)
        {
            int len = 0;
            try
            {
                if (b != null && b.Length > 0)
                {
                    len = b.Length;
                    Array.Clear(b, 0, b.Length);
                    b = new char[len];
                }
            }
            catch (Exception) { }
            finally
            {
                if (SetToNull) b = null;
                else
                    if (b != null)
                    b = new char[len];
            }
        }

        /// <summary>
        /// Concatenates the arguments in order, skipping null and empty entries; for example,
        /// ({1,2}, null, {3}) gives {1,2,3}.
        /// </summary>
        public static byte[] CombineByteArrays(params byte[][] arrays)
        {
            int len = 0;
            foreach (byte[] arr in arrays)
                if (arr != null && arr.Length > 0)
                    len += arr.Length;

            // When every entry was skipped, the result is a new zero-length array, not null.
            if (len <= 0)
                return new byte[0];

            byte[] b = new byte[len];
            var n = 0;

            foreach (byte[] arr in arrays)
            {
                if (arr != null && arr.Length > 0)
                {
                    Buffer.BlockCopy(arr, 0, b, n, arr.Length);
                    n += arr.Length;
                }
            }

            return b;
        }

        /// <summary>
        /// Lazily yields copies of Data[offset .. offset+count) in pieces of PartSize bytes, with a
        /// shorter last piece for any remainder: count 10 and PartSize 4 gives pieces of 4, 4 and
        /// 2. Because this is an iterator, problems such as PartSize 0 or a range beyond Data
        /// surface only when the sequence is enumerated, not at the call.
        /// </summary>
        public static IEnumerable<byte[]> SplitToChunks(byte[] Data, int offset, int count, int PartSize)
        {
            int parts = count / PartSize;

            int i = offset;
            for (int j = 0; j < parts; j++)
            {
                byte[] n = new byte[PartSize];
                Buffer.BlockCopy(Data, i, n, 0, n.Length);
                i += PartSize;
                yield return n;
            }

            var remains = count % PartSize;
            if (remains > 0)
            {
                byte[] n = new byte[remains];
                Buffer.BlockCopy(Data, i, n, 0, n.Length);
                yield return n;
            }
        }

        /// <summary>
        /// Splits the same way as SplitToChunks, but wraps each copy in a Block built with
        /// BlockStartIndex + j and the local position j. With BlockStartIndex 100, count 10 and
        /// PartSize 4, the blocks get (100, 0), (101, 1) and (102, 2).
        /// </summary>
        internal static IEnumerable<Block> CreateBlocksFromBytes(byte[] Data, int offset, int count, int PartSize, long BlockStartIndex)
        {
            int parts = count / PartSize;

            int i = offset;
            for (int j = 0; j < parts; j++)
            {
                byte[] n = new byte[PartSize];
                Buffer.BlockCopy(Data, i, n, 0, n.Length);
                i += PartSize;
                yield return new Block(n, BlockStartIndex + j, j);
            }

            var remains = count % PartSize;
            if (remains > 0)
            {
                byte[] n = new byte[remains];
                Buffer.BlockCopy(Data, i, n, 0, n.Length);
                // The remainder block continues the numbering at position parts.
                yield return new Block(n, BlockStartIndex + parts, parts);
            }
        }

        /// <summary>
        /// XORs b1 in place with b2 repeated as needed: for a 5-byte b1 and a 2-byte b2, the b2
        /// indexes run 0, 1, 0, 1, 0. b1 sets the length, and b2 must be non-empty whenever b1 is.
        /// </summary>
        public static void XOR_With(this byte[] b1, byte[] b2)
        {
            var index2 = 0;
            for (int i = 0; i < b1.Length; i++)
            {
                b1[i] = (byte)(b1[i] ^ b2[index2]);
                index2++;
                if (index2 >= b2.Length)
                    index2 = 0;
            }
        }

        /// <summary>
        /// Reverses the whole array in place by delegating to the ranged overload.
        /// </summary>
        public static void Reverse<T>(this T[] arr)
        {
            Reverse(arr, 0, arr.Length);
        }

        /// <summary>
        /// Swaps pairs from both ends of arr[index .. index+length) toward the middle. For an odd
        /// length the middle element stays put, and a length of 0 or 1 changes nothing.
        /// </summary>
        public static void Reverse<T>(this T[] arr, int index, int length)
        {
            int i = index;
            int j = (index + length - 1);
            while (i < j)
            {
                T s = arr[i];
                arr[i] = arr[j];
                arr[j] = s;
                i++; j--;
            }
        }

        /// <summary>
        /// Byte-specific copy of the generic ranged reverse. C# overload resolution prefers this
        /// non-generic version when it is called on a byte[] with index and length.
        /// </summary>
        public static void Reverse(this byte[] arr, int index, int length)
        {
            int i = index;
            int j = (index + length - 1);
            while (i < j)
            {
                byte s = arr[i];
                arr[i] = arr[j];
                arr[j] = s;
                i++; j--;
            }
        }

        /// <summary>
        /// Returns the 64-byte SHA-512 digest of pass followed by salt, the same digest that
        /// MaskBytes computes from pass and SALT.
        /// </summary>
        public static byte[] GenerateSaltedHashSHA512(byte[] pass, byte[] salt)
        {
            var buff = new byte[pass.Length + salt.Length];
            Buffer.BlockCopy(pass, 0, buff, 0, pass.Length);
            Buffer.BlockCopy(salt, 0, buff, pass.Length, salt.Length);

            return GetSHA512(buff);
        }

        /// <summary>
        /// Fills a new array of count bytes from RNGCryptoServiceProvider. A count of 0 gives an
        /// empty array, and a negative count throws when the array is allocated.
        /// </summary>
        public static byte[] GetRandomBytes(int count)
        {
            var arr = new byte[count];
            using (RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(arr);
            }
            return arr;
        }

        /// <summary>
        /// Returns a new 64-byte digest; the hash object is disposed after each call.
        /// </summary>
        public static byte[] GetSHA512(byte[] b)
        {
            using (SHA512 sha = new SHA512Managed())
            {
                return sha.ComputeHash(b);
            }
        }

        /// <summary>
        /// Returns a new 32-byte digest; the hash object is disposed after each call.
        /// </summary>
        public static byte[] GetSHA256(byte[] b)
        {
            using (SHA256 sha = new SHA256Managed())
            {
                return sha.ComputeHash(b);
            }
        }

        /// <summary>
        /// Returns a new 20-byte digest; the hash object is disposed after each call.
        /// </summary>
        public static byte[] GetSHA1(byte[] b)
        {
            using (SHA1 sha = new SHA1Managed())
            {
                return sha.ComputeHash(b);
            }
        }

        /// <summary>
        /// Formats the bytes from offset to the end, separated by single spaces, as two-digit
        /// uppercase hex ("0A FF") or as decimal ("10 255"). The trailing space is trimmed, and an
        /// offset at or past the end gives an empty string. Because byte[] already has an instance
        /// ToString(), a call with no arguments never reaches this extension; at least one argument
        /// must be passed.
        /// </summary>
        public static string ToString(this byte[] data, bool AsHex = true, int offset = 0)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = offset; i < data.Length; i++)
            {
                var b = data[i];
                if (AsHex)
                    sb.Append(b.ToString("X2")).Append(" ");
                else
                    sb.Append(b.ToString()).Append(" ");
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Reads 4 bytes little-endian, the lowest address as the lowest byte:
        /// {0x78,0x56,0x34,0x12} gives 0x12345678. The check rejects any offset that leaves fewer
        /// than 4 bytes.
        /// </summary>
        public static uint ToUInt32(this byte[] b, int offset)
        {
            if (offset < 0 || offset + 3 >= b.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));

            return (uint)b[offset] | (((uint)b[offset + 1]) << 8) | (((uint)b[offset + 2]) << 16) | (((uint)b[offset + 3]) << 24);
        }

        /// <summary>
        /// Little-endian 2-byte read: {0x34,0x12} gives 0x1234.
        /// </summary>
        public static ushort ToUInt16(this byte[] b, int offset = 0)
        {
            if (b == null)
                throw new ArgumentNullException(nameof(b));

            if (offset < 0 || offset + 1 >= b.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));

            return (ushort)(b[offset] | (b[1 + offset] << 8));
        }

        /// <summary>
        /// Little-endian 8-byte read at offset. GetSEED uses it to turn the 8-byte key prefix and
        /// the derived bytes into integers.
        /// </summary>
        public static ulong ToUInt64(this byte[] b, int offset = 0)
        {
            if (b == null)
            {
                throw new ArgumentNullException(nameof(b));
            }
            if (offset < 0 || offset + 7 >= b.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));

            return (ulong)b[offset] | ((ulong)b[offset + 1] << 8) | ((ulong)b[offset + 2] << 16) | ((ulong)b[offset + 3] << 24)
                | ((ulong)b[offset + 4] << 32) | ((ulong)b[offset + 5] << 40) | ((ulong)b[offset + 6] << 48) | ((ulong)b[offset + 7] << 56);
        }

        /// <summary>
        /// Writes val low byte first, matching ToUInt16: 0x1234 becomes {0x34,0x12}.
        /// </summary>
        public static byte[] UInt16ToBytes(ushort val)
        {
            byte[] b = new byte[2];
            b[0] = (byte)val;
            b[1] = (byte)(val >> 8);
            return b;
        }

        /// <summary>
        /// Little-endian encoding into a new 4-byte array, the inverse of ToUInt32.
        /// </summary>
        public static byte[] UInt32ToBytes(uint val)
        {
            byte[] b = new byte[4];
            b[0] = (byte)val;
            b[1] = (byte)(val >> 8);
            b[2] = (byte)(val >> 16);
            b[3] = (byte)(val >> 24);

            return b;
        }

        /// <summary>
        /// Writes the same 4 little-endian bytes into b at offset and leaves the other bytes
        /// untouched. The range check requires 4 bytes at offset.
        /// </summary>
        public static void UInt32ToBytes(uint val, byte[] b, int offset)
        {
            if (b == null)
            {
                throw new ArgumentNullException(nameof(b));
            }
            if (offset < 0 || offset + 3 >= b.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));

            b[offset] = (byte)val;
            b[1 + offset] = (byte)(val >> 8);
            b[2 + offset] = (byte)(val >> 16);
            b[3 + offset] = (byte)(val >> 24);
        }

        /// <summary>
        /// Little-endian 8-byte encoding, the inverse of ToUInt64. GetSEED appends the seed to the
        /// salt in this form.
        /// </summary>
        public static byte[] UInt64ToBytes(ulong val)
        {
            byte[] b = new byte[8];
            b[0] = (byte)val;
            b[1] = (byte)(val >> 8);
            b[2] = (byte)(val >> 16);
            b[3] = (byte)(val >> 24);
            b[4] = (byte)(val >> 32);
            b[5] = (byte)(val >> 40);
            b[6] = (byte)(val >> 48);
            b[7] = (byte)(val >> 56);

            return b;
        }

        /// <summary>
        /// Writes into the existing array. The ref parameter is never reassigned, so the caller's
        /// reference is unchanged.
        /// </summary>
        public static void UInt64ToBytes(ulong val, ref byte[] b, int offset)
        {
            if (b == null)
            {
                throw new ArgumentNullException(nameof(b));
            }
            if (offset < 0 || offset + 7 >= b.Length)
                throw new ArgumentOutOfRangeException(nameof(offset));

            b[offset] = (byte)val;
            b[1 + offset] = (byte)(val >> 8);
            b[2 + offset] = (byte)(val >> 16);
            b[3 + offset] = (byte)(val >> 24);
            b[4 + offset] = (byte)(val >> 32);
            b[5 + offset] = (byte)(val >> 40);
            b[6 + offset] = (byte)(val >> 48);
            b[7 + offset] = (byte)(val >> 56);
        }
        /// <summary>
        /// Rotates left by nBits within 32 bits; for example, 0x80000001 by 1 gives 0x00000003. C#
        /// masks 32-bit shift counts to 5 bits, so nBits 0 returns u unchanged and larger counts
        /// act modulo 32.
        /// </summary>
        public static uint RotateLeft(uint u, int nBits)
        {
            return ((u << nBits) | (u >> (32 - nBits)));
        }
        /// <summary>
        /// 64-bit form; shift counts are masked to 6 bits, so the same behaviour holds modulo 64.
        /// </summary>
        public static ulong RotateLeft(ulong u, int nBits)
        {
            return ((u << nBits) | (u >> (64 - nBits)));
        }
        /// <summary>
        /// Rotates right within 32 bits: 0x00000003 by 1 gives 0x80000001.
        /// </summary>
        public static uint RotateRight(uint u, int nBits)
        {
            return ((u >> nBits) | (u << (32 - nBits)));
        }
        /// <summary>
        /// 64-bit right rotation, with shift counts acting modulo 64.
        /// </summary>
        public static ulong RotateRight(ulong u, int nBits)
        {
            return ((u >> nBits) | (u << (64 - nBits)));
        }
        /// <summary>
        /// Compares element by element and returns false at the first differing byte. It also
        /// returns false if either argument is null, including when both are.
        /// </summary>
        public static bool ArraysEqual(byte[] x, byte[] y)
        {
            if (x == null || y == null) return false;
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++)
                if (x[i] != y[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Adds a fixed increment to the caller's state through ref and returns a mixed copy of the
        /// new state. Repeated calls on the same variable produce a sequence, and the same starting
        /// state reproduces it.
        /// </summary>
        public static ulong Splitmix64(ref ulong x) /* The state can be seeded with any (upper) value */
        {
            ulong z = (x += 0x9e3779b97f4a7c15);
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9;
            z = (z ^ (z >> 27)) * 0x94d049bb133111eb;

            return z ^ (z >> 31);
        }

        /// <summary>
        /// Masks or unmasks one block. The seed depends on blockindex, pass and SALT, and the
        /// SHA-512 of pass followed by SALT supplies both a repeating 64-byte key stream and the
        /// starting chain values. The result is a new array the length of b, and b itself is not
        /// modified. Decryption recovers the input only when the same block index, pass, SALT and
        /// random source are used.
        /// </summary>
        public static byte[] MaskBytes(byte[] b, long blockindex, byte[] pass, byte[] SALT, bool IsEncrypting, RandomSource rnd_source)
        {
            var seed = GetSEED(blockindex, pass, SALT);

            var b_2_filling = new byte[b.Length];

            var passSALT = CombineByteArrays(pass, SALT);

            var hashSHA512 = GetSHA512(passSALT);

            if (IsEncrypting)
                MaskBytes_Encrypt(seed, rnd_source, ref b_2_filling, b, hashSHA512);
            else
                MaskBytes_Decrypt(seed, rnd_source, ref b_2_filling, b, hashSHA512);

            // Zeroes the intermediate concatenation and digest through the Dispose extension once
            // the output has been produced.
            passSALT.Dispose();
            hashSHA512.Dispose();

            return b_2_filling;
        }

        /// <summary>
        /// Chained XOR mask. Each output byte is a random byte XOR the data byte XOR the hash byte
        /// at lastHashIndex XOR chain slot k, and slot k then holds that output byte. Every step is
        /// an XOR, so MaskBytes_Decrypt undoes it by applying the same terms in the same order.
        /// </summary>
        static void MaskBytes_Encrypt(ulong seed, RandomSource rsrc, ref byte[] buffer_data_encrypted, byte[] buffer_Data, byte[] sha512)
        {
            var random_var = RandomUtils.GetRadomSource(seed, rsrc);

            byte[] mixedBytes = buffer_Data;

            // Only the two data buffers limit the length here, since the hash position and chain
            // slots wrap independently.
            var minBufLen = Math.Min(buffer_data_encrypted.Length, mixedBytes.Length);

            var len = 0;

            var prevCypher = new byte[8];
            // The eight chain slots start from the digest's last eight bytes in reverse order:
            // slot 0 gets byte 63 and slot 7 gets byte 56.
            for (int i = 0; i < 8; i++)
                prevCypher[i] = sha512[sha512.Length - 1 - i];

            // Here tblCounter only selects the chain slot (0 to 7); no ByteMapTable is involved.
            var tblCounter = 0;
            var lastHashIndex = 0;

            var loopbound = minBufLen - 7;
            while (len < loopbound)
            {

                var bytesOfRandomSource = random_var.NextULong();

                var index = len;

                buffer_data_encrypted[index] = (byte)((byte)bytesOfRandomSource ^ mixedBytes[index] ^ sha512[lastHashIndex] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 8) ^ mixedBytes[index] ^ sha512[lastHashIndex + 1] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 16) ^ mixedBytes[index] ^ sha512[lastHashIndex + 2] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 24) ^ mixedBytes[index] ^ sha512[lastHashIndex + 3] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 32) ^ mixedBytes[index] ^ sha512[lastHashIndex + 4] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 40) ^ mixedBytes[index] ^ sha512[lastHashIndex + 5] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 48) ^ mixedBytes[index] ^ sha512[lastHashIndex + 6] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_encrypted[index] = (byte)((byte)(bytesOfRandomSource >> 56) ^ mixedBytes[index] ^ sha512[lastHashIndex + 7] ^ prevCypher[tblCounter]);
                tblCounter = 0;

                len += 8;
                // Advances through the 64-byte digest 8 bytes per round and wraps to 0 after 8
                // rounds, so data byte 64 reuses hash byte 0.
                lastHashIndex += 8;
                if (lastHashIndex >= sha512.Length)
                    lastHashIndex = 0;
            }

            //*** remaining bytes
            if (len < minBufLen)
            {
                // The tail bytes, up to 7, take their random bytes from one fresh value, low byte
                // first. They continue the hash position and read the chain slots without updating
                // them.
                var bytesOfRandomSource = random_var.NextULong();
                while (len < minBufLen)
                {
                    buffer_data_encrypted[len] = (byte)((byte)bytesOfRandomSource ^ mixedBytes[len] ^ sha512[lastHashIndex] ^ prevCypher[tblCounter]);

                    bytesOfRandomSource >>= 8;
                    tblCounter++;
                    len++;
                    lastHashIndex++;
                    if (lastHashIndex >= sha512.Length)
                        lastHashIndex = 0;
                }
            }
        }

        /// <summary>
        /// Reverse of MaskBytes_Encrypt: the same four XOR terms are applied to the ciphertext
        /// byte, and the chain slot is then set to the ciphertext byte read.
        /// </summary>
        static void MaskBytes_Decrypt(ulong seed, RandomSource rsrc, ref byte[] buffer_data_decrypted, byte[] buffer_data_encrypted, byte[] sha512)
        {
            var random_var = RandomUtils.GetRadomSource(seed, rsrc);

            var minBufLen = Math.Min(buffer_data_decrypted.Length, buffer_data_encrypted.Length);

            var len = 0;

            var prevCypher = new byte[8];
            for (int i = 0; i < 8; i++)
                prevCypher[i] = sha512[sha512.Length - 1 - i];

            var tblCounter = 0;
            var lastHashIndex = 0;

            var loopbound = minBufLen - 7;
            while (len < loopbound)
            {
                var bytesOfRandomSource = random_var.NextULong();

                var index = len;

                buffer_data_decrypted[index] = (byte)((byte)bytesOfRandomSource ^ buffer_data_encrypted[index] ^ sha512[lastHashIndex] ^ prevCypher[tblCounter]);
                // Storing the input ciphertext byte, not the recovered byte, keeps this chain
                // identical to the encryptor's.
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_decrypted[index] = (byte)((byte)(bytesOfRandomSource >> 8) ^ buffer_data_encrypted[index] ^ sha512[lastHashIndex + 1] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_decrypted[index] = (byte)((byte)(bytesOfRandomSource >> 16) ^ buffer_data_encrypted[index] ^ sha512[lastHashIndex + 2] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_decrypted[index] = (byte)((byte)(bytesOfRandomSource >> 24) ^ buffer_data_encrypted[index] ^ sha512[lastHashIndex + 3] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_decrypted[index] = (byte)((byte)(bytesOfRandomSource >> 32) ^ buffer_data_encrypted[index] ^ sha512[lastHashIndex + 4] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_decrypted[index] = (byte)((byte)(bytesOfRandomSource >> 40) ^ buffer_data_encrypted[index] ^ sha512[lastHashIndex + 5] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_decrypted[index] = (byte)((byte)(bytesOfRandomSource >> 48) ^ buffer_data_encrypted[index] ^ sha512[lastHashIndex + 6] ^ prevCypher[tblCounter]);
                prevCypher[tblCounter] = buffer_data_encrypted[index]; tblCounter++; index++;
                buffer_data_decrypted[index] = (byte)((byte)(bytesOfRandomSource >> 56) ^ buffer_data_encrypted[index] ^ sha512[lastHashIndex + 7] ^ prevCypher[tblCounter]);
                tblCounter = 0;
                len += 8;
                lastHashIndex += 8;
                if (lastHashIndex >= sha512.Length)
                    lastHashIndex = 0;
            }

            //*** remaining bytes
            if (len < minBufLen)
            {
                var bytesOfRandomSource = random_var.NextULong();
                while (len < minBufLen)
                {
                    buffer_data_decrypted[len] = (byte)((byte)bytesOfRandomSource ^ buffer_data_encrypted[len] ^ sha512[lastHashIndex] ^ prevCypher[tblCounter]);

                    bytesOfRandomSource >>= 8;
                    tblCounter++;
                    len++;
                    lastHashIndex++;
                    if (lastHashIndex >= sha512.Length)
                        lastHashIndex = 0;
                }
            }
        }

        /// <summary>
        /// Builds a 64-bit seed for one block. It starts from blockindex + 1 and adds the first 8
        /// key bytes read little-endian, zero-padded if the key is shorter. It appends that sum in
        /// little-endian form to SALT and runs DeriveBytesRfc2898 over the key, with that buffer as
        /// salt, an iteration count of 1 and SHA-512. The first 8 derived bytes are returned as a
        /// little-endian integer.
        /// </summary>
        static ulong GetSEED(long blockindex, byte[] bKEY, byte[] SALT)
        {
            var seed = (ulong)blockindex + 1;
            var k = new byte[8];
            Buffer.BlockCopy(bKEY, 0, k, 0, Math.Min(8, bKEY.Length));
            // Caps the highest byte of the key prefix at 126 before it is added; a key whose
            // eighth byte is 200 contributes as if it were 126.
            if (k[7] > 126)
                k[7] = 126;

            seed += ToUInt64(k);

            var buff = new byte[SALT.Length + 8];
            Buffer.BlockCopy(SALT, 0, buff, 0, SALT.Length);

            var seedb = UInt64ToBytes(seed);
            Buffer.BlockCopy(seedb, 0, buff, SALT.Length, seedb.Length);

            // The derivation takes the full bKEY, so key bytes beyond the first eight still change
            // the seed.
            using (DeriveBytesRfc2898 derive = new DeriveBytesRfc2898(bKEY, buff, 1, HashAlgorithmNameX.SHA512, null))
            {
                return ToUInt64(derive.GetBytes(8));
            }
        }
    }
}
