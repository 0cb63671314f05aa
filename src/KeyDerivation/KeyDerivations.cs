/*
 * Names the key-derivation choice an AAES instance is built with.
 */
namespace System.Security.CryptographyX.KeyDerivation
{
    public enum KeyDerivations
    {
        Rfc2898,
        Argon2id,
        Mixed_Rfc2898_Argon2id
    }
}
