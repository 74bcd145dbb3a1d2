namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Diagnostics;
	using System.Threading.Tasks;

	/// <summary>Async equivalent of ManualResetEvent</summary>
	/// <remarks>
	/// - Once set, every current and future waiter completes
	/// - Continuations run asynchronously, so that Set() never runs the code of a waiter
	/// </remarks>
	[DebuggerDisplay("IsSet={m_tcs.Task.IsCompleted}")]
	public sealed class AsyncManualResetEvent : IDisposable
	{
		private readonly object m_lock = new object();
		private TaskCompletionSource<bool> m_tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		private bool m_disposed;

		public AsyncManualResetEvent(bool initialState)
		{
			if (initialState) m_tcs.TrySetResult(true);
		}

		/// <summary>Wait until the event becomes set</summary>
		/// <returns>Task that completes once the event is set (already complete if it is)</returns>
		public Task WaitAsync()
		{
			lock (m_lock)
			{
				if (m_disposed) throw new ObjectDisposedException(nameof(AsyncManualResetEvent));
				return m_tcs.Task;
			}
		}

		/// <summary>Set the event, releasing every waiter</summary>
		public void Set()
		{
			lock (m_lock)
			{
				m_tcs.TrySetResult(true);
			}
		}

		/// <summary>Cancels the pending waiters</summary>
		public void Dispose()
		{
			lock (m_lock)
			{
				if (m_disposed) return;
				m_disposed = true;
				m_tcs.TrySetCanceled();
			}
		}
	}
}
