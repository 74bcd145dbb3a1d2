using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Time;
using Renvolia.Threading.Tasks;

namespace Renvolia.Messaging.Queues
{

	/// <summary>Processes outgoing messages</summary>
	public class MessageDispatcher : IObservable<IList<IOutgoingMessage>>, IDisposable
	{

		/// <summary>
		/// Left null, messages are created without a call to Sign.
		/// </summary>
		public MessageOriginCredentials Credentials { get; set; }

		private bool m_disposed;
		private readonly CancellationTokenSource m_cts = new CancellationTokenSource();
		/// <summary>
		/// Ordinal comparison, so "Orders" and "orders" are two separate queues.
		/// </summary>
		private readonly Dictionary<string, MessageQueue> m_queues = new Dictionary<string, MessageQueue>(StringComparer.Ordinal);

		private readonly Subject<IOutgoingMessage> m_batchingSubject = new Subject<IOutgoingMessage>();
		private readonly Subject<IList<IOutgoingMessage>> m_subject = new Subject<IList<IOutgoingMessage>>();

		private readonly ITimeProvider m_clock = GlobalTime.Default;

		/// <summary>Constructs a new instance of a dispatcher that will immediately send all incoming messages</summary>
		public MessageDispatcher()
		{
			// Immediate mode: every message reaches subscribers alone, wrapped in a one-element
			// array.
			m_batchingSubject
				.Select(msg => new[] { msg })
				.Subscribe(m_subject);
		}

		/// <summary>Constructs a new instance of a dispatcher that will buffer all incoming messages until they are sent in batches</summary>
		/// <param name="batchDelay">Maximum delay before a batch is created</param>
		/// <param name="batchSize">Maximal batch size</param>
		public MessageDispatcher(TimeSpan batchDelay, int batchSize)
		{
			// Buffer emits when batchSize items arrive or when batchDelay elapses, whichever comes
			// first. A timer tick with nothing queued yields an empty list, which is dropped here.
			m_batchingSubject
				.Buffer(batchDelay, batchSize)
				.Where(batch => batch != null && batch.Count > 0)
				.Subscribe(m_subject);
		}

		/// <summary>
		/// Subjects do not replay, so messages posted before an observer subscribes are never
		/// delivered to it.
		/// </summary>
		public IDisposable Subscribe(IObserver<IList<IOutgoingMessage>> observer)
		{
			return m_subject.Subscribe(observer);
		}

		#region Sending...

		/// <summary>Create a new message to be sent</summary>
		/// <param name="queue">Queue used to dispath the message</param>
		/// <param name="data">Message payload</param>
		/// <param name="validUntil">Optional expiration date</param>
		/// <param name="cancellationToken">Token used to cancel the message while it is being sent</param>
		/// <param name="tcs">Optional completion source that will be attached to .SendAsync(..) result</param>
		internal OutgoingMessage CreateMessage(IMessageQueue queue, object data, DateTime? validUntil, CancellationToken cancellationToken, TaskCompletionSource<IOutgoingMessage> tcs = null)
		{
			// Created is always stored in UTC. Its Ticks feed the signing hash.
			var now = m_clock.Now.ToUniversalTime();

			var msg = new Message
			{
				Id = Guid.NewGuid(),
				QueueName = queue.Name,
				Created = now,
				ValidUntil = validUntil,
				Data = data
			};

			// Runs after Id, QueueName and Created are assigned, because the signing hash reads
			// those fields.
			if (this.Credentials != null)
			{
				this.Credentials.Sign(msg);
			}

			return new OutgoingMessage
			{
				Message = msg,
				Queue = queue,
				Cancellation = cancellationToken,
				Completion = tcs
			};
		}

		/// <summary>Post a new message in the this pool.</summary>
		/// <param name="queue">Target queue</param>
		/// <param name="data">Message payload</param>
		/// <param name="validUntil">Optional expiration date</param>
		internal void Post(IMessageQueue queue, object data, DateTime? validUntil)
		{
			EnsureCanSend();

			// Fire and forget: there is no completion source and no cancellation token.
			var msg = CreateMessage(queue, data, validUntil, CancellationToken.None);

			m_batchingSubject.OnNext(msg);
		}

		/// <summary>Send a new message using this pool.</summary>
		/// <param name="queue">Target queue</param>
		/// <param name="data">Message data</param>
		/// <param name="validUntil">Optional expiration date</param>
		/// <param name="cancellationToken">Optional cancellation token</param>
		internal Task SendAsync(IMessageQueue queue, object data, DateTime? validUntil, CancellationToken cancellationToken)
		{
			EnsureCanSend();
			// Checked before the message is built, so a cancelled call creates no message and no
			// Id.
			if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();

			var msg = CreateMessage(queue, data, validUntil, cancellationToken, new TaskCompletionSource<IOutgoingMessage>());
			
			if (msg == null) throw new InvalidOperationException("Cannot send null messages");

			// Goes straight to subscribers and skips the batching subject, so SendAsync is never
			// delayed by batchDelay.
			m_subject.OnNext(new IOutgoingMessage[] { msg });

			// Nothing in this class completes this task. It is left to whatever observer receives
			// the message.
			return msg.Completion.Task;
		}



		#endregion

		public IMessageQueue GetQueue(string name)
		{
			return GetOrCreateQueue(name, true);
		}

		/// <summary>
		/// When the queue is missing and createIfMissing is false, this returns null.
		/// </summary>
		internal MessageQueue GetOrCreateQueue(string name, bool createIfMissing)
		{
			Contract.NotNullOrEmpty(name, nameof(name));

			EnsureNotDisposed();

			MessageQueue queue;
			if (!m_queues.TryGetValue(name, out queue))
			{
				if (createIfMissing)
				{
					queue = new MessageQueue(this, name);
					m_queues[name] = queue;
				}
			}
			return queue;
		}

		public void StopSending()
		{
			// After this, EnsureCanSend throws OperationCanceledException for every Post and
			// SendAsync.
			m_cts.SafeCancel();
			m_batchingSubject.OnCompleted();
			m_subject.OnCompleted();
		}

		public void Dispose()
		{
			if (!m_disposed)
			{
				try
				{
					// Keeps StopSending from running again when the dispatcher was already
					// stopped.
					if (!m_cts.IsCancellationRequested)
					{
						StopSending();
					}
					m_batchingSubject.Dispose();
					m_subject.Dispose();
					m_queues.Clear();
				}
				finally
				{
					// Set in finally, so the dispatcher counts as disposed even if a step above
					// threw.
					m_disposed = true;
				}
			}
		}

		private void EnsureCanSend()
		{
			// Disposed gives InvalidOperationException, while stopped but not disposed gives
			// OperationCanceledException.
			if (m_disposed) throw new InvalidOperationException("Cannot post any new message to this pool");
			if (m_cts.IsCancellationRequested) m_cts.Token.ThrowIfCancellationRequested();
		}

		public void EnsureNotDisposed()
		{
			if (m_disposed) throw new ObjectDisposedException(GetType().Name, "Cannot access a disposed Dispatcher");
		}

	}
}
