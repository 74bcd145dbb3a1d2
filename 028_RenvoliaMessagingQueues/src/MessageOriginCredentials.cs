namespace Renvolia.Messaging.Queues
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Security.Cryptography;

	/// <summary>Set of credentials used by the message origin to sign outgoing messages</summary>
	public class MessageOriginCredentials
	{
		public MessageOriginCredentials(string name, System.Security.Cryptography.RSA key = null)
		{
			this.Name = name;

			if (key != null)
			{
				this.Key = key;
				this.SignatureGenerator = new MessageSignatureGenerator(key);
			}
		}

		/// <summary>Name of the message origin</summary>
		public string Name { get; }

		/// <summary>Generator of message signatures (or null if the sender does not support signed messages)</summary>
		public IMessageSignatureGenerator SignatureGenerator { get; }

		/// <summary>Private RSA key (used to generated digital signatures)</summary>
		private System.Security.Cryptography.RSA Key { get; set; }

		/// <summary>Sign a message using these credentials</summary>
		internal void Sign(Message message)
		{
			Contract.NotNull(message, nameof(message));

			message.Origin = this.Name;
			if (this.SignatureGenerator != null)
			{
				message.Signature = this.SignatureGenerator.ComputeSignature(message);
			}
		}

	}

}
