using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Collections.Caching;
using Renvolia.Serialization;
using Renvolia.IO.Compression;
using Renvolia.Logging;
using Renvolia.Tools;

namespace Renvolia.Diagnostics.Logging
{

	/// <summary>
	/// Producers fill segments under a lock. At most one background task at a time dispatches the
	/// queued segments in order, then the partly filled current one.
	/// </summary>
	public abstract class BufferedMessageDispatcher<TMessage> : IDisposable
	{

		private const int SEGMENT_SIZE = 1000;

		private const int MAX_SEGMENTS = 1000;

		/// <summary>Size of every Segment</summary>
		public int SegmentSize { get; set; } = 1000;

		/// <summary>Max numbers of segments that can be buffered before we start dropping older logs</summary>
		public int MaxSegments { get; set; } = 1000;

		/// <summary>Lifecycle token passed to the consumer</summary>
		private CancellationTokenSource LifeCycle { get; } = new CancellationTokenSource();

		/// <summary>Completed once all pending messages have been dispatched after the Completion phase has started</summary>
		private TaskCompletionSource<object> Done { get; } = new TaskCompletionSource<object>();

		/// <summary>Buffer of the current segment</summary>
		private TMessage[] Current = Array.Empty<TMessage>();

		private Queue<Segment> Segments { get; } = new Queue<Segment>();

		private ArrayPool<TMessage> Pool { get; } = ArrayPool<TMessage>.Shared;

		/// <summary>Index dans le segment courant</summary>
		private int Index;

		/// <summary>Indique le status de l'enregistrement</summary>
		private int State;

		/// <summary>Indique que l'on n'accepte plus de messages mais que l'on va drainer ceux qui sont en attente</summary>
		private bool StopAcceptingMessages;

		protected BufferedMessageDispatcher()
		{
		}

		public Task SendingTask; //DEBUG
		private const int STATE_IDLE = 0;
		private const int STATE_SENDING = 1;

		public int BufferedLogs => Volatile.Read(ref this.PendingMessages);

		private int PendingMessages;

		/// <summary>Dispatch an ENDED segment of messages to the sink</summary>
		protected abstract Task Dispatch(Segment segment, CancellationToken ct);

		/// <summary>
		/// After this call, Post drops new messages. If nothing is pending and no flush runs, no
		/// FlushBuffer will complete Done, so it is completed here.
		/// </summary>
		protected void Complete()
		{
			lock (this)
			{
				if (this.StopAcceptingMessages) return;
				this.StopAcceptingMessages = true;

				if (this.State == STATE_IDLE && this.Segments.Count == 0 && this.Index == 0) //IMPORTANT: si TRUE, ce veut possiblement dire que FlushBuffer n'est pas en cours d'exécution !!!
				{
					this.Done.TrySetResult(null);
				}
			}
		}

		/// <summary>
		/// The state changes to sending under the same lock, so only one flush task is started at a
		/// time.
		/// </summary>
		protected void Post(in TMessage message)
		{
			lock (this)
			{
				if (this.StopAcceptingMessages) return;

				// Queue it up !
				Push(in message);

				Interlocked.Increment(ref this.PendingMessages);

				// Wake up the writing task if necessary...
				if (this.State == STATE_IDLE)
				{
					WakeUpConsumer();
					this.State = STATE_SENDING;
				}
			}
		}

		private void Push(in TMessage message)
		{
			var buf = this.Current;
			int idx = this.Index;

			// is the current buffer full ?
			if (idx >= buf.Length)
			{
				// When idx is 0, Current is the initial empty array. It is replaced without
				// queuing an empty segment.
				if (idx > 0)
				{
					// replace it with a new one
					if (this.Segments.Count >= Math.Max(MaxSegments, 1))
					{
						// we need to drop segments
						var segment = this.Segments.Dequeue();
						segment.Clear();
						Pool.Return(segment.Buffer);
					}

					this.Segments.Enqueue(new Segment(buf, idx));
					idx = 0;
					this.Index = 0;
				}
				// Rent may return a larger array. Fullness is checked against buf.Length, and
				// Count records how many slots were filled.
				buf = Pool.Rent(this.SegmentSize);
				this.Current = buf;
			}

			buf[idx] = message;
			this.Index = idx + 1;
		}

		private void WakeUpConsumer()
		{
			// à chaque fois qu'un log est écrit, on démarre si nécessaire une tâche de fond pour envoyer le prochain buffer

			this.SendingTask = Task.Factory.StartNew(FlushBuffer); // on spin une task juste pour notifier l'appelant
		}

		/// <summary>Wait for all pending logs to be dispatched</summary>
		public Task DrainAsync(CancellationToken ct)
		{
			return DrainAsync(Timeout.InfiniteTimeSpan, ct);
		}

		/// <summary>Wait for all pending logs to be dispatched</summary>
		public async Task<bool> DrainAsync(TimeSpan delay, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			// Draining calls Complete first, so no more messages are accepted. The call returns
			// false on timeout and throws if ct is cancelled.
			Complete();
			var tcs = this.Done;
			var t = await Task.WhenAny(tcs.Task, Task.Delay(delay, ct)).ConfigureAwait(false);
			if (t != tcs.Task)
			{
				ct.ThrowIfCancellationRequested();
				return false;
			}
			return true;
		}

		private async Task FlushBuffer()
		{
			// failed stays true unless the loop leaves through the idle path, so after an
			// exception or cancellation the finally block decides whether to restart.
			bool failed = true;
			bool last = false;
			var ct = this.LifeCycle.Token;
			try
			{
				while (!ct.IsCancellationRequested)
				{
					// get the next buffer
					Segment segment;
					lock (this)
					{
						if (this.Segments.Count > 0)
						{
							segment = this.Segments.Dequeue();
						}
						else
						{
							if (this.Index == 0)
							{ // rien à envoyer
								// Idle is set under the lock, so the next Post starts a new task.
								this.State = STATE_IDLE;
								if (this.StopAcceptingMessages)
								{
									last = true;
								}
								failed = false;
								return;
							}
							// on prend le buffer en cours pour le flusher
							segment = new Segment(this.Current, this.Index);
							this.Index = 0;
							this.Current = Pool.Rent(1000);
						}
					}

					// emit it...
					if (segment.Count > 0)
					{

						try
						{
							await Dispatch(segment, ct).ConfigureAwait(false);
						}
						catch (Exception x) when (!x.IsFatalError())
						{
							Trace.WriteLine("Failed to send log buffer: " + x);
						}
						Interlocked.Add(ref this.PendingMessages, -segment.Count);
						// Clearing before Return keeps the pooled array from holding on to
						// messages.
						segment.Clear();
						// recycle the buffer afterwards, as we want to keep the buffers "hot" in cache...
						Pool.Return(segment.Buffer);
					}
				}
			}
			finally
			{
				if (last)
				{
					this.Done.TrySetResult(null); // wake up CloseAsync()
				}
				if (failed)
				{
					// Something happened during the processing of the buffer, and it is possible that some messages can still be in the buffer
					// => if this happened, we should initiate a new flush as soon as possible !
					lock (this)
					{
						// A new task starts only if work remains and the lifecycle is not
						// cancelled. Otherwise the state goes back to idle so a later Post can
						// restart.
						if (!ct.IsCancellationRequested && !last && (this.Index > 0 || this.Segments.Count > 0))
						{
							WakeUpConsumer();
						}
						else
						{
							this.State = STATE_IDLE;
						}
					}
				}
			}
		}

		#region IDisposable...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			try
			{
				// Dispose waits up to 5 seconds for pending messages, then cancels Done whatever
				// the drain result.
				if (!this.Done.Task.IsCompleted)
				{
					// The best we can do is to wait 5 more seconds and then give up...
					this.DrainAsync(TimeSpan.FromSeconds(5), CancellationToken.None).GetAwaiter().GetResult();
					this.Done.TrySetCanceled();
				}
			}
			finally
			{
				this.LifeCycle?.Dispose();
			}
		}
		#endregion

		protected readonly struct Segment
		{
			public readonly TMessage[] Buffer;
			public readonly int Count;

			public Segment(TMessage[] buffer, int count)
			{
				this.Buffer = buffer;
				this.Count = count;
			}

			public void Clear()
			{
				// Only the used part of the buffer is cleared.
				if (this.Count > 0 && this.Buffer != null)
				{
					Array.Clear(this.Buffer, 0, this.Count);
				}
			}

			public Enumerator GetEnumerator() => new Enumerator(this);

			public struct Enumerator : IDisposable
			{
				public Segment Segment;
				public int Index;

				public Enumerator(Segment segment)
				{
					this.Segment = segment;
					// Index starts at -1 so the first MoveNext lands on slot 0.
					this.Index = -1;
				}

				public TMessage Current => this.Segment.Buffer[this.Index];

				public bool MoveNext()
				{
					int i = this.Index + 1;
					if (i >= this.Segment.Count)
					{
						this.Index = this.Segment.Count;
						return false;
					}
					this.Index = i;
					return true;
				}

				public void Dispose() { }
			}
		}


	}

}
