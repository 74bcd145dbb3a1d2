namespace Renvolia.Monitoring.ExpertSystem
{
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;
	using NodaTime;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Monitoring.ExpertSystem.CoreTypes;
	using Renvolia.Monitoring.ExpertSystem.IOManagers;
	using Renvolia.Networking.Snmp;

	/// <summary>Context containing all the temporary state necessary to execute a monitoring rule on a specific host</summary>
	[DebuggerDisplay("IP={Address}")]
	public sealed class HostContext
	{
		#region Properties...

		/// <summary>Target host being monitored</summary>
		public string Address { get; set; } = null!;

		/// <summary>Instance used to emit trace messages</summary>
		private readonly Logger Logger = LogProviders.Default.CreateLogger<HostContext>();

		/// <summary>Cancellation token that indicates if that the monitoring of a single host should stop (timeout / too many retries / internal error / cancellation / etc...)</summary>
		public CancellationToken Cancellation { get; set; }

		/// <summary>Reference to the runner for this context</summary>
		public MonitoringRunner Runner { get; set; } = null!;

		/// <summary>Reference to the manager of IO operations (SNMP, HTTP, etc...)</summary>
		public IoManager IoManager { get; set; } = null!;

		/// <summary>Clock to use for the IO operations of this context</summary>
		public IClock Clock => this.IoManager.Clock;

		/// <summary>Reference to the manager of SNMP requests</summary>
		public SnmpIoManager Snmp => this.IoManager.Snmp;

		/// <summary>Encoding table to use when converting SNMP values to strings</summary>
		public EncodingTable Encodings { get; set; } = new EncodingTable();

		/// <summary>Definition of the processed host</summary>
		public MonitoredHost Host { get; set; } = null!;

		/// <summary>
		/// Logging is off unless a Logs list is attached, since Logs is null by default.
		/// </summary>
		public bool IsLog => this.Logs != null;

		/// <summary>
		/// Each entry holds when it was logged, where it came from and the message.
		/// </summary>
		internal List<(Instant Time, string Source, string Message)>? Logs { get; set; }

		#endregion

		/// <summary>
		/// Outside DEBUG builds, calls to this method and the evaluation of their arguments are
		/// removed by the compiler.
		/// </summary>
		/// <summary>Keeps the message, with its time and source, in Logs when a Logs list is attached</summary>
		public void Log(string source, string msg)
		{
			var logs = this.Logs;
			if (logs == null) return;
			lock (logs)
			{
				logs.Add((this.Clock.GetCurrentInstant(), source, msg));
			}
		}

		[Conditional("DEBUG")]
		public void Debug(string source, string msg)
		{
		}
	}
}
