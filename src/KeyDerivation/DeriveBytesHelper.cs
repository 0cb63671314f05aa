/*
 * Turns a protected password into key material, using either an Rfc2898 derivation or Argon2id,
 * and caches each result in a static dictionary so repeated calls with the same inputs return the
 * same IVKey instance. Every method builds a string ID from salt, password bytes and a version
 * string that embeds the method's parameters, looks it up, and derives only on a miss. Each family
 * has its own dictionary and lock, held across lookup, derivation and insert, so calls within one
 * family run one at a time while Rfc2898 and Argon2id calls never wait on each other. Temporary
 * password, salt and key copies are cleared before returning.
 */
using CryptographyX.HashHelper;
using System.Collections.Concurrent;
using System.Text;
using System.Security.CryptographyX.Hash;
using System.Security.CryptographyX.Memory;
using System.Security.CryptographyX.Random;

namespace System.Security.CryptographyX.KeyDerivation
{
	public class DeriveBytesHelper
	{
		/// <summary>
		/// Fallback salt for callers whose salt is null or shorter than 16 bytes; it is cloned
		/// before use so clearing the copy leaves this array intact.
		/// </summary>
		internal static readonly byte[] FixedSalt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
		internal static ConcurrentDictionary<string, IVKey> IVKeyHolder_Rfc2898 = new ConcurrentDictionary<string, IVKey>();
		internal static ConcurrentDictionary<string, IVKey> IVKeyHolder_Argon2id = new ConcurrentDictionary<string, IVKey>();
		private static object locker_Argon2id = new object();
		private static object locker_Rfc2898 = new object();

		/// <summary>
		/// Produces the cache key by concatenating salt, password and version, applying
		/// Utils.XOR_With with the SHA-512 digest of that buffer, and Base64-encoding the result.
		/// Because version carries the parameters, the same password and salt with 1000 versus 2000
		/// iterations give different IDs.
		/// </summary>
		private static string GenerateIDFromSaltAndPass(byte[] salt, byte[] PassBytes, byte[] version)
		{
			if (salt == null || salt.Length < 16)
				salt = (byte[])FixedSalt.Clone();
			byte[] allbytes = Utils.CombineByteArrays(salt, PassBytes, version);
			byte[] shabytes = Utils.GetSHA512(allbytes);
			Utils.XOR_With(allbytes, shabytes);
			string final = Convert.ToBase64String(allbytes);
			// The combined buffer holds password bytes, so it is cleared once the string is built.
			Utils.ClearByteArrayFromMemory(ref allbytes, true);
			return final;
		}

		#region DeriveBytes_Rfc2898

		#region OLD

		//sha1 , 1000 iteration

		public static IVKey Drive_Bytes_Rfc2898_V0(ProtectedBytes passWordSecure, int iterationcount /*not implemented*/)
		{
			lock (locker_Rfc2898)
			{
				byte[] _PassBytes = null;

				// The 36-character cutoff decides which byte form of the password is used, so it
				// changes the derived key and the ID.
				if (passWordSecure.LengthChar > 36)
					_PassBytes = passWordSecure.ToBackwardCompatible().GetBytes();//for Backward Compatibility
				else
					_PassBytes = passWordSecure.GetBytes();

				// The salt is the password's own SHA-512 digest, which is 64 bytes, so
				// GenerateIDFromSaltAndPass never swaps in the fixed salt here.
				byte[] salt = Utils.GetSHA512(_PassBytes);
				byte[] version = (new UTF8Encoding(false)).GetBytes("Drive_Bytes_Rfc2898_V0");
				string _ID = GenerateIDFromSaltAndPass(salt, _PassBytes, version);
				IVKey holdedIV = null;
				// A hit returns the cached instance itself, so every caller with the same inputs
				// shares one IVKey.
				if (IVKeyHolder_Rfc2898.TryGetValue(_ID, out holdedIV))
				{
					Utils.ClearByteArrayFromMemory(ref salt, true);
					Utils.ClearByteArrayFromMemory(ref _PassBytes, true);
					return holdedIV;
				}
				byte[] Key = null;
				byte[] IV = null;
				// Each pass builds a fresh derivation object from the same inputs. The first pass
				// yields the 32-byte key and the second the 16-byte IV, always with 1000 rounds of
				// SHA1 whatever iterationcount is.
				for (int i = 0; i < 2; i++)
				{
#pragma warning disable CS0618 // Type or member is obsolete

					int iteration = 1000;
					using (var Rfc = new DeriveBytesRfc2898(_PassBytes, salt, iteration, HashAlgorithmNameX.SHA1, null))
					{
						if (i == 0)
							Key = Rfc.GetBytes(32);
						else
							IV = Rfc.GetBytes(16);
					}
#pragma warning restore CS0618 // Type or member is obsolete               
				}

				var newIV = new IVKey();
				newIV.ID = _ID;
				newIV.KEY = new ProtectedBytes(ref Key, false, ProtectedBytes.MemoryProtectionMode.AES, false);
				newIV.IV = new ProtectedBytes(ref IV, false, ProtectedBytes.MemoryProtectionMode.AES, false);
				Utils.ClearByteArrayFromMemory(ref Key, true);
				Utils.ClearByteArrayFromMemory(ref IV, true);
				Utils.ClearByteArrayFromMemory(ref salt, true);
				Utils.ClearByteArrayFromMemory(ref _PassBytes, true);
				IVKeyHolder_Rfc2898.TryAdd(newIV.ID, newIV);
				return newIV;


			}
		}

		#endregion

		public static IVKey Drive_Bytes_Rfc2898_V1(ProtectedBytes passWordSecure, byte[] Salt, int iterationcount, HashAlgorithmNameX algo, int KeySize, IRandom rnd = null)
		{
			lock (locker_Rfc2898)
			{
				byte[] _PassBytes = passWordSecure.GetBytes();
				byte[] salt = null;
				// Cloning keeps the caller's salt array from being wiped by the clears below.
				if (Salt == null || Salt.Length < 16)
					salt = (byte[])FixedSalt.Clone();
				else
					salt = (byte[])Salt.Clone();
				// The rnd argument is not part of the version string, so it does not affect the ID
				// or the cache lookup.
				byte[] version = (new UTF8Encoding(false)).GetBytes($"Drive_Bytes_Rfc2898_V1:{iterationcount}:{algo}:{KeySize}");
				string _ID = GenerateIDFromSaltAndPass(salt, _PassBytes, version);
				IVKey holdedIV = null;
				if (IVKeyHolder_Rfc2898.TryGetValue(_ID, out holdedIV))
				{
					Utils.ClearByteArrayFromMemory(ref salt, true);
					Utils.ClearByteArrayFromMemory(ref _PassBytes, true);
					return holdedIV;
				}
				byte[] Key;
				using (var Rfc = new DeriveBytesRfc2898(_PassBytes, salt, iterationcount, algo, rnd))
				{
					Key = Rfc.GetBytes(KeySize);
					// The stored key is the derivation output in reverse byte order; removing this
					// line changes every key this method returns.
					Array.Reverse(Key);
				}


				var newIV = new IVKey();
				newIV.ID = _ID;
				newIV.KEY = new ProtectedBytes(ref Key, false, ProtectedBytes.MemoryProtectionMode.AES, false);
				Utils.ClearByteArrayFromMemory(ref Key, true);
				Utils.ClearByteArrayFromMemory(ref salt, true);
				Utils.ClearByteArrayFromMemory(ref _PassBytes, true);
				IVKeyHolder_Rfc2898.TryAdd(newIV.ID, newIV);
				return newIV;
			}
		}
		#endregion

		#region DeriveBytes_Argon2id

		public static IVKey Drive_Bytes_Argon2id_V1(ProtectedBytes passWordSecure, byte[] Salt, uint iterationcount, uint KeySize, uint memorysize = 1024 * 8)
		{
			lock (locker_Argon2id)
			{
				byte[] _PassBytes = passWordSecure.GetBytes();
				byte[] salt = null;
				if (Salt == null || Salt.Length < 16)
					salt = (byte[])FixedSalt.Clone();
				else
					salt = (byte[])Salt.Clone();
				byte[] version = (new UTF8Encoding(false)).GetBytes($"Drive_Bytes_Argon2id_V1:{iterationcount}:{KeySize}:{memorysize}");
				string _ID = GenerateIDFromSaltAndPass(salt, _PassBytes, version);
				IVKey holdedIV = null;
				if (IVKeyHolder_Argon2id.TryGetValue(_ID, out holdedIV))
				{
					Utils.ClearByteArrayFromMemory(ref salt, true);
					Utils.ClearByteArrayFromMemory(ref _PassBytes, true);
					return holdedIV;
				}
				// Parallelism is fixed at 2 and is not in the version string; memorysize defaults
				// to 8192.
				uint Parallel = 2;
				var Argon2KDF = new Argon2IDKdf();
				byte[] Key = Argon2KDF.Transform(_PassBytes, salt, null, null, KeySize, Parallel, iterationcount, memorysize);

				var newIV = new IVKey();
				newIV.ID = _ID;
				newIV.KEY = new ProtectedBytes(ref Key, false, ProtectedBytes.MemoryProtectionMode.AES, false);
				Utils.ClearByteArrayFromMemory(ref Key, true);
				Utils.ClearByteArrayFromMemory(ref salt, true);
				Utils.ClearByteArrayFromMemory(ref _PassBytes, true);
				IVKeyHolder_Argon2id.TryAdd(newIV.ID, newIV);
				return newIV;
			}
		}


		#endregion
	}
}
