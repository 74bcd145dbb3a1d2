/*
 * Reports hard disks and per-process CPU usage through Win32 calls. ProcessInfos reads a process's
 * kernel and user times with GetProcessTimes, timestamps each read with Stopwatch, and turns the
 * change between reads into deltas and loads. Callers use StartMonitoring, then UpdateTimes
 * repeatedly, then StopMonitoring or Dispose. ProcessTimes sums those per-process deltas for one
 * kind of process over several generations, with Tick adding elapsed time and recomputing each
 * generation's load through ProcessTaskManager.ComputeLoad.
 */
namespace Renvolia.Diagnostics
{
	using System;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Threading;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Diagnostics.Win32;

	public sealed class HardDiskInfo
	{
		public string Model { get; internal set; }
		public string Type { get; internal set; }
		public string Serial { get; internal set; }
		public Int64 Size { get; internal set; }

		/// <summary>
		/// Delegates to HardwareInfo.EnumHardDisks.
		/// </summary>
		public static HardDiskInfo[] EnumHardDisks()
		{
			return HardwareInfo.EnumHardDisks();
		}
	}

	/// <summary>
	/// Holds the pid and executable name from a process snapshot entry and caches its CPU times
	/// between reads.
	/// </summary>
	[SuppressMessage("ReSharper", "ConvertToAutoProperty", Justification = "nope")]
	[DebuggerDisplay("Pid={m_pid}, Name={m_name}")]
	public sealed class ProcessInfos : IDisposable
	{

		private const UInt32 PROCESS_VM_READ = 16;
		private const UInt32 PROCESS_QUERY_INFORMATION = 1024;

		private readonly int m_pid;
		private readonly string m_name;
		private bool m_hasTimes;

		/// <summary>
		/// Stopwatch timestamp of the last successful read; m_updateDelta holds Stopwatch ticks
		/// between two reads, not TimeSpan ticks.
		/// </summary>
		private long m_updateTime;
		private long m_updateDelta;

		/// <summary>
		/// Kernel and user times are in the 100-nanosecond units GetProcessTimes returns, which
		/// TimeSpan.FromTicks takes directly; the Previous fields keep the prior read for delta
		/// computation.
		/// </summary>
		private long m_kernelTime;
		private long m_kernelPrevious;
		private long m_kernelDelta;
		private long m_userTime;
		private long m_userPrevious;
		private long m_userDelta;

		private float m_cpuUsage;
		private float m_kernelUsage;
		private float m_userUsage;

		private long m_startTime;
		private long m_exitTime;

		/// <summary>
		/// Opened by StartMonitoring and released by StopMonitoring; while it is null or invalid,
		/// each read opens and closes its own handle.
		/// </summary>
		private ProcessHandle m_handle;


		private string m_kind;

		internal ProcessInfos([NotNull] PROCESSENTRY32 pe32)
		{
			m_pid = (int)pe32.th32ProcessID;
			m_name = pe32.szExeFile;
		}

		public int Id => m_pid;

		public string Name => m_name;

		public TimeSpan KernelTime
		{
			get
			{
				// Triggers a read if none has succeeded yet; the result stays zero if that read
				// fails.
				if (!m_hasTimes) GetCpuTimes();
				return m_hasTimes ? TimeSpan.FromTicks(m_kernelTime) : TimeSpan.Zero;
			}
		}

		public TimeSpan KernelDelta => TimeSpan.FromTicks(m_kernelDelta);

		internal Int64 KernelTotalTicks => m_kernelTime;

		internal Int64 KernelDeltaTicks => m_kernelDelta;

		public TimeSpan UserTime
		{
			get
			{
				if (!m_hasTimes) GetCpuTimes();
				return m_hasTimes ? TimeSpan.FromTicks(m_userTime) : TimeSpan.Zero;
			}
		}

		public TimeSpan UserDelta => TimeSpan.FromTicks(m_userDelta);

		internal Int64 UserTotalTicks => m_userTime;

		internal Int64 UserDeltaTicks => m_userDelta;

		/// <summary>
		/// Converts Stopwatch ticks to TimeSpan ticks: with a 10,000,000 Hz Stopwatch, a delta of
		/// 5,000,000 gives 0.5 s.
		/// </summary>
		public TimeSpan UpdateDelta => TimeSpan.FromTicks((m_updateDelta * TimeSpan.TicksPerSecond) / Stopwatch.Frequency);

		public float CpuLoad => m_cpuUsage;

		public float KernelLoad => m_kernelUsage;

		public float UserLoad => m_userUsage;

		/// <summary>
		/// True when the last UpdateTimes saw any kernel or user time consumed.
		/// </summary>
		public bool IsActive => (m_kernelDelta + m_userDelta) > 0;

		/// <summary>
		/// True once GetProcessTimes has reported a nonzero exit time.
		/// </summary>
		public bool IsDead => m_exitTime > 0;

		public string Kind
		{
			get => m_kind;
			set => m_kind = value;
		}

		/// <summary>
		/// Takes a baseline read so the first UpdateTimes measures from this point, and restarts
		/// the deltas and CpuLoad at zero.
		/// </summary>
		public void StartMonitoring()
		{
			if (m_handle == null) m_handle = OpenProcessHandle();
			GetCpuTimes();
			Interlocked.Exchange(ref m_kernelPrevious, m_kernelTime);
			Interlocked.Exchange(ref m_userPrevious, m_userTime);
			Interlocked.Exchange(ref m_updateDelta, 0);
			Interlocked.Exchange(ref m_kernelDelta, 0);
			Interlocked.Exchange(ref m_userDelta, 0);
			Interlocked.Exchange(ref m_cpuUsage, 0);
		}

		public void UpdateTimes()
		{
			// Timestamp of the previous read, captured before GetCpuTimes overwrites it; if no
			// read ever succeeded it is 0 and the update delta stays 0 this round.
			var now = m_updateTime;

			// backup previous times for delta computation
			Interlocked.Exchange(ref m_kernelPrevious, m_kernelTime);
			Interlocked.Exchange(ref m_userPrevious, m_userTime);

			GetCpuTimes();

			if (m_hasTimes)
			{
				Interlocked.Exchange(ref m_kernelDelta, m_kernelTime - m_kernelPrevious);
				Interlocked.Exchange(ref m_userDelta, m_userTime - m_userPrevious);
				Interlocked.Exchange(ref m_updateDelta, now != 0 ? m_updateTime - now : 0);

				// Elapsed time times the processor count, so each load is relative to all cores
				// together; kernel and user loads are then summed into CpuLoad.
				var scale = ProcessTaskManager.ProcessorCount * m_updateDelta;

				Interlocked.Exchange(ref m_kernelUsage, ProcessTaskManager.ComputeLoad(m_kernelDelta, scale));
				Interlocked.Exchange(ref m_userUsage, ProcessTaskManager.ComputeLoad(m_userDelta, scale));
				Interlocked.Exchange(ref m_cpuUsage, m_kernelUsage + m_userUsage);
			}
			else
			{
				Interlocked.Exchange(ref m_kernelDelta, 0);
				Interlocked.Exchange(ref m_userDelta, 0);
				Interlocked.Exchange(ref m_updateDelta, 0);
				Interlocked.Exchange(ref m_cpuUsage, 0);
			}
		}

		public void StopMonitoring()
		{
			// Swapping in null first means only one caller disposes a given handle.
			Interlocked.Exchange(ref m_handle, null)?.Dispose();
		}

		/// <summary>
		/// The Stopwatch timestamp is taken just before GetProcessTimes and stored only on success;
		/// any failure clears m_hasTimes.
		/// </summary>
		private void GetCpuTimes()
		{
			bool shouldCloseHandle = false;
			ProcessHandle handle = null;
			try
			{
				// try to use the open handle, or open a temporary one
				shouldCloseHandle = m_handle == null || m_handle.IsInvalid;
				handle = shouldCloseHandle ? OpenProcessHandle() : m_handle;

				if (!handle.IsInvalid)
				{
					var time = Stopwatch.GetTimestamp();

					if (UnsafeNativeMethods.GetProcessTimes(
						handle,
						out m_startTime,
						out m_exitTime,
						out m_kernelTime,
						out m_userTime
					))
					{
						m_updateTime = time;
						m_hasTimes = true;
					}
					else
					{ // failed ?
						m_hasTimes = false;
					}
				}
				else
				{ // failed ?
					m_hasTimes = false;
				}
			}
			finally
			{
				// close the temporary handle
				if (shouldCloseHandle) handle?.Dispose();
			}
		}

		private ProcessHandle OpenProcessHandle()
		{
			// Requests query-information access only.
			return UnsafeNativeMethods.OpenProcess(PROCESS_QUERY_INFORMATION, false, (uint)m_pid);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		[SuppressMessage("ReSharper", "UnusedParameter.Local", Justification = "Public Dispose pattern")]
		private void Dispose(bool disposing)
		{
			try
			{
				if (disposing) StopMonitoring();
			}
			finally
			{
				// The field is cleared in finally even if StopMonitoring throws.
				m_handle = null;
			}
		}

	}

	/// <summary>
	/// Accumulates kernel and user deltas of one kind of process across depth generations; each
	/// array index is one generation, and the public properties read generation 0.
	/// </summary>
	[DebuggerDisplay("Kind={m_kind}, Depth={m_depth}")]
	public sealed class ProcessTimes
	{

		private readonly string m_kind;
		private readonly int m_depth;
		private readonly long[] m_deltaTicks;
		private readonly long[] m_kernelTicks;
		private readonly long[] m_userTicks;
		private readonly float[] m_kernelLoad;
		private readonly float[] m_userLoad;

		public ProcessTimes(string kind, int depth)
		{
			Contract.NotNull(kind);
			if (depth <= 0) throw new ArgumentException("depth must be 1 or greater", nameof(depth));
			m_kind = kind;
			m_depth = depth;
			m_deltaTicks = new long[depth];
			m_kernelTicks = new long[depth];
			m_userTicks = new long[depth];
			m_kernelLoad = new float[depth];
			m_userLoad = new float[depth];
		}

		/// <summary>
		/// Adds the process's last deltas to every generation, so each generation holds the sum
		/// since its last Raz.
		/// </summary>
		internal void Add(ProcessInfos process)
		{
			// the delta can be zero, or negative only if the process has exited (or access is denied)
			var delta = process.KernelDeltaTicks;
			for (int i = 0; i < m_kernelTicks.Length; i++)
			{
				m_kernelTicks[i] += delta;
			}
			delta = process.UserDeltaTicks;
			for (int i = 0; i < m_userTicks.Length; i++)
			{
				m_userTicks[i] += delta;
			}
		}

		/// <summary>
		/// ticks are Stopwatch ticks since the previous Tick and are added to every generation's
		/// window; loads are recomputed from the accumulated sums, scaled by processor count. Zero
		/// leaves every value unchanged.
		/// </summary>
		internal void Tick(Int64 ticks)
		{
			if (ticks == 0L) return;

			for (int i = 0; i < m_deltaTicks.Length; i++)
			{
				m_deltaTicks[i] += ticks;
				var scale = m_deltaTicks[i] * ProcessTaskManager.ProcessorCount; // multiply by number of processors (in case of multi-core machine)
				m_kernelLoad[i] = ProcessTaskManager.ComputeLoad(m_kernelTicks[i], scale);
				m_userLoad[i] = ProcessTaskManager.ComputeLoad(m_userTicks[i], scale);
			}
		}

		/// <summary>
		/// Resets one generation so it starts accumulating afresh: with depth 3, resetting
		/// generation 0 each cycle makes it cover only the last cycle, while 1 and 2 keep growing
		/// until they are reset.
		/// </summary>
		internal void Raz(int generation)
		{
			if (generation < 0 || generation >= m_depth) throw new ArgumentOutOfRangeException(nameof(generation), generation, "Generation must be 0 <= x < " + m_depth);
			m_deltaTicks[generation] = m_kernelTicks[generation] = m_userTicks[generation] = 0L;
			m_kernelLoad[generation] = m_userLoad[generation] = 0f;
		}

		/// <summary>
		/// Zeroes every generation at once.
		/// </summary>
		internal void Clear()
		{
			Array.Clear(m_deltaTicks, 0, m_depth);
			Array.Clear(m_kernelTicks, 0, m_depth);
			Array.Clear(m_userTicks, 0, m_depth);
			Array.Clear(m_kernelLoad, 0, m_depth);
			Array.Clear(m_userLoad, 0, m_depth);
		}

		/// <summary>Process type</summary>
		public string Kind => m_kind;

		/// <summary>Number of generations (size of the tick buffer)</summary>
		public int Depth => m_depth;

		/// <summary>Total CPU percentage (0% - 100%)</summary>
		public float CpuLoad => m_kernelLoad[0] + m_userLoad[0];

		/// <summary>Kernel CPU percentage (0% - 100%)</summary>
		public float KernelLoad => m_kernelLoad[0];

		/// <summary>User CPU percentage (0% - 100%)</summary>
		public float UserLoad => m_userLoad[0];

		/// <summary>Total CPU usage</summary>
		public TimeSpan CpuTime => TimeSpan.FromTicks(m_kernelTicks[0] + m_userTicks[0]);

		/// <summary>Period of measurements</summary>
		public TimeSpan DeltaTime => TimeSpan.FromTicks((m_deltaTicks[0] * TimeSpan.TicksPerSecond) / Stopwatch.Frequency);

		/// <summary>Total CPU percentage for the specific generation (0% - 100%)</summary>
		public float GetCpuLoad(int generation) => m_kernelLoad[generation] + m_userLoad[generation];

		/// <summary>Kernel CPU percentage for the specific generation (0% - 100%)</summary>
		public float GetKernelLoad(int generation) => m_kernelLoad[generation];

		/// <summary>User CPU percentage for the specific generation (0% - 100%)</summary>
		public float GetUserLoad(int generation) => m_userLoad[generation];
	}

}
