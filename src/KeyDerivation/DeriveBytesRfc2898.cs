/*
 * Derives a byte stream from a password and salt by PBKDF2. GetBytes copies from a buffered block
 * and calls NextBlock each time that block runs out. NextBlock chains PRF calls over the salt and
 * a block counter. The constructor fixes the PRF key once: as password_ for the BLAKE choices, or
 * inside one reusable HMAC instance for the others. The Salt setter resets the counter and the
 * buffer, so output starts again at block 1. Dispose wipes the key, salt and buffer.
 */
using System.Security.Cryptography;
using System.Security.CryptographyX.Hash;
using System.Security.CryptographyX.Random;
using Isopoh.Cryptography.Blake2b;

namespace System.Security.CryptographyX.KeyDerivation
{
    /// <summary>
    /// PBKDF2 as RFC 2898 (8018) defines it. The pseudo-random function is keyed with the password:
    /// HMAC for MD5 and the SHA names, keyed BLAKE2b-512 for Blake2b, keyed BLAKE3 for Blake3.
    /// GetBytes goes on along one output stream; setting Salt starts it again from its first byte.
    /// </summary>
    public class DeriveBytesRfc2898 : IDisposable
    {
        /// <summary>
        /// Key for the BLAKE PRFs only; on the HMAC path it stays null and the key lives inside
        /// hmac_.
        /// </summary>
        private byte[] password_;
        private byte[] salt_;
        private int iterations_;
        private HashAlgorithmNameX hash_;
        private IncrementalHash hmac_;
        /// <summary>
        /// Counter i of the last block made; 0 means none yet, so the first NextBlock computes
        /// block 1.
        /// </summary>
        private uint block_index_;
        /// <summary>
        /// Current T_i. GetBytes draws from it and block_used_ counts the bytes already handed out.
        /// When it is null, the next GetBytes makes a fresh block.
        /// </summary>
        private byte[] block_;
        private int block_used_;

        /// <summary>
        /// rnd serves only where salt is null, to draw a 16-byte salt.
        /// </summary>
        public DeriveBytesRfc2898(byte[] password, byte[] salt, int iterations, HashAlgorithmNameX hash, IRandom rnd = null)
        {
            iterations_ = iterations;
            hash_ = hash;
            // A BLAKE2b key can be at most 64 bytes, so longer passwords are hashed to 64. BLAKE3
            // keyed mode needs exactly 32 bytes, so any other length is hashed to 32.
            if (hash == HashAlgorithmNameX.Blake2b)
                password_ = password.Length > 64 ? Blake2B.ComputeHash(password, new Blake2BConfig { OutputSizeInBytes = 64 }, null) : (byte[])password.Clone();
            else if (hash == HashAlgorithmNameX.Blake3)
                password_ = password.Length != 32 ? Blake3.Hasher.Hash(password).AsSpan().ToArray() : (byte[])password.Clone();
            else
                hmac_ = IncrementalHash.CreateHMAC(new HashAlgorithmName(hash.Name), password);
            // Only a null salt is replaced, by 16 random bytes; a salt the caller gives is used at
            // whatever length it has.
            if (salt == null)
            {
                if (rnd == null) salt = Utils.GetRandomBytes(16);
                else rnd.NextBytes(salt = new byte[16]);
            }
            // Goes through the property so the salt is copied and the stream state is reset.
            Salt = salt;
        }

        public byte[] Salt
        {
            get { return (byte[])salt_.Clone(); }
            set
            {
                salt_ = (byte[])value.Clone();
                block_index_ = 0;
                // Clearing nulls block_, so the next GetBytes call starts over at block 1.
                Utils.ClearByteArrayFromMemory(ref block_, true);
            }
        }

        public byte[] GetBytes(int count)
        {
            byte[] result = new byte[count];
            int n = 0;
            while (n < count)
            {
                // For example, with 64-byte SHA-512 blocks, GetBytes(150) takes 64, 64 and 22
                // bytes. The other 42 bytes of the third block wait for the next call.
                if (block_ == null || block_used_ == block_.Length)
                {
                    Utils.ClearByteArrayFromMemory(ref block_, true);
                    block_ = NextBlock();
                    block_used_ = 0;
                }
                int take = Math.Min(count - n, block_.Length - block_used_);
                Buffer.BlockCopy(block_, block_used_, result, n, take);
                n += take;
                block_used_ += take;
            }
            return result;
        }

        /// <summary>
        /// T_i = U_1 ^ ... ^ U_c, with U_1 = PRF(salt || INT(i)) and U_j = PRF(U_j-1).
        /// </summary>
        private byte[] NextBlock()
        {
            block_index_++;
            byte[] index = Utils.UInt32ToBytes(block_index_);
            Array.Reverse(index); // INT(i) is big-endian
            byte[] u = PRF(Utils.CombineByteArrays(salt_, index));
            byte[] t = (byte[])u.Clone();
            // Makes iterations_ PRF calls in all; an iteration count of 1 or less returns U_1
            // alone.
            for (int j = 1; j < iterations_; j++)
            {
                u = PRF(u);
                Utils.XOR_With(t, u);
            }
            Utils.ClearByteArrayFromMemory(ref u, true);
            return t;
        }

        private byte[] PRF(byte[] data)
        {
            if (hash_ == HashAlgorithmNameX.Blake2b)
                return Blake2B.ComputeHash(data, new Blake2BConfig { Key = password_, OutputSizeInBytes = 64 }, null);
            if (hash_ == HashAlgorithmNameX.Blake3)
            {
                using (var hasher = Blake3.Hasher.NewKeyed(password_))
                {
                    hasher.Update(data);
                    return hasher.Finalize().AsSpan().ToArray();
                }
            }
            // GetHashAndReset leaves the keyed HMAC ready for the next U, so one instance serves
            // every call.
            hmac_.AppendData(data);
            return hmac_.GetHashAndReset();
        }

        public void Dispose()
        {
            Utils.ClearByteArrayFromMemory(ref password_, true);
            Utils.ClearByteArrayFromMemory(ref salt_, true);
            Utils.ClearByteArrayFromMemory(ref block_, true);
            if (hmac_ != null) hmac_.Dispose();
            hmac_ = null;
        }
    }
}
