/*
 * A named queue handle that forwards each post and send to the dispatcher that created it. It
 * passes itself along, so the dispatcher stamps the queue's name on each message. Post returns at
 * once, while SendAsync returns the dispatcher's task.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Messaging.Queues
{

	/// <summary>Queue of messages with the same QueueName</summary>
	[DebuggerDisplay("Name={Name}")]
	public class MessageQueue : IMessageQueue
	{

		/// <summary>
		/// Called by the dispatcher's GetOrCreateQueue, which caches one instance per name.
		/// </summary>
		internal MessageQueue(MessageDispatcher dispatcher, string name)
		{
			if (dispatcher == null) throw new ArgumentNullException(nameof(dispatcher));
			if (name == null) throw new ArgumentNullException(nameof(name));
			this.Name = name;
			this.Dispatcher = dispatcher;
		}

		public string Name { get; private set; }

		internal MessageDispatcher Dispatcher { get; private set; }

		public void Post(object data)
		{
			this.Dispatcher.Post(this, data, default(DateTime?));
		}

		public void Post(object data, DateTime validUntil)
		{
			this.Dispatcher.Post(this, data, validUntil);
		}

		public Task SendAsync(object data, CancellationToken cancellationToken)
		{
			return this.Dispatcher.SendAsync(this, data, default(DateTime?), cancellationToken);
		}

		/// <summary>
		/// Sends a message that expires at a set time, with no cancellation token.
		/// </summary>
		public Task SendAsync(object data, DateTime validUntil)
		{
			return this.Dispatcher.SendAsync(this, data, validUntil, CancellationToken.None);
		}

	}

}
