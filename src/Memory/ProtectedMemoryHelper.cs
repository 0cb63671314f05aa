/*
 * Encrypts or decrypts a buffer in place with AES-128 in CBC mode, and replaces the caller's array
 * reference with the result. The key and IV are derived from the password alone. The salt is the
 * SHA-512 of the password, and a single-iteration PBKDF2 stream built from them yields the key
 * first and then the IV. Decryption therefore needs the same password that was used for
 * encryption.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.CryptographyX.Hash;
using System.Security.CryptographyX.KeyDerivation;

namespace System.Security.CryptographyX.Memory
{
    internal class ProtectedMemoryHelper
    {
        public static void Protect_AES(ref byte[] Buffer, byte[] pass)
        {
            Do_AES(ref Buffer, pass, false);
        }

        public static void UnProtect_AES(ref byte[] Buffer, byte[] pass)
        {
            Do_AES(ref Buffer, pass, true);
        }

        private static void Do_AES(ref byte[] Buffer, byte[] pass, bool Decrypt)
        {
            byte[] salt = null;

            byte[] key = null;
            byte[] iv = null;

            SymmetricAlgorithm Aes = System.Security.Cryptography.Aes.Create();

            using (Aes)
            {
                Aes.BlockSize = 128; //fix child block size
                Aes.KeySize = 128; //aes-128
                Aes.Mode = CipherMode.CBC;//CBC
                // With no padding, input length must already be a whole number of 16-byte blocks;
                // ProtectedBytes pads its data to multiples of 512, which meets this.
                Aes.Padding = PaddingMode.None;

                using (SHA512Managed sha512 = new SHA512Managed())//64 bytes
                {
                    int iterations = 1;

                    // salt from hash of pass any size
                    salt = sha512.ComputeHash(pass);

                    using
                    (
                    DeriveBytesRfc2898 deriveBytes =
                       new DeriveBytesRfc2898(pass, salt, iterations, HashAlgorithmNameX.SHA512, null)
                    )
                    {
                        // The key takes the first 16 bytes of the stream and the IV the next 16;
                        // swapping these two calls would change both values, and data encrypted
                        // earlier would no longer decrypt.
                        key = deriveBytes.GetBytes(Aes.KeySize / 8);
                        iv = deriveBytes.GetBytes(Aes.BlockSize / 8);
                    }
                }

                if (Decrypt)
                {
                    ICryptoTransform DeAesEncryption = Aes.CreateDecryptor(key, iv);


                    using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(Buffer, 0, Buffer.Length))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, DeAesEncryption, CryptoStreamMode.Read))
                        {
                            // Without padding the plaintext is as long as the ciphertext, so this
                            // array is large enough; only the count actually read goes into the
                            // new buffer.
                            byte[] tmpdata = new byte[Buffer.Length];

                            int returncount = cryptoStream.Read(tmpdata, 0, tmpdata.Length);
                            byte[] newData = new byte[returncount];
                            System.Buffer.BlockCopy(tmpdata, 0, newData, 0, newData.Length);

                            Buffer = newData;
                            Utils.ClearByteArrayFromMemory(ref tmpdata, true);
                        }
                    }
                }
                else
                {
                    ICryptoTransform AesEncryption = Aes.CreateEncryptor(key, iv);

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, AesEncryption, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(Buffer, 0, Buffer.Length);
                            // FlushFinalBlock must come before ToArray, or the last block would be
                            // missing from the output.
                            cryptoStream.FlushFinalBlock();
                            Buffer = memoryStream.ToArray();
                        }
                    }
                }
            }

            // Salt, key and IV are wiped on both paths once the transform is done.
            Utils.ClearByteArrayFromMemory(ref salt, true);
            Utils.ClearByteArrayFromMemory(ref key, true);
            Utils.ClearByteArrayFromMemory(ref iv, true);
        }
    }
}
