namespace Renvolia.Messaging.Queues
{
	using System;
	using System.Reactive.Concurrency;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using System.Threading;
	using Renvolia.Diagnostics;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;

	/// <summary>Routes incoming messages to one of the registered receivers</summary>
	public class MessageRouter : IDisposable
	{
		private readonly CancellationTokenSource m_cts = new CancellationTokenSource();
		private readonly System.Reactive.Subjects.Subject<IMessage> m_subject = new System.Reactive.Subjects.Subject<IMessage>();

		private bool m_disposed;
		private long m_received;

		private static readonly SiouxSink Sioux = new SiouxSink("MSGQ", nameof(MessageRouter));

		/// <summary>Global exception handler, that should be called when a handler fails with a non-fatal exception</summary>
		public Action<IMessage, Exception> OnUnhandledError { get; set; }

		/// <summary>Number of messages that have been received (but not necessarily fully processed)</summary>
		public long TotalReceivedMessages { get { return m_received; } }

		/// <summary>Process an incoming message</summary>
		public void Process(IMessage message)
		{
			if (m_cts.IsCancellationRequested)
			{
				throw new InvalidOperationException("Router cannot accept any more messages");
			}

			Interlocked.Increment(ref m_received);
			m_subject.OnNext(message);
		}

		internal IDisposable CreateSubscription(IObserver<IMessage> observer, Func<string, bool> filter)
		{
			var query = filter != null ? m_subject.Where(rm => filter(rm.QueueName)) : m_subject;
			return query.ObserveOn(Scheduler.Default).Subscribe(observer);
		}

		/// <summary>Create a subscription to a single queue</summary>
		/// <param name="pattern">Name of the queue (or pattern to watch ("*" = all, "foo*" = all queues starting with foo, ...)</param>
		/// <param name="handler">Method that will handle all received messages for this queue</param>
		public IDisposable Subscribe(string pattern, Action<object, string> handler)
		{
			if (m_disposed) throw new ObjectDisposedException(GetType().Name, "Cannot access disposed MesageRouter");
			if (Sioux.IsProfile) Sioux.Profile("Subscribe('" + pattern + "', ...)");

			return CreateSubscription(System.Reactive.Observer.Create<IMessage>(
				(msg) =>
				{
					try
					{
						if (Sioux.IsProfile) Sioux.Profile("Processing message " + msg.Id.ToString() + "@" + msg.QueueName + " on subscription " + pattern);
						handler(msg.Data, msg.QueueName);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						if (this.OnUnhandledError != null) this.OnUnhandledError(msg, e);
						else if (Sioux.IsError) Sioux.Error("Handler for pattern '" + pattern + "' failed to process message " + msg.Id.ToString(), e);
					}
				}), CreateFilter(pattern));
		}

		/// <summary>Create a subscription to a single queue</summary>
		/// <param name="pattern">Name of the queue (or pattern to watch ("*" = all, "foo*" = all queues starting with foo, ...)</param>
		/// <param name="handler">Method that will handle all received messages for this queue</param>
		public IDisposable Subscribe(string pattern, Action<object> handler)
		{
			if (m_disposed) throw new ObjectDisposedException(GetType().Name, "Cannot access disposed MesageRouter");
			if (Sioux.IsProfile) Sioux.Profile("Subscribe('" + pattern + "', ...)");

			return CreateSubscription(System.Reactive.Observer.Create<IMessage>(
				(msg) =>
				{
					try
					{
						if (Sioux.IsProfile) Sioux.Profile("Processing message " + msg.Id.ToString() + "@" + msg.QueueName + " on subscription " + pattern);
						handler(msg.Data);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						if (this.OnUnhandledError != null) this.OnUnhandledError(msg, e);
						else if (Sioux.IsError) Sioux.Error("Handler for pattern '" + pattern + "' failed to process message " + msg.Id.ToString() + "@" + msg.QueueName, e);
					}
				}), CreateFilter(pattern));
		}

		private static Func<string, bool> CreateFilter(string pattern)
		{
			if (String.IsNullOrEmpty(pattern) || pattern == "*")
			{
				return null;
			}

			if (pattern.EndsWith("*", StringComparison.Ordinal))
			{
				string prefix = pattern.Substring(0, pattern.Length - 1);
				return (s) => s != null && s.StartsWith(prefix, StringComparison.Ordinal);
			}

			return (s) => s == pattern;
		}


		/// <summary>Dispose this instance</summary>
		public void Dispose()
		{
			if (!m_disposed)
			{
				m_disposed = true;
				m_subject.OnCompleted();
				m_subject.Dispose();
				m_cts.SafeCancel();
			}
		}

	}
}
