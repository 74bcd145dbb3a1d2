using Renvolia.Authentication;
using Renvolia.Serialization;
using Renvolia.Tools.Crystal;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics;
using Renvolia.Printing;
using Renvolia.Threading;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Renvolia.Watchdoc.Scheduling
{

	/// <summary>
	/// One unit of work queued on a worker. Lock stays non-null while a caller can still wait on
	/// the result; Cancel sets it to null.
	/// </summary>
	[DebuggerDisplay("Operation={Operation}, Priority={Priority}, Result={ResultCode}")]
	public sealed class Task : IDisposable
	{
		public Renvolia.Watchdoc.Jobs.Job Job;
		public IPrinterQueue Queue;
		public Operation Operation;
		public Priority Priority;
		public SchedulerEvent OnComplete;
		public object Parameter;
		public ResultCode ResultCode;
		public object Result;
		public object Lock;
		public bool IsIOIntensive;

		/// <summary>
		/// Cancels only while the task is still waitable, then drops the callback and result so
		/// they are not kept alive.
		/// </summary>
		public void Dispose()
		{
			if (this.Lock != null) Cancel();
			this.OnComplete = null;
			this.Result = null;
		}

		/// <summary>
		/// Returns at once without locking if a result is already set. It throws once the task has
		/// been cancelled. If the timeout expires with no result, it returns Queued.
		/// </summary>
		public ResultCode Wait(TimeSpan timeout)
		{
			if (this.ResultCode != ResultCode.Queued) return this.ResultCode;

			if (this.Lock == null) throw new InvalidOperationException("Task already cancelled ?");

			lock (this.Lock)
			{
				// Checked again under the lock, because the result may have been set and pulsed
				// between the first check and taking the lock. Without this check the wait would
				// run the full timeout.
				if (this.ResultCode != ResultCode.Queued) return this.ResultCode;
				Monitor.Wait(this.Lock, timeout);
			}
			return this.ResultCode;
		}

		/// <summary>
		/// cancels the task
		/// </summary>
		public void Cancel()
		{
			// The task is marked Aborted only if no result exists yet, and one waiter is woken.
			// Clearing Lock makes a second call skip this block. Operation and references are
			// reset even when a result was already set.
			if (this.Lock != null && this.ResultCode == ResultCode.Queued)
			{ //The task is currently running and no result was obtain -> represents it as to action
				lock (this.Lock) //Wait til task is done
				{   //others checks on ResultCode might be usefull... -> locked section
					if (this.ResultCode == ResultCode.Queued)
					{
						this.ResultCode = ResultCode.Aborted;
						Monitor.Pulse(this.Lock);
					}
				}
				this.Lock = null; //prevents any exception calling this method a second time
			}
			this.Operation = Operation.DoNOP;
			this.Job = null;
			this.Queue = null;
			this.Parameter = null;
		}

		/// <summary>
		/// Example: a DoAnalyseJob task for job 42 with no parameter gives "DoAnalyseJob@Job[42]/"
		/// followed by the priority. The job takes precedence over the queue.
		/// </summary>
		public override string ToString()
		{
			var s = this.Operation.ToString();
			if (this.Parameter != null) s += "(" + this.Parameter.ToString() + ")";
			if (this.Job != null) s += "@Job[" + this.Job.JobId + "]";
			else if (this.Queue != null) s += "@" + this.Queue.Id;
			return s + "/" + this.Priority;
		}
	}

	/// <summary>
	/// Date defaults to the moment the args are built, which is the firing time, not the scheduled
	/// Alarm.Date.
	/// </summary>
	public class AlarmEventArgs : EventArgs
	{
		public AlarmEventArgs(Alarm alarm)
			: this(alarm, DateTime.Now)
		{ }

		public AlarmEventArgs(Alarm alarm, DateTime date)
		{
			Contract.NotNull(alarm, nameof(alarm));
			this.Alarm = alarm;
			this.Date = date;
		}

		public Alarm Alarm { get; }
		public DateTime Date { get; }
	}

	[DebuggerDisplay("Date={Date}, Enabled={Enabled}, Done={Done}")]
	public sealed class Alarm : IDisposable
	{
		public DateTime Date;
		public AlarmEventHandler Callback;
		public Renvolia.Watchdoc.Jobs.Job Job;
		public Renvolia.Watchdoc.Queues.PrinterQueue Queue;
		public UserDirectory Directory;
		public object Param;
		public bool Enabled;
		public bool Done;

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disabling and pushing Date to MaxValue makes Run skip this alarm. Removing it from the
		/// scheduler list is left to ClearAlarm.
		/// </summary>
		private void Dispose(bool disposing)
		{
			this.Enabled = false;
			this.Date = DateTime.MaxValue;
			this.Callback = null;
			this.Job = null;
			this.Queue = null;
			this.Param = null;
		}
	}

	public sealed class Scheduler
	{
		private static readonly SiouxSink Sioux = new SiouxSink("SCHED", "Scheduler");

		#region Fields...

		private readonly JobWorker[] m_jobWorkers;
		private Thread m_threadAlarm;
		private readonly System.Collections.Generic.SortedList<DateTime, Alarm> m_alarms;
		private TimeSpan m_quanta;
		private bool m_stop, m_synchronousMode;

		#endregion

		#region Construction...

		/// <summary>
		/// Half the processor count, never below 1. 8 cores give 4 workers; 1 core gives 1.
		/// </summary>
		public Scheduler()
			: this(Math.Max(Environment.ProcessorCount >> 1, 1))
		{ }

		public Scheduler(int jobWorkers)
		{
			Contract.GreaterOrEqual(jobWorkers, 1, nameof(jobWorkers));

			m_jobWorkers = new JobWorker[jobWorkers];
			for (int i = 0; i < m_jobWorkers.Length; ++i)
			{
				m_jobWorkers[i] = new JobWorker(this, "JobWorker#" + (i + 1));
			}
			// Sorted by date so Run can stop scanning at the first alarm still in the future. Keys
			// must be unique; AddAlarm ensures that.
			m_alarms = new System.Collections.Generic.SortedList<DateTime, Alarm>(64);
		}

		/// <summary>
		/// Returns a copy, so callers cannot replace entries in the scheduler's own array.
		/// </summary>
		public List<JobWorker> EnumJobWorkers()
		{
			return new List<JobWorker>(m_jobWorkers);
		}

		public List<Worker> EnumWorkers()
		{
			var list = new List<Worker>(m_jobWorkers.Length);
			list.AddRange(m_jobWorkers);
			return list;
		}
		#endregion

		#region Properties...

		public bool SynchronousMode
		{
			get { return m_synchronousMode; }
			set { m_synchronousMode = value; }
		}

		public void Start()
		{
			ThreadMaster.Launch(out m_threadAlarm, Run, "Alarm", ThreadPriority.Normal, true);

			foreach (var jobWorker in m_jobWorkers)
			{
				jobWorker.Start();
			}
		}

		/// <summary>
		/// Workers first get a graceful stop request. The forced stop comes only after the alarm
		/// thread has been joined, which gives them that time to finish.
		/// </summary>
		public void Stop()
		{
			m_stop = true;
			//force termination
			if (m_threadAlarm != null)
				m_threadAlarm.Abort();

			//all others worker must be dead before the scheduler can die.
			//ask them politlely first, then ask for brutal cancelation if they don't respond
			for (int i = 0; i < m_jobWorkers.Length; ++i) m_jobWorkers[i].Stop(false);

			if (m_threadAlarm != null)
			{
				m_threadAlarm.Join();
			}

			for (int i = 0; i < m_jobWorkers.Length; ++i) m_jobWorkers[i].Stop(true);

			m_threadAlarm = null;
		}

		/// <summary>
		/// Reflects only the alarm thread, not the job workers.
		/// </summary>
		public bool IsRunning
		{
			get { return m_threadAlarm != null && m_threadAlarm.IsAlive; }
		}

		/// <summary>Callback appelé quand une task n'a pas pû être exécutée</summary>
		public Action<(Scheduler Scheduler, Scheduling.Task Task, string Error, Exception Exception)> OnTaskFailed { get; set; }

		#endregion

		/// <summary>Invoqué par un worker pour signaler qu'une task n'a pas pu être exécutée</summary>
		internal void NotifyTaskFailed(Worker worker, Task task, string msg, Exception error)
		{
			// Exceptions from the handler are swallowed so that reporting a failure never fails
			// the worker that reports it.
			try
			{
				this.OnTaskFailed?.Invoke((this, task, msg, error));
			}
			catch
			{
				// ignore
			}
		}

		/// <summary>
		/// Returns the index of the slot that can accept a new task with the current load balancing strategy.
		/// Priority is given to workers with no load and no pending tasks, and if they are not available the first worker with the minimal number of task at the moment is selected.
		/// The specified range can be used to specified per-task type worker affinity.
		/// </summary>
		/// <param name="list">List of workers</param>
		/// <param name="offset">Offset of the range to look into (inclusive)</param>
		/// <param name="range">Limit of the range to look into (exclusive)</param>
		/// <returns>Index of the </returns>
		private int GetNextSlot(Worker[] list, int offset, int range)
		{
			// range is the exclusive end index, not a count. A range ending at 1 returns offset
			// without looking at load. Ties go to the lowest index, and an empty range returns
			// offset. Example: loads [3, 0 busy, 1, 2] over 0..4 give 1, because the busy worker
			// is not taken early but still has the lowest load.
			if (range == 1) return offset;

			var min = int.MaxValue;
			int j = -1;

			for (int i = offset; i < range; i++)
			{
				var worker = list[i];
				var len = worker.Load;
				if (len == 0 && !worker.IsBusy) return i;
				if (len < min) { min = len; j = i; }
			}

			if (j >= 0) return j;
			return offset;
		}

		public void DoAsync(Renvolia.Watchdoc.Jobs.Job job, Operation operation, object parameter = null, Priority priority = Priority.Normal, SchedulerEvent callback = null)
		{
			Contract.NotNull(job, nameof(job));

			int n;
			switch (operation)
			{
				// With 4 or more workers, the choice is among workers 2 and above. With 1 to 3
				// workers, the last one is used: 2 workers give worker 1, and 1 worker gives
				// worker 0.
				case Operation.DoAccountingUnblockJob:
					// Sur un multi-processeur, par défaut le 1er thread gère les files d'impression a un rythme de 1/secondes
					// pour éviter qu'il ne soit engorgé par des demandes de déblocage des queues d'accounting on laisse toujours
					// ce thread gérer le déblocage des files. 
					// Avec plus de 2 processeurs on s'autorise par contre à utiliser une autre thread.
					if (m_jobWorkers.Length > 3)
					{
						n = GetNextSlot(m_jobWorkers, 2, m_jobWorkers.Length); //avoid worker 0
					}
					else
					{
						n = m_jobWorkers.Length - 1;
					}
					break;

				case Operation.DoAnalyseBigJob:
				case Operation.DoCryptoMove:
				case Operation.DoCryptoMoveBigJob:
					//limit to first worker. Not that the printing worker MUST be spawn before any job worker in the list to give it priority.
					n = 0;
					break;

				default:
					// When there is more than one worker, analysis and preview caching leave out
					// the last worker. Example: with 4 workers, only slots 0 to 2 are considered.
					if (operation == Operation.DoAnalyseJob || operation == Operation.DoCachePreview)
					{
						//prevent any other tasks (ie: gen hash) from being leveraged to the case worker (0) if we don't have any other worker :-/
						//	ex: gen hash is pretty much IO intensive, whereas analyze is CPU intensive.
						if (m_jobWorkers.Length > 1)
						{
							n = GetNextSlot(m_jobWorkers, 0, m_jobWorkers.Length - 1);
							break;
						}
					}
					n = GetNextSlot(m_jobWorkers, 0, m_jobWorkers.Length);
					break;
			}

			m_jobWorkers[n].DoAsync(job, operation, parameter, priority, callback);
		}

		/// <summary>
		/// Steal one task from someone, and give it to the specified worker
		/// </summary>
		/// <param name="thief">Worker that wants to steal a task, most probably because he has an empty workload</param>
		/// <returns>Task stolen from someone else</returns>
		/// <remarks>
		/// <para>Task stealing is a commonly used algorithm the load balance fork/join type tasks on big servers with a high number of processors. See http://en.wikipedia.org/wiki/Fork-join_model#Task_stealing.</para>
		/// </remarks>
		internal Task StealOne(Worker thief)
		{
			Contract.NotNull(thief, nameof(thief));
			Worker[] list;

			//IMPORTANT: we have to be very careful about who is allowed to steal from who, when using worker specific operations (like DoPrint/Spooler type of tasks).
			//	- WE DON'T WANT yet to limit our selection to your pool. Conversion and analysis can be executed on more than one worker.
			//	- We DO WANT to restrict to another pool all tasks that perform actual printing to the same as submitting
			//	- We DO WANT to restrict to another pool (ie: the case 1) all tasks related to accounting that don't need to be exclusive (unblockV,unblockJ).
			if (thief is JobWorker)
				list = m_jobWorkers;
			else
				throw new ArgumentException("Unexpected worker type '" + thief.GetType().GetFriendlyName() + "' for worker " + thief.Id);

			for (int i = 0; i < list.Length; ++i)
			{
				var victim = list[i];
				if (victim == thief) continue;
				var task = victim.StealOne();
				if (task != null) return task;
			}
			return null;
		}

		public void Purge(Renvolia.Watchdoc.Jobs.Job job)
		{
			Contract.NotNull(job, nameof(job));
			try
			{
				lock (m_alarms ?? throw ThrowHelper.ObjectDisposedException(GetType()))
				{
					// i advances only when nothing was removed, because RemoveAt shifts later
					// entries down into slot i.
					for (int i = 0; i < m_alarms.Count; )
					{
						var alarm = m_alarms.Values[i];
						if (alarm?.Job == job)
						{
							alarm.Dispose();
							m_alarms.RemoveAt(i);
						}
						else
						{
							++i;
						}
					}
				}
				if (m_jobWorkers == null) throw ThrowHelper.ObjectDisposedException(GetType());
				foreach (var jobWorker in m_jobWorkers)
					jobWorker.Purge(job);
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch
			{ }
		}

		/// <summary>
		/// Only alarms are removed here; tasks already queued on workers for this queue are left
		/// alone.
		/// </summary>
		public void Purge(IPrinterQueue queue)
		{
			Contract.NotNull(queue, nameof(queue));

			try
			{
				lock (m_alarms ?? throw ThrowHelper.ObjectDisposedException(GetType()))
				{
					for (int i = 0; i < m_alarms.Count;)
					{
						var alarm = m_alarms.Values[i];
						if (alarm != null && alarm.Queue == queue)
						{
							alarm.Dispose();
							m_alarms.RemoveAt(i);
						}
						else
						{
							++i;
						}
					}
				}

				if (m_jobWorkers == null) throw ThrowHelper.ObjectDisposedException(GetType());
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch
			{ }
		}

		public Alarm AddAlarm(TimeSpan delay, AlarmEventHandler callback, Renvolia.Watchdoc.Jobs.Job job, Renvolia.Watchdoc.Queues.PrinterQueue queue, UserDirectory directory, object param)
		{
			return AddAlarm(DateTime.Now.Add(delay), callback, job, queue, directory, param);
		}

		/// <summary>
		/// Schedule a new alarm and returns a structure that can be used later to handle it.
		/// </summary>
		/// <param name="date">Date on which the callback must be invoked</param>
		/// <param name="callback">Callback invoked when the current date is greater or equals to the specified date</param>
		/// <param name="job">(Optional) Job related to the callback to execute</param>
		/// <param name="queue">(Optional) Printer Queue related to the callback to execute</param>
		/// <param name="param">(Optional) User data that will be passed to the callback when it is invoked</param>
		public Alarm AddAlarm(DateTime date, AlarmEventHandler callback, Renvolia.Watchdoc.Jobs.Job job, Renvolia.Watchdoc.Queues.PrinterQueue queue, UserDirectory directory, object param)
		{
			Alarm alarm = new Alarm();
			alarm.Date = date;
			alarm.Callback = callback;
			alarm.Job = job;
			alarm.Queue = queue;
			alarm.Directory = directory;
			alarm.Param = param;
			alarm.Enabled = true;
			alarm.Done = false;
			// Warns only when the date is at least a minute in the past. The alarm is still added
			// and fires on the next pass.
			if (DateTime.Now.Subtract(date).TotalMinutes >= 1.0)
			{
				Sioux.Warning("Scheduling an alarm in the past! " + date.ToDateTimeString() + " < " + DateTime.Now.ToDateTimeString() + " : " + callback.Method.Name);
			}

			//on ajoute au référentiel des alarmes
			lock (m_alarms ?? throw ThrowHelper.ObjectDisposedException(GetType()))
			{
				// Colliding dates are shifted 1 ms at a time until the key is free, and Alarm.Date
				// is kept equal to its key. Two alarms at 12:00:00.000 end up at .000 and .001.
				while (m_alarms.ContainsKey(date))
				{
					date = date.AddMilliseconds(1.0);
					alarm.Date = date;
				}
				m_alarms.Add(date, alarm);
			}

			return alarm;
		}

		public void ClearAlarm(Alarm alarm)
		{
			Contract.NotNull(alarm, nameof(alarm));

			// An alarm not in the list is ignored. Disposing only when Enabled avoids resetting an
			// alarm a second time.
			if (alarm.Enabled) alarm.Dispose();
			lock (m_alarms ?? throw ThrowHelper.ObjectDisposedException(GetType()))
			{
				var index = m_alarms.IndexOfValue(alarm);
				if (index >= 0)
				{
					m_alarms.RemoveAt(index);
				}
			}
		}

		public void ClearAlarms()
		{
			lock (m_alarms ?? throw ThrowHelper.ObjectDisposedException(GetType()))
			{
				foreach (var alarm in m_alarms.Values)
				{
					alarm?.Dispose();
				}
				m_alarms.Clear();
			}
		}

		/// <summary>
		/// Alarm loop: one pass every 5 seconds, aligned to wall-clock multiples of 5 seconds. At
		/// second 37 it first sleeps 3 seconds.
		/// </summary>
		public void Run()
		{
			if (Sioux.IsInfo) Sioux.Info("Alarm thread has started.");

			m_quanta = TimeSpan.FromSeconds(5);
			var events = new List<Alarm>();

			//força o relógio para ser múltiplo de m_quanta
			int sec = DateTime.Now.Second % 5;

			if (sec != 0)
			{
				try
				{
					Thread.Sleep((5 - sec) * 1000);
				}
				catch (ThreadAbortException)
				{
					Thread.ResetAbort();
					return;
				}

				if (Sioux.IsDebug) Sioux.Debug("Scheduler timeshift has been corrected to the nearest 5 sec interval");
			}

			while (!m_stop)
			{
				try
				{
					// Due alarms are only collected under the lock. Callbacks run after it is
					// released, so other threads adding or clearing alarms are not blocked by a
					// slow callback.
					lock (m_alarms)
					{
						int count = m_alarms.Count;
						if (count > 0)
						{
							var now = DateTime.Now;
							for (int i = 0; i < count; i++)
							{
								var alarm = m_alarms.Values[i];
								if (alarm == null) continue;
								// Because the list is sorted, the first alarm still in the future
								// ends the scan.
								if (alarm.Date > now) break;
								events.Add(alarm);
							}
						}
					}

					if (events.Count > 0)
					{
						foreach (var alarm in events)
						{
							// Every collected alarm is removed after this pass, fired or not, so
							// alarms are one-shot. Disabled or already-done ones are dropped
							// without a callback.
							if (alarm.Enabled && alarm.Done == false)
							{
								var callback = alarm.Callback;
								if (callback != null)
								{
									var ticks = HiPerfTimer.Ticks;
									try
									{
										callback(this, new AlarmEventArgs(alarm));
										TimeSpan elapsed = HiPerfTimer.GetElapsedTimeSince(ticks);
										if (elapsed.TotalSeconds >= 30)
										{
											if (Sioux.IsWarning)
												Sioux.Warning(string.Format("Alarm execution Freeze: an alarm initially scheduled at {0} took more than {1:N1} seconds to execute.", alarm.Date, elapsed.TotalSeconds));
										}
									}
									catch (ThreadAbortException)
									{
										//re-throw directly, this is not an exception
										throw;
									}
									catch (OutOfMemoryException)
									{
										try
										{
											// The alarm is still marked done and removed, so it is
											// not retried.
											GC.Collect();
											Sioux.Fatal("OUT OF MEMORY EXCEPTION in alarm handler " + callback.Method.Name);
										}
										catch
										{ }
									}
									catch (Exception ex)
									{
										Sioux.Error(string.Format("An exception occurred while processing the alarm: date={0}{1}{2}", alarm.Date, alarm.Job != null ? ", job=" + alarm.Job : "", alarm.Queue != null ? ", queue=" + alarm.Queue : ""), ex);
									}
								}
								alarm.Done = true;
							}
							this.ClearAlarm(alarm);
							//on invoque les handler dans l'ordre
							//on ne repasse pas apres ou il y aurait risque de boucle infinie!
						}
						//on nettoie la liste des alarmes a executer
						events.Clear();
					}
					//on dort un peu avant le prochain tour de boucle
					Thread.Sleep(m_quanta);
				}
				catch (ThreadAbortException)
				{
					// The abort is reset so the thread leaves the loop normally and clears
					// m_threadAlarm.
					Thread.ResetAbort();
					break;
				}
				catch (OutOfMemoryException oom)
				{
					try
					{
						Sioux.Fatal("OutOfMemory error caught while processing alarm handler", oom);
					}
					catch
					{ }
				}
				catch (Exception ex)
				{
					// Any other exception is logged and the loop continues with the next pass.
					Sioux.Fatal("Scheduleur.Worker.Run() crashed", ex);
				}
			} //while !bStop
			m_threadAlarm = null;
			Sioux.Info("Alarm thread stopped");
		}

		public void CheckForZombies()
		{
			if (m_jobWorkers != null)
			{
				foreach (var worker in m_jobWorkers)
				{
					worker.CheckForZombies();
				}
			}
		}

		/// <summary>
		/// Appends the status XML to sb. Used threads are the maximum minus the available count: a
		/// maximum of 1000 with 990 available reports 10 used. alarm-count is -1 when there is no
		/// alarm list.
		/// </summary>
		public void OutputStatus(CrystalXmlWriter builder, StringBuilder sb)
		{
			if (builder == null) throw new ArgumentNullException(nameof(builder));
			if (sb == null) throw new ArgumentNullException(nameof(sb));

			int workIdle, ioIdle;
			int workMax, ioMax;
			ThreadPool.GetMaxThreads(out workMax, out ioMax);
			ThreadPool.GetAvailableThreads(out workIdle, out ioIdle);

			builder.WriteLine(sb, "<awd:scheduler>", 2);

			builder.WriteLine(sb, "<status>", 3);
			builder.WriteTextNode(sb, "must-stop", m_stop, 4);
			builder.WriteTextNode(sb, "alarm-count", m_alarms?.Count ?? -1, 4);
			builder.WriteTextNode(sb, "alarm-alive", m_threadAlarm != null && m_threadAlarm.IsAlive, 4);
			builder.WriteTextNode(sb, "threadpool-workers-used", workMax - workIdle, 4);
			builder.WriteTextNode(sb, "threadpool-workers-free", workIdle, 4);
			builder.WriteTextNode(sb, "threadpool-workers-total", workMax, 4);
			builder.WriteTextNode(sb, "threadpool-ioports-used", ioMax - ioIdle, 4);
			builder.WriteTextNode(sb, "threadpool-ioports-free", ioIdle, 4);
			builder.WriteTextNode(sb, "threadpool-ioports-total", ioMax, 4);
			builder.WriteLine(sb, "</status>", 3);

			builder.WriteLine(sb, "<workers>", 3);
			if (m_jobWorkers != null)
			{
				foreach (var worker in m_jobWorkers)
				{
					builder.Write(sb, "<worker", 4);
					builder.WriteAttribute(sb, "type", "job");
					builder.WriteAttribute(sb, "id", worker.Id);
					builder.WriteAttribute(sb, "count", worker.Count);
					// The busy attributes are written only for a busy worker; duration is
					// truncated to whole seconds.
					if (worker.IsBusy)
					{
						builder.WriteAttribute(sb, "busy", true);
						builder.WriteAttribute(sb, "operation", worker.CurrentTaskOperation.ToString());
						builder.WriteAttribute(sb, "duration", (long)worker.CurrentTaskRunningSince.TotalSeconds);
					}
					builder.WriteLine(sb, "/>", 0);
				}
			}
			builder.WriteLine(sb, "</workers>", 3);

			builder.WriteLine(sb, "</awd:scheduler>", 2);
		}

	} //Scheduler
} //ns
