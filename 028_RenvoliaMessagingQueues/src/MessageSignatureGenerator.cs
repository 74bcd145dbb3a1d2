/*
 * Signs a message by hashing its origin, id, creation ticks and queue name through
 * MessageSigningHelper, then passing that hash to an asymmetric signature formatter. Either
 * constructor fixes the formatter and the hash algorithm name before any signing.
 */
using System.Security.Cryptography;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Tools;

namespace Renvolia.Messaging.Queues
{
	public sealed class MessageSignatureGenerator : IMessageSignatureGenerator
	{

		/// <summary>
		/// HashName keeps its "SHA1" initializer on this path, so the given formatter must accept a
		/// SHA1 hash.
		/// </summary>
		public MessageSignatureGenerator(AsymmetricSignatureFormatter formatter)
		{
			Contract.NotNull(formatter, nameof(formatter));
			this.Formatter = formatter;
		}

		public MessageSignatureGenerator(RSA privateKey, string hashAlgorithm = null)
		{
			Contract.NotNull(privateKey, nameof(privateKey));
			var formatter = new RSAPKCS1SignatureFormatter(privateKey);
			this.HashName = hashAlgorithm ?? "SHA1";
			formatter.SetHashAlgorithm(this.HashName);
			this.Formatter = formatter;
		}

		private AsymmetricSignatureFormatter Formatter { get; }

		/// <summary>Hash algorithm that the signature is made with (SHA1 unless the key was given with another)</summary>
		private string HashName { get; } = "SHA1";

		public byte[] ComputeSignature(IMessage message)
		{
			Contract.NotNull(message, nameof(message));

			// compute hash
			var hash = MessageSigningHelper.ComputeMessageHash(message, this.HashName);
			return this.Formatter.CreateSignature(hash);
		}

	}

}
