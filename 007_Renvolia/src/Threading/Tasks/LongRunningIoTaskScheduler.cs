namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>TaskScheduler for tasks that are likely to block on I/O (network, disk, etc...)</summary>
	[DebuggerDisplay("Workers={m_workerThreads.Count}, Busy={m_busyThreads}, Tasks={m_scheduledTasks.Count}")]
	[DebuggerTypeProxy(typeof(DebugView))]
	public sealed class LongRunningIoTaskScheduler : TaskScheduler, IDisposable
	{

		/// <summary>
		/// Defaults: 16 workers normally, up to 64 in crisis, crisis once more than 10 tasks are
		/// waiting, 128 KB stacks, and a status check every 2 seconds.
		/// </summary>
		public const int DEFAULT_MIN_CONCURRENCY_LEVEL = 16;
		public const int DEFAULT_MAX_CONCURRENCY_LEVEL = 64;
		public const int DEFAULT_LIMIT_THRESHOLD = 10;
		public const int DEFAULT_STACK_SIZE = 128 * 1024; // 128 KB
		public const int DEFAULT_STATUS_TIMER_INTERNAL = 2;

		/// <summary>
		/// Static, so it is true on the worker threads of any instance of this scheduler;
		/// TryExecuteTaskInline reads it.
		/// </summary>
		private static readonly ThreadLocal<bool> s_isWorkerThread = new ThreadLocal<bool>();

		private readonly int m_normalConcurrencyLevel;
		private readonly int m_emergencyConcurrencyLevel;
		private readonly int m_limiterThreshold;
		private readonly List<Thread> m_workerThreads;
		private readonly int m_stackSize;
		private readonly BlockingCollection<Task> m_scheduledTasks;

		private int m_busyThreads;

		private readonly object m_lock = new object();
		private readonly System.Threading.Timer m_checkStatusTimer;
		private readonly CancellationTokenSource m_glocalCancellation = new CancellationTokenSource();
		private EventHandler? m_domainUnloadCallback;

		public LongRunningIoTaskScheduler()
			: this(null, DEFAULT_MIN_CONCURRENCY_LEVEL, DEFAULT_MAX_CONCURRENCY_LEVEL, DEFAULT_LIMIT_THRESHOLD, DEFAULT_STACK_SIZE)
		{ }

		public LongRunningIoTaskScheduler(int concurrencyLevel, int emergencyConcurrencyLevel)
			: this(null, concurrencyLevel, emergencyConcurrencyLevel, DEFAULT_LIMIT_THRESHOLD, DEFAULT_STACK_SIZE)
		{ }

		public LongRunningIoTaskScheduler(IProducerConsumerCollection<Task>? taskStore, int concurrencyLevel, int emergencyConcurrencyLevel, int limitThreshold, int stackSize)
		{
			if (concurrencyLevel < 0) throw new ArgumentOutOfRangeException(nameof(concurrencyLevel), concurrencyLevel, "Concurrency Level cannot be a negative number");
			if (emergencyConcurrencyLevel < concurrencyLevel) throw new ArgumentOutOfRangeException(nameof(emergencyConcurrencyLevel), emergencyConcurrencyLevel, "Emergecny Concurrency Level cannot be smaller than normal level");
			if (limitThreshold < 0) throw new ArgumentOutOfRangeException(nameof(limitThreshold), limitThreshold, "Limit Threshold cannot be a negative number");
			if (stackSize < 0) throw new ArgumentOutOfRangeException(nameof(stackSize), stackSize, "Thread Stack Size cannot be a negative number");

			// Zero means default: a concurrency of 0 becomes 16, a limit of 0 becomes int.MaxValue
			// so queue length never triggers crisis, and a stack size of 0 becomes 128 KB.
			if (concurrencyLevel == 0) concurrencyLevel = DEFAULT_MIN_CONCURRENCY_LEVEL;
			if (emergencyConcurrencyLevel < concurrencyLevel) emergencyConcurrencyLevel = concurrencyLevel;
			if (limitThreshold == 0) limitThreshold = int.MaxValue;
			if (stackSize == 0) stackSize = DEFAULT_STACK_SIZE;

			m_normalConcurrencyLevel = concurrencyLevel;
			m_emergencyConcurrencyLevel = emergencyConcurrencyLevel;
			m_limiterThreshold = limitThreshold;
			m_stackSize = stackSize;

			// No thread is started here; workers are created on demand by QueueTask and
			// CheckStatus.
			m_workerThreads = new List<Thread>(m_normalConcurrencyLevel);
			m_scheduledTasks = taskStore == null ? new BlockingCollection<Task>() : new BlockingCollection<Task>(taskStore);

			// create a timer which will periodically check the state of the scheduler
			var period = TimeSpan.FromSeconds(DEFAULT_STATUS_TIMER_INTERNAL);
			m_checkStatusTimer = new System.Threading.Timer(_ => CheckStatus(), null, period, period);

			m_domainUnloadCallback = (s, e) => AbortWhenDomainIsUnloading();
			AppDomain.CurrentDomain.DomainUnload += m_domainUnloadCallback;
		}

		private void AbortWhenDomainIsUnloading()
		{
			Dispose();
		}

		/// <summary>
		/// With the defaults, crisis starts at 17 workers or 11 queued tasks.
		/// </summary>
		public bool IsInCrisisMode => m_workerThreads.Count > m_normalConcurrencyLevel || m_scheduledTasks.Count > m_limiterThreshold;

		/// <summary>
		/// Never true when both levels are equal, since there is no emergency headroom.
		/// </summary>
		public bool IsDeclaringEmergency => m_emergencyConcurrencyLevel > m_normalConcurrencyLevel && m_workerThreads.Count >= m_emergencyConcurrencyLevel;

		/// <summary>Periodically called to ensure that we have the right amount of workers</summary>
		private void CheckStatus()
		{
			if (m_glocalCancellation.IsCancellationRequested) return;

			int busy = m_busyThreads;

			// An idle worker will pick up the queue, so no thread is added.
			if (busy < m_workerThreads.Count)
			{ // we have enough idle workers
				return;
			}

			// More work than (potential) workers, see if we can recycle an old worker

			if (busy >= m_emergencyConcurrencyLevel) return; // We are at the maximum level already...

			// Adds a worker only when more tasks are waiting than the threshold; the worker is
			// temporary once the normal count has been reached.
			if (m_scheduledTasks.Count > m_limiterThreshold)
			{

				// CAUTION: we must NEVER lock here, because we can be called on the 'main' thread, which would potentially deadlock ?
				TrySpinningAdditionnalWorker(m_workerThreads.Count >= m_normalConcurrencyLevel);
			}
		}

		private void TrySpinningAdditionnalWorker(bool crisis)
		{
			// Spin another thread...

			Thread newThread = CreateNewWorkerThread(m_workerThreads.Count, crisis);

			lock (m_lock)
			{ // Note: as we are not called from the main thread, we can safely lock here...

				// The thread was built outside the lock but is only started if the counts, re-read
				// under the lock, still allow it; otherwise it is dropped unstarted.
				bool added;
				if (crisis)
				{
					added = m_workerThreads.Count < m_emergencyConcurrencyLevel && m_scheduledTasks.Count >= m_limiterThreshold;
				}
				else
				{
					added = m_workerThreads.Count < m_normalConcurrencyLevel;
				}

				if (added)
				{
					m_workerThreads.Add(newThread);
					newThread.Start();
				}
			}

		}

		private Thread CreateNewWorkerThread(int index, bool temporaryThread)
		{
			// A temporary worker takes one item from the queue and then exits.
			int lifespan = temporaryThread ? 1 : -1; // -1 => will run forever
			// Background threads do not keep the process alive at shutdown.
			var newThread = new Thread(() => WorkerDispatchLoop(lifespan), m_stackSize)
			{
				Name = (temporaryThread ? "TempIoWorker#" : "IoWorker#") + index.ToString(),
				IsBackground = true
			};
			newThread.SetApartmentState(ApartmentState.MTA);
			return newThread;
		}

		private void WorkerDispatchLoop(int lifespan)
		{
			Thread self = Thread.CurrentThread;

			// Marks this thread so that tasks can be inlined on it.
			s_isWorkerThread.Value = true;
			bool keepGoing = true;

			try
			{
				while (keepGoing)
				{
					try
					{
						foreach (var task in m_scheduledTasks.GetConsumingEnumerable(m_glocalCancellation.Token))
						{
							if (task != null)
							{
								// m_busyThreads counts the workers currently running a task;
								// QueueTask and CheckStatus compare it to the worker count to
								// decide whether to add a thread.
								Interlocked.Increment(ref m_busyThreads);
								try
								{
									this.TryExecuteTask(task);
								}
								finally
								{
									Interlocked.Decrement(ref m_busyThreads);
								}
							}

							// we are done !
							if (lifespan > 0)
							{
								// Null items count toward the lifespan as well.
								if (--lifespan <= 0)
								{
									keepGoing = false;
									break;
								}
							}
						}

					}
					catch (ThreadAbortException)
					{
						// A worker hit by Thread.Abort keeps serving unless the process or the
						// domain is shutting down.
						if (!Environment.HasShutdownStarted && !AppDomain.CurrentDomain.IsFinalizingForUnload())
						{ // if the application is not shutting down, cancel the abort and keep going
							Thread.ResetAbort();
						}
						else
						{
							keepGoing = false;
						}
					}
				} // while
			}
			catch (OperationCanceledException)
			{
				// exit nicely
			}
			finally
			{
				s_isWorkerThread.Value = false;
				lock (m_lock)
				{
					// Removing the exiting thread keeps m_workerThreads equal to the live workers,
					// which the spin-up checks rely on.
					m_workerThreads.Remove(self);
				}
			}
		}

		public override int MaximumConcurrencyLevel
		{
			// Reports the normal level, although crisis mode can run up to the emergency level.
			get { return m_normalConcurrencyLevel; }
		}

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			// ensure we do not return null tasks
			return m_scheduledTasks.Where((t) => t != null).ToList();
		}

		protected override void QueueTask(Task task)
		{
			// Checked before Add, so queueing after Dispose reports ObjectDisposedException.
			if (m_glocalCancellation.IsCancellationRequested)
				throw new ObjectDisposedException(null, "This IO TaskScheduler has already been disposed");

			// check if we need to spin a new Additional Worker...

			// check if we are completly busy, in which case this task might be a "blocker" that
			// could otherwise delay any new active tasks in queue....

			int busy = m_busyThreads;
			// Example: the first task sees 0 busy threads and 0 workers, so it starts the first
			// worker.
			if (busy >= m_workerThreads.Count)
			{ // all our workers are busy !
				// it's a long term task and no other worker is available, so spin a new worker
				// note: no need to lock here, as if we are executing we know that the Workers List will not get modified until we add a new Worker

				bool crisisMode = IsInCrisisMode;
				if (m_workerThreads.Count < (crisisMode ? m_emergencyConcurrencyLevel : m_normalConcurrencyLevel))
				{
					// only spin a new worker if we are not top busy...
					TrySpinningAdditionnalWorker(crisisMode);
				}
			}

			m_scheduledTasks.Add(task);
		}

		/// <summary>
		/// Non-worker threads return false, so the task stays with this scheduler's workers.
		/// </summary>
		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			// only execute inline if we are a worker thread
			// other threads must return false to let late the scheduler decide who will execute it
			return s_isWorkerThread.Value && TryExecuteTask(task);
		}

		#region IDisposable...

		public void Dispose()
		{
			// Exchange makes the unload handler detach only once, even if Dispose races with
			// domain unload.
			var cb = Interlocked.Exchange(ref m_domainUnloadCallback, null);
			if (cb != null)
			{
				AppDomain.CurrentDomain.DomainUnload -= cb;
			}
			if (!m_glocalCancellation.IsCancellationRequested)
			{
				// CompleteAdding stops new items; the cancel then ends each worker's consuming
				// loop with OperationCanceledException.
				m_scheduledTasks.CompleteAdding();
				m_checkStatusTimer.Dispose();
				m_glocalCancellation.Cancel();
			}
		}
		#endregion

		private sealed class DebugView
		{
			private readonly LongRunningIoTaskScheduler m_scheduler;

			public DebugView(LongRunningIoTaskScheduler scheduler)
			{
				m_scheduler = scheduler;
			}

			public List<Task> ScheduledTasks
			{ get { return m_scheduler.m_scheduledTasks.Where((t) => t != null).ToList(); } }

			public int Workers
			{ get { return m_scheduler.m_workerThreads.Count; } }

			public int Busy
			{ get { return m_scheduler.m_busyThreads; } }

			public bool IsInCrisisMode
			{ get { return m_scheduler.IsInCrisisMode; } }

			public bool IsDeclaringEmergency
			{ get { return m_scheduler.IsDeclaringEmergency; } }

		}

	}

}
