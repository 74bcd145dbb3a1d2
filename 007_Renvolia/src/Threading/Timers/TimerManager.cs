namespace Renvolia.Threading.Timers
{
	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Runtime;
	using Renvolia.Threading.Tasks;
	using NodaTime;

	/// <summary>Manager service responsible for a timer wheel and the threads that execute the timeouts.</summary>
	[DebuggerDisplay("Label={Label}, Disposed={m_disposed}")]
	public sealed class TimerManager : IDisposable
	{
		/// <summary>
		/// Guards Monitor.Wait/Pulse signalling with the timer thread and also serializes Start.
		/// </summary>
		private readonly object m_signal = new object();
		private Thread m_timerThread;
		private CancellationTokenSource m_timerCts;

		/// <summary>Time (in milliseconds) of the oldest timer in the wheel</summary>
		private long m_nextExpiration = long.MaxValue;

		/// <summary>If true, this timer has been disposed</summary>
		private bool m_disposed;

		#region Default Manager...

		/// <summary>
		/// Created lazily by Default and published through Interlocked.CompareExchange; once set it
		/// is never reset.
		/// </summary>
		private static TimerManager GlobalTimerManager;
		private static readonly Stopwatch s_globalClock = Stopwatch.StartNew();

		/// <summary>
		/// Milliseconds since the shared stopwatch started, so every manager using the default
		/// clock has the same time base.
		/// </summary>
		private static long DefaultClock()
		{
			return TimerManager.s_globalClock.ElapsedMilliseconds;
		}

		/// <summary>Force the JIT to compile all the methods in this class and others in the stack</summary>
		public static void Warmup()
		{
			//warmup
			PlatformHelpers.PreJit(typeof(TimerManager), typeof(TimerWheel), typeof(TimerInfo), typeof(Timeoutable), typeof(AnonymousTimeoutable), typeof(TimeoutableProxy));
		}

		#endregion

		/// <summary>Create a new manager, with a default clock</summary>
		public TimerManager()
			: this(DefaultClock, null)
		{ }

		/// <summary>Create a new manager, with a custom clock</summary>
		public TimerManager(Func<long> clock, string label)
		{
			// A null clock falls back to the shared stopwatch clock.
			clock ??= DefaultClock;
			this.Wheel = new TimerWheel(clock);
			this.Label = label;
		}

		/// <summary>Transforme un clock NodaTime en fonction rapide de calcul du temps du timer wheel</summary>
		public static Func<long> WrapClock(IClock clock)
		{
			Contract.NotNull(clock);

			// Snapshot the instant once so the returned clock starts near zero. Ticks are 100 ns,
			// so 25,000,000 ticks later the clock reads 2500.
			long epoch = clock.GetCurrentInstant().ToUnixTimeTicks();
			return () => unchecked((clock.GetCurrentInstant().ToUnixTimeTicks() - epoch) / TimeSpan.TicksPerMillisecond);
		}

		/// <summary>Global timer manager used in the application</summary>
		public static TimerManager Default
		{
			get
			{
				//note: the volatile read is the cheapest way to get the "non-blocking" behavior that we want
				return Volatile.Read(ref TimerManager.GlobalTimerManager) ?? EnsureStartedSlow();

				static TimerManager EnsureStartedSlow()
				{
					Debugger.NotifyOfCrossThreadDependency();
					var tmp = new TimerManager();
					// Only the thread whose CompareExchange succeeds starts its instance; the
					// others drop theirs and return the winner.
					var cur = Interlocked.CompareExchange(ref TimerManager.GlobalTimerManager, tmp, null);
					if (cur != null)
					{ // creation race - already set up and started
						// The losing instance was never started, so Dispose here only marks it
						// disposed.
						tmp.Dispose(); // avoids a thread leak
						return cur;
					}
					tmp.Start();
					return tmp;
				}
			}
		}

		/// <summary>Underlying timer wheel for this manager</summary>
		public TimerWheel Wheel { get; }

		/// <summary>Label describing the manager</summary>
		public string? Label { get; }

		/// <summary>Dispose the manager, and close its thread</summary>
		public void Dispose()
		{
			// The flag is set before Stop so the loop sees it on its next check and exits instead
			// of waiting again.
			if (!m_disposed)
			{
				m_disposed = true;
				Stop();
			}
		}

		/// <summary>Start the manager thread</summary>
		public void Start()
		{
			// start the background thread to run the timeouts
			lock (m_signal)
			{
				// Only one timer thread per manager at a time; Stop clears the source so Start can
				// be called again.
				if (m_timerCts != null) throw new InvalidOperationException("Timer thread is already running");
				var cts = new CancellationTokenSource();
				// The source is passed as thread state so each thread watches its own source,
				// whatever the field holds later.
				var timer = new Thread((state) => RunTimeLoop((CancellationTokenSource) state))
				{
					Name = Label == null ? "TimerWheel" : "TimerWheel:" + Label,
					IsBackground = true,
					Priority = ThreadPriority.AboveNormal
				};
				timer.Start(cts);
				m_timerCts = cts;
				m_timerThread = timer;
			}
		}

		/// <summary>Stop the manager thread</summary>
		public void Stop()
		{
			// The exchange ensures only one concurrent caller cancels and disposes the source.
			var cts = Interlocked.Exchange(ref m_timerCts, null);
			if (cts == null) return;

			using (cts)
			{
				cts.Cancel();
				var thread = m_timerThread;
				if (thread is null || !thread.IsAlive)
					return;

				// Cancel happens before this pulse, and the loop rechecks cancellation under the
				// same lock before waiting, so the wakeup cannot be missed.
				lock (m_signal)
				{
					Monitor.Pulse(m_signal);
				}

				// wait for thread to exit
				if (!thread.Join(500))
				{
					// abort if needed
					thread.Abort();

					// try to wait for it to exit again
					lock (m_signal)
					{ // again...
						// After Abort the thread may still be inside Monitor.Wait, so pulse again
						// before the second bounded join.
						Monitor.Pulse(m_signal);
					}
					thread.Join(500);
				}
			}
		}

		/// <summary>Main loop of the manager thread, forever checking and running expired timers</summary>
		/// <param name="cts">Source that will be cancelled when the manager is stopped</param>
		private void RunTimeLoop(CancellationTokenSource cts)
		{
			var thread = Thread.CurrentThread;
			var wheel = this.Wheel;
			try
			{
				var clock = wheel.Clock;

				// Main loop
				while (!m_disposed && !cts.IsCancellationRequested)
				{
					// trigger all expired timers
					wheel.Tick();

					// get the next timeout
#pragma warning disable CA1806
					var next = wheel.TimeOfNextEvent();
#pragma warning restore CA1806

					if (next == null)
					{ // wheel is empty, wait forever until someone adds a new timer

						// Any registration expires before long.MaxValue, so Register always pulses
						// an idle thread.
						m_nextExpiration = long.MaxValue;
						lock (m_signal)
						{
							if (m_disposed || cts.IsCancellationRequested) break;
							if (wheel.TimeOfNextEvent() == null) Monitor.Wait(m_signal);
						}
					}
					else
					{ // still somes timers pending

						// update expiration so that we can wake up the thread
						m_nextExpiration = next.Value;

						// how long to wait for ?
						long ticksNow = clock();

						// a timer may expire while the expired queue is processed
						int msec = (int) checked(Math.Max(next.Value, ticksNow) - ticksNow);
						// A zero wait means a timer is already due, and the loop goes straight
						// back to Tick.
						if (msec > 0)
						{ // yes, we need to wait
							// Waits are capped at 5 seconds, so Tick and the next event are
							// recomputed periodically even without a pulse.
							if (msec > 5 * 1000)
							{ // definitly to long to wait for one shot, so we will wake up sooner, and retry
								msec = 5 * 1000;
							}

							lock (m_signal)
							{
								if (m_disposed || cts.IsCancellationRequested) break;
								Monitor.Wait(m_signal, msec);
							}
						}
					}
				}
			}
			catch (ThreadAbortException)
			{ // Shift happens... we still didn't want this to happen !
				// Cancels the abort raised by Stop so the thread ends through the finally block
				// below.
				Thread.ResetAbort();
			}
			catch (Exception)
			{ // what ?????
			}
			finally
			{
				// Clear the field only if it still points to this thread, so a thread from a later
				// Start is kept.
				Interlocked.CompareExchange(ref m_timerThread, null, thread);
			}
		}

		/// <summary>Register a timeout, that will notified when it expires</summary>
		/// <param name="item">Timeout that will be notified</param>
		/// <param name="delay">Delay before this timeout expires</param>
		/// <returns>Expiration time of the timeout (depends on the manager's clock)</returns>
		public long Register(Timeoutable item, TimeSpan delay)
		{
			if (m_disposed) throw new ObjectDisposedException(this.GetType().Name);

			// add the timer to the wheel
			long expires = this.Wheel.AddTimer(item, delay);

			// if the new timer expires earlier than the next planned timeout, wake up the thread
			if (expires < m_nextExpiration)
			{
				// note: acquiring the lock is expensive !
				lock (m_signal)
				{
					// check again in case two threads managed to get here at the same time
					if (expires < m_nextExpiration)
					{
						// Wake the loop so it recomputes its wait for this earlier deadline.
						Monitor.Pulse(m_signal);
					}
				}
			}

			return expires;
		}

		/// <summary>Detach a timer from the timer wheel</summary>
		/// <param name="item">Timeout that has been previously registered by a call to <see cref="Register"/> (or that has not expired yet)</param>
		/// <returns>True if the timer was still registered (it is now detached); False if the timer has already expired.</returns>
		public bool Detach(Timeoutable item)
		{
			// After disposal nothing is detached and false is returned, the same as for an already
			// expired timer.
			if (m_disposed) return false;

			return this.Wheel.RemoveTimer(item);
		}

		/// <summary>Wait for a specific duration</summary>
		/// <returns>Task that will complete after the time has elapsed</returns>
		public Task Delay(TimeSpan delay)
		{
			// A zero delay completes synchronously without touching the wheel; negative delays are
			// rejected.
			if (delay == TimeSpan.Zero) return Task.CompletedTask;
			if (delay < TimeSpan.Zero) throw new ArgumentException("Delay cannot be negative.", nameof(delay));

			var state = new DelayTimeoutable();
			this.Register(state, delay);
			return state.Task;
		}

		/// <summary>
		/// One-shot timeout whose task gets a null result on expiry. Completion is queued to a
		/// thread pool worker, so awaiting continuations never run on the timer thread.
		/// </summary>
		private sealed class DelayTimeoutable : Timeoutable
		{
			/// <summary>Task that will complete when this timeout expires</summary>
			public Task<object?> Task { get; }

			public DelayTimeoutable()
			{
				this.Task = TaskHelpers.NewTask<object?>();
			}

			/// <summary>Called from the TimerWheel when this timeout has expired</summary>
			protected override void HandleExpiration()
			{
				// Trigger the task from a thread pool worker
				if (!this.Task.IsCompleted) ThreadPool.UnsafeQueueUserWorkItem((state) => TaskHelpers.TrySetResult((Task<object?>) state, null), this.Task);
			}
		}

	}

}
