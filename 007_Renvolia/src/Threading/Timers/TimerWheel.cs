namespace Renvolia.Threading.Timers
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;

	/// <summary>Based on the implementation of timers in the Linux Kernel</summary>
	public sealed class TimerWheel
	{
		#region Private Constants...

		/// <summary>
		/// 32 slots per level, 8 levels: 256 buckets, each with one bit in the pending bitmap.
		/// </summary>
		private const int LVL_SHIFT = 5;
		private const int LVL_SIZE = 1 << LVL_SHIFT;
		private const int LVL_MASK = LVL_SIZE - 1;
		private const int LVL_DEPTH = 8;
		private const int HASH_SIZE = LVL_DEPTH * LVL_SIZE;

		private const int LVL0_OFFS = 0 * LVL_SIZE;
		private const int LVL1_OFFS = 1 * LVL_SIZE;
		private const int LVL2_OFFS = 2 * LVL_SIZE;
		private const int LVL3_OFFS = 3 * LVL_SIZE;
		private const int LVL4_OFFS = 4 * LVL_SIZE;
		private const int LVL5_OFFS = 5 * LVL_SIZE;
		private const int LVL6_OFFS = 6 * LVL_SIZE;
		private const int LVL7_OFFS = 7 * LVL_SIZE;

		/// <summary>
		/// Each level is 8 times coarser than the one below: level 1 buckets span 8 ms, level 2
		/// span 64 ms.
		/// </summary>
		private const int LVL_CLK_SHIFT = 3;
		private const int LVL_CLK_DIV = 1 << LVL_CLK_SHIFT;
		private const int LVL_CLK_MASK = LVL_CLK_DIV - 1;

		private const int LVL1_SHIFT = LVL_CLK_SHIFT * 1;
		private const int LVL2_SHIFT = LVL_CLK_SHIFT * 2;
		private const int LVL3_SHIFT = LVL_CLK_SHIFT * 3;
		private const int LVL4_SHIFT = LVL_CLK_SHIFT * 4;
		private const int LVL5_SHIFT = LVL_CLK_SHIFT * 5;
		private const int LVL6_SHIFT = LVL_CLK_SHIFT * 6;
		private const int LVL7_SHIFT = LVL_CLK_SHIFT * 7;

		private const int LVL0_GRAN = 1 << (LVL_CLK_SHIFT * 0);
		private const int LVL1_GRAN = 1 << (LVL_CLK_SHIFT * 1);
		private const int LVL2_GRAN = 1 << (LVL_CLK_SHIFT * 2);
		private const int LVL3_GRAN = 1 << (LVL_CLK_SHIFT * 3);
		private const int LVL4_GRAN = 1 << (LVL_CLK_SHIFT * 4);
		private const int LVL5_GRAN = 1 << (LVL_CLK_SHIFT * 5);
		private const int LVL6_GRAN = 1 << (LVL_CLK_SHIFT * 6);
		private const int LVL7_GRAN = 1 << (LVL_CLK_SHIFT * 7);

		/// <summary>
		/// Smallest delta placed on each level: 31 ms for level 1, 31 &lt;&lt; 3 = 248 ms for level
		/// 2, 31 &lt;&lt; 6 = 1984 ms for level 3.
		/// </summary>
		private const int LVL1_TSTART = (LVL_SIZE - 1) << (LVL_CLK_SHIFT * 0);
		private const int LVL2_TSTART = (LVL_SIZE - 1) << (LVL_CLK_SHIFT * 1);
		private const int LVL3_TSTART = (LVL_SIZE - 1) << (LVL_CLK_SHIFT * 2);
		private const int LVL4_TSTART = (LVL_SIZE - 1) << (LVL_CLK_SHIFT * 3);
		private const int LVL5_TSTART = (LVL_SIZE - 1) << (LVL_CLK_SHIFT * 4);
		private const int LVL6_TSTART = (LVL_SIZE - 1) << (LVL_CLK_SHIFT * 5);
		private const int LVL7_TSTART = (LVL_SIZE - 1) << (LVL_CLK_SHIFT * 6);

		/// <summary>
		/// 2^30 - 1 ms; NextTimerInterrupt returns it when no bucket is pending, and
		/// TimeOfNextEvent turns it into null.
		/// </summary>
		private const long NEXT_TIMER_MAX_DELTA = 1024L * 1024 * 1024 - 1;

		#endregion

		/// <summary>Function that returns the points in time</summary>
		public Func<long> Clock { get; }

		/// <summary>Create a new timer wheel using the <see cref="Stopwatch"/> timestamp in milliseconds as the default clock</summary>
		public TimerWheel()
			: this(clock: null)
		{}

		/// <summary>Create a new timer wheel using a custom clock</summary>
		public TimerWheel(Func<long>? clock)
		{
			clock ??= () => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
			this.Clock = clock;
			// Start processed time at the current clock value so the first Tick does not replay
			// every millisecond since zero.
			m_timerJiffies = clock();
		}

		/// <summary>
		/// Owner tracking is off and the lock is not reentrant, so callbacks must run outside it.
		/// </summary>
		private SpinLock m_lock = new SpinLock(false);

		/// <summary>Bitmap of pending vectors</summary>
		private BitMap64 m_pendingMap = new BitMap64(HASH_SIZE);

		/// <summary>
		/// These struct lists are always updated in place through the array element; a copied
		/// LinkedList would lose head changes.
		/// </summary>
		private readonly LinkedList[] m_vectors = new LinkedList[TimerWheel.HASH_SIZE];
		/// <summary>
		/// Scratch buffer sized for up to one bucket per level; RunTimers uses a per-call buffer
		/// of the same size instead.
		/// </summary>
		private readonly LinkedList[] m_heads = new LinkedList[TimerWheel.LVL_DEPTH];

		/// <summary>
		/// Last millisecond the wheel has processed; only CollectExpiredTimers advances it, by one
		/// per call.
		/// </summary>
		private long m_timerJiffies;

		/// <summary>
		/// Rounds expires up to the level's granularity, then picks the slot. Level 1 with expires
		/// = 1000: (1000 + 7) &gt;&gt; 3 = 125, 125 &amp; 31 = 29, index 32 + 29 = 61.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static int CalcIndex(long expires, int granularity, int shift, int @base)
			=> @base + unchecked((int) ((expires + granularity - 1) >> shift) & TimerWheel.LVL_MASK);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool TimerPending(Timeoutable timer)
		{
			// A timer counts as pending while it is attached to a bucket (the head of a bucket has
			// no Prev link).
			return timer.Timer.IsAttached;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static void ListMove(ref LinkedList old, ref LinkedList @new)
		{
			// Hands the whole chain over and empties the bucket, so timers rescheduled during
			// expiry land in a fresh list.
			@new.Head = old.Head;
			old.Head = null!;
		}

		/// <summary>Schedule a timer for future expiration</summary>
		/// <param name="timer">Timer to schedule</param>
		/// <param name="expires">Expiration time (counter on this timer's clock)</param>
		private void ScheduleTimer(Timeoutable timer, long expires)
		{
			// We want all timers to be put in buckets depending on the remaining delay since the
			// current time. The logic is a bit convoluted, but is optimized for executing and
			// requeueing at the last moment the top of the timer wheel and processing the upper
			// levels incrementally and not most of the expired timers at once

			/*
			 * Get current time (MININT..MAXINT)
			 */
			long now = Volatile.Read(ref m_timerJiffies); // better sync the view of time between schedulers & expirers

			// The delta is taken against the wheel's processed time, not the live clock, so
			// placement matches the slots CollectExpiredTimers will visit.
			long delta = expires - now;

			// Find the level and index where to put this timer

			int idx;
			if (delta <= 0)
			{
				/*
				 * If we're already expired, put it in the next level 0 bucket but put it on top of the list.
				 * This timer should be processed as soon as we have expired the other in-flight timers.
				 */
				idx = (int) ((now + 1) & TimerWheel.LVL_MASK);
			}
			else if (delta < LVL1_TSTART)
			{
				/*
				 * Level 0
				 * Covers [1;30] ms ~ slots[0;31]
				 */
				idx = unchecked((int) ((expires + TimerWheel.LVL0_GRAN - 1) & TimerWheel.LVL_MASK));
			}
			else if (delta < LVL2_TSTART)
			{
				/*
				 * Level 1
				 * Covers [31;247] ms ~ slots[32;63]
				 */
				idx = CalcIndex(expires, TimerWheel.LVL1_GRAN, TimerWheel.LVL1_SHIFT, TimerWheel.LVL1_OFFS);
			}
			else if (delta < LVL3_TSTART)
			{
				/*
				 * Level 2
				 * Covers [248;1983] ms ~ slots[64;95]
				 */
				idx = CalcIndex(expires, TimerWheel.LVL2_GRAN, TimerWheel.LVL2_SHIFT, TimerWheel.LVL2_OFFS);
			}
			else if (delta < LVL4_TSTART)
			{
				/*
				 * Level 3
				 * Covers [1984;15871] ms ~ slots[96;127]
				 */
				idx = CalcIndex(expires, TimerWheel.LVL3_GRAN, TimerWheel.LVL3_SHIFT, TimerWheel.LVL3_OFFS);
			}
			else if (delta < LVL5_TSTART)
			{
				/*
				 * Level 4
				 * Covers [15872;126975] ms ~ slots[128;159]
				 */
				idx = CalcIndex(expires, TimerWheel.LVL4_GRAN, TimerWheel.LVL4_SHIFT, TimerWheel.LVL4_OFFS);
			}
			else if (delta < LVL6_TSTART)
			{
				/*
				 * Level 5
				 * Covers [126976;1015807] ms ~ slots[160;191]
				 */
				idx = CalcIndex(expires, TimerWheel.LVL5_GRAN, TimerWheel.LVL5_SHIFT, TimerWheel.LVL5_OFFS);
			}
			else if (delta < LVL7_TSTART)
			{
				/*
				 * Level 6
				 * Covers [1015808;8126463] ms ~ slots[192;223]
				 */
				idx = CalcIndex(expires, TimerWheel.LVL6_GRAN, TimerWheel.LVL6_SHIFT, TimerWheel.LVL6_OFFS);
			}
			else
			{ // delta >= LVL7_TSTART
				/*
				 * Level 7
				 * Covers [8126464;...] ms ~ slots[224;255]
				 */
				idx = CalcIndex(expires, TimerWheel.LVL7_GRAN, TimerWheel.LVL7_SHIFT, TimerWheel.LVL7_OFFS);
			}

			// The slot was computed without the lock; only the list, the bitmap and the timer's
			// links change under it.
			bool taken = false;
			try
			{
				m_lock.Enter(ref taken);

				timer.Timer.SetExpiration(expires);
				m_vectors[idx].Append(timer);
				// The bit must be set with the append, since collection and the next-event search
				// only look at flagged buckets.
				m_pendingMap.Set(idx);
				timer.Timer.Attach(this, idx);
			}
			finally
			{
				if (taken) m_lock.Exit();
			}
		}

		/// <summary>Add a new timer to the wheel</summary>
		public long AddTimer(Timeoutable timer, TimeSpan delay)
		{
			Contract.NotNull(timer);

			// Round up to whole milliseconds so a timer never fires early: 15000 ticks (1.5 ms)
			// becomes 2 ms, and any positive sub-millisecond delay becomes 1.
			long delayMS = (delay.Ticks + TimeSpan.TicksPerMillisecond - 1) / TimeSpan.TicksPerMillisecond;

			long expires = this.Clock() + delayMS;
			ScheduleTimer(timer, expires);

			return expires;
		}

		/// <summary>Remove a timer from the wheel</summary>
		public bool RemoveTimer(Timeoutable timer)
		{
			// Unlocked fast path for a timer that was never added or is already detached.
			if (timer.Timer.Wheel == null)
			{
				// la timeout n'est pas encore ajouté au timer wheel, ou deja détaché
				return false;
			}

			bool taken = false;
			try
			{
				m_lock.Enter(ref taken);
				return DetachIfPending(timer, clearPending: true);
			}
			finally
			{
				if (taken) m_lock.Exit();
			}
		}

		/// <summary>Remove a timer from a bucket</summary>
		/// <param name="vector">Reference to the bucket</param>
		/// <param name="timer">Timer to remove</param>
		/// <param name="clearPending"><see langword="true"/> to also clear the <c>Prev</c> pointer</param>
		private void DetachTimer(ref LinkedList vector, Timeoutable timer, bool clearPending)
		{
			vector.Remove(timer);

			if (clearPending) timer.Timer.Prev = null;
			timer.Timer.Next = null;
			timer.Timer.Detach();
		}

		private bool DetachIfPending(Timeoutable timer, bool clearPending)
		{
			// if the timer is not pending return false else true
			int idx = timer.Timer.ClockTicks;

			if (!TimerPending(timer))
			{
				return false;
			}

			// Removing the only node empties the bucket, so its bit is cleared to keep the bitmap
			// in step with the lists.
			if (m_vectors[idx].IsLastNode(timer)) // Detaching the last node?
			{ // So, clear the bit.
				m_pendingMap.Clear(unchecked(idx));
			}

			DetachTimer(ref m_vectors[idx], timer, clearPending);
			return true;
		}

		/// <summary>Fire all timers in the specified bucket</summary>
		/// <param name="head">Bucket containing a list of timers</param>
		/// <param name="lockTaken">True if we currently hold the lock (and need to release it while another threads wants to add something, CLR 2.0 pattern)</param>
		/// <param name="clock">Value of the timer when the Tick started (in case more timers expire while we were doing our stuff)</param>
		private void ExpireTimers(ref LinkedList head, ref bool lockTaken, long clock)
		{
			// We need to dequeue elements from the timer in a loop until it is empty, because the timers may be requeued while we are processing them

			while (!head.IsEmpty())
			{
				// Always take the current head; the list is re-read after every callback.
				var timer = head.Head;
				DetachTimer(ref head, timer, clearPending: true);

				// The lock is released around the callback so it can add or remove timers without
				// deadlocking the non-reentrant SpinLock.
				m_lock.Exit();
				lockTaken = false;

				try
				{
					timer.MarkAsExpired();
				}
				catch (Exception e)
				{
					// A throwing callback does not stop the remaining timers in the bucket.
					OnCallbackFailed(e);
				}
				finally
				{
					// Re-acquired in finally so the caller still holds the lock whenever this loop
					// exits.
					m_lock.Enter(ref lockTaken);
				}
			}
		}

		private void OnCallbackFailed(Exception e)
		{
		}

		private int CollectExpiredTimers(LinkedList[] heads)
		{
			// The incremented value is the millisecond whose slots are expired now.
			var now = Interlocked.Increment(ref m_timerJiffies);
			int k = 0;

			/*
			 * 'now' currently points to the first timer bucket to be expired.
			 *
			 * Now move all timers to the head vector.
			 */
			int offset = 0;
			int i = 0;
			for (; i < LVL_DEPTH - 1; i++)
			{
				// Higher levels are visited only when the low bits of now are zero. For now = 64:
				// slot 0, then 64 & 7 == 0 so slot 32 + 8 = 40, then 8 & 7 == 0 so slot 64 + 1 =
				// 65, then 1 & 7 != 0 stops.
				int idx = unchecked((int) (now & TimerWheel.LVL_MASK) + offset);

				if (m_pendingMap.TestAndClear(idx))
				{
					// Buckets from higher levels are expired directly, without redistribution to
					// lower levels.
					ListMove(ref m_vectors[idx], ref heads[k]);
					++k;
				}

				if ((now & 7) != 0) return k;
				// LVL_SHIFT - 2 is 3, the LVL_CLK_SHIFT step between levels.
				now >>= LVL_SHIFT - 2;
				offset += LVL_SIZE;
			}

			// handle last level
			int idx2 = unchecked((int) (now & TimerWheel.LVL_MASK) + offset);
			// A pending bucket on the last level is expired like the others.
			if (m_pendingMap.TestAndClear(idx2))
			{
				ListMove(ref m_vectors[idx2], ref heads[k]);
				++k;
			}
			return k;
		}

		/// <summary>Entrée du thread de scheduling</summary>
		private void RunTimers()
		{
			bool taken = false;
			try
			{
				m_lock.Enter(ref taken);
				long now;
				LinkedList[]? heads = null;
				for (; ; )
				{
					// Re-read the clock after catching up, since callbacks may take long enough
					// for more milliseconds to pass.
					now = Clock();
					if (now <= m_timerJiffies) return;
					heads ??= new LinkedList[TimerWheel.LVL_DEPTH];
					do
					{
						int n = CollectExpiredTimers(heads);
						while (n-- > 0)
						{
							ExpireTimers(ref heads[n], ref taken, now);
						}
					} while (now > m_timerJiffies);
				}
			}
			finally
			{
				if (taken) m_lock.Exit();
			}
		}

		private int NextPendingBucket(int offset, int clk)
		{
			int hi;

			// Searches from clk to the end of the level, then wraps to the slots before clk,
			// returning the distance in slots or -1. Level 1, clk 30, slot 33 pending: 33 + 32 -
			// 62 = 3.
			int s = offset + clk;
			int e = offset + LVL_SIZE;

			if (clk < LVL_SIZE)
			{
				hi = (int) m_pendingMap.FindNext(s, e);
				if (hi >= 0)
				{
					return hi - s;
				}
			}

			if (clk > 0)
			{
				hi = (int) m_pendingMap.FindNext(offset, s);
				if (hi >= 0)
				{
					return hi + LVL_SIZE - s;
				}
			}

			return -1;
		}

		/// <summary>Triggers each expired timer managed by this instance, if it has expired.</summary>
		/// <remarks>This method should be called frequently from a timer loop.</remarks>
		public void Tick()
		{
			RunTimers();
		}

		/// <summary>Returns the delay until the next timer event</summary>
		/// <param name="next">Returns the clock value (in milliseconds) of the next timer, or <see langword="null"/> if there is no pending timer.</param>
		/// <remarks>If there is one or more pending timers, the method returns how many milliseconds must be waited until the next timer expires (that may be zero).<br/>
		/// A random foreign thread can/will change this, and expirations may occur at irregular frequencies, so the caller should make sure to never wait for more
		/// than this amount of time at once. It is the responsibility of the caller to verify that that no additional timers are expired after having delayed for
		/// the returned amount</remarks>
		public int? DelayUntilNextEvent(out long? next) //points to next event, or null if nothing pending
		{
			next = this.TimeOfNextEvent();
			if (next != null)
			{
				long now = this.Clock();
				long delayMs = Math.Max(next.Value, now) - now;
				// Delays of int.MaxValue ms or more return null even though next holds a time.
				if (delayMs < int.MaxValue) return unchecked((int) delayMs);
			}
			return null;
		}

		/// <summary>Retourne le prochain timeout null de nouveautés<br />
		/// Tout timeout de valeur inférieur à la valeur retournée doit etre opéré<br />
		/// Une valeur de retour n'engage pas sur un timer de ce delai mais signifie aucune opérations timeoutable en dessous/avant cette date!</summary>
		public long? TimeOfNextEvent()
		{
			int expires = NextTimerInterrupt();

			if (expires >= NEXT_TIMER_MAX_DELTA) return null; //no timer

			return Volatile.Read(ref m_timerJiffies) + expires;
		}

		private int NextTimerInterrupt()
		{
			long expires = TimerWheel.NEXT_TIMER_MAX_DELTA;
			long @base = Volatile.Read(ref m_timerJiffies);
			long now = @base;
			int pos = 0;

			bool taken = false;
			try
			{
				m_lock.Enter(ref taken);

				for (int lvl = 0; lvl < TimerWheel.LVL_DEPTH; lvl++)
				{
					int ipos = NextPendingBucket(pos, unchecked((int) (now & TimerWheel.LVL_MASK)));

					if (ipos >= 0)
					{
						// Slot distance back to milliseconds: level 1 with base 1000 has now =
						// 125; ipos 3 gives (125 + 3) << 3 = 1024, so 24 ms.
						long tmp = ipos + now;
						tmp <<= lvl * TimerWheel.LVL_CLK_SHIFT;
						expires = Math.Min(expires, tmp - @base);
					}

					now >>= LVL_CLK_SHIFT;

					pos += LVL_SIZE;
				}

				return unchecked((int) expires);
			}
			finally
			{
				if (taken) m_lock.Exit();
			}

		}

		// ReSharper disable ImpureMethodCallOnReadonlyValueField

		/// <summary>Return a list of all the timers that are currently pending</summary>
		/// <returns>Array of timers, or empty if the wheel is empty</returns>
		public Timeoutable[] GetAllPendingTimers()
		{
			bool taken = false;
			try
			{
				m_lock.Enter(ref taken);

				List<Timeoutable>? result = null;
				var vectors = m_vectors;
				for (int i = 0; i < HASH_SIZE; i++)
				{
					// Only buckets flagged in the bitmap are walked.
					if (m_pendingMap.Test(i))
					{
						result ??= new List<Timeoutable>();
						for (var t = vectors[i].Head; t != null; t = t.Timer.Next)
						{
							result.Add(t);
						}
					}
				}
				return result?.ToArray() ?? Array.Empty<Timeoutable>();
			}
			finally
			{
				if (taken) m_lock.Exit();
			}
		}

		// ReSharper restore ImpureMethodCallOnReadonlyValueField

		#region Debugging...

		/// <summary>Dumps the content of the timer wheel to the specified output</summary>
		[Conditional("DEBUG")]
		public void DebugDump(TextWriter output, bool detailed = false)
		{ }

		#endregion

		[DebuggerDisplay("Head={Head}")]
		private struct LinkedList
		{
			public Timeoutable Head;

			public void Append(Timeoutable n)
			{
				var head = this.Head;
				// Pushes at the head, so a bucket's timers are expired newest first.
				n.Timer.Next = head;
				if (head != null) head.Timer.Prev = n;
				this.Head = n;
			}

			public void Remove(Timeoutable n)
			{
				var next = n.Timer.Next;
				var prev = n.Timer.Prev;

				if (prev != null) prev.Timer.Next = next;
				if (next != null) next.Timer.Prev = prev;

				// only move the head the node was pointed by there
				if (object.ReferenceEquals(this.Head, n)) this.Head = next;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool IsLastNode(Timeoutable n)
			{
				// True only when n is the sole node of this list.
				return n.Timer.Next == null && object.ReferenceEquals(this.Head, n);
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public bool IsEmpty()
				=> this.Head == null;
		}

	}
}
