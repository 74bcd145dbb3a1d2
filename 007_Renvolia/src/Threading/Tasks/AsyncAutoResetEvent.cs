namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Async equivalent of AutoResetEvent</summary>
	/// <remarks>
	/// - Extremely basic, no frills (cancellation, timeout, etc...)
	/// - The event is automatically reset
	/// - Uses locks instead of low-level synchronization
	/// - Continuation is (potentially) inlined synchronously, so only use for coordinations, that excludes any workload!
	/// </remarks>
	[DebuggerDisplay("State={m_state}, Waiters={m_waits.Count}")]
	public sealed class AsyncAutoResetEvent : IDisposable
	{
		/// <summary>
		/// STATE_SET is only held while no waiter is queued; Set hands the signal straight to a
		/// waiter otherwise.
		/// </summary>
		private int m_state;

		private const int STATE_RESET = 0;
		private const int STATE_SET = 1;
		private const int STATE_DISPOSED = -1;

		private readonly Queue<TaskCompletionSource<bool>> m_waits = new Queue<TaskCompletionSource<bool>>();

		public AsyncAutoResetEvent(bool initialState)
		{
			if (initialState) m_state = STATE_SET;
		}

		/// <summary>Wait until the event becomes set</summary>
		/// <returns>Task that will complete once the event is signaled, or return an already complete task</returns>
		public Task WaitAsync()
		{
			// m_waits also serves as the lock for m_state.
			lock (m_waits)
			{
				ThrowIfDisposed();

				// if we where set, switch to reset and return a completed task immediately
				if (m_state == STATE_SET)
				{ // Reset!
					m_state = STATE_RESET;
					return TaskHelpers.True;
				}

				// Add this task to the waiting queue
				var waiter = new TaskCompletionSource<bool>();
				m_waits.Enqueue(waiter);
				return waiter.Task;
			}
		}

		/// <summary>Waits until event becomes set or timeout expires</summary>
		/// <param name="timeout">Maximum amount of time to wait, or -1ms if infinite</param>
		public Task WaitAsync(TimeSpan timeout)
		{
			long timeoutMs = (long) timeout.TotalMilliseconds;
			if (timeoutMs < -1L || timeoutMs > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(timeout));

			var task = this.WaitAsync();
			// -1 ms waits without limit. Otherwise the returned task completes on either the
			// signal or the timeout, without faulting, so completion alone does not say which.
			if (task.IsCompleted || timeoutMs == -1L) return task;

			return Task.WhenAny(task, Task.Delay(timeout));
		}

		/// <summary>Set the event, allowing one waiting task to complete</summary>
		public void Set()
		{
			TaskCompletionSource<bool>? resume = null;

			lock (m_waits)
			{
				ThrowIfDisposed();

				if (m_waits.Count > 0)
				{
					resume = m_waits.Dequeue();
				}
				else if (m_state == STATE_RESET)
				{
					// Repeated Set calls with no waiter do not accumulate; one later wait consumes
					// it.
					m_state = STATE_SET;
				}
			}

			// Completed outside the lock, since the waiter's continuations may run inline on this
			// thread.
			resume?.SetResult(true);
		}

		private void ThrowIfDisposed()
		{
			if (m_state == STATE_DISPOSED) ThrowHelper.ThrowObjectDisposedException(this.GetType());
		}

		/// <summary>Décharge toutes les resources utilisées par l'objet AsyncAutoResetEvent.</summary>
		public void Dispose()
		{
			// Unlocked fast path, checked again under the lock.
			if (m_state != STATE_DISPOSED)
			{
				lock (m_waits)
				{
					if (m_state != STATE_DISPOSED)
					{
						m_state = STATE_DISPOSED;
						if (m_waits.Count > 0)
						{
							foreach (var waiter in m_waits)
							{
								// Waiters still queued see their task cancelled.
								waiter.TrySetCanceled();
							}
							m_waits.Clear();
						}
					}
				}
			}
		}

	}

}
