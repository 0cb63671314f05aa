/*
 * Turns a password into a keyed byte-substitution cipher and applies it to byte arrays or streams,
 * block by block. The constructor mixes the password with its SHA-512 hash and with the salt. A
 * CSPRNG seeded from these picks a block index offset, a work parameter and the block size. It
 * then derives a 64-byte key with RFC 2898, Argon2id or both, and from that key builds a
 * BLOCKSIZE-byte mapping block and a list of shuffled byte tables. Each encrypt or decrypt call
 * splits the input into blocks and seeds every block from the key, salt and absolute block index
 * in GetSEED. It hands seed, mapping block, tables and data to Utils.NextBytes in parallel, so
 * decryption needs the same password, salt, settings and block indexes as encryption.
 */
using System.Security.CryptographyX.KeyDerivation;
using System.Security.CryptographyX.Memory;
using System.Security.CryptographyX.Random;
using System.Security.CryptographyX.Random.PRNG;
using System.Collections.Generic;
using System.Security.CryptographyX.Hash;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using System;

namespace System.Security.CryptographyX.Ciphers.AESX
{
    /// <summary>
    /// AAES is a password-keyed byte-mapping block cipher, block size is derived from the key (8k to 64k)
    /// </summary>
    public class AAES : IDisposable
    {
        /// <summary>
        /// Derived 64-byte key wrapped in ProtectedBytes; GetSEED reads it once to create the seed
        /// derivation.
        /// </summary>
        private ProtectedBytes KEY_;
        /// <summary>
        /// Bytes per block, chosen during setup from the password and salt; mapping block, tables
        /// and non-final input lengths are all measured in it.
        /// </summary>
        public int BLOCKSIZE { get; internal set; }
        /// <summary>
        /// Salt after it is XOR-mixed with the password bytes; GetSEED puts it in front of every
        /// per-block seed input.
        /// </summary>
        private byte[] SALT_=null;
        /// <summary>
        /// Hash with this algorithm. Default value is SHA512.
        /// </summary>
        private HashAlgorithmNameX HashAlgorithm_ = HashAlgorithmNameX.SHA512;
        /// <summary>
        /// The random source of mapping block bytes.
        /// </summary>
        private RandomSource RandomSource_ = RandomSource.Xoshiro_256_StarStar;
        /// <summary>
        /// Added to every block index, plus one, before seeding, so block numbering depends on
        /// password and salt.
        /// </summary>
        ulong BLOCK_INDEX_OFFSET=0;
        /// <summary>
        /// Reused buffer holding the salt followed by 8 bytes of the current seed value; rewritten
        /// on each GetSEED call under its lock.
        /// </summary>
        byte[] SALT_4_SEED=null;
        /// <summary>
        /// used for generating seeds for seeding shared prng inside 'Utils.NextBytes' method
        /// </summary>
        DeriveBytesRfc2898 Seeder_Rfc2898=null;
        /// <summary>
        /// Shuffled byte tables passed to Utils.NextBytes for every block.
        /// </summary>
        List<ByteMapTable> tables_;
        
        /// <summary>
        /// BLOCKSIZE bytes derived from the key, shared read-only by all blocks as the mapping
        /// input to Utils.NextBytes.
        /// </summary>
        byte[] BlockFromSaltedPassword_;
        /// <summary>
        /// Takes an already wrapped password; only null is rejected here, and the remaining checks
        /// run in AAES_.
        /// </summary>
        public AAES(ProtectedBytes pass, byte[] salt = null,int KeyDerivationIterationCount = 100000,KeyDerivations KeyDerivation= KeyDerivations.Mixed_Rfc2898_Argon2id,RandomSource Random_Source= RandomSource.Xoshiro_256_StarStar)
        {
            if (pass == null) throw new ArgumentNullException("Pass is NULL");
            AAES_(pass, salt, KeyDerivationIterationCount, KeyDerivation, Random_Source);
        }
        /// <summary>
        /// Wraps the raw password in ProtectedBytes before setup; an empty array is rejected as
        /// well as null.
        /// </summary>
        public AAES(byte[] pass, byte[] salt = null, int KeyDerivationIterationCount = 100000, KeyDerivations KeyDerivation = KeyDerivations.Mixed_Rfc2898_Argon2id, RandomSource Random_Source = RandomSource.Xoshiro_256_StarStar)
        {
            if (pass == null || pass.Length<1) throw new ArgumentNullException("Pass is NULL or INSUFFICIENT");
            ProtectedBytes WrappedPass = new ProtectedBytes(ref pass, false, ProtectedBytes.MemoryProtectionMode.AES,false);
            AAES_(WrappedPass, salt, KeyDerivationIterationCount, KeyDerivation, Random_Source);

        }
        const int min_shuffle_round_count = 512;
        /// <summary>
        /// The order of steps matters because each stage seeds the next: password hash and salt
        /// choose offset, work parameter and block size, those shape the key derivation, and the
        /// key then seeds the mapping block and tables.
        /// </summary>
        private void AAES_(ProtectedBytes pass, byte[] salt = null, int KeyDerivationIterationCount = 100000, KeyDerivations Key_Derivation= KeyDerivations.Mixed_Rfc2898_Argon2id, RandomSource Random_Source= RandomSource.Xoshiro_256_StarStar)
        {
            if (Disposed) throw new ObjectDisposedException(GetType().Name);
            if (KeyDerivationIterationCount < 0) throw new NotSupportedException("KeyDerivationIterationCount must be > 0");
            // A salt shorter than 16 bytes is refused; a null salt falls back to
            // DeriveBytesHelper.FixedSalt.
            if (salt != null && salt.Length < 16) throw new NotSupportedException("salt can be null, but when provided it must contains at least 16 bytes. when salt is null, SHA512(pass) will be used as salt (not recommended)");
            // Records the creating thread; the counter-based EncryptDecrypt refuses calls from any
            // other thread.
            OwnerThread = Thread.CurrentThread;
            RandomSource_ = Random_Source;
            byte[] _pass_ = pass.GetBytes();
            // The SHA-512 digest, mixed with the password bytes, is the secret of the first CSPRNG
            // and the input to key derivation.
            byte[] shaed = Utils.GetSHA512(_pass_);
            Utils.XOR_With(shaed, _pass_);
            // The caller's salt is cloned so the XOR below leaves the caller's array unchanged.
            if (salt != null) SALT_ = (byte[])salt.Clone();
            else SALT_ = DeriveBytesHelper.FixedSalt;
            Utils.XOR_With(SALT_, _pass_);
            int AESInitIterationMin = 1024 * 1024 * 4;
            int AESInitIterationMax = 1024 * 1024 * 32;
            uint AESInitIteration = (uint)AESInitIterationMin;
            // This CSPRNG depends only on password and salt, so the same inputs reproduce the same
            // offset, work parameter and block size, which decryption relies on.
            using (CSPRNG CSPRNG=new CSPRNG(shaed, SALT_, HashAlgorithmNameX.Blake2b, 1))
            {
                byte[] blockIndexOffsetBytes = CSPRNG.NextBytes(8);
                if (blockIndexOffsetBytes[7] > 126) blockIndexOffsetBytes[7] = 126;
                BLOCK_INDEX_OFFSET = Utils.ToUInt64(blockIndexOffsetBytes, 0);
                // Drawn with bounds 4194304 and 33554432; an odd draw is bumped to the next even
                // number.
                AESInitIteration = (uint)CSPRNG.Next_int(AESInitIterationMin, AESInitIterationMax);         
                if (AESInitIteration % 2 != 0) AESInitIteration += 1;
                // Block size drawn with bounds 8192 and 65536; every later buffer and table count
                // is sized from it.
                BLOCKSIZE = CSPRNG.Next_int(8192, 65536);
            }
            // Scales the Argon2id pass count by the work parameter: with 100000 iterations and
            // AESInitIteration 4194304, 1536 * 100000 / 4194304 ≈ 36.6 rounds up to 37, and a
            // floor of 2 applies when the ratio is tiny.
            int deriv_BlockFrom_iter = (int)Math.Ceiling(3 * 512 * ((double)KeyDerivationIterationCount / AESInitIteration));
            if (deriv_BlockFrom_iter < 2) deriv_BlockFrom_iter = 2;
            ProtectedBytes shaedwrapped = new ProtectedBytes(ref shaed, false, ProtectedBytes.MemoryProtectionMode.AES,false);
            // Seeded from the block index offset and passed to the RFC 2898 derivation.
            MT19937 prng0 = new MT19937(BLOCK_INDEX_OFFSET);
            int output_len = 64;
            byte[] KEY_bytes = new byte[output_len];          
            // Each branch handles one KeyDerivations value; the single-algorithm branches then XOR
            // the password bytes into the key.
            if (Key_Derivation == KeyDerivations.Rfc2898)
            {
                KEY_bytes = DeriveBytesHelper.Drive_Bytes_Rfc2898_V1(shaedwrapped, null, KeyDerivationIterationCount, HashAlgorithmNameX.SHA512, output_len, prng0).KEY.GetBytes();
                Utils.XOR_With(KEY_bytes, _pass_);
            }
            if (Key_Derivation == KeyDerivations.Argon2id)
            {
                KEY_bytes = DeriveBytesHelper.Drive_Bytes_Argon2id_V1(shaedwrapped, null, (uint)deriv_BlockFrom_iter, (uint)output_len, AESInitIteration).KEY.GetBytes();
                Utils.XOR_With(KEY_bytes, _pass_);
            }
            // Splits the work: both counts are rounded up to even and halved, e.g. 100000 becomes
            // 50000 RFC 2898 iterations and 37 becomes 38 then 19 Argon2id passes, and the two
            // 64-byte outputs are XORed.
            if (Key_Derivation == KeyDerivations.Mixed_Rfc2898_Argon2id)
            {
                int derive_pass_bysalt_iteration_ = KeyDerivationIterationCount;
                int deriv_BlockFrom_iter_ = deriv_BlockFrom_iter;
                if (derive_pass_bysalt_iteration_ % 2 != 0) { derive_pass_bysalt_iteration_++; }
                if (deriv_BlockFrom_iter_ % 2 != 0) { deriv_BlockFrom_iter_++; }
                derive_pass_bysalt_iteration_ = (int)Math.Ceiling(derive_pass_bysalt_iteration_ / 2.0);
                deriv_BlockFrom_iter_ = (int)Math.Ceiling(deriv_BlockFrom_iter_ / 2.0);
                byte[] KEY1 = DeriveBytesHelper.Drive_Bytes_Rfc2898_V1(shaedwrapped, null, derive_pass_bysalt_iteration_, HashAlgorithmNameX.SHA512, output_len, prng0).KEY.GetBytes();
                byte[] KEY2 = DeriveBytesHelper.Drive_Bytes_Argon2id_V1(shaedwrapped, null, (uint)deriv_BlockFrom_iter_, (uint)output_len, AESInitIteration).KEY.GetBytes();
                for (int i = 0; i < output_len; i++)
                {
                    KEY_bytes[i] = (byte)(KEY1[i] ^ KEY2[i]);
                }
            }
            
            // Salt followed by the 8 offset bytes salts the second CSPRNG, tying mapping block and
            // tables to the offset as well as the key.
            byte[] SALT_plus_BlockIndexOffset = new byte[SALT_.Length + 8];
            Buffer.BlockCopy(SALT_, 0, SALT_plus_BlockIndexOffset, 0, SALT_.Length);
            byte[] BlockIndexOffsetBytes = Utils.UInt64ToBytes(BLOCK_INDEX_OFFSET);
            Buffer.BlockCopy(BlockIndexOffsetBytes, 0, SALT_plus_BlockIndexOffset, SALT_.Length, BlockIndexOffsetBytes.Length);
            const int PRNG_Seeder_rounds = 1;
            // A Mersenne Twister seeded from the first 8 key bytes is supplied to the CSPRNG.
            MT19937 prng = new MT19937(Utils.ToUInt64(KEY_bytes, 0));
            using (CSPRNG CSPRNG = new CSPRNG(KEY_bytes, SALT_plus_BlockIndexOffset, HashAlgorithmNameX.SHA512, PRNG_Seeder_rounds, prng))
            {
                // In the Argon2id-based modes the mapping block comes from one Argon2id pass over
                // the key with BLOCKSIZE output bytes; in RFC 2898 mode it is drawn from the
                // CSPRNG. Both paths reverse it and XOR the key in.
                if (Key_Derivation == KeyDerivations.Mixed_Rfc2898_Argon2id || Key_Derivation == KeyDerivations.Argon2id)
                {
                    ProtectedBytes pKEY_bytes = new ProtectedBytes(ref KEY_bytes, false, ProtectedBytes.MemoryProtectionMode.AES, false);
                    BlockFromSaltedPassword_ = DeriveBytesHelper.Drive_Bytes_Argon2id_V1(pKEY_bytes, null, 1, (uint)BLOCKSIZE, AESInitIteration).KEY.GetBytes();
                    Array.Reverse(BlockFromSaltedPassword_);
                    Utils.XOR_With(BlockFromSaltedPassword_, KEY_bytes);
                }
                else
                {
                    BlockFromSaltedPassword_ = CSPRNG.NextBytes(BLOCKSIZE);
                    Array.Reverse(BlockFromSaltedPassword_);
                    Utils.XOR_With(BlockFromSaltedPassword_, KEY_bytes);
                }
                tables_ = new List<ByteMapTable>();
                // One table per full 256 bytes of block, plus one: BLOCKSIZE 8192 and 8200 both
                // yield 33 tables.
                for (int ix1 = 0; ix1 < BLOCKSIZE / 256 + 1; ix1++)
                {
                    byte[] tmap = CSPRNG.GetShuffledByteTable();
                    Array.Reverse(tmap);
                    tables_.Add(new ByteMapTable(tmap));
                }
                // The list is reversed after filling, so the last table drawn ends up first in
                // tables_.
                var trev = tables_.ToArray();
                Array.Reverse(trev);
                tables_.Clear();
                tables_.AddRange(trev);
            }
            // Only the protected copy of the key is kept; the working buffers for key, hash and
            // password are released next.
            KEY_ = new ProtectedBytes(ref KEY_bytes, false, ProtectedBytes.MemoryProtectionMode.AES,false);
            shaedwrapped.Dispose(); shaedwrapped = null;
            Utils.Dispose(KEY_bytes);
            Utils.Dispose(_pass_);
        }

        /// <summary>
        /// Uses the instance's running block counter instead of an explicit block index.
        /// </summary>
        public byte[] EncryptDecrypt(byte[] Data, CryptoMode Encoder_Mode,bool IsFinalData= true)
        {
            return EncryptDecrypt(Data, 0, Data.Length, Encoder_Mode,IsFinalData);
        }
        /// <summary>
        /// Sequential chunked processing: each non-final call must hold whole blocks and advances
        /// the counter by its block count, while a final call uses the counter and then resets it
        /// to 0. With BLOCKSIZE 10000, two non-final 20000-byte calls start at blocks 0 and 2, and
        /// a final call starts at block 4.
        /// </summary>
        private byte[] EncryptDecrypt(byte[] Data, int offset, int count, CryptoMode Encoder_Mode, bool IsFinalData = true)
        {
            if (Disposed) throw new ObjectDisposedException("Disposed, you must create new instance of AAES");
            if (Data == null || Data.Length < 1) throw new ArgumentNullException("Data is null");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset", "offset must >=0 ");
            if (count < 0) throw new ArgumentOutOfRangeException("count", "count must >0");
            if (Data.Length - offset < count) throw new ArgumentException("invalid offset length");
            if (!IsFinalData && Data.Length % BLOCKSIZE != 0) throw new ArgumentException("For IsFinalData == false, Data.length must be multiples of AAES.BLOCKSIZE or IsFinalData == true");
            // The counter is shared instance state, so only the constructing thread may use this
            // path.
            if (OwnerThread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId) throw new AccessViolationException("to prevent data corruption, do not access this field with another thread.");

            byte[] rslt = EncryptDecrypt(Data, offset, count, BlockIndexCounter, Encoder_Mode);
            if (IsFinalData) BlockIndexCounter = 0;
            else BlockIndexCounter += count / BLOCKSIZE;
            return rslt;
        }


        /// <summary>
        /// The caller names the absolute index of the first block, so any block range can be
        /// processed independently; the running counter is not touched.
        /// </summary>
        public byte[] EncryptDecrypt(byte[] Data, long BlockStartIndex, CryptoMode Encoder_Mode)
        {
            return EncryptDecrypt(Data,0,Data.Length, BlockStartIndex, Encoder_Mode);
        }

        private byte[] EncryptDecrypt(byte[] Data, int offset, int count, long BlockStartIndex, CryptoMode Encoder_Mode)
        {
            if (Disposed) throw new ObjectDisposedException("Disposed, you must create new instance of AAES");
            if (Data == null || Data.Length < 1) throw new ArgumentNullException("Data is null");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset", "offset must >=0 ");
            if (count < 0) throw new ArgumentOutOfRangeException("count", "count must >0");
            if (Data.Length - offset < count) throw new ArgumentException("invalid offset length");
            if (BlockStartIndex < 0) throw new ArgumentOutOfRangeException("BlockStartIndex must >=0");
            bool IsEncrypt = Encoder_Mode == CryptoMode.Encrypt;
            return MapBlockBytes(Data, offset, count, BlockStartIndex, 0, IsEncrypt);
        }

        /// <summary>
        /// Processes the stream in chunks of 256 blocks, numbering blocks from 0 at the stream's
        /// current position.
        /// </summary>
        public void EncryptDecrypt(Stream SourceStream, Stream DestStream, CryptoMode Encoder_Mode)
        {
            if (Disposed) throw new ObjectDisposedException("Disposed, you must create new instance of AAES");
            if (SourceStream == null) throw new ArgumentNullException("DataStream is null");
            if (DestStream == null) throw new ArgumentNullException("DestStream is null");
            byte[] buffer = new byte[BLOCKSIZE * 256];
            int read = 0;
            long BlockStartIndex = 0;
            // ReadAtLeast without throwing fills the whole buffer unless the stream ends, so every
            // chunk but the last holds whole blocks and BlockStartIndex stays aligned; a read of 0
            // ends the loop.
            while ((read = SourceStream.ReadAtLeast(buffer, buffer.Length, false)) > 0)
            {
                byte[] result = EncryptDecrypt(buffer, 0, read, BlockStartIndex, Encoder_Mode);
                // Only the bytes read are written, because the last chunk may be shorter than the
                // buffer.
                DestStream.Write(result, 0, read);
                BlockStartIndex += read / BLOCKSIZE;
            }
        }
        /// <summary>
        /// Splits the range into blocks numbered from BlockStartIndex and maps up to 8 at a time; a
        /// block's output depends only on its absolute index and data, so completion order does not
        /// matter.
        /// </summary>
        internal byte[] MapBlockBytes(byte[] Data, int offset, int count, long BlockStartIndex,  int BlockOffset, bool IsEncrypt)
        {
            byte[] rslt = new byte[count];
            try
            {
                IEnumerable<Block> blocks = Utils.CreateBlocksFromBytes(Data, offset,count, BLOCKSIZE, BlockStartIndex);
                ParallelOptions op = new ParallelOptions() { MaxDegreeOfParallelism = 8 };
                object rslt_locker = new object();
                Parallel.ForEach(blocks, op, (blck) => 
                {
                    byte[] mapblock_final = new byte[BlockFromSaltedPassword_.Length];
                    // BlockIndex is the absolute index used for the seed, while Index is the
                    // block's position within this call and places its output in rslt.
                    ulong _SEED_ = GetSEED(blck.BlockIndex);
                    Utils.NextBytes(_SEED_, ref mapblock_final, BlockFromSaltedPassword_, blck.Data, tables_, IsEncrypt, RandomSource_);
                    // Copies only the block's own length so a short final block stays inside rslt;
                    // the lock serializes writes to the shared result.
                    lock (rslt_locker) { Buffer.BlockCopy(mapblock_final, 0, rslt, blck.Index * BLOCKSIZE, blck.Data.Length); Utils.Dispose(mapblock_final); }
                    blck.Dispose();
                });
                return rslt;
            }
            catch (Exception ex)
            {
                // The partial result is released before the exception propagates.
                Utils.Dispose(rslt);
                throw ex;
            }
        }
        /// <summary>
        /// Static, so every instance shares it while GetSEED rewrites SALT_4_SEED and the seed
        /// derivation's salt.
        /// </summary>
        private static object GetSEED_locker = new object();
        /// <summary>
        /// Value = blockindex + 1 + BLOCK_INDEX_OFFSET, e.g. block 0 with offset 5 gives 6. It is
        /// written after the salt in SALT_4_SEED, which salts a one-iteration RFC 2898 derivation
        /// over the key. The first 8 output bytes become the block's seed.
        /// </summary>
        private ulong GetSEED(long blockindex)
        {
            lock (GetSEED_locker)
            {
                ulong _Value = (ulong)blockindex + 1 + BLOCK_INDEX_OFFSET;
                if (SALT_4_SEED == null)
                {
                    SALT_4_SEED = new byte[SALT_.Length + 8];
                    Buffer.BlockCopy(SALT_, 0, SALT_4_SEED, 0, SALT_.Length);
                }
                byte[] BytedValue = Utils.UInt64ToBytes(_Value);
                Buffer.BlockCopy(BytedValue, 0, SALT_4_SEED, SALT_.Length, BytedValue.Length);
                // Created on first use from the stored key and then reused, with only its salt
                // replaced per call.
                if (Seeder_Rfc2898 == null)
                {
                    byte[] pass_bytes = KEY_.GetBytes();
                    Seeder_Rfc2898 = new DeriveBytesRfc2898(pass_bytes, SALT_4_SEED, 1, HashAlgorithm_);
                    Utils.Dispose(pass_bytes);
                }
                Seeder_Rfc2898.Salt = SALT_4_SEED;
                return Utils.ToUInt64(Seeder_Rfc2898.GetBytes(8), 0);
            }
        }

        /// <summary>
        /// Releases the mapping block, seed buffer, key and seed derivation, then marks the
        /// instance disposed so every public EncryptDecrypt throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            Utils.Dispose(BlockFromSaltedPassword_);
            Utils.Dispose(SALT_4_SEED);
            KEY_.Dispose();
            if (Seeder_Rfc2898 != null) Seeder_Rfc2898.Dispose();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected bool Disposed { get; private set; } = false;
        protected virtual void Dispose(bool disposing) { Disposed = true; }
        private Thread OwnerThread = null;
        /// <summary>
        /// Absolute index of the next block for the counter-based EncryptDecrypt; each final call
        /// resets it to 0.
        /// </summary>
        long BlockIndexCounter = 0;
    }
}
