namespace Renvolia.Web.DataProtection.KeyManagement
{
	using System;

	/// <summary>Key of a key ring, with its lifetime</summary>
	public interface IKey
	{
		Guid KeyId { get; }

		DateTimeOffset CreationDate { get; }

		/// <summary>Date from which the key can be the default key</summary>
		DateTimeOffset ActivationDate { get; }

		/// <summary>Date from which the key no longer protects new payloads</summary>
		DateTimeOffset ExpirationDate { get; }

		/// <summary>A revoked key no longer unprotects anything</summary>
		bool IsRevoked { get; }

		IAuthenticatedEncryptor CreateEncryptorInstance();
	}

}
