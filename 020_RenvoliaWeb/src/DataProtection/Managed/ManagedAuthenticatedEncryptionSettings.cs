namespace Renvolia.Web.DataProtection.Managed
{
	using System;
	using System.Security.Cryptography;

	/// <summary>Algorithms of a managed encryptor: a symmetric cipher in CBC mode, then a keyed hash over the result</summary>
	public sealed class ManagedAuthenticatedEncryptionSettings
	{
		/// <summary>Type of the <see cref="SymmetricAlgorithm"/> (default: <see cref="Aes"/>)</summary>
		public Type EncryptionAlgorithmType { get; set; } = typeof(Aes);

		/// <summary>Key size of the cipher, in bits</summary>
		public int EncryptionAlgorithmKeySize { get; set; } = 256;

		/// <summary>Type of the <see cref="KeyedHashAlgorithm"/> (default: <see cref="HMACSHA256"/>)</summary>
		public Type ValidationAlgorithmType { get; set; } = typeof(HMACSHA256);
	}

}
