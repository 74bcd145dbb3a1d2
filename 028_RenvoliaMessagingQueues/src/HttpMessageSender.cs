namespace Renvolia.Messaging.Queues
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Reactive;
	using System.Reactive.Concurrency;
	using System.Reactive.Linq;
	using System.Runtime.CompilerServices;
	using System.Security.Authentication;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using Renvolia.Web;
	using Renvolia.Web.Client;

	/// <summary>Send messages over HTTP</summary>
	public class HttpMessageSender : IMessageSender, IDisposable
	{

		/// <summary>Low-level <see cref="DspWebClient">HTTP client</see> used to send the messages</summary>
		public DspWebClient WebClient { get; private set; }

		/// <summary>Remote server endpoint</summary>
		public Uri EndPoint { get; private set; }

		/// <summary>Path of the POST endpoint, on the remote server</summary>
		protected string PostUrl { get; private set; }

		/// <summary>Dispatcher that will drive the delivery of messages to the remote endpoint</summary>
		public MessageDispatcher Dispatcher { get; private set; }

		/// <summary>Optional custom User-Agent that will be specified to the remote server, to identify this application layer</summary>
		public string UserAgent { get; set; }

		public static string DefaultUserAgent = "RenvoliaMsgQ/" + KTL.GetAssemblyFileVersion(typeof(HttpMessageSender))?.ToString();

		private static readonly SiouxSink Sioux = new SiouxSink("MSGQ", nameof(HttpMessageSender));

		private IDisposable Subscription { get; set; }

		private TaskCompletionSource<object> m_doneSending;

		private long m_pendingBatchCount;
		private readonly CancellationTokenSource m_cts = new CancellationTokenSource();

		/// <summary>Global state notifier, called just BEFORE a batch is about to be sent</summary>
		/// <remarks>Since the same list contains messages in different states, you MUST check the state before acting on it</remarks>
		public Action<IList<IOutgoingMessage>> OnBatchSending { get; set; }

		/// <summary>Global state notifier, called when a batch has failed</summary>
		/// <remarks>Since the same list contains messages in different states, you MUST check the state before acting on it</remarks>
		public Action<IList<IOutgoingMessage>, Exception> OnBatchError { get; set; }

		/// <summary>Global state notifier, called when a batch has successfully completed</summary>
		/// <remarks>Since the same list contains messages in different states, you MUST check the state before acting on it</remarks>
		public Action<IList<IOutgoingMessage>> OnBatchSuccess { get; set; }

		/// <summary>Settings used to serialize messages into JSON</summary>
		public CrystalJsonSettings JsonSettings { get; set; }

		long m_totalReceivedMessages;

		/// <summary>Total number of messages that have been received by this sender</summary>
		public long TotalReceivedMessages { get { return m_totalReceivedMessages; } }

		long m_totalProcessedMessages;

		/// <summary>Total number of messages that have been processed by this sender</summary>
		public long TotalProcessedMessages { get { return m_totalProcessedMessages; } }

		public long PendingBatches { get { return m_pendingBatchCount; } }

		/// <summary>Create a new HTTP message sender</summary>
		/// <param name="dispatcher">Dispatcher that will drive the sending of messages</param>
		/// <param name="endPoint">Base URL for reaching the remote server</param>
		/// <param name="secureProtocols">Type of SSL/TLS protocol(s) to use for HTTPS targets</param>
		/// <param name="userAgent">Custom UserAgent to specified to the remove server (optional)</param>
		/// <param name="keepAlive">When true (default), keep the connection alive between successive messages. Set to false to force a server reconnect for every POST </param>
		public HttpMessageSender(MessageDispatcher dispatcher, Uri endPoint, SslProtocols secureProtocols, string userAgent = null, bool keepAlive = true)
		{
			this.Dispatcher = dispatcher;
			this.EndPoint = endPoint;
			this.WebClient = new DspWebClient(endPoint)
			{
				UserAgent = !string.IsNullOrEmpty(userAgent) ? userAgent : DefaultUserAgent,
				KeepAlive = keepAlive,
				SecureProtocols = secureProtocols
			};
			this.PostUrl = UrlUtility.Combine(endPoint.AbsolutePath, "post");
			this.JsonSettings = CrystalJsonSettings.JsonCompact.WithIso8601Dates();
		}

		/// <summary>Start processing the queue</summary>
		public void Start()
		{
			System.Reactive.PlatformServices.EnlightenmentProvider.EnsureLoaded();

			var ct = m_cts.Token;

			//note: lock is only to protect against re-entrancy. Anything else is a bug
			lock (this)
			{
				if (this.Subscription != null)
				{
					throw new InvalidOperationException("Sender is already started");
				}

				if (m_doneSending != null)
				{
					m_doneSending.TrySetCanceled();
				}
				m_doneSending = new TaskCompletionSource<object>();

				this.Subscription = this.Dispatcher
					.Select((batch) =>
					{ // Update "pending batch" count on reception.
						Interlocked.Increment(ref m_pendingBatchCount);
						Interlocked.Add(ref m_totalReceivedMessages, batch.Count);
						return batch;
					})
					.ObserveOn(Scheduler.Default)
					.SelectAsync((batch) => this.SendBatchAsync(batch, ct))
					.Subscribe((_) =>
					{ // Update "pending batch" count at each batch.
						Interlocked.Decrement(ref m_pendingBatchCount);
					},
					OnCompleteSendingWithError,
					OnCompleteSendingSuccessully);
			}
		}

		/// <summary>Stop processing the queue</summary>
		public void Stop()
		{
			//note: lock is only to protect against re-entrancy. Anything else is a bug
			lock (this)
			{
				if (this.Subscription != null)
				{
					this.Subscription.Dispose();
					this.Subscription = null;
				}
			}
		}

		/// <summary>Wait asynchronously until all pending messages have been sent</summary>
		public Task DrainAsync()
		{
			var ts = m_doneSending;
			return ts?.Task ?? Task.CompletedTask;
		}

		/// <summary>Wait until all pending messages have been sent, eg: for sending the final messages before shutting down a process.</summary>
		/// <param name="timeout">Maximum delay before aborting, or TimeSpan.Zero to wait indefinitely</param>
		public void Drain(TimeSpan timeout)
		{
			var ts = m_doneSending;
			if (ts == null) return;
			if (ts.Task.IsCompleted)
			{
				if (ts.Task.IsFaulted)
				{ // forces the unobserved exception to be observed
					var _ = ts.Task.Exception;
				}
				return;
			}

			try
			{
				if (timeout > TimeSpan.Zero)
				{
					var done = Task.WhenAny(ts.Task, Task.Delay(timeout)).AwaitResult();
					if (done != ts.Task) throw new TimeoutException();
				}
				else
				{
					ts.Task.AwaitCompletion();
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				;
			}
		}

		private void OnCompleteSendingSuccessully()
		{
			var ts = m_doneSending;
			ts?.TrySetResult(default);
		}

		private void OnCompleteSendingWithError(Exception e)
		{
			var ts = m_doneSending;
			ts?.TrySetException(e);
		}

		/// <summary>Release all resources allocated by this instance</summary>
		public void Dispose()
		{
			Drain(TimeSpan.FromSeconds(5));

			Stop();

			lock (this)
			{
				m_cts.SafeCancel();
				m_doneSending = null;
			}
		}

		/// <summary>Send the specified messages to the remote server</summary>
		/// <param name="messages">List of <see cref="IOutgoingMessage">outgoing messages</see> that must be sent</param>
		/// <param name="ct">Cancellation token that can abort the operation</param>
		/// <returns>Nothing</returns>
		protected async Task<Unit> SendBatchAsync(IList<IOutgoingMessage> messages, CancellationToken ct)
		{
			if (m_cts.IsCancellationRequested)
			{ // we are shutting down
				return Unit.Default;
			}

			if (messages == null || messages.Count == 0)
			{ // ignore if there is nothing to send
				return Unit.Default;
			}

			if (Sioux.IsProfile) Sioux.Profile($"Sending messages batch ({messages.Count:N0})");

			if (this.OnBatchSending != null) this.OnBatchSending(messages);

			var path = this.PostUrl;

			var list = new List<IMessage>(messages.Count);
			foreach (var message in messages)
			{
				list.Add(message.Message);
				message.UpdateState(OutgoingMessageState.Sending);
			}

			Exception error = null;
			try
			{
				var data = CrystalJson.ToBuffer(list, this.JsonSettings);
				if (Sioux.IsProfile)
				{
					var x = Encoding.UTF8.GetString(data.Array, data.Offset, data.Count);
					Sioux.Profile($"Sending JSON batch ({data.Count:N0} bytes) to {EndPoint.GetComponents(UriComponents.SchemeAndServer, System.UriFormat.SafeUnescaped)}/{path} => {x}");
				}

				var res = await this.WebClient.PostAsync(path, data, new DspSettings.PostJson(), ct).ConfigureAwait(false);

				res.ExpectSuccess();
			}
			catch (WebException e)
			{
				if (Sioux.IsDebug) Sioux.Debug($"Failed to send messages to {EndPoint} : {e.Message}");
				error = e;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (e.IsLikelyBug())
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to send messages to {this.EndPoint}", e);
				}
				else
				{
					if (Sioux.IsWarning) Sioux.Warning($"Failed to send messages to {this.EndPoint}: [{e.GetType().Name}] {e.Message}");
				}
				error = e;
			}

			Interlocked.Add(ref m_totalProcessedMessages, messages.Count);

			if (error != null)
			{ // Send failed !
				foreach (var message in messages)
				{
					message.UpdateState(OutgoingMessageState.Failed, error);
					message.Completion?.TrySetException(error);
				}
				if (this.OnBatchError != null)
				{
					try
					{
						this.OnBatchError(messages, error);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						if (Sioux.IsWarning) Sioux.Warning("OnBatchError handler has failed: " + e.Message);
					}
				}
			}
			else
			{ // Send success !
				foreach (var message in messages)
				{
					message.UpdateState(OutgoingMessageState.Sent);
					message.Completion?.TrySetResult(message);
				}
				if (this.OnBatchSuccess != null)
				{
					try
					{
						this.OnBatchSuccess(messages);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						if (Sioux.IsWarning) Sioux.Warning("OnBatchSuccess handler has failed: " + e.Message);
					}
				}
			}
			return Unit.Default;
		}

	}

}
