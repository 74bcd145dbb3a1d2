/*
 * Holds the SNMP settings an I/O manager reads: port and community, timeout and retries, pool
 * sizes and GET batching. The presets are shared objects with settable properties, so Copy yields
 * an independent instance.
 */
using System;

namespace Renvolia.Monitoring.ExpertSystem.IOManagers
{
	public sealed class SnmpOptions
	{
		public string Community { get; set; }

		public int Port { get; set; }

		public TimeSpan Timeout { get; set; }

		public int Retries { get; set; }
		
		public int NbStoredConnections { get; set; }

		public int MaxParallelConnections { get; set; }
		
		/// <summary>
		/// Pause in milliseconds before each GET batch after the first; zero or less sends the
		/// batches back to back.
		/// </summary>
		public int BatchTempoMs { get; set; }

		/// <summary>
		/// Null falls back to MaxOidsPerReq (10), and 1 sends one OID per request; for example, 3
		/// OIDs with a size of 10 go in a single request.
		/// </summary>
		public int? BatchSize { get; set; }

		public SnmpOptions Copy()
		{
			return new SnmpOptions
			{
				Community = this.Community,
				MaxParallelConnections = this.MaxParallelConnections,
				NbStoredConnections = this.NbStoredConnections,
				Port = this.Port,
				Retries = this.Retries,
				Timeout = this.Timeout,
				BatchSize = this.BatchSize,
				BatchTempoMs = this.BatchTempoMs
			};
		}

		public static readonly SnmpOptions Slow = new SnmpOptions
		{
			Community = "public",
			Port = 161,
			Timeout = TimeSpan.FromSeconds(10),
			Retries = 5,
			NbStoredConnections = 2,
			MaxParallelConnections = 5,
			BatchTempoMs = 50,
			BatchSize = 5
		};

		public static readonly SnmpOptions Normal = new SnmpOptions
		{
			Community = "public",
			Port = 161,
			Timeout = TimeSpan.FromSeconds(3),
			Retries = 3,
			NbStoredConnections = 4,
			MaxParallelConnections = 8,
			BatchTempoMs = 0,
			BatchSize = 10
		};

		public static readonly SnmpOptions Fast = new SnmpOptions
		{
			Community = "public",
			Port = 161,
			Timeout = TimeSpan.FromSeconds(1),
			Retries = 2,
			NbStoredConnections = 6,
			MaxParallelConnections = 12,
			BatchTempoMs = 0,
			BatchSize = 20
		};

	}
}
