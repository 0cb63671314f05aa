using Isopoh.Cryptography.Argon2;

namespace CryptographyX.HashHelper
{
    /// <summary>
    /// Argon2id (version 0x13), handed on to Isopoh.Cryptography.Argon2. The memory argument is in
    /// bytes: it goes on as memory / 1024 KiB blocks.
    /// </summary>
    public class Argon2IDKdf
    {
        public byte[] Transform(byte[] password, byte[] salt, byte[] secret, byte[] associatedData, uint hashLength, uint parallelism, uint timeCost, ulong memory)
        {
            var config = new Argon2Config
            {
                Type = Argon2Type.HybridAddressing,
                Version = Argon2Version.Nineteen,
                Password = password,
                Salt = salt,
                Secret = secret,
                AssociatedData = associatedData,
                HashLength = (int)hashLength,
                Lanes = (int)parallelism,
                Threads = (int)parallelism,
                TimeCost = (int)timeCost,
                MemoryCost = (int)(memory / 1024)
            };
            using (var argon2 = new Argon2(config))
            using (var hash = argon2.Hash())
            {
                return (byte[])hash.Buffer.Clone();
            }
        }
    }
}
