using System.Security.Cryptography;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Tools;

namespace Renvolia.Messaging.Queues
{
	public sealed class MessageSignatureGenerator : IMessageSignatureGenerator
	{

		public MessageSignatureGenerator(AsymmetricSignatureFormatter formatter)
		{
			Contract.NotNull(formatter, nameof(formatter));
			this.Formatter = formatter;
		}

		public MessageSignatureGenerator(RSA privateKey, string hashAlgorithm = null)
		{
			Contract.NotNull(privateKey, nameof(privateKey));
			var formatter = new RSAPKCS1SignatureFormatter(privateKey);
			// A null hashAlgorithm falls back to "SHA1". The verifier must be set up with the same
			// name, or valid signatures will fail.
			formatter.SetHashAlgorithm(hashAlgorithm ?? "SHA1");
			this.Formatter = formatter;
		}

		private AsymmetricSignatureFormatter Formatter { get; }

		public byte[] ComputeSignature(IMessage message)
		{
			Contract.NotNull(message, nameof(message));

			// compute hash
			var hash = MessageSigningHelper.ComputeMessageHash(message);
			// Signs the UTF-8 bytes from MessageSigningHelper, not the payload. Data and
			// ValidUntil do not affect the signature.
			return this.Formatter.CreateSignature(hash);
		}

	}

}
