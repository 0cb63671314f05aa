/*
 * Holds a key and an IV as ProtectedBytes, plus an ID string; the derivation helpers return this
 * type.
 */
using System.Security.CryptographyX.Memory;

namespace System.Security.CryptographyX.KeyDerivation
{
    public class IVKey
    {
        public string ID;
        public ProtectedBytes KEY;
        public ProtectedBytes IV;
    }
}
