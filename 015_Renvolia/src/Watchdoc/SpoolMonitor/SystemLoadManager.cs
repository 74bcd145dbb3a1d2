/*
 * Holds one static ProcessTaskManager that samples processes every 5 seconds, keeps three history
 * depths, and sorts each newly detected process into a kind (system, Watchdoc, LDAP, spooler, SQL
 * or other) through FindProcessKind. Callers then read CPU load per kind and depth, memory per
 * kind, and a few live values. Every reader tolerates a stopped manager, returning NoValue (-1)
 * for loads and 0 for memory. Start creates the manager and Stop releases it.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.IO;
	using Renvolia.Diagnostics;

	public static class SystemLoadManager
	{
		private static ProcessTaskManager s_taskManager = null;

		/// <summary>
		/// Sentinel returned in place of a load when no manager is running or no figures exist for
		/// the requested kind.
		/// </summary>
		public const float NoValue = -1f;
		/// <summary>
		/// Depth indexes passed to GetTimes and RazTimes; they cover 0 to 2, matching the
		/// HistoryDepth of 3 set in Start.
		/// </summary>
		public const int DepthOneMinute = 0;
		public const int DepthFiveMinute = 1;
		public const int DepthOneHour = 2;

		public const string KindSystem = "SYSTEM";
		public const string KindLdap = "LDAP";
		public const string KindSpooler = "SPOOL";
		public const string KindSql = "SQL";
		public const string KindOther = "OTHER";
		/// <summary>
		/// Computed at runtime from the OEM product name, so it is a static field rather than a
		/// constant.
		/// </summary>
		public static string KindWatchdoc = Oem.Watchdoc.Name.ToUpperInvariant();

		public static void Start()
		{
			//note: the manager SHOULD be started ONLY on the service itself!
			s_taskManager = new ProcessTaskManager
			{
				NewProcessDetected = FindProcessKind,
				AutoUpdateDelay = TimeSpan.FromSeconds(5),
				HistoryDepth = 3
			};
			s_taskManager.Start();
		}

		public static void Stop()
		{
			if (s_taskManager != null)
			{
				s_taskManager.Stop();
				s_taskManager = null;
			}
		}

		public static void ResetAverage()
		{
			// ResetAverage starts the manager on demand, while the five-minute and hourly resets
			// below do nothing when it is not running.
			if (s_taskManager == null) Start();
			s_taskManager.RazTimes(DepthOneMinute);
		}

		public static void ResetFiveMinuteAverage()
		{
			s_taskManager?.RazTimes(DepthFiveMinute);
		}

		public static void ResetHourlyAverage()
		{
			s_taskManager?.RazTimes(DepthOneHour);
		}

		/// <summary>
		/// Checks run in order and the first match wins, so a name that begins with the Watchdoc
		/// product name and also contains "sql" is classed as Watchdoc, not SQL.
		/// </summary>
		private static string FindProcessKind(ProcessInfos process)
		{
			if (process == null) return null;

			int id = process.Id;
			// The extension is stripped and the name lowercased, so "SpoolSv.exe" becomes
			// "spoolsv" and every comparison below is an ordinal match on lowercase text.
			var name = Path.GetFileNameWithoutExtension(process.Name).ToLowerInvariant();

			#region KindSystem (Global OS Processes)
			// Id 4 is matched by id alone, whatever its name.
			if (id == 4 /*Edge Case !!!*/|| name == "svchost"  || name == "dllhost" || name == "services" || name == "wmiprvse" || name == "ntfrs" || name == "csrss" || name == "snmp"
				|| name == "dns" || name == "inetinfo" || name == "w3wp" || name == "explorer"
				|| name.StartsWith("dsm_sa_", StringComparison.Ordinal) || name.StartsWith("dsm_om_", StringComparison.Ordinal)// dell openmanage system agent + system server
				|| name == "audiodg" || name == "dwm" || name == "lsm"|| name == "searchindexer" || name == "msmpeng"  || name == "vmicsvc" || name == "vmms" || name == "slsvc" || name == "taskeng"
				|| name == "vssrvc" || name.IndexOf("vmware", StringComparison.Ordinal) >= 0 || name == "vmmount2" || name == "vmnat" || name == "vmnetdhcp" || name == "vmh") return KindSystem;
			#endregion

			#region KindWatchdoc (Jedoc)
			// The manager's own process is always classed as Watchdoc, matched by id before any
			// name test.
			if (id == ProcessTaskManager.CurrentProcessId
				|| name.StartsWith(Oem.Watchdoc.Name.ToLowerInvariant(), StringComparison.Ordinal)
				|| name == Oem.wdis.ExecutableName.ToLowerInvariant() || name == Oem.wcli.ExecutableName.ToLowerInvariant() || name == "importtool" || name == "queuecreationtool" || name == "languagetest" || name == "wesinstallclient") return KindWatchdoc;
			#endregion

			#region KindLdap (Active Directory)
			if (name == "lsass" || name == "winlogon" || name == "logonui") return KindLdap;
			#endregion

			#region KindSpooler (Printing)
			// The "brs" rule needs both the prefix and the "01a" suffix, so "brsxyz01a" matches
			// but "brsxyz" does not.
			if (name == "spoolsv" || name == "printisolationhost" || name == "sfmprint" || name == "tcpsvcs" || name.StartsWith("hpz", StringComparison.Ordinal) || (name.StartsWith("brs", StringComparison.Ordinal) && name.EndsWith("01a", StringComparison.Ordinal))) return KindSpooler;
			#endregion

			#region KindSql (Database)
			// Any name containing "sql" falls here, for example "sqlwriter" or "mysqld".
			if (name == "sqlservr" || name == "postgres" || name == "reportingservicesservice" || name == "fdbserver" || name.IndexOf("sql", StringComparison.Ordinal) >= 0 //contains 'sql'
				|| name == "msmdsrv" || name == "msdtc" || name == "msdtssrvr") return KindSql;
			#endregion

			return KindOther;
		}

		/// <summary>
		/// Returns NoValue when the manager is stopped or when GetTimes yields null for that kind.
		/// </summary>
		public static float GetLoad(string kind, int depth)
		{
			if (s_taskManager == null) return NoValue;
			var times = s_taskManager.GetTimes(kind);
			return times?.GetCpuLoad(depth) ?? NoValue;
		}

		public static float GetCpuLoad(int depth)
		{
			// "$ALL" is the key used for the load of all processes together.
			return GetLoad("$ALL", depth);
		}

		public static long GetUsedMemory(string kind)
		{
			// Memory falls back to 0 rather than NoValue when no manager is running.
			return s_taskManager?.ComputeTotalMemory(kind) ?? 0;
		}

		#region 'Current' values

		public static float CurrentCpuLoad => s_taskManager?.CpuLoad ?? NoValue;

		public static float CurrentWatchdocLoad
		{
			get
			{
				var current = s_taskManager?.CurrentProcess;
				// NoValue when the manager is stopped or has no current-process entry.
				if (current == null) return NoValue;
				return current.CpuLoad;
			}
		}

		public static ProcessInfos CurrentBigBad => s_taskManager?.BigBad;

		public static long CurrentSpoolerMemory => GetUsedMemory(KindSpooler);

		public static long CurrentWatchdocMemory => GetUsedMemory(KindWatchdoc);

		public static long CurrentSqlMemory => GetUsedMemory(KindSql);

		public static long CurrentLdapMemory => GetUsedMemory(KindLdap);

		#endregion

		#region 'Average' (1 min) averages

		public static float AverageCpuLoad => GetCpuLoad(DepthOneMinute);

		public static float AverageSystemLoad => GetLoad(KindSystem, DepthOneMinute);

		public static float AverageWatchdocLoad => GetLoad(KindWatchdoc, DepthOneMinute);

		public static float AverageSpoolerLoad => GetLoad(KindSpooler, DepthOneMinute);

		public static float AverageSqlLoad => GetLoad(KindSql, DepthOneMinute);

		public static float AverageLdapLoad => GetLoad(KindLdap, DepthOneMinute);
		#endregion

		#region '1h' averages

		public static float Average1hCpuLoad => GetCpuLoad(DepthOneHour);

		public static float Average1hSystemLoad => GetLoad(KindSystem, DepthOneHour);

		public static float Average1hWatchdocLoad => GetLoad(KindWatchdoc, DepthOneHour);

		public static float Average1hSpoolerLoad => GetLoad(KindSpooler, DepthOneHour);

		public static float Average1hSqlLoad => GetLoad(KindSql, DepthOneHour);

		public static float Average1hLdapLoad => GetLoad(KindLdap, DepthOneHour);
		#endregion
	}
}
