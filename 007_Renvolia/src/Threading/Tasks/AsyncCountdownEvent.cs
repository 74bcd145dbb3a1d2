/*
 * Counts down from a positive start and, once the count reaches zero, sets an inner event whose
 * wait task every WaitAsync call returns. Signal lowers the count atomically, by one with
 * Interlocked.Decrement or by several with a compare-exchange retry loop, and throws when signals
 * would pass zero. Timed waits race that task against Task.Delay, so they may finish before the
 * count hits zero.
 */
namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Diagnostics;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Countdown event which can be awaited</summary>
	[DebuggerDisplay("Count={m_count}")]
	public class AsyncCountdownEvent : IDisposable
	{

		public AsyncCountdownEvent(int initialCount)
		{
			if (initialCount <= 0) throw new ArgumentOutOfRangeException(nameof(initialCount));
			m_count = initialCount;
		}

		private int m_count;
		private volatile bool m_disposed;

		private readonly AsyncManualResetEvent m_amre = new AsyncManualResetEvent(false);

		/// <summary>Waits for the event to be signaled</summary>
		public Task WaitAsync()
		{
			ThrowIfDisposed();
			return m_amre.WaitAsync();
		}

		/// <summary>Waits for the event to be signaled, or a timeout</summary>
		public Task WaitAsync(TimeSpan timeout)
		{
			long timeoutMs = (long) timeout.TotalMilliseconds;
			if (timeoutMs < -1L || timeoutMs > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(timeout));

			var task = WaitAsync();
			// An already finished wait or an infinite timeout (-1 ms) returns the wait task
			// itself; otherwise WhenAny completes on whichever of the wait and the delay finishes
			// first.
			if (task.IsCompleted || timeoutMs == -1L) return task;

			return Task.WhenAny(task, Task.Delay(timeout));
		}

		/// <summary>Signal once</summary>
		/// <returns>True if the count reaches zero</returns>
		public bool Signal()
		{
			ThrowIfDisposed();
			// This check can race with another signaller, so the decrement below may still reach
			// -1; that case throws afterwards and leaves the count negative.
			if (m_count <= 0) ThrowCountBelowZero();

			int newCount = Interlocked.Decrement(ref m_count);
			if (newCount == 0)
			{
				m_amre.Set();
				return true;
			}
			else if (newCount < 0)
			{
				ThrowCountBelowZero();
			}

			return false;
		}

		/// <summary>Signal more than once</summary>
		/// <returns>True if the count reaches zero</returns>
		public bool Signal(int signalCount)
		{
			if (signalCount <= 0) throw new ArgumentOutOfRangeException(nameof(signalCount));

			ThrowIfDisposed();

			var spinWait = new SpinWait();

			int oldCount;
			while (true)
			{
				oldCount = m_count;
				if (oldCount < signalCount) ThrowCountBelowZero();
				// The swap succeeds only if m_count is unchanged since it was read, else the loop
				// rereads it; e.g. count 5 with signalCount 2 stores 3.
				if (Interlocked.CompareExchange(ref m_count, oldCount - signalCount, oldCount) == oldCount)
				{ // success
					break;
				}
				spinWait.SpinOnce();
			}

			// Only the caller whose swap took the count exactly to zero sets the event, e.g.
			// oldCount 2 and signalCount 2.
			if (oldCount == signalCount)
			{
				m_amre.Set();
				return true;
			}

			return false;
		}

		private void ThrowCountBelowZero()
		{
			ThrowHelper.ThrowInvalidOperationException("The countdown event has been signaled too many times");
		}

		private void ThrowIfDisposed()
		{
			if (m_disposed) ThrowHelper.ThrowObjectDisposedException(GetType());
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && !m_disposed)
			{
				m_disposed = true;
				m_amre.Dispose();
			}
		}
	}
}
