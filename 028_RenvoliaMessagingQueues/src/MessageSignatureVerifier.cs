/*
 * Checks a message's signature against a hash rebuilt from the same fields the generator hashes,
 * and reports each failure as a SecurityException. The hash name must match the one the signer
 * used, or even genuine signatures fail.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.Messaging.Queues
{
	public sealed class MessageSignatureVerifier : IMessageSignatureVerifier
	{

		public MessageSignatureVerifier(AsymmetricSignatureDeformatter deformatter)
		{
			Contract.NotNull(deformatter, nameof(deformatter));
			this.Deformatter = deformatter;
		}

		/// <summary>
		/// With no hashAlgorithm this falls back to SHA1, the same default the generator uses.
		/// </summary>
		public MessageSignatureVerifier(RSA publicKey, string hashAlgorithm = null)
		{
			Contract.NotNull(publicKey, nameof(publicKey));
			var deformatter = new RSAPKCS1SignatureDeformatter(publicKey);
			this.HashName = hashAlgorithm ?? "SHA1";
			deformatter.SetHashAlgorithm(this.HashName);
			this.Deformatter = deformatter;
		}

		private AsymmetricSignatureDeformatter Deformatter { get; }

		/// <summary>Hash algorithm that the signature is made with (SHA1 unless the key was given with another)</summary>
		private string HashName { get; } = "SHA1";

		public void VerifySignature(IMessage message)
		{
			Contract.NotNull(message, nameof(message));

			// compute hash
			var signature = message.Signature;
			// An absent or empty signature is rejected before any hashing work.
			if (signature == null || signature.Length == 0)
			{
				throw new SecurityException("Invalid message: Missing signature");
			}

			var hash = MessageSigningHelper.ComputeMessageHash(message, this.HashName);
			bool isOk;
			// Exceptions thrown for a malformed signature become a SecurityException, while errors
			// that IsFatalError flags pass through unchanged.
			try
			{
				isOk = this.Deformatter.VerifySignature(hash, message.Signature);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				throw new SecurityException("Invalid message: Malformed signature", e);
			}
			if (!isOk)
			{
				throw new SecurityException("Invalid message: Invalid signature");
			}
		}
	}

}
