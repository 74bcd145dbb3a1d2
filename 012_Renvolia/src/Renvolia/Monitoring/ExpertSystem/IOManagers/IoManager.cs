/*
 * Wires one device's IoState to an SNMP I/O manager that runs on the given scheduler (or
 * TaskScheduler.Default when none is given). The clock falls back to the system clock, and
 * disposal is passed on to the SNMP manager.
 */
#nullable enable

namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{
	using System;
	using System.Threading.Tasks;
	using NodaTime;

	public sealed class IoManager : IDisposable
	{
		bool m_disposed;

		public SnmpIoManager Snmp { get; }

		public IoState State { get; }

		public IClock Clock { get; }

		public IoManager(IoState state, TaskScheduler scheduler, IClock? clock)
		{
			this.State = state;
			this.Clock = clock ?? SystemClock.Instance;

			this.Snmp = new(state, scheduler ?? TaskScheduler.Default, clock);
		}

		public void Dispose()
		{
			// The flag makes a second Dispose call do nothing, so the SNMP manager is disposed at
			// most once.
			if (!m_disposed)
			{
				m_disposed = true;
				this.Snmp.Dispose();
			}
		}

	}

}
