/*
 * Provides default per-vendor I/O settings: each entry maps a PrinterDbTag that names only a
 * vendor to an IoState holding a ping timeout and SNMP options. GetDefaultIoStates builds these
 * pairs fresh on each call. SerializedIOStates is a holder for such an array together with a
 * version number, and IOStatesInit.Version is the number published for the defaults.
 */
using Renvolia.Monitoring.ExpertSystem.IOManagers;

namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Collections;

	/// <summary>
	/// The debugger summary reads IOStates.Length, so it shows the entry count without expanding
	/// the array.
	/// </summary>
	[DebuggerDisplay("Version={Version}, IOStates=[{IOStates.Length}]")]
	public sealed class SerializedIOStates
	{
		public int Version { get; set; }

		/// <summary>
		/// Pairs are kept in an array rather than a dictionary, so this shape does not rule out two
		/// entries with the same tag.
		/// </summary>
		public KeyValuePair<PrinterDbTag, IoState>[] IOStates { get; set; }
	}

	public static class IOStatesInit
	{

		/// <summary>
		/// Integer published with the default I/O states.
		/// </summary>
		public static readonly int Version = 4;

		/// <summary>
		/// Each tag sets only the vendor and leaves the other two parts null.
		/// </summary>
		public static KeyValuePair<PrinterDbTag, IoState>[] GetDefaultIoStates()
		{
			// Xerox, toshiba and km use identical settings: 5000 ms ping, community "public", port
			// 161, 6 parallel and 4 stored connections, 6 retries, 6 s timeout. Hp and kyocera add
			// BatchTempoMs = 0. Lexmark raises the limits to 15 parallel and 10 stored connections
			// and lowers retries to 3.
			return new[]
			{
				KeyValuePair.Create(new PrinterDbTag("xerox", null, null), new IoState()
				{
					PingTimeoutMs = 5000,
					SnmpOptions = new SnmpOptions()
					{
						Community = "public",
						MaxParallelConnections = 6,
						NbStoredConnections = 4,
						Port = 161,
						Retries = 6,
						Timeout = TimeSpan.FromSeconds(6)
					}
				}),

				KeyValuePair.Create(new PrinterDbTag("toshiba", null, null), new IoState()
				{
					PingTimeoutMs = 5000,
					SnmpOptions = new SnmpOptions()
					{
						Community = "public",
						MaxParallelConnections = 6,
						NbStoredConnections = 4,
						Port = 161,
						Retries = 6,
						Timeout = TimeSpan.FromSeconds(6)
					}
				}),

				KeyValuePair.Create(new PrinterDbTag("km", null, null), new IoState()
				{
					PingTimeoutMs = 5000,
					SnmpOptions = new SnmpOptions()
					{
						Community = "public",
						MaxParallelConnections = 6,
						NbStoredConnections = 4,
						Port = 161,
						Retries = 6,
						Timeout = TimeSpan.FromSeconds(6)
					}
				}),

				KeyValuePair.Create(new PrinterDbTag("hp", null, null), new IoState()
				{
					PingTimeoutMs = 5000,
					SnmpOptions = new SnmpOptions()
					{
						Community = "public",
						MaxParallelConnections = 6,
						NbStoredConnections = 4,
						Port = 161,
						Retries = 6,
						Timeout = TimeSpan.FromSeconds(6),
						BatchTempoMs = 0
					}
				}),

				KeyValuePair.Create(new PrinterDbTag("kyocera", null, null), new IoState()
				{
					PingTimeoutMs = 5000,
					SnmpOptions = new SnmpOptions()
					{
						Community = "public",
						MaxParallelConnections = 6,
						NbStoredConnections = 4,
						Port = 161,
						Retries = 6,
						Timeout = TimeSpan.FromSeconds(6),
						BatchTempoMs = 0
					}
				}),

				KeyValuePair.Create(new PrinterDbTag("lexmark", null, null), new IoState()
				{
					PingTimeoutMs = 5000,
					SnmpOptions = new SnmpOptions()
					{
						Community = "public",
						MaxParallelConnections = 15,
						NbStoredConnections = 10,
						Port = 161,
						Retries = 3,
						Timeout = TimeSpan.FromSeconds(6),
						BatchTempoMs = 0
					}
				}),
			};
		}
	}
}
