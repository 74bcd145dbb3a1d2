/*
 * Keeps the timeout tokens of one duration in a circular doubly linked list headed by a sentinel,
 * which is also the lock for list changes. Because every token gets the same duration, appending
 * at the tail keeps the list in expiration order, so Fire only has to inspect the head. While
 * tokens are pending the queue pins itself with a GCHandle, staying reachable although
 * TimeoutManager holds it only weakly; Fire frees the handle when it finds the list empty.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Renvolia.Threading
{
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;

	// ReSharper disable InconsistentlySynchronizedField
	[DebuggerDisplay("Name={m_name}; Duration={Duration};")]
	[PublicAPI]
	public sealed class TimeoutQueue
	{
		// Represents a list of timeout tokens

		public static readonly TimeoutQueue Infinite = new TimeoutQueue(0, "InfiniteTimeout");

		private static readonly Action<object?> s_noParamCallback = NoParamTimeoutCallback;

		private readonly long m_durationInTicks;
		private readonly string m_name;
		private readonly TimeoutToken m_timeouts;

		/// <summary>
		/// The GCHandle allocated for this queue, or zero while the queue has no pending tokens.
		/// </summary>
		private IntPtr m_gcHandle;

		internal TimeoutQueue(long durationInTicks, string name)
		{
			m_durationInTicks = durationInTicks;
			m_name = name;
			m_timeouts = new TimeoutToken(TimeoutState.Sentinel);
			m_timeouts.Previous = m_timeouts;
			m_timeouts.Next = m_timeouts;
		}

		internal long DurationTicks => m_durationInTicks;

		public TimeSpan Duration => new TimeSpan(m_durationInTicks);

		public string Name => m_name;

		internal void InternalCreateTimeout(out TimeoutToken token, Action<object?>? onExpired, object? state)
		{
			// Duration zero is the Infinite queue: a non-expiring token is returned and nothing is
			// queued.
			if (m_durationInTicks == 0)
			{ // infinite duration
				token = TimeoutToken.Infinite;
				return;
			}

			var timeout = new TimeoutToken(m_timeouts, m_durationInTicks, onExpired, state);

			bool isFirst = false;
			lock (m_timeouts)
			{
				// An empty list means the worker has no reason to watch this queue, so the first
				// token pins the queue and pulses the manager; later tokens expire no earlier and
				// need no pulse.
				if (m_timeouts.Next == m_timeouts)
				{
					if (m_gcHandle == IntPtr.Zero)
					{
						m_gcHandle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
					}
					isFirst = true;
				}
				timeout.Next = m_timeouts;
				timeout.Previous = m_timeouts.Previous;
				m_timeouts.Previous!.Next = timeout;
				m_timeouts.Previous = timeout;
				token = timeout;
				Thread.MemoryBarrier();
			}

			if (isFirst)
			{ // tell the timeout manager that he is here to stay!
				TimeoutManager.Pulse(timeout.ExpirationTimestamp);
			}

		}

		public TimeoutToken CreateTimeout()
		{
			InternalCreateTimeout(out var timeout, null, null);
			return timeout;
		}

		/// <summary>
		/// The Action itself is the state, so the parameterless overload needs no extra closure.
		/// </summary>
		private static void NoParamTimeoutCallback(object? state)
		{
			((Action) state!)();
		}

		public TimeoutToken CreateTimeout(Action onExpired)
		{
			InternalCreateTimeout(out var timeout, s_noParamCallback, onExpired);
			return timeout;
		}

		public TimeoutToken CreateTimeout<T>(Action<T> onExpired, T context)
		{
			InternalCreateTimeout(out var timeout, state => onExpired((T)state!), context);
			return timeout;
		}

		internal bool Fire(out long nextExpiration)
		{
			TimeoutToken next;

			// Each pass fires the head token if it has expired; Fire returns false at the first
			// token still pending, which ends the loop and supplies its expiration.
			while ((next = m_timeouts.Next) == m_timeouts || next.Fire(false))
			{ // try to remove all timeout tokens that have expired, and stop after the first one that is not
				if (next == m_timeouts)
				{ // no more tokens expiring in a rush
					lock (m_timeouts)
					{
						next = m_timeouts.Next;
						// Rechecked under the lock because a token may have been added since the
						// unlocked read; if so, the loop goes on with it.
						if (next == m_timeouts)
						{
							if (m_gcHandle != IntPtr.Zero)
							{
								GCHandle.FromIntPtr(m_gcHandle).Free();
								m_gcHandle = IntPtr.Zero;
							}
							nextExpiration = 0;
							return false;
						}
					}
				}

			}

			nextExpiration = next.ExpirationTimestamp;
			return true;
		}

	}
}
