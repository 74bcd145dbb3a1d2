/*
 * Signing-only key source for SignatureManager: the private key comes from a fixed instance or a
 * lookup delegate, and any request for a public key throws.
 */
namespace Renvolia.Security
{
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	public class MessageSigner : SignatureManager
	{
		public MessageSigner(string keyId, AsymmetricAlgorithm privateKey)
		{
			// Every key id resolves to this same private key.
			m_getKey = _ => privateKey;
		}

		public MessageSigner(Func<string, AsymmetricAlgorithm?> readKey)
		{
			m_getKey = readKey;
		}

		protected override AsymmetricAlgorithm? GetPublicKey(string keyId)
		{
			throw new NotImplementedException("MessageSigner does not have access to public keys");
		}

		protected override AsymmetricAlgorithm? GetPrivateKey(string keyId)
		{
			return this.GetKey(keyId);
		}

	}

}
