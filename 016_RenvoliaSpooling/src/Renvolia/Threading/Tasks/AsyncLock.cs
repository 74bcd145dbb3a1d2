namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Exclusive lock taken asynchronously; disposing what <see cref="GetLockAsync"/> returns releases it. Not re-entrant.</summary>
	public sealed class AsyncLock
	{
		private readonly SemaphoreSlim m_semaphore = new SemaphoreSlim(1, 1);

		/// <summary>Waits until the lock is free and takes it</summary>
		public async Task<IDisposable> GetLockAsync(CancellationToken ct)
		{
			await m_semaphore.WaitAsync(ct).ConfigureAwait(false);
			return new Releaser(m_semaphore);
		}

		private sealed class Releaser : IDisposable
		{
			private SemaphoreSlim? m_semaphore;

			public Releaser(SemaphoreSlim semaphore)
			{
				m_semaphore = semaphore;
			}

			public void Dispose()
			{
				Interlocked.Exchange(ref m_semaphore, null)?.Release();
			}
		}
	}
}
