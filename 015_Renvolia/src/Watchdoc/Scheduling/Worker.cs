/*
 * Runs tasks for the scheduler on a dedicated thread, pulling from six FIFO queues with the lowest
 * index first. DoAsync builds a Task and either runs it at once in synchronous mode or enqueues it
 * and pulses m_tasks. When its own queues are empty, Work asks the Scheduler to steal a task and
 * otherwise waits. Each task runs holding task.Lock, then OnComplete is called and the lock is
 * pulsed. CheckForZombies enforces per-operation time limits through KillZombie, which aborts the
 * thread and, if that fails, replaces it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Globalization = System.Globalization;

namespace Renvolia.Watchdoc.Scheduling
{
	#region Worker...

	[DebuggerDisplay("Id={" + nameof(m_id) + "}, Busy={" + nameof(m_busy) + "}, CurrentOp={" + nameof(m_currentOperation) + "}, Load={" + nameof(Load) + "}")]
	public abstract class Worker
	{

		private static readonly SiouxSink Sioux = new SiouxSink("SCHED", nameof(Worker));

		private string m_id;

		/// <summary>
		/// Limits used by CheckForZombies: 45 s for ordinary tasks, 90 s for DoAnalyseJob and
		/// DoCachePreview, 600 s for DoAnalyseBigJob and DoCryptoMove, 1200 s for
		/// DoCryptoMoveBigJob and 120 s for accounting unblocks.
		/// </summary>
		public static readonly TimeSpan NormalTaskTimeout = TimeSpan.FromSeconds(45); // UNBLOCK (50k) & SAVE PREVIEW (100k)
		public static readonly TimeSpan LargeIoTaskTimeout = TimeSpan.FromSeconds(600); // ANALYZE (1M)
		public static readonly TimeSpan VeryLargeIoTaskTimeout = TimeSpan.FromSeconds(1200); // ANALYZE (1M)
		public static readonly TimeSpan IoTaskTimeout = TimeSpan.FromSeconds(90); // ANALYZE (200k)
		public static readonly TimeSpan AccountingTaskTimeout = TimeSpan.FromSeconds(120); // ACCOUNTING

		private readonly Scheduler m_scheduler;
		/// <summary>
		/// One FIFO per priority level, indexed by (int)Priority. The array itself is the monitor
		/// for enqueue, dequeue, waiting and subclass Purge.
		/// </summary>
		protected Queue<Task>[] m_tasks;
		private Thread m_thread;
		private bool m_stop;
		private bool m_busy;
		private Task m_currentTask;
		private Operation m_currentOperation;
		private DateTime m_startWorking;
		/// <summary>
		/// KillZombie sets this before its first abort. Work recovers from a ThreadAbortException
		/// only while it is true. If it is still true at a later check, KillZombie treats the
		/// thread as stuck.
		/// </summary>
		private bool m_killZombie;
		private long m_profTasks;
		private TimeSpan m_profLast;
		private TimeSpan m_profTotal;
		private long m_profFailures;
		private long m_profCancels;

		protected Worker(Scheduler scheduler, string id)
		{
			Contract.NotNull(scheduler, nameof(scheduler));
			m_scheduler = scheduler;
			m_id = id;
			// Six queues are created, so any Priority that does not cast to 0..5 makes EnqueueTask
			// throw IndexOutOfRangeException.
			m_tasks = new Queue<Task>[6];
			for (int i = 0; i < m_tasks.Length; i++)
			{
				m_tasks[i] = new Queue<Task>(32);
			}
		}

		public void Start()
		{
			m_stop = false;
			ThreadMaster.Launch(out m_thread, Work, m_id, ThreadPriority.Normal, true);
		}

		/// <summary>
		/// Setting m_stop before Abort makes both abort handlers in Work leave the loop instead of
		/// recovering. With wait set, the call blocks until the thread has exited Work.
		/// </summary>
		public void Stop(bool wait)
		{
			m_stop = true;
			m_thread?.Abort();
			if (wait && m_thread != null)
			{
				m_thread.Join();
				m_thread = null;
			}
			m_busy = false;
			m_currentOperation = Operation.DoNOP;
			m_currentTask = null;
		}

		public string Id => m_id;

		public Scheduler Scheduler => m_scheduler;

		public bool IsBusy => m_busy;

		public TimeSpan CurrentTaskRunningSince => !m_busy ? TimeSpan.Zero : DateTime.Now.Subtract(m_startWorking);

		public Operation CurrentTaskOperation => !m_busy ? Operation.DoNOP : m_currentOperation;

		public Task CurrentTask => !m_busy ? null : m_currentTask;

		public int Count
		{
			get
			{
				int count = 0;
				for (int pos = 0; pos < m_tasks.Length; pos++)
				{
					count += m_tasks[pos].Count;
				}
				return count;
			}
		}

		/// <summary>
		/// Queued tasks plus one for the task in progress; for example, three queued while busy
		/// gives 4.
		/// </summary>
		public int Load => this.Count + (m_busy ? 1 : 0);

		public long TotalCount => m_profTasks;

		public long FailureCount => m_profFailures;

		public long CancellationCount => m_profCancels;

		public TimeSpan TotalDuration => m_profTotal;

		public TimeSpan LastDuration => m_profLast;

		public void ProfilingReset()
		{
			// The running task was counted in m_profTasks when it started, so the count restarts
			// at 1 while busy.
			m_profTasks = m_busy ? 1 : 0;
			m_profFailures = m_profCancels = 0;
			m_profTotal = m_profLast = TimeSpan.Zero;
		}

		#region DoAsync...

		public Task DoAsync(Job job, Operation operation, object parameter, Priority priority, SchedulerEvent callback)
		{
			var task = new Task();
			task.Job = job;
			task.Queue = job.Queue;
			task.Operation = operation;
			task.Parameter = parameter;
			task.Priority = priority;
			task.ResultCode = ResultCode.Queued;
			task.Result = null;
			task.Lock = new object();
			// IO-intensive tasks run at Normal thread priority instead of BelowNormal. The queue
			// overload below does not count the two DoCryptoMove operations.
			task.IsIOIntensive = (operation == Operation.DoAnalyseJob)
				|| (operation == Operation.DoAnalyseBigJob)
				|| (operation == Operation.DoCachePreview)
				|| (operation == Operation.DoCryptoMove)
				|| (operation == Operation.DoCryptoMoveBigJob);
			if (callback != null) task.OnComplete = callback;
			// In synchronous mode ProcessTask runs on the caller's thread. This skips the queues,
			// the profiling counters, the exception handling and the OnComplete call that Work
			// provides.
			if (this.Scheduler.SynchronousMode)
			{
				this.ProcessTask(task);
			}
			else
			{
				EnqueueTask(task);
			}
			return task;
		}

		public Task DoAsync(IPrinterQueue queue, Operation operation, object parameter, Priority priority, SchedulerEvent callback)
		{
			var task = new Task();
			task.Job = null;
			task.Queue = queue;
			task.Operation = operation;
			task.Parameter = parameter;
			task.Priority = priority;
			task.ResultCode = ResultCode.Queued;
			task.Result = null;
			task.Lock = new object();
			task.IsIOIntensive = (operation == Operation.DoAnalyseJob) || (operation == Operation.DoAnalyseBigJob) || (operation == Operation.DoCachePreview);
			if (callback != null) task.OnComplete = callback;
			if (this.Scheduler.SynchronousMode)
			{
				this.ProcessTask(task);
			}
			else
			{
				EnqueueTask(task);
			}
			return task;
		}

		#endregion

		private void EnqueueTask(Task task)
		{
			lock (m_tasks)
			{ // priority handling
				m_tasks[(int)task.Priority].Enqueue(task);
				Monitor.Pulse(m_tasks); // just added a task in the queue
			}
		}

		public Task StealOne()
		{
			lock (m_tasks)
			{
				return GetNextTask();
			}
		}

		/// <summary>
		/// Callers must hold the m_tasks lock. The lowest-index non-empty queue is dequeued first,
		/// so level 0 always beats level 5; null means every queue is empty.
		/// </summary>
		internal Task GetNextTask()
		{
			for (int i = 0; i < m_tasks.Length; i++)
			{
				if (m_tasks[i].Count > 0)
				{
					return m_tasks[i].Dequeue();
				}
			}
			return null;
		}

		public void Work()
		{
			if (Sioux.IsInfo) Sioux.Info("Scheduler thread '" + m_id + "' has started.");

			string initialId = m_id;
			while (!m_stop)
			{
				Task task = null;
				m_busy = false;
				m_currentTask = null;
				m_currentOperation = Operation.DoNOP;
				try
				{

					bool shouldWait = true;

					// 1- Do we have some job to do?
					lock (m_tasks)
					{
						if (m_stop)
						{
							break;
						}

						for (int i = 0; i < m_tasks.Length; i++)
						{ //priority level
							if (m_tasks[i].Count > 0)
							{
								shouldWait = false;
								break;
							}
						}
					}

					// 2- else, steal some work from colleagues...
					if (shouldWait)
					{
						// This is called outside this worker's lock, and a task stolen here runs
						// on this thread although it was queued on another worker.
						task = this.Scheduler.StealOne(this);
						if (task != null)
							shouldWait = false;
					}

					// 3- else, let's wait for a signal ...
					lock (m_tasks)
					{
						// Count is checked again because a task may have been enqueued since step
						// 1. Wait has no timeout and returns on a Pulse of m_tasks or when the
						// thread is aborted.
						if (shouldWait && this.Count == 0)
						{
							m_busy = false;
							Monitor.Wait(m_tasks);
						}

						if (m_stop)
						{
							break;
						}

						if (task == null)
							task = GetNextTask();

						// Another worker may steal the pulsed task first, so an empty dequeue just
						// restarts the loop.
						if (task == null)
						{ //nothing to do yet ...
							continue;
						}
					}

					if (task.Lock == null)
					{
						continue;
					}

					// This is cleared for each new task, so a kill attempt on an earlier task has
					// no effect on this one.
					m_killZombie = false;

					m_startWorking = DateTime.Now;
					m_currentTask = task;
					m_currentOperation = task.Operation;
					m_busy = true;

					// we need to hold a lock on the task, in case someone try to get the results
					lock (task.Lock)
					{

						// A DoNOP task skips ProcessTask, OnComplete and the Pulse below, and its
						// ResultCode stays as the producer set it.
						if (task.Operation == Operation.DoNOP)
						{
							continue;
						}

						if (task.Priority == Priority.TopPriority || task.Priority == Priority.Highest)
						{
							Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
						}
						else if (task.IsIOIntensive)
						{
							Thread.CurrentThread.Priority = ThreadPriority.Normal;
						}
						else
						{
							Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
						}

						// == DO IT! ==

						m_profTasks++;
						long profTimeStart = HiPerfTimer.Ticks;
						try
						{
							ProcessTask(task);
						}
						catch (ThreadAbortException)
						{ //the worker task has exceeded the process's life expectancy
							// The thread recovers only from KillZombie's first abort on this same
							// thread. A stop request, any other abort, or a thread whose id has
							// since been renamed rethrows to the outer handler.
							m_profFailures++;
							Sioux.Warning("TASK " + task + " ABORTED!");
							task.ResultCode = ResultCode.Aborted;
							Monitor.Pulse(task.Lock);
							if (m_stop || !m_killZombie || m_id != initialId)
							{
								throw; //normal scheduler's stoping request, get out!
							}

							Thread.ResetAbort();
							task.Result = new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "The task has been cancelled because it was running for more than {0:N1} seconds.", CurrentTaskRunningSince.TotalSeconds));
							m_killZombie = false;
						}
						catch (Exception ex)
						{ //when processing a task, it should not raise exceptions ...
							m_profFailures++;
							Sioux.Error("TASK " + task + " ERROR!", ex);
							task.Result = ex;
							task.ResultCode = ResultCode.Error;
						}
						finally
						{
							long profTimeStop = HiPerfTimer.Ticks;
							long ticks = profTimeStop - profTimeStart;
							m_profLast = HiPerfTimer.GetDuration(ticks);
							m_profTotal += m_profLast;
							if (!task.IsIOIntensive && m_profLast.TotalSeconds >= 20.0)
							{ // partial promote to warning!
								if (Sioux.IsInfo) Sioux.Info(string.Format("Task Freeze: {0} took more than {1:N1} seconds to execute.", task, m_profLast.TotalSeconds));
							}
						}

						// 3- is someone waiting for the results ? (synchronous calls)

						if (task.OnComplete != null)
						{
							// The callback runs on the worker thread while task.Lock is still
							// held.
							task.OnComplete(task, task.ResultCode);
						}

						// pulse for syncrhonous results!!!
						Monitor.Pulse(task.Lock);

					}

					m_busy = false;
					m_currentOperation = Operation.DoNOP;
					m_currentTask = null;

				}
				catch (ThreadAbortException)
				{
					// A changed id means KillZombie has already started a replacement thread, so
					// this old thread lets the abort end it. Otherwise the abort is a stop request
					// or came from outside, and the loop ends quietly.
					if (initialId != m_id)
					{
						// the thread as already been jetisonned, someone has created a new thread to replace the initial one.
						// we need to abort (ok in this case, we are outside the catch clause).
						Sioux.Info("Previously zombified thread '" + initialId + "' came back to life. Aborting nicely.");
						throw;
					}
					else
					{
						Thread.ResetAbort();
						break;
					}
				}
				catch (OutOfMemoryException oom)
				{
					// Reached only for out-of-memory errors raised outside ProcessTask, since the
					// task handler above catches those as Error; the loop then carries on.
					try
					{
						GC.Collect();
						Sioux.Fatal($"OutOfMemory error while processing worker task {m_currentOperation} (used = {Environment.WorkingSet}, free = {HardwareInfo.GetAvailableMemory()})", oom);
					}
					catch { } //nothing we could do ...
				}
				catch (Exception ex)
				{ // we should not get anything going that far!
					Sioux.Fatal("Scheduler.Worker.Work() failed with an internal error. THIS IS NOT A GOOD THING!", ex);
				}
			}

			m_thread = null;
			if (Sioux.IsInfo) Sioux.Info("Scheduler thread '" + initialId + "' stopped.");

		}

		protected virtual void ProcessTask(Task task)
		{
		}

		#region Zombie Detection & Termination...

		internal void CheckForZombies()
		{
			var thread = m_thread;
			if (thread == null) return;
			if (!m_busy) return;

			var taskType = this.CurrentTaskOperation;

			// Acts only while busy, and the limit depends on the operation. For example, a
			// DoCachePreview running for 95 s exceeds the 90 s IoTaskTimeout, so it is reported to
			// the Scheduler and passed to KillZombie.
			if (taskType == Operation.DoAnalyseJob || taskType == Operation.DoAnalyseBigJob || taskType == Operation.DoCachePreview || taskType == Operation.DoCryptoMove || taskType == Operation.DoCryptoMoveBigJob)
			{
				TimeSpan allowedTime;
				if (taskType == Operation.DoAnalyseBigJob || taskType == Operation.DoCryptoMove)
				{
					allowedTime = LargeIoTaskTimeout;
				}
				else if (taskType == Operation.DoCryptoMoveBigJob)
				{
					allowedTime = VeryLargeIoTaskTimeout;
				}
				else
				{
					allowedTime = IoTaskTimeout;
				}
				if (this.CurrentTaskRunningSince >= allowedTime)
				{
					var task = this.CurrentTask;
					string msg = string.Format("The thread {0} seems to be stuck on task {1} (I/O) since {2:N1} secs. It will be killed!", m_id, task?.ToString() ?? taskType.ToString(), this.CurrentTaskRunningSince.TotalSeconds);
					Sioux.Fatal(msg);
					this.Scheduler.NotifyTaskFailed(this, task, msg, null);
					this.KillZombie();
				}
			}
			else if (taskType == Operation.DoAccountingUnblockJob)
			{
				if (this.CurrentTaskRunningSince >= AccountingTaskTimeout)
				{
					var task = this.CurrentTask;
					string msg = string.Format("The thread {0} seems to be stuck on task {1} since {2:N1} secs. It will be killed!", m_id, task?.ToString() ?? taskType.ToString(), this.CurrentTaskRunningSince.TotalSeconds);
					Sioux.Fatal(msg);
					this.Scheduler.NotifyTaskFailed(this, task, msg, null);
					this.KillZombie();
				}
			}
			else
			{
				if (this.CurrentTaskRunningSince >= NormalTaskTimeout)
				{
					var task = this.CurrentTask;
					string msg = string.Format("The thread {0} seems to be stuck on task {1} since {2:N1} secs. It will be killed!", m_id, task?.ToString() ?? taskType.ToString(), this.CurrentTaskRunningSince.TotalSeconds);
					Sioux.Fatal(msg);
					this.Scheduler.NotifyTaskFailed(this, task, msg, null);
					this.KillZombie();
				}
			}
		}

		private void KillZombie()
		{
			var thread = m_thread;
			if (thread == null || !m_busy) return;

			// If this is still true, the earlier abort never reached Work's handler, which would
			// have reset the flag.
			if (m_killZombie)
			{ //the thread did not respond to the thread.abort()

				Task current = this.CurrentTask;
				Sioux.Fatal(string.Format("Uhoh, the zombie task {0} in thread '{1}' is still alive ({2})!! It will be jettisoned and a new thread will be spawned to replace it. THIS IS NOT GOOD THING! Most likely, the thread is stuck on some I/O or infinite timeout in the OS or in a driver...", current == null ? this.CurrentTaskOperation.ToString() : current.ToString(), m_id, thread.ThreadState.ToString()));

				//(the thread in the Worker is now detached from him!)
				m_thread = null;

				//let's rename the zombie - who will soon be jetisonned - to a new id to avoid creating a new worker with the same id
				int sep = m_id.IndexOf('_');
				// Each replacement increments a numeric suffix on the id, so W2 becomes W2_1 and
				// W2_1 becomes W2_2. The old thread compares this against its initialId to learn
				// that it has been replaced.
				if (sep < 0)
				{
					m_id += "_1";
				}
				else
				{
					m_id = m_id.Substring(0, sep) + "_" + (m_id.Substring(sep + 1).ToInt32(1) + 1);
				}

				//(now we can recreate a new thread!)
				this.Start();

				//and finally, abort the original thread, which has now been replaced
				thread.Abort();
			}
			else
			{
				//try to kill the thread gracefully first! see how the thread catches this one in the Work() method
				m_killZombie = true; //we expext to do the job this time ...
				// Work's handler sees m_killZombie set, marks the task Aborted, resets the abort
				// and keeps the thread running.
				thread.Abort();
			}
		}

		#endregion

		public override string ToString()
		{
			return m_id;
		}
	}

	#endregion

}
