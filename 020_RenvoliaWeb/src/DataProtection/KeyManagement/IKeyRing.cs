namespace Renvolia.Web.DataProtection.KeyManagement
{
	using System;

	/// <summary>Keys known at one time, with the default key that protects new payloads</summary>
	public interface IKeyRing
	{
		Guid DefaultKeyId { get; }

		IAuthenticatedEncryptor DefaultAuthenticatedEncryptor { get; }

		/// <summary>Encryptor of a key of the ring, or null if the ring does not hold it</summary>
		IAuthenticatedEncryptor GetAuthenticatedEncryptorByKeyId(Guid keyId, out bool isRevoked);
	}

}
