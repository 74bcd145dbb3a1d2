/*
 * Base of the keys handed out by the key manager: it holds the id and dates and wraps the
 * encryptor in a Lazy, so the encryptor is built on the first CreateEncryptorInstance call and
 * then shared by later calls.
 */
namespace Renvolia.Web.DataProtection.KeyManagement
{
	using System;

	/// <summary>Key whose encryptor is built once, when first needed</summary>
	internal abstract class KeyBase : IKey
	{
		private readonly Lazy<IAuthenticatedEncryptor> m_encryptor;

		protected KeyBase(Guid keyId, DateTimeOffset creationDate, DateTimeOffset activationDate, DateTimeOffset expirationDate, Lazy<IAuthenticatedEncryptor> encryptor)
		{
			this.KeyId = keyId;
			this.CreationDate = creationDate;
			this.ActivationDate = activationDate;
			this.ExpirationDate = expirationDate;
			m_encryptor = encryptor;
		}

		public Guid KeyId { get; }

		public DateTimeOffset CreationDate { get; }

		public DateTimeOffset ActivationDate { get; }

		public DateTimeOffset ExpirationDate { get; }

		/// <summary>
		/// Starts false; only code in this assembly can set it.
		/// </summary>
		public bool IsRevoked { get; internal set; }

		public IAuthenticatedEncryptor CreateEncryptorInstance() => m_encryptor.Value;
	}

}
