using System;

namespace System.Security.CryptographyX.Hash
{
    /// <summary>
    /// A name of a hash algorithm.
    /// </summary>
    public readonly struct HashAlgorithmNameX : IEquatable<HashAlgorithmNameX>
    {
        private readonly string _name;

        /// <summary>
        /// MD5
        /// </summary>
        public static HashAlgorithmNameX MD5 => new HashAlgorithmNameX("MD5");


        public static HashAlgorithmNameX SHA1 => new HashAlgorithmNameX("SHA1");

       
        public static HashAlgorithmNameX SHA256 => new HashAlgorithmNameX("SHA256");

      
        public static HashAlgorithmNameX SHA384 => new HashAlgorithmNameX("SHA384");

        
        public static HashAlgorithmNameX SHA512 => new HashAlgorithmNameX("SHA512");

        /// <summary>
        /// Blake2b
        /// </summary>
        public static HashAlgorithmNameX Blake2b => new HashAlgorithmNameX("Blake2b");


        /// <summary>
        /// Blake3
        /// </summary>
        public static HashAlgorithmNameX Blake3 => new HashAlgorithmNameX("Blake3");



        public HashAlgorithmNameX(string name)
        {
            _name = name;
        }
       

        /// <summary>
        /// Gets the name of the algorithm.
        /// </summary>
        /// <value>
        /// The name of the algorithm.
        /// </value>
        public string Name => _name;

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns>
        /// Returns a string representation of this object.
        /// </returns>
        public override string ToString() => _name ?? string.Empty;

        /// <summary>
        /// Returns a value that indicates whether this instance is equal to a specified object.
        /// </summary>
        /// <param name="obj">An object </param>
        /// <returns><c>true</c> if obj equals the type and value of this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj) =>
            obj is HashAlgorithmNameX other && Equals(other);

        /// <summary>
        /// Returns a value that indicates whether this instance is equal to a specified <see cref="HashAlgorithmNameX"/> value.
        /// </summary>
        /// <param name="other">An <see cref="HashAlgorithmNameX"/> object to compare with this instance.</param>
        /// <returns><c>true</c> if other equals the value of this instance; otherwise, <c>false</c>.</returns>
        public bool Equals(HashAlgorithmNameX other) => _name == other._name;

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>Returns a 32-bit signed integer hash code.</returns>
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;

        /// <summary>
        /// Returns a value that indicates whether two <see cref="HashAlgorithmNameX"/> instances are equal.
        /// </summary>
        /// <param name="left">A <see cref="HashAlgorithmNameX"/> value .</param>
        /// <param name="right">A <see cref="HashAlgorithmNameX"/> value .</param>
        /// <returns><c>true</c> if left and right are equal; otherwise, <c>false</c>.</returns>
        public static bool operator ==(HashAlgorithmNameX left, HashAlgorithmNameX right) => left.Equals(right);

        /// <summary>
        /// Returns a value that indicates whether two <see cref="HashAlgorithmNameX"/> instances are not equal.
        /// </summary>
        /// <param name="left">A <see cref="HashAlgorithmNameX"/> value .</param>
        /// <param name="right">A <see cref="HashAlgorithmNameX"/> value .</param>
        /// <returns><c>true</c> if left and right are not equal; otherwise, <c>false</c>.</returns>
        public static bool operator !=(HashAlgorithmNameX left, HashAlgorithmNameX right) => !(left == right);
    }
}
