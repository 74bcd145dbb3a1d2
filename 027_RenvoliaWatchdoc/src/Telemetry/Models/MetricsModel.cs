/*
 * Groups host-wide and service-wide runtime figures into two nested models, each with its own copy
 * constructor. Copying a MetricsModel copies both halves through their Copy extensions, so the
 * result shares no nested objects with the source.
 */
namespace Renvolia.Watchdoc.Telemetry.Models
{
	using System;
	using Renvolia.Diagnostics;

	public sealed class MetricsModel
	{
		public MetricsModel() { }

		/// <summary>
		/// Source must not be null, but either half may be: Copy returns null for a null Server or
		/// Service, and the new model then holds null there too.
		/// </summary>
		public MetricsModel(MetricsModel source)
		{
			this.Server = source.Server.Copy();
			this.Service = source.Service.Copy();
		}

		public ServerMetricsModel Server { get; set; }
		public ServiceMetricsModel Service { get; set; }

		/// <summary>
		/// Host figures: memory totals, uptime, CPU load and its averages, per-component memory and
		/// load, free disk space and the log level.
		/// </summary>
		public sealed class ServerMetricsModel
		{
			public ServerMetricsModel() { }

			/// <summary>
			/// Assigns each of the sixteen properties one to one from source.
			/// </summary>
			public ServerMetricsModel(ServerMetricsModel source)
			{
				this.TotalMemory = source.TotalMemory;
				this.MemoryAvailable = source.MemoryAvailable;

				this.Uptime = source.Uptime;
				this.CpuLoad = source.CpuLoad;
				this.DiskFreeSpace = source.DiskFreeSpace;
				this.CpuLoadAvg = source.CpuLoadAvg;
				this.CpuLoadAvg5m = source.CpuLoadAvg5m;
				this.CpuLoadAvg1h = source.CpuLoadAvg1h;
				this.SpoolerMemory = source.SpoolerMemory;
				this.SQLMemory = source.SQLMemory;
				this.LDAPMemory = source.LDAPMemory;
				this.LogLevel = source.LogLevel;
				this.SystemLoad = source.SystemLoad;
				this.SpoolerLoad = source.SpoolerLoad;
				this.SqlLoad = source.SqlLoad;
				this.LdapLoad = source.LdapLoad;
			}

			public long TotalMemory { get; set; }
			public long MemoryAvailable { get; set; }
			public TimeSpan Uptime { get; set; }
			public double CpuLoad { get; set; }
			/// <summary>
			/// Nullable, so having no value can be told apart from zero free space.
			/// </summary>
			public long? DiskFreeSpace { get; set; }
			public double CpuLoadAvg { get; set; }
			public double CpuLoadAvg5m { get; set; }
			public double CpuLoadAvg1h { get; set; }
			public long SpoolerMemory { get; set; }
			public long SQLMemory { get; set; }
			public long LDAPMemory { get; set; }
			public SiouxLevel LogLevel { get; set; }
			public double SystemLoad { get; set; }
			public double SpoolerLoad { get; set; }
			public double SqlLoad { get; set; }
			public double LdapLoad { get; set; }
		}

		/// <summary>
		/// Figures for the running service: uptime, CPU load, memory in use and SQL query counts,
		/// failures and freezes.
		/// </summary>
		public sealed class ServiceMetricsModel
		{
			public ServiceMetricsModel() { }

			/// <summary>
			/// Assigns each of the eight properties one to one from source.
			/// </summary>
			public ServiceMetricsModel(ServiceMetricsModel source)
			{
				this.Uptime = source.Uptime;
				this.CpuLoad = source.CpuLoad;
				this.CpuLoadAvg = source.CpuLoadAvg;
				this.UsedMemory = source.UsedMemory;
				this.SQLQueryFails = source.SQLQueryFails;
				this.SQLQueryCount = source.SQLQueryCount;
				this.SQLQueryFreeze = source.SQLQueryFreeze;
				this.SQLQueryFreezeDuration = source.SQLQueryFreezeDuration;
			}

			public TimeSpan Uptime { get; set; }
			public double CpuLoad { get; set; }
			public double CpuLoadAvg { get; set; }
			public long UsedMemory { get; set; }
			public long SQLQueryFails { get; set; }
			public long SQLQueryCount { get; set; }
			public long SQLQueryFreeze { get; set; }
			public TimeSpan SQLQueryFreezeDuration { get; set; }
		}
	}
}
