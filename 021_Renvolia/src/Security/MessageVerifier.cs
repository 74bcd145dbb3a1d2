/*
 * Verification-only key source for SignatureManager: public keys come from a certificate or a
 * lookup delegate, and any request for a private key throws.
 */
namespace Renvolia.Security
{
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using Renvolia.Diagnostics.Contracts;

	public class MessageVerifier : SignatureManager
	{
		public MessageVerifier(X509Certificate2 certificate)
		{
			Contract.NotNull(certificate);

			// Every key id resolves to the certificate's public key, which is read again on each
			// lookup.
			m_getKey = _ => certificate.PublicKey.Key;
		}

		public MessageVerifier(Func<string, AsymmetricAlgorithm?> readKey)
		{
			m_getKey = readKey;
		}

		protected override AsymmetricAlgorithm? GetPublicKey(string keyId)
		{
			return this.GetKey(keyId);
		}

		protected override AsymmetricAlgorithm? GetPrivateKey(string keyId)
		{
			throw new NotImplementedException("MessageVerifier cannot access private key");
		}

	}

}
