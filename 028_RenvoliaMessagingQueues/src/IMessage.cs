using System;
using Renvolia.Serialization.Json;

namespace Renvolia.Messaging.Queues
{
	/// <summary>Message sent to a queue</summary>
	public interface IMessage
	{
		/// <summary>Unique ID for this message</summary>
		Guid Id { get; }
		/// <summary>Name of the target queue</summary>
		string QueueName { get; }
		/// <summary>Date and time this message has been created</summary>
		DateTime Created { get; }
		/// <summary>Optional expiration date of the message</summary>
		/// <remarks>After this date and time, the message is considered expired and should be dropped</remarks>
		DateTime? ValidUntil { get; }
		/// <summary>Content of the message</summary>
		object Data { get; }
		/// <summary>Set to the instance the message was sent by (or null)</summary>
		string Origin { get; }
		/// <summary>Optional signature of the origin</summary>
		byte[] Signature { get; }
	}

}
