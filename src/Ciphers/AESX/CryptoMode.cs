/*
 * Chooses the direction for AAES.EncryptDecrypt: encryption or decryption.
 */
namespace System.Security.CryptographyX.Ciphers.AESX
{
    public enum CryptoMode
    {
        Encrypt,
        Decrypt
    }
}
