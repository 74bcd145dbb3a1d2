/*
 * A serializable configuration exception that carries a Reason alongside the message, substitutes
 * a default for either one when it is null, and carries Reason across serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace Renvolia.WES.Models
{
	[Serializable]
	public sealed class WesConfigurationException : Exception
    {

		public WesConfigurationException() : this(null, null, null)
		{ }

		public WesConfigurationException(string message, string reason, Exception innerException)
			: base(message ?? "The configuration of this WES device is invalid", innerException)
		{
			this.Reason = reason ?? "InvalidConfiguration";
		}

		private WesConfigurationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this.Reason = info.GetString(nameof(this.Reason));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Stored under the same key that the serialization constructor reads, so renaming one
			// side would lose Reason on deserialization.
			info.AddValue(nameof(this.Reason), this.Reason);
		}

		public string Reason { get; }
    }
}
