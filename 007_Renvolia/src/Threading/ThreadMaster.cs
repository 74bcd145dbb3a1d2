namespace Renvolia.Threading
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using Renvolia.Tools;

	/// <summary>Helper class to simplify the creation and monitoring of threads</summary>
	public static class ThreadMaster
	{

		/// <summary>Create and start a new thread that will execute the provided delegate.</summary>
		/// <remarks>Similar to ThreadPool.QueueUserWorkItem</remarks>
		public static void RunAsync(ParameterizedThreadStart startProc, object param, string name, ThreadPriority priority)
		{
			// Always a foreground thread with the default stack size, so it keeps the process
			// alive until startProc returns.
			Launch(out _, startProc, param, name, priority, false);
		}

		/// <summary>Create and start a new thread, with the specified parameters and starting method.</summary>
		public static void Launch(out Thread thread, ThreadStart startProc, string name, ThreadPriority priority, bool isBackground)
		{
			// A stack size of 0 means the runtime default, because Create only passes the size
			// when it is above 0.
			Launch(out thread, startProc, name, priority, isBackground, 0);
		}

		/// <summary>Create and start a new thread, with the specified parameters and starting method.</summary>
		public static void Launch(out Thread thread, ThreadStart startProc, string name, ThreadPriority priority, bool isBackground, int stackSize)
		{
			thread = Create(startProc, name, priority, isBackground, stackSize);
			InternalStart(thread, null, false);
		}

		/// <summary>Create and start a new thread, with the specified parameters and starting method.</summary>
		public static void Launch(out Thread thread, ParameterizedThreadStart startProc, object param, string name, ThreadPriority priority, bool isBackground)
		{
			Launch(out thread, startProc, param, name, priority, isBackground, 0);
		}

		/// <summary>Create and start a new thread, with the specified parameters and starting method.</summary>
		public static void Launch(out Thread thread, ParameterizedThreadStart startProc, object param, string name, ThreadPriority priority, bool isBackground, int stackSize)
		{
			thread = Create(startProc, name, priority, isBackground, stackSize);
			InternalStart(thread, param, true);
		}

		/// <summary>
		/// Unlike QueueUserWorkItem, this does not flow the caller's ExecutionContext to the
		/// callback.
		/// </summary>
		[System.Security.SecurityCritical]
		public static void UnsafeQueueUserWorkItem(WaitCallback callback, object state, string id)
		{
			// The wrapper is timestamped here, so the time spent waiting in the queue is measured
			// from this point.
			var safeCallback = new SafeThreadPoolWaitCallback(callback, id);
			ThreadPool.UnsafeQueueUserWorkItem(safeCallback.WaitCallback, state);
		}

		public static void QueueUserWorkItem(WaitCallback callback, object state, string id)
		{
			var safeCallback = new SafeThreadPoolWaitCallback(callback, id);
			ThreadPool.QueueUserWorkItem(safeCallback.WaitCallback, state);
		}

		public static Timer CreateSafeTimer<T>(Action<T> action, T state, TimeSpan dueTime, TimeSpan period, string id)
		{
			var safeCallback = new SafeTimerCallback<T>(action, id);
			return new Timer(safeCallback.TimerCallback, state, dueTime, period);
		}

		public static Timer CreateSafeTimer(Action action, TimeSpan dueTime, TimeSpan period, string id)
		{
			var safeCallback = new SafeTimerCallback<object?>(action, id);
			return new Timer(safeCallback.TimerCallback, null, dueTime, period);
		}

		/// <summary>Acquire a read lock, released when the returned value is disposed</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static ReadLockDisposable GetReadLock(this ReaderWriterLockSlim self)
		{
			// A null lock is accepted: nothing is entered, and the returned value's Dispose does
			// nothing either.
			self?.EnterReadLock();
			return new ReadLockDisposable(self);
		}

		/// <summary>Acquire an upgradeable read lock, released when the returned value is disposed</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static UpgradeableReadLockDisposable GetUpgradableReadLock(this ReaderWriterLockSlim self)
		{
			self?.EnterUpgradeableReadLock();
			return new UpgradeableReadLockDisposable(self);
		}

		/// <summary>Acquire a write lock, released when the returned value is disposed</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static WriteLockDisposable GetWriteLock(this ReaderWriterLockSlim self)
		{
			self?.EnterWriteLock();
			return new WriteLockDisposable(self);
		}

		/// <summary>
		/// One-shot wrapper. Run swaps m_callback to null, so a second invocation of the same
		/// wrapper does nothing.
		/// </summary>
		private sealed class SafeThreadPoolWaitCallback
		{
			private WaitCallback? m_callback;
			private string m_id;
			private readonly long m_ts;

			public SafeThreadPoolWaitCallback(WaitCallback callback, string id)
			{
				m_callback = callback;
				m_id = id;
				m_ts = HiPerfTimer.Ticks;
			}

			private void Run(object? state)
			{
				var callback = Interlocked.Exchange(ref m_callback, null);
				if (callback == null)
				{
					return;
				}
				try
				{
					long sw1 = HiPerfTimer.Ticks;
					// Wait time is run start minus creation. Queued at tick 1000 and run at tick
					// 1600, it adds 600 ticks.
					Interlocked.Add(ref s_threadPoolWaitTime, sw1 - m_ts);
					Interlocked.Increment(ref s_threadPoolWaitCount);
					// Execution statistics are only recorded when the callback returns normally. A
					// throwing callback still counts toward wait statistics.
					callback(state);
					long sw2 = HiPerfTimer.Ticks;
					Interlocked.Add(ref s_threadPoolExecutionTime, sw2 - sw1);
					Interlocked.Increment(ref s_threadPoolExecutionCount);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// ignore all exceptions to prevent them from killing the process
				}
			}

			public WaitCallback WaitCallback
			{
				get { return new WaitCallback(Run); }
			}

		}

		/// <summary>
		/// Unlike the thread-pool wrapper, this is not one-shot. Every tick runs the callback and
		/// adds to the same execution statistics.
		/// </summary>
		private sealed class SafeTimerCallback<T>
		{
			private readonly Action<T>? m_callbackParam;
			private readonly Action? m_callback;
			private readonly string m_id;

			internal SafeTimerCallback(Action<T> callback, string id)
			{
				m_callbackParam = callback;
				m_id = id;
			}

			public SafeTimerCallback(Action callback, string id)
			{
				m_callback = callback;
				m_id = id;
			}

			private void Tick(object? state)
			{
				try
				{
					long sw1 = HiPerfTimer.Ticks;
					if (m_callback != null)
						m_callback();
					else
						m_callbackParam!((T) state!);
					long sw2 = HiPerfTimer.Ticks;
					Interlocked.Add(ref s_threadPoolExecutionTime, sw2 - sw1);
					Interlocked.Increment(ref s_threadPoolExecutionCount);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// ignore all exceptions to prevent them from killing the process
				}
			}

			public TimerCallback TimerCallback
			{
				get { return new TimerCallback(Tick); }
			}

		}

		/// <summary>Releases a read lock when disposed</summary>
		public readonly struct ReadLockDisposable : IDisposable
		{
			/// <summary>
			/// Each Dispose exits the lock once. Disposing twice, or disposing a copy as well as
			/// the original, exits again, and ReaderWriterLockSlim throws
			/// SynchronizationLockException.
			/// </summary>
			private readonly ReaderWriterLockSlim? m_lock;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public ReadLockDisposable(ReaderWriterLockSlim? rwLock)
			{
				m_lock = rwLock;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Dispose()
			{
				m_lock?.ExitReadLock();
			}
		}

		/// <summary>Releases an upgradeable read lock when disposed</summary>
		public readonly struct UpgradeableReadLockDisposable : IDisposable
		{
			private readonly ReaderWriterLockSlim? m_lock;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public UpgradeableReadLockDisposable(ReaderWriterLockSlim? rwLock)
			{
				m_lock = rwLock;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Dispose()
			{
				m_lock?.ExitUpgradeableReadLock();
			}
		}

		/// <summary>Releases a write lock when disposed</summary>
		public readonly struct WriteLockDisposable : IDisposable
		{
			private readonly ReaderWriterLockSlim? m_lock;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public WriteLockDisposable(ReaderWriterLockSlim? rwLock)
			{
				m_lock = rwLock;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public void Dispose()
			{
				m_lock?.ExitWriteLock();
			}
		}

		/// <summary>Create a new thread object</summary>
		private static Thread Create(ThreadStart startProc, string name, ThreadPriority priority, bool isBackground, int stackSize)
		{
			// A stackSize of 0 or below uses the default thread stack size.
			var t = stackSize > 0 ? new Thread(startProc, stackSize) : new Thread(startProc);
			t.Name = name;
			t.Priority = priority;
			t.IsBackground = isBackground;
			return t;
		}

		/// <summary>Create a new thread object</summary>
		private static Thread Create(ParameterizedThreadStart startProc, string name, ThreadPriority priority, bool isBackground, int stackSize)
		{
			var t = stackSize > 0 ? new Thread(startProc, stackSize) : new Thread(startProc);
			t.Name = name;
			t.Priority = priority;
			t.IsBackground = isBackground;
			return t;
		}

		/// <summary>
		/// s_concurrentThreads counts threads currently inside InternalStart, not threads still
		/// running. s_totalThreads only ever grows.
		/// </summary>
		private static long s_totalThreads;
		private static long s_concurrentThreads;

		/// <summary>Start a thread, and wait for it to actually run.</summary>
		private static void InternalStart(Thread thread, object? prm, bool hasParam)
		{
			var priority = thread.Priority;
			var ctp = Thread.CurrentThread.Priority;

			long tid = Interlocked.Increment(ref s_concurrentThreads);
			Interlocked.Increment(ref s_totalThreads);

			// The caller's priority is lowered only when it is above the new thread's, and it is
			// restored below.
			if (ctp > priority)
			{ // we temporarily lower our own priority while starting the thread
				Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			}
			// Concurrent starts are staggered by 10 ms for each other starter. Example: the 4th
			// concurrent caller sleeps 30 ms.
			if (tid > 1)
			{
				Thread.Sleep((int)(tid - 1) * 10);
			}
			var sw = HiPerfTimer.Ticks;
			if (hasParam)
			{
				thread.Start(prm);
			}
			else
			{
				thread.Start();
			}
			// This measures only the Thread.Start call, not the thread's work.
			sw = HiPerfTimer.Ticks - sw;
			Interlocked.Decrement(ref s_concurrentThreads);
			var delay = HiPerfTimer.GetDuration(sw);
			if (ctp > priority)
			{ // we can restore things
				Thread.CurrentThread.Priority = ctp;
			}
			// If Start itself took over a second, back off for another 250 ms before returning.
			if (delay.TotalSeconds > 1)
			{
				Thread.Sleep(250);
			}
		}

		#region Statistics...

		private static long s_threadPoolWaitTime;
		private static long s_threadPoolWaitCount;
		private static long s_threadPoolExecutionTime;
		private static long s_threadPoolExecutionCount;

		public static TimeSpan ThreadPoolTotalExecutionTime { get { return HiPerfTimer.GetDuration(s_threadPoolExecutionTime); } }

		public static long ThreadPoolTotalExecutionCount { get { return s_threadPoolExecutionCount; } }

		public static TimeSpan ThreadPoolAverageExecutionTime
		{
			get
			{
				// The count is read once, so the zero check and the division use the same value.
				var count = s_threadPoolExecutionCount;
				if (count == 0) return TimeSpan.Zero;
				return HiPerfTimer.GetDuration(s_threadPoolExecutionTime / count);
			}
		}

		/// <summary>Total time that a pending task has been waiting in the queue</summary>
		public static TimeSpan ThreadPoolTotalWaitTime { get { return HiPerfTimer.GetDuration(s_threadPoolWaitTime); } }

		/// <summary>Total number of task that have gone through the queue for execution</summary>
		public static long ThreadPoolTotalWaitCount { get { return s_threadPoolWaitCount; } }

		/// <summary>Average time spent by pending tasks, before execution, in the queue</summary>
		public static TimeSpan ThreadPoolAverageWaitTime
		{
			get
			{
				var count = s_threadPoolWaitCount;
				if (count == 0) return TimeSpan.Zero;
				return HiPerfTimer.GetDuration(s_threadPoolWaitTime / count);
			}
		}

		/// <summary>Reset the statistics</summary>
		public static void ThreadPoolResetStats()
		{
			s_threadPoolWaitTime = s_threadPoolExecutionTime = 0;
			s_threadPoolWaitCount = s_threadPoolExecutionCount = 0;
		}

		#endregion

	}
}
