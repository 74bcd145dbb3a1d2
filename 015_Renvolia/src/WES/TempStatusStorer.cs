namespace Renvolia.WES
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Threading;
	using NodaTime;

	public class TempStatusStorer<TStatus,TKey>
	{
		private readonly ConcurrentDictionary<TKey, TimestampedStatus<TStatus>> m_store;
		/// <summary>
		/// When this is null, the time of storage is used as the timestamp.
		/// </summary>
		private readonly Func<TStatus, Instant> m_getTimestamp;
		private readonly IClock m_clock;

		/// <summary>
		/// Indicate the number of cleaning worker present
		/// </summary>
		private int m_clearWorkerCount;

		/// <summary>
		/// :: time :: Duration to keep a value in memory
		/// </summary>
		public Duration KeepDataDuration { get; }
		/// <summary>
		/// :: time :: Remember the duration to clear the store
		/// </summary>
		public Duration ClearDataInterval { get; }
		/// <summary>
		/// :: date :: Date of the soonest agreed date to begin a
		/// cleaning of the expired values
		/// </summary>
		public Instant NextClearDate { get; private set; }

		/// <summary>
		/// Create a storer that keeps values for the given duration.
		/// </summary>
		/// <param name="keepDataDuration">duration between now and the moment in the past data will be
		/// cleared from the buffer</param>
		public TempStatusStorer(Duration keepDataDuration, IClock clock = null, Func<TStatus, Instant> getTimestamp = null, IEqualityComparer<TKey> keyComparer = null)
		{
			m_store = new ConcurrentDictionary<TKey, TimestampedStatus<TStatus>>(keyComparer ?? EqualityComparer<TKey>.Default);

			this.m_clock = clock ?? SystemClock.Instance;
			this.m_getTimestamp = getTimestamp;

			this.KeepDataDuration = keepDataDuration;
			// Cleanups run at most once per half of the keep duration. For example, keeping data
			// for 10 min gives a pass at most every 5 min.
			this.ClearDataInterval = keepDataDuration / 2;
		}

		/// <summary>
		/// Store the given status as the latest for its key
		/// </summary>
		public void StoreLatestStatus(TKey key, TStatus status)
		{
			var date = m_getTimestamp?.Invoke(status) ?? m_clock.GetCurrentInstant();

			var val = new TimestampedStatus<TStatus>
			{
				Date = date,
				Status = status
			};
			// Last write wins, even if the new status carries an older timestamp than the one it
			// replaces.
			this.m_store.AddOrUpdate(key, val, (k, v) => val);
		}

		/// <summary>
		/// Return the latest status of the given key, if the key is unknown, return false.
		/// </summary>
		/// <returns>Return true if a status is available</returns>
		public bool TryGetLatestStatus(TKey key, out TStatus status)
		{
			var ok = false;
			if (this.m_store.TryGetValue(key, out var timestamped))
			{
				status = timestamped.Status;
				ok = true;
			}
			else
			{
				status = default(TStatus);
			}
			// A value past its keep duration can still be returned until a cleanup pass removes
			// it.
			this.ClearOldValuesIfNeeded();
			return ok;
		}

		/// <summary>
		/// If the cleaning of expired values is agreed, clear values
		/// that has been inserted before the decided date 'NextClearDate'
		/// </summary>
		public void ClearOldValuesIfNeeded()
		{
			// only one thread at a time
			if (Interlocked.Increment(ref m_clearWorkerCount) == 1)
			{
				try
				{
					var now = m_clock.GetCurrentInstant();

					// NextClearDate starts at its default, so the first call after construction
					// runs a pass.
					if (this.NextClearDate < now)
					{ // we are agreed to clear the values
						this.NextClearDate = now + ClearDataInterval;
						this.ClearOldestValues(now - KeepDataDuration);
					}
				}
				finally
				{
					Interlocked.Decrement(ref m_clearWorkerCount);
				}
			}
			else
				Interlocked.Decrement(ref m_clearWorkerCount);
		}

		/// <summary>
		/// Clear the values that are older than the given date. But
		/// it also checks if the value is newer than the date after
		/// its removal, if it is the case, the value is replaced in
		/// the store.
		/// </summary>
		private void ClearOldestValues(Instant limitDate)
		{
			foreach (var timestamped in this.m_store)
			{
				if (timestamped.Value.Date > limitDate)
					continue;

				// A concurrent StoreLatestStatus may have replaced the entry after the date check,
				// so the removed value is checked again.
				this.m_store.TryRemove(timestamped.Key, out var res);
				if (res.Date > limitDate)
				{ // we removed a value stored after the clear was agreed: store it again
					// If another store landed in the meantime, that newer entry is kept.
					this.m_store.AddOrUpdate(timestamped.Key, res, (a, b) => b);
				}
			}
		}
	}
}
