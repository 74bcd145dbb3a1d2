using System;
using System.Threading;

namespace Renvolia.Threading
{
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;

	/// <summary>
	/// State moves one way only: Ready to Fired or Canceled. Transitions happen under lock(this)
	/// and then the queue lock, always in that order.
	/// </summary>
	[DebuggerDisplay("State={m_state}, DurationTicks={m_durationTicks}, Expiration={m_expirationTimestamp}, Started={m_startTimestamp}, Next={Next.m_state}, Prev={Previous.m_state}")]
	[PublicAPI]
	public sealed class TimeoutToken : IDisposable
	{
		private volatile TimeoutState m_state;
		private readonly object? m_queueLock;
		private readonly long m_durationTicks;
		/// <summary>
		/// Field initializers run before the constructor body, so the expiration below can use
		/// this.
		/// </summary>
		private readonly long m_startTimestamp = HiPerfTimer.Ticks;
		private readonly long m_expirationTimestamp;
		private Action<object?>? m_callback;
		private object? m_callbackContext;

		internal TimeoutToken Previous = null!; // double-linked list of queued timeouts (previous)
		internal TimeoutToken Next = null!; // double-linked list of queued timeouts (next)

		/// <summary>
		/// Used for the sentinel and Infinite: the expiration is MaxValue and the duration is 0.
		/// </summary>
		internal TimeoutToken(TimeoutState state)
		{
			m_state = state;
			m_expirationTimestamp = long.MaxValue;
		}

		internal TimeoutToken(object? queueLock, long durationTicks, Action<object?>? onExpiredCallback, object? onExpiredContext)
		{
			m_durationTicks = durationTicks;
			// durationTicks are TimeSpan ticks converted to HiPerfTimer units; a non-positive
			// duration never expires.
			m_expirationTimestamp = durationTicks <= 0 ? long.MaxValue : m_startTimestamp + HiPerfTimer.ToTimestamp(durationTicks);
			m_state = TimeoutState.Ready;
			m_queueLock = queueLock;
			if (onExpiredCallback != null)
			{
				m_callback = onExpiredCallback;
				m_callbackContext = onExpiredContext;
			}
		}

		[DebuggerDisplay("")]
		public static TimeoutToken Infinite => new TimeoutToken(TimeoutState.Ready);

		public TimeoutState State => m_state;

		public bool HasExpired => m_state == TimeoutState.Fired;

		public bool IsCanceled => m_state == TimeoutState.Canceled;

		public bool CanBeCanceled => m_state == TimeoutState.Ready;

		public bool StillAlive => m_state == TimeoutState.Ready;

		public bool IsInfinite => m_durationTicks == 0;

		internal long DurationTicks => m_durationTicks;

		internal long ExpirationTimestamp => m_expirationTimestamp;

		/// <summary>
		/// Returns TimeSpan ticks, MaxValue for an infinite token, and 0 once the expiration has
		/// passed.
		/// </summary>
		internal long RemainingTicks => m_durationTicks != 0 ? HiPerfTimer.ToTicks(Math.Max(m_expirationTimestamp - HiPerfTimer.Ticks, 0)) : long.MaxValue;

		public long StartTimestamp => m_startTimestamp;

		public TimeSpan Duration => new TimeSpan(m_durationTicks);

		public TimeSpan Remaining
		{
			get
			{
				if (m_durationTicks == 0) return TimeSpan.MaxValue;
				long remaining = m_expirationTimestamp - HiPerfTimer.Ticks;
				return remaining > 0 ? HiPerfTimer.GetDuration(remaining) : TimeSpan.Zero;
			}
		}

		public TimeSpan Elapsed => HiPerfTimer.GetElapsedTimeSince(m_startTimestamp);

		/// <summary>Cancel this timeout</summary>
		/// <returns>True if the timeout was succesfully canceled before it expired. False if the token has already expired, or was previously canceled</returns>
		public bool Cancel()
		{
			// The unlocked volatile read skips the lock for finished tokens; the recheck under the
			// lock decides.
			if (m_state == TimeoutState.Ready)
			{
				lock (this)
				{
					if (m_state == TimeoutState.Ready)
					{ // ok, we can cancel
						m_state = TimeoutState.Canceled;
						// Dropping the callback keeps a canceled token from holding its state
						// alive.
						m_callback = null;
						m_callbackContext = null;
						// Infinite tokens and tokens without a queue were never linked.
						if (m_queueLock != null && m_durationTicks != 0)
						{ // remove from queue ?
							lock (m_queueLock)
							{
								Next!.Previous = Previous;
								Previous!.Next = Next;
								Next = null!;
								Previous = null!;
							}
						}
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>Sets the callback to call when this token expires</summary>
		/// <param name="callback">Callback to call when this token expires</param>
		/// <param name="state">State to passed as arguments to the callback</param>
		/// <returns>True if the callback was set succesfully. False if this token has already expired or been canceled</returns>
		public bool TrySetExpirationHandler(Action<object?> callback, object? state)
		{
			if (m_state == TimeoutState.Ready)
			{
				lock (this)
				{
					if (m_state == TimeoutState.Ready)
					{ // ok, we can set the callback
						m_callback = callback;
						m_callbackContext = state;
						return true;
					}
				}
			}
			return false;
		}

		public void Cancel(Action canceled, Action alreadyExpired, Action? alreadyCanceled = null)
		{
			if (Cancel())
			{ // canceled !
				canceled();
			}
			else
			{
				// Cancel failed, so the state is Fired or Canceled, since it never returns to
				// Ready.
				if (m_state == TimeoutState.Fired)
				{ // it has fired
					alreadyExpired();
				}
				else
				{ // canceled already ?
					if (alreadyCanceled != null) alreadyCanceled();
				}
			}
		}

		/// <summary>
		/// Returns false only while Ready and not yet expired. It returns true for fired or
		/// canceled tokens, so the queue scan moves past them. forced skips the time check.
		/// </summary>
		internal bool Fire(bool forced)
		{
			if (m_state == TimeoutState.Ready)
			{
				long now = HiPerfTimer.Ticks;
				// if the token has not expired yet, and forced to false, we should bail
				if (!forced && TimeoutManager.IsTickBetween(m_startTimestamp, m_expirationTimestamp, now)) return false;

				bool mustRun = false;
				lock (this)
				{
					if (m_state == TimeoutState.Ready)
					{ // still alive ?

						m_state = TimeoutState.Fired;
						// remove from queue
						mustRun = m_callback != null;
						if (m_queueLock != null)
						{
							lock (m_queueLock)
							{
								Next!.Previous = Previous;
								Previous!.Next = Next;
								Next = null!;
								Previous = null!;
							}
						}
					}
				}

				// execute out of the lock ...
				if (mustRun)
				{
					try
					{
						// Runs outside all locks, so the callback may create or cancel tokens.
						// Non-fatal exceptions are swallowed so they cannot stop the manager
						// thread.
						var c = m_callback;
						var ctx = m_callbackContext;
						m_callback = null;
						m_callbackContext = null;
						c!(ctx);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
					}
				}
			}

			return true;
		}

		public void ThrowIfExpired()
		{
			if (m_state == TimeoutState.Fired) throw new TimeoutException("Timeout has expired");
		}

		public void ThrowIfCanceled()
		{
			if (m_state == TimeoutState.Canceled) throw new OperationCanceledException("Timeout was already canceled");
		}

		public void ThrowIfNotAlive()
		{
			if (m_state != TimeoutState.Ready)
			{
				lock (this)
				{
					this.ThrowIfExpired();
					this.ThrowIfCanceled();
				}
			}
		}

		/// <summary>
		/// Disposing is Cancel: after expiry or an earlier cancel it does nothing.
		/// </summary>
		public void Dispose()
		{
			Cancel();
		}
	}

}
