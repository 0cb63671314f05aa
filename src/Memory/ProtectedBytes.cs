using System.Security.Cryptography;
using System.Security.CryptographyX.Hash;
using System.Security.CryptographyX.KeyDerivation;
using System.Text;

namespace System.Security.CryptographyX.Memory
{    
    /// <summary>
    /// Holds secret bytes padded to a multiple of 512 and, in AES mode, stores only the encrypted
    /// copy between calls. ID is the SHA-512 of the plaintext; the AES password is random for each instance.
    /// </summary>
    public class ProtectedBytes: IDisposable
    {
        // Note: this should be surrounded by strong memory protection
        public byte[] ID = null;//do not store in static space but as instance
        public string sID = null;

        //data 2 protect
        private byte[] Data;

        // encrypted copy of Data in AES mode
        private byte[] DataAesEncrypted;

        // AES password of this instance, random and never derived from Data
        private byte[] AesPassword = Utils.GetRandomBytes(64);

        // unencrypted length
        private int DataLengthOriginal;

        // char count if string
        private int DataLengthChar;
        private bool IsStringData_;

        // padded length
        private int DataLength_multiple_of_16;

        public int LengthBytes
        {
            get { return DataLengthOriginal; }
        }

        public int LengthChar
        {
            get
            {
                if (IsStringData_)
                    return DataLengthChar;
                return DataLengthOriginal;
            }
        }

        public bool IsStringData
        {
            get { return IsStringData_; }
        }

        /// <summary>
        /// The lock is static, so GetBytes serializes across all instances, not only this one.
        /// </summary>
        private static object Locker =new object();   

        /// <summary>
        /// In AES mode, Data is encrypted in place, copied into DataAesEncrypted, and then cleared.
        /// Only the ciphertext stays in memory.
        /// </summary>
        private void Protect()
        {
           if (ProtectionMode_ == MemoryProtectionMode.None) return;

            // Default
           if (ProtectionMode_ == MemoryProtectionMode.AES)
           {
               ProtectedMemoryHelper.Protect_AES(ref Data, AesPassword);
               // safe array encrypted
               DataAesEncrypted = new byte[Data.Length];
               Data.CopyTo(DataAesEncrypted, 0);
               Utils.ClearByteArrayFromMemory(ref Data, true);
           }
        }

        /// <summary>
        /// Decrypts a fresh copy into Data and leaves DataAesEncrypted intact, so it can be called
        /// again.
        /// </summary>
        private void UnProtect()
        {
            if (ProtectionMode_ == MemoryProtectionMode.None) return;

            // Default
            if (ProtectionMode_ == MemoryProtectionMode.AES)
            {
                Data = new byte[DataAesEncrypted.Length];
                DataAesEncrypted.CopyTo(Data, 0);
                ProtectedMemoryHelper.UnProtect_AES(ref Data, AesPassword);
            }
        }

        /// <summary>
        /// In AES mode, Data holds plaintext only inside this lock; Protect re-encrypts it and
        /// clears it before returning.
        /// </summary>
        public byte[] GetBytes()
        {
            lock (Locker)
            {
                UnProtect();
                // crop to real length
                byte[] ret = new byte[DataLengthOriginal];
                // Padding is dropped: only the first DataLengthOriginal bytes are returned.
                System.Buffer.BlockCopy(Data, 0, ret, 0, DataLengthOriginal);

                //protect after read to make sure this part remains secured in memory.
                Protect();
                return ret;
            }
        }

        public enum MemoryProtectionMode
        {
            None = 0, 
            AES = 1
        }

        private MemoryProtectionMode ProtectionMode_ = MemoryProtectionMode.AES;

        /// <summary>
        /// DataLengthChar set here is recomputed from the UTF-8 bytes in Initialize, because
        /// IsString is passed as true.
        /// </summary>
        public ProtectedBytes(ref char[] CharsToProtect, bool ClearSourceArray, MemoryProtectionMode ProtectionMode)
        {
            UTF8Encoding encoding_ = new UTF8Encoding(false); //No BOM
            DataLengthChar = CharsToProtect.Length;
            byte[] BytesToProtect = encoding_.GetBytes(CharsToProtect);

            if (ClearSourceArray)
                Utils.ClearByteArrayFromMemory(ref CharsToProtect, false);

            Initialize(ref BytesToProtect, ClearSourceArray, ProtectionMode, true);
        }

        public ProtectedBytes(ref byte[] BytesToProtect, bool ClearSourceArray, MemoryProtectionMode ProtectionMode, bool IsString)
        {
            Initialize(ref BytesToProtect, ClearSourceArray, ProtectionMode, IsString);
        }

        /// <summary>
        /// The SHA-512 of the plaintext becomes ID, the public identity.
        /// </summary>
        private void Initialize(ref byte[] BytesToProtect, bool ClearSourceArray, MemoryProtectionMode ProtectionMode, bool IsString)
        {
            ProtectionMode_ = ProtectionMode;
            IsStringData_ = IsString;

            if (IsStringData_)
            {
                UTF8Encoding encoding_ = new System.Text.UTF8Encoding(false); //No BOM

                DataLengthChar = encoding_.GetCharCount(BytesToProtect);
            }

            // buffer_tmp
            byte[] buffer_tmp = new byte[BytesToProtect.Length];
            for (int i = 0; i < BytesToProtect.Length; i++)
                buffer_tmp[i] = BytesToProtect[i];
            
            // Equal plaintexts give equal IDs, and Equals and GetHashCode rely on this.
            ID =  Utils.GetSHA512(buffer_tmp);
            Utils.ClearByteArrayFromMemory(ref buffer_tmp, true);

            // ID as string
            sID = Convert.ToBase64String(ID);

            // original length no padding
            DataLengthOriginal = BytesToProtect.Length;

            // The length is rounded up to the next multiple of 512 and the tail is filled with
            // random bytes. For example, 10 bytes becomes 512 and 512 stays 512. Either way the
            // result is a multiple of 16, which AES with no padding needs.
            if (DataLengthOriginal % 512 != 0)
            {
                // ensure padded buffer is not less than 512 bytes
                DataLength_multiple_of_16 = (DataLengthOriginal / 512 + 1) * 512;
                
                // padded buffer
                Data = new byte[DataLength_multiple_of_16];

                // create vector with random padding at the end 
                byte[] padding_vector = new byte[DataLength_multiple_of_16 - DataLengthOriginal];

                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(padding_vector);
                }

                // copy padding vector as is (no shuffling)
                padding_vector.CopyTo(Data, DataLength_multiple_of_16 - padding_vector.Length);
            }
            else
            {
                // An exact multiple of 512 gets no padding. An empty input gives an empty buffer.
                DataLength_multiple_of_16 = DataLengthOriginal;
                Data = new byte[DataLength_multiple_of_16];
            }

            // real Data
            BytesToProtect.CopyTo(Data, 0);
            
            // Clearing the caller's array happens only after its bytes are copied into Data.
            if (ClearSourceArray)
                Utils.ClearByteArrayFromMemory(ref BytesToProtect, false);
            
            Protect();
        }

        public static ProtectedBytes ProtectBytes(ref byte[] BytesToProtect, bool ClearSourceArray, MemoryProtectionMode ProtectionMode, bool IsString)
        {
            return new ProtectedBytes(ref BytesToProtect, ClearSourceArray, ProtectionMode, IsString);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ProtectedBytes;
            if (other == null) return false;
            
            // Equality compares the hash codes and then the base64 IDs, so it depends on matching
            // SHA-512 values.
            return GetHashCode() == other.GetHashCode() && sID == other.sID;//memory protected
        }

        public override int GetHashCode()//Note: this must be a memory protected hashcode
        {
            if (ID == null || ID.Length < 1) return 0;
            return sID.GetHashCode();//base 64 this is a memory protected hashcode
        }

        /// <summary>
        /// Any exception, such as one from a disposed instance, returns an empty string. The
        /// decoded byte copy is cleared either way.
        /// </summary>
        public string ToString_Not_Recommended_And_Unsafe_if_not_a_string_bytes() //Note: this is not safe
        {
            byte[] bytes_ = null;
            try
            {
                // may crash app if incorrectly used on binary data
                bytes_ = GetBytes();
                return System.Text.Encoding.UTF8.GetString(bytes_);
            }
            catch (Exception)
            {
                return "";
            }
            finally { Utils.ClearByteArrayFromMemory(ref bytes_, true); }
        }

        // username is not anymore longer than this restriction
        public ProtectedBytes ToBackwardCompatible()
        {
            // DataLengthChar is at most 36, so the same instance is returned rather than a copy.
            if (DataLengthChar <= 36) return this;
            
            // buffer overflow crop string
            string string_ = ToString_Not_Recommended_And_Unsafe_if_not_a_string_bytes();
            
            // slice it
            string_ = string_.Substring(0, 36);
            UTF8Encoding encoding_ = new System.Text.UTF8Encoding(false); //No BOM
            byte[] byteArray = encoding_.GetBytes(string_);
            
            string_ = null;

            // The new instance always uses AES mode, whatever this instance's mode was.
            return ProtectBytes(ref byteArray, true, MemoryProtectionMode.AES, IsStringData);
        }
        
        ~ProtectedBytes()
        {
            Dispose(false);
        }

        /// <summary>
        /// Release resources used by this class
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected bool Disposed { get; private set; } // To detect redundant calls
        /// <summary>
        /// Release resources used by an instance of the Class
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.Disposed)
            {
                if (disposing)
                {
                    // Dispose Managed resources
                }
            }

            // Both the finalizer and Dispose clear the buffers, so secrets are wiped even when
            // Dispose is never called.
            Utils.ClearByteArrayFromMemory(ref ID, true);
            Utils.ClearByteArrayFromMemory(ref Data, true);
            Utils.ClearByteArrayFromMemory(ref DataAesEncrypted, true);
            Utils.ClearByteArrayFromMemory(ref AesPassword, true);

            this.Disposed = true;
        }
    }
}
