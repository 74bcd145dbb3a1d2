using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Diagnostics.Win32;
using Renvolia.Threading;
using Renvolia.Tools;

namespace Renvolia.Diagnostics
{
	/// <summary>Take the total CPU and Memory used by all processes running into the system</summary>
	public sealed class ProcessTaskManager : IDisposable
	{
		// lock access to members
		private readonly object m_lock = new object();

		public static readonly int ProcessorCount = HardwareInfo.GetCpuCount();
		public static readonly int CurrentProcessId = UnsafeNativeMethods.GetCurrentProcessId();
		
		/// <summary>Periodicity of the snapshot of the running processes</summary>
		private TimeSpan m_autoUpdateDelay = TimeSpan.Zero;

		/// <summary>Window over which the CPU load is averaged (by default 1)</summary>
		private int m_timesDepth = 1;

		static ProcessTaskManager()
		{
			try
			{
				// This grants the debug privilege so the times of other users' processes can be
				// read. It fails without elevation, which is ignored, and those processes may then
				// stay inactive.
				Process.EnterDebugMode();
			}
			catch
			{ }
		}

		/// <summary>Enumerates all the currently running processes</summary>
		/// <returns>List of processes</returns>
		public static List<ProcessInfos> EnumProcesses()
		{
			using (var hsSnapshot = UnsafeNativeMethods.CreateToolhelp32Snapshot(SnapshotFlags.Process, 0))
			{
				if (hsSnapshot.IsInvalid)
				{
					throw new InvalidOperationException("Failed to get a snapshot of all processes!");
				}

				var list = new List<ProcessInfos>(128);

				// dwSize must be set before Process32First or the call fails. If it fails, an
				// empty list is returned.
				var proc = new PROCESSENTRY32 { dwSize = (uint)PROCESSENTRY32.SizeOfProcessEntry32 };
				if (UnsafeNativeMethods.Process32First(hsSnapshot, ref proc))
				{
					do
					{
						list.Add(new ProcessInfos(proc));
					}
					while (UnsafeNativeMethods.Process32Next(hsSnapshot, ref proc));
				}

				return list;
			}
		}

		/// <summary>Return the name of the "type" of process</summary>
		public Func<ProcessInfos, string> NewProcessDetected { get; set; }

		~ProcessTaskManager()
		{
			Dispose(false);
		}

		/// <summary>Periodicity of updates of the running processes (snapshot + cpu/memory)</summary>
		public TimeSpan AutoUpdateDelay
		{
			get { return m_autoUpdateDelay; }
			set
			{
				m_autoUpdateDelay = value;
				var timer = Volatile.Read(ref m_timer);
				if (timer != null)
				{ // already started

					// After Stop, m_timer is null, so a later non-zero delay is only stored and no
					// timer runs again.
					if (value == TimeSpan.Zero)
					{ // requesting synchronous updates
						Stop();
					}
					else
					{ // change the update period
						timer.Change(value, value);
					}
				}
			}
		}

		/// <summary>Size of the window (in seconds) over which the CPU load is averaged</summary>
		public int HistoryDepth
		{
			get { return m_timesDepth; }
			set
			{
				// Each ProcessTimes is sized with this depth when created, so it is frozen once
				// Start has run.
				if (m_processes != null)
				{
					throw new InvalidOperationException("Cannot change history depth after calling ProcessTaskManager.Start()");
				}
				else if (value < 1)
				{
					throw new ArgumentException("Depth must be 1 or greater", nameof(value));
				}
				m_timesDepth = value;
			}
		}

		#region Public Properties...

		/// <summary>Returns the number of processes currently running</summary>
		public int ProcessCount => m_processes?.Count ?? 0;

		/// <summary>Returns the list of all running processes.</summary>
		public Dictionary<int, ProcessInfos> Snapshot => new Dictionary<int, ProcessInfos>(m_snapshot);

		/// <summary>Returns the CPU times of each kind of process.</summary>
		public Dictionary<string, ProcessTimes> Kinds
		{
			get { lock (m_lock) { return new Dictionary<string, ProcessTimes>(m_kinds); } }
		}

		/// <summary>Evalution of the total CPU load of all processes</summary>
		public ProcessTimes AllTimes
		{
			get { lock (m_lock) { return m_kinds?["$ALL"]; } }
		}

		/// <summary>Evaluation of the total CPU load of all processes</summary>
		public float CpuLoad => m_cpuLoad;

		/// <summary>Evaluation of the total Kernel CPU load of all processes</summary>
		public float KernelLoad => m_kernelLoad;

		/// <summary>Evaluation of the total User CPU load of all processes</summary>
		public float UserLoad => m_userLoad;

		/// <summary>Returns the process that took the more CPU than all others during the last time interval</summary>
		public ProcessInfos BigBad
		{
			get
			{
				// -1 means no active process was seen in the last update.
				int pid = m_bigBadPid;
				if (pid == -1 || m_processes == null || m_snapshot == null)
				{
					return null;
				}

				ProcessInfos proc;
				return !m_snapshot.TryGetValue(m_bigBadPid, out proc) ? null : proc;
			}
		}

		/// <summary>Returns the current process (the one running this code)</summary>
		public ProcessInfos CurrentProcess
		{
			get
			{
				if (m_processes == null || m_snapshot == null)
				{
					return null;
				}

				ProcessInfos proc;
				return !m_snapshot.TryGetValue(CurrentProcessId, out proc) ? null : proc;
			}
		}

		#endregion

		#region Lifetime...

		/// <summary>Start the background monitoring of all running processes</summary>
		public void Start()
		{
			ThrowIfDisposed();

			lock (m_lock)
			{
				if (m_processes != null)
				{
					throw new InvalidOperationException("Object is already started!");
				}

				// create the initial collection
				m_processes = new Dictionary<int, ProcessInfos>();
				m_snapshot = null;

				// create the kinds
				m_kinds = new Dictionary<string, ProcessTimes>(StringComparer.Ordinal);
				// "$ALL" always exists while m_kinds is non-null, which AllTimes and Update rely
				// on.
				m_kinds.Add("$ALL", new ProcessTimes("$ALL", m_timesDepth));

				m_lastUpdateTicks = Stopwatch.GetTimestamp();

				// get all processes
				var procs = EnumProcesses();

				// ReSharper disable once ForCanBeConvertedToForeach
				for (int i = 0; i < procs.Count; i++)
				{
					var proc = procs[i];
					// Pid 0 is the idle process and is never tracked.
					if (proc != null && proc.Id != 0)
					{
						proc.StartMonitoring();
						m_processes.Add(proc.Id, proc);
						FindProcessKind(proc);
					}
				}

				m_snapshot = new Dictionary<int, ProcessInfos>(m_processes);

				if (m_autoUpdateDelay != TimeSpan.Zero)
				{
					// A timer is created only when a delay was set before Start. Otherwise the
					// caller must call Update.
					Volatile.Write(ref m_timer, ThreadMaster.CreateSafeTimer(AutoUpdate, m_autoUpdateDelay, m_autoUpdateDelay, "ProcessTaskManager_AutoUpdate"));
				}
			}
		}

		/// <summary>Stop the background monitoring of processes, and free resources</summary>
		public void Stop()
		{
			// The exchange lets only one caller stop and dispose the timer. m_processes is kept,
			// so Update still works but Start throws again.
			var timer = Interlocked.Exchange(ref m_timer, null);

			if (timer != null)
			{ // never started ? (explicit update from user, background thread does not run)

				using (timer)
				{
					try
					{
						timer.Change(Timeout.Infinite, Timeout.Infinite);
					}
					catch (ObjectDisposedException)
					{ // the only exception that we can ignore
						return;
					}
				}
			}
		}

		#endregion

		#region Internal Timer...

		private void AutoUpdate()
		{
			// Only fatal errors escape the timer thread. Any other failure skips this round and
			// the next tick retries.
			try
			{
				Update();
			}
			catch (Exception ex) when (ex.IsFatalError())
			{
				throw;
			}
			catch
			{
				// drop the error on the floor
			}
		}
		#endregion

		#region Public Methods...

		/// <summary>
		/// Update the internal list of processes, and compute the total load
		/// </summary>

		public void Update()
		{
			ThrowIfDisposed();

			lock (m_lock)
			{
				if (m_processes == null)
				{
					throw new InvalidOperationException("Must call .Start() before calling .Update()");
				}

				long lastUpdateTicks = m_lastUpdateTicks;
				// The interval is measured from the previous update, or from Start on the first
				// call.
				m_lastUpdateTicks = Stopwatch.GetTimestamp();

				// copy existing processes
				var before = new Dictionary<int, ProcessInfos>(m_processes);

				long kTotal = 0L;
				long uTotal = 0L;

				int nbActive = 0;
				int bigBadPid = -1;
				long bigBadTicks = 0L;

				// enumerate all current processes to find new ones
				var snapshot = EnumProcesses();

				// ReSharper disable once ForCanBeConvertedToForeach
				for (int i = 0; i < snapshot.Count; i++)
				{
					var proc = snapshot[i];

					// the pid 0 is the "idle" process of windows, which is useless in the list
					int pid = proc.Id;
					if (pid == 0) continue;

					ProcessInfos process;
					if (m_processes.TryGetValue(pid, out process))
					{ // existing process
						process.UpdateTimes();
						if (process.IsActive)
						{
							kTotal += process.KernelDeltaTicks;
							uTotal += process.UserDeltaTicks;
							++nbActive;
							long totalUsed = process.KernelDeltaTicks + process.UserDeltaTicks;
							if (totalUsed > bigBadTicks)
							{
								bigBadTicks = totalUsed;
								bigBadPid = pid;
							}
						}
						before.Remove(pid);
					}
					else
					{ // newly started process ...
						proc.StartMonitoring();
						if (proc.IsActive)
						{
							// A new process adds its total ticks since monitoring began rather
							// than a delta, because it has no earlier sample.
							kTotal += proc.KernelTotalTicks;
							uTotal += proc.UserTotalTicks;
							++nbActive;
							long totalUsed = proc.KernelDeltaTicks + proc.UserDeltaTicks;
							if (totalUsed > bigBadTicks)
							{
								bigBadTicks = totalUsed;
								bigBadPid = pid;
							}
						}
						m_processes.Add(pid, proc);
						FindProcessKind(proc);
					}
				}

				// cleanup processes that have left...
				if (before.Count > 0)
				{
					// Processes missing from this enumeration have exited since the last update.
					// Their final slice of CPU is still counted before they are dropped below.
					foreach (var task in before.Values)
					{
						task.UpdateTimes();
						if (task.IsActive)
						{
							kTotal += task.KernelDeltaTicks;
							uTotal += task.UserDeltaTicks;
							long totalUsed = task.KernelDeltaTicks + task.UserDeltaTicks;
							if (totalUsed > bigBadTicks)
							{
								bigBadTicks = totalUsed;
								bigBadPid = task.Id;
							}
						}
					}
				}

				m_bigBadPid = bigBadPid;

				long total = kTotal + uTotal;

				var delta = (m_lastUpdateTicks - lastUpdateTicks);
				// Scaling by the core count makes 100% mean all cores busy for the whole interval,
				// not one core.
				long lDelta = delta * ProcessorCount;

				// compute the global CPU usage
				m_cpuLoad = ComputeLoad(total, lDelta);
				m_kernelLoad = ComputeLoad(kTotal, lDelta);
				m_userLoad = ComputeLoad(uTotal, lDelta);

				var totalTimes = m_kinds["$ALL"];

				// for each process
				foreach (var task in m_processes.Values)
				{
					// add to the total
					totalTimes.Add(task);

					// Add to kind and totalType
					ProcessTimes values;
					// Processes with no kind are counted only in "$ALL".
					if (task.Kind != null && m_kinds.TryGetValue(task.Kind, out values))
					{
						values.Add(task);
					}
				}

				// tick each kind
				foreach (var kind in m_kinds.Values)
				{
					// delta is in Stopwatch ticks, not the 100 ns units used for process times.
					kind.Tick(delta);
				}

				// save snapshot
				m_snapshot = new Dictionary<int, ProcessInfos>(m_processes);

				// free remaining processes
				if (before.Count > 0)
				{
					foreach (var proc in before.Values)
					{
						m_processes.Remove(proc.Id);
						proc.StopMonitoring();
					}
				}
			}
		}

		/// <summary>Returns the CPU load for a specific kind of process</summary>
		public ProcessTimes GetTimes(string kind)
		{
			ThrowIfDisposed();
			lock (m_lock)
			{
				ProcessTimes times;
				return m_kinds?.TryGetValue(kind, out times) == true ? times : null;
			}
		}

		/// <summary>Find all running processed with a specified Kind</summary>
		/// <param name="kind">Kind to look for</param>
		/// <returns>List of processes with this kind, or an empty list</returns>
		public List<ProcessInfos> FindProcessesByKind(string kind)
		{
			ThrowIfDisposed();

			// This returns null, not an empty list, when nothing matches. A null kind matches
			// processes whose kind was never set.
			List<ProcessInfos> list = null;
			lock (m_lock)
			{
				foreach (var ti in m_processes.Values)
				{
					if (ti.Kind == kind)
					{
						if (list == null) list = new List<ProcessInfos>();
						list.Add(ti);
					}
				}
			}
			return list;
		}

		/// <summary>Returns the total amount of memory currently used (in MB) by this process and all its threads</summary>
		public long ComputeTotalMemory(string kind)
		{
			// find all processes with this name and find all threads for each process

			var infos = FindProcessesByKind(kind);
			if (infos == null) return 0;

			long total = 0;

			// These are summed in bytes from WorkingSet64. A process that exits before it is
			// queried throws and is skipped.
			foreach (var ti in infos)
			{
				try
				{
					Process p = Process.GetProcessById(ti.Id);
					using (p)
					{
						if (!p.HasExited) total += p.WorkingSet64;
					}
				}
				catch (Exception ex) when (ex.IsFatalError())
				{
					throw;
				}
				catch (Exception)
				{
				}
			}

			return total;
		}

		/// <summary>Reset all Heartbeat counters to zero (start of a new scenario)</summary>
		public void RazTimesAll()
		{
			ThrowIfDisposed();

			lock (m_lock)
			{
				if (m_kinds != null && m_kinds.Count > 0)
				{
					foreach (var pt in m_kinds.Values)
					{
						pt?.Clear();
					}
				}
			}
		}

		/// <summary>Reset all Heartbeat counters that are archived before a specific generation</summary>
		public void RazTimes(int generation)
		{
			ThrowIfDisposed();

			lock (m_lock)
			{
				if (m_kinds != null && m_kinds.Count > 0)
				{
					foreach (var pt in m_kinds.Values)
					{
						pt?.Raz(generation);
					}
				}
			}
		}

		private void Clear()
		{
			if (m_processes != null && m_processes.Count > 0)
			{
				foreach (var p in m_processes.Values)
				{
					p.Dispose();
				}

				m_processes.Clear();
			}

			m_snapshot = null;
			m_kinds = null;
		}

		/// <summary>
		/// This runs under m_lock, so the callback must not call back into this instance from
		/// another thread. A null or empty kind, or a throwing callback, leaves the process
		/// unclassified.
		/// </summary>
		private void FindProcessKind(ProcessInfos process)
		{
			var callback = this.NewProcessDetected;
			if (callback != null)
			{
				try
				{
					var kind = callback(process);
					if (!String.IsNullOrEmpty(kind))
					{
						process.Kind = kind;
						ProcessTimes times;
						if (!m_kinds.TryGetValue(kind, out times))
						{ // new kind
							times = new ProcessTimes(kind, m_timesDepth);
							m_kinds.Add(kind, times);
						}
					}
				}
				catch (Exception ex) when (ex.IsFatalError())
				{
					throw;
				}
				catch
				{
					// drop the error on the floor
				}
			}
		}

		#endregion

		#region Public Static Methods...

		internal static float ComputeLoad(long totalTicks, long deltaTicks)
		{
			// totalTicks is divided by 10e6f, so it is read in 100 ns units, while deltaTicks is
			// in Stopwatch ticks. The result is clamped to 100. Example: 2 CPUs over 1 s give d =
			// 2 s; 5,000,000 total ticks give t = 0.5 s, so the load is 25%.
			float t = (totalTicks / 10e6f);
			float d = (deltaTicks / (float)Stopwatch.Frequency);

			if (t > d) t = d;

			return 100.0f * t / (d);
		}
		#endregion

		#region Private Members...

		// INTERNAL VARIABLES

		/// <summary>List of currently tracker processes</summary>
		private Dictionary<int, ProcessInfos> m_processes;
		/// <summary>Immutable snapshot of m_processes</summary>
		private Dictionary<int, ProcessInfos> m_snapshot;
		private Dictionary<string, ProcessTimes> m_kinds;
		private Timer m_timer;
		private long m_lastUpdateTicks;
		private float m_cpuLoad;
		private float m_kernelLoad;
		private float m_userLoad;
		private int m_bigBadPid;
		private bool m_disposed;
		#endregion

		#region IDisposable...

		private void ThrowIfDisposed()
		{
			if (m_disposed)
			{
				ThrowHelper.ThrowObjectDisposedException(GetType());
			}
		}

		/// <summary>Stop all running background threads and free resources</summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// The flag is set first so that later calls throw even if cleanup fails.
			m_disposed = true;

			// On the finalizer path the timer and ProcessInfos objects are not touched, since they
			// may already be finalized.
			if (disposing)
			{
				// stop the running thread
				if (Volatile.Read(ref m_timer) != null)
				{
					Stop();
				}

				// just clear the internal list
				if (m_processes != null || m_snapshot != null)
				{
					Clear();
				}
			}

			this.NewProcessDetected = null;
			m_processes = null;
			m_snapshot = null;
			m_kinds = null;
			Interlocked.Exchange(ref m_timer, null);
		}
		#endregion

	}

}
