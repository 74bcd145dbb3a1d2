using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Messaging.Queues
{

	/// <summary>
	/// Obtained from MessageDispatcher.GetQueue. Post returns without waiting, while SendAsync
	/// returns a task that completes only when the message's completion source is set.
	/// </summary>
	public interface IMessageQueue
	{

		/// <summary>Name of the queue</summary>
		string Name { get; }

		/// <summary>Post a new message without expiration time</summary>
		/// <param name="data">Message payload</param>
		void Post(object data);

		/// <summary>Post a new message that will expire at a specified time</summary>
		/// <param name="data">Message payload</param>
		/// <param name="validUntil">UTC expiration time</param>
		void Post(object data, DateTime validUntil);

		/// <summary>Send a new message</summary>
		/// <param name="data">Message payload</param>
		/// <param name="cancellationToken">Cancellation Token</param>
		Task SendAsync(object data, CancellationToken cancellationToken);

	}

}
