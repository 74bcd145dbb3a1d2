/*
 * Holds one device's I/O settings and health counters: IP, ping timeout, SNMP options, optional
 * fake network, I/O counts, last success and failure times, and the last measured durations. The
 * counters and timestamps are updated through Interlocked and read through Volatile, so concurrent
 * I/O calls can report to the same instance.
 */
namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{
	using System;
	using System.Diagnostics;
	using System.Net;
	using System.Threading;

	[DebuggerDisplay("Ip={IpAddress}")]
	public sealed class IoState
	{
		/// <summary>
		/// Counts consecutive failures: it is reset to zero on each success.
		/// </summary>
		private int m_nbIoFailed;
		/// <summary>
		/// Counts every I/O, success or failure, until ResetIOCount is called.
		/// </summary>
		private int m_nbIOs;
		/// <summary>
		/// Instants are stored as Unix ticks in a long so that Interlocked can update them; the
		/// value 0 reads back as the Unix epoch.
		/// </summary>
		private long m_lastSuccessIo;
		private long m_lastFailedIo;

		public IoState()
		{
			this.SnmpOptions = SnmpOptions.Normal.Copy();
			this.PingTimeoutMs = 2000;
		}

		public IoState(IPAddress ip)
			: this()
		{
			this.IpAddress = ip;
		}

		public IPAddress IpAddress { get; set; } = default!;

		public FakeNetwork? FakeNetwork { get; set; }

		public int NbIoFailed => Volatile.Read(ref m_nbIoFailed);

		public int NbIOs => Volatile.Read(ref m_nbIOs);

		/// <summary>
		/// These three durations use plain setters, unlike the counters, and hold only the most
		/// recent measurement.
		/// </summary>
		public TimeSpan LastTimeToGetSnmpConnectionFromPool { get; private set; }

		public TimeSpan LastTimeToBeScheduled { get; private set; }

		public TimeSpan LastTimeToPerformSnmpRequest { get; private set; }

		public NodaTime.Instant LastSuccessIo => NodaTime.Instant.FromUnixTimeTicks(Volatile.Read(ref m_lastSuccessIo));

		public NodaTime.Instant LastFailedIo => NodaTime.Instant.FromUnixTimeTicks(Volatile.Read(ref m_lastFailedIo));

		public SnmpOptions SnmpOptions { get; set; }

		public int PingTimeoutMs { get; set; }

		public void IoHasFailed(NodaTime.Instant now)
		{
			Interlocked.Increment(ref m_nbIOs);
			Interlocked.Increment(ref m_nbIoFailed);
			Interlocked.Exchange(ref m_lastFailedIo, now.ToUnixTimeTicks());
		}


		public void IoHasSucceeded(NodaTime.Instant now)
		{
			Interlocked.Increment(ref m_nbIOs);
			Interlocked.Exchange(ref m_nbIoFailed, 0);
			Interlocked.Exchange(ref m_lastSuccessIo, now.ToUnixTimeTicks());

		}

		public void SetTimeToGetSnmpConnection(TimeSpan duration)
		{
			this.LastTimeToGetSnmpConnectionFromPool = duration;
		}


		public void SetTimeToBeScheduled(TimeSpan duration)
		{
			this.LastTimeToBeScheduled = duration;
		}

		public void SetTimeToPerformSnmpRequest(TimeSpan duration)
		{
			this.LastTimeToPerformSnmpRequest = duration;
		}

		public void ResetIOCount()
		{
			Volatile.Write(ref m_nbIOs, 0);
		}

	}
}
