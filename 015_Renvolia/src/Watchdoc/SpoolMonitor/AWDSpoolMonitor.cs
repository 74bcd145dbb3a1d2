/*
 * Holds the service-wide static state: build identity, a lazily created global context, process
 * figures and the HTTP user-agent text. It also holds the uninstall helpers, which run as console
 * steps. UninstallRemovePrinters walks the queue nodes of the configuration, deletes their shadow
 * spooler printers and marks each node as deleted. UninstallRemoveDataBase checks which optional
 * databases are enabled and drops each one through UninstallDropDB. That method reads the
 * connection settings under a config prefix, tests the connection, checks the name and issues the
 * DROP.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Text.RegularExpressions;
	using System.Xml;
	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Threading.Tasks;
	using Renvolia.Tools;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Printing.Win32;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Reporting;
	using Mono.Security;

	/// <summary>
	/// AWD Spool Monitor main delegate
	/// </summary>
	public static class AWDSpoolMonitor
	{
		public static readonly Version Version = new Version(6, 1, 0, 5122);
		public static readonly String BuildDate = "20250108120316";
		public static readonly String BuildBranch = "master";

		public const string Stepping = default;
		/// <summary>
		/// Stepping is the string default, null, so ServerVersion is just Version.ToString(). A
		/// non-empty stepping such as "rc1" would give "6.1.0.5122-rc1".
		/// </summary>
		public static readonly string ServerVersion = String.IsNullOrEmpty(Stepping) ? Version.ToString() : Version.ToString() + "-" + Stepping;

		/// <summary>
		/// Backing field for Context; it is shared by every caller in the process.
		/// </summary>
		private static WatchdocContext s_contextSingleton;

		[Obsolete("TEST ONLY! WILL BE REMOVED SOON!")]
		public static WatchdocContext Context
		{
			// The context is built on the first read only if SetGlobalContext has not already
			// stored one; after that every read returns the same instance.
			get { return s_contextSingleton ?? (s_contextSingleton = new WatchdocContext(default, injectServices: default)); }
		}

		[Obsolete("TEST ONLY! WILL BE REMOVED SOON!")]
		public static void SetGlobalContext(WatchdocContext context)
		{
			s_contextSingleton = context;
		}

		/// <summary>
		/// Uses major, minor and build only, so Version 6.1.0.5122 gives "&lt;oem name&gt;/6.1.0"
		/// and the revision is left out.
		/// </summary>
		private static string DefaultUserAgentPrefix { get; } = Oem.Watchdoc.Name + "/" + Version.Major + "." + Version.Minor + "." + Version.Build;

		public static int ServerPID
		{
			get { return HardwareInfo.CurrentProcessId; }
		}

		public static string ServerProcessName
		{
			get { return HardwareInfo.CurrentProcessName; }
		}

		public static TimeSpan SystemUptime
		{
			get { return HardwareInfo.GetSystemUptime(); }
		}

		public static long ServiceUsedMemory
		{
			// Environment.WorkingSet is the physical memory mapped to this process, in bytes.
			get { return Environment.WorkingSet; }
		}


		public const string RemotedHost = "0.0.0.0";
		public const int RemotedPort = 5744;
		public const string RemotedName = "Watchdoc";

		/// <summary>
		/// A null or empty details returns the prefix alone; otherwise "x" becomes "&lt;prefix&gt;
		/// (x)".
		/// </summary>
		public static string MakeHttpUserAgent(string details = default)
		{
			var userAgent = DefaultUserAgentPrefix;
			if (!String.IsNullOrEmpty(details))
			{
				userAgent += " (" + details + ")";
			}

			return userAgent;
		}

		public const String EVENTLOG_LOGNAME = "Application";
		/// <summary>
		/// A static field rather than a const because it is read from the OEM service display name
		/// when the class is first used.
		/// </summary>
		public static string EVENTLOG_SOURCENAME = Oem.Watchdoc.Service.DisplayName;

		public static string ConfigPath;

		/// <summary>
		/// Each queue is handled in its own try, so a failure on one printer is printed and the
		/// loop goes on to the next queue. A queue without a prn-shadow tag reads as an empty
		/// string, fails the suffix test and is skipped.
		/// </summary>
		public static void UninstallRemovePrinters()
		{
			Console.WriteLine("Loading spooler subsystem");
			var sp = new Win32Spool(ConfigNode.Root, true);

			// Look for Watchdoc Queues
			var queues = Config.SelectNodes("queues/queue");

			foreach (XmlNode node in queues)
			{
				String shadowName = node.GetTag("prn-shadow", String.Empty);

				try
				{
					// Only names ending in " Shadow", in any letter case, are deleted, so printers
					// not named that way are left alone.
					if (shadowName.EndsWith(" Shadow", StringComparison.OrdinalIgnoreCase))
					{
						Console.WriteLine(" > Deleting printer " + shadowName);
						// The device is deleted before the node is edited; if DeleteDevice throws,
						// the node keeps its attributes and its prn-shadow child.
						sp.DeleteDevice(shadowName);
						((XmlElement)node).SetAttribute("deleted", "true");
						((XmlElement)node).SetAttribute("enabled", "false");
						((XmlElement)node).SetAttribute("paused", "true");
						// Removing prn-shadow after marking the node means that node will not
						// match the suffix test on a later pass.
						node.RemoveChild(node.SelectSingleNode("prn-shadow"));
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("ERROR: " + e.Message);
				}
			}
		}

		/// <summary>
		/// xpath is a prefix that is joined directly to each key, so it must end with a slash, as
		/// in "stats/stats-config/statssql/". Returns false if the connection, the name check or
		/// the DROP fails, and true only after the drop succeeds.
		/// </summary>
		public static bool UninstallDropDB(string xpath)
		{
			// find config
			String dbmType = Config.GetString(xpath + "dbmtype", "MSSQL");
			String host = Config.GetString(xpath + "server", "localhost");
			int port = Config.GetInt(xpath + "port", 0);
			String login = Config.GetString(xpath + "login");
			String password = Config.GetString(xpath + "password");
			String options = Config.GetString(xpath + "options");
			String datebase = Config.GetString(xpath + "database");
			String path = Config.GetString(xpath + "path");
			bool sspi = Config.GetBoolean(xpath + "sspi", false);

			// connect
			Console.WriteLine(" > Connecting to [" + dbmType + "] " + (sspi ? "" : login + "@") + host);
			var sql = new SqlProxy(SqlServerType.FromKeyword(dbmType), host, port, path, null, login, password, options, sspi, 0, 0);


			try
			{
				// The connection is opened only to prove the server is reachable and to print its
				// version; it is disposed before the drop runs.
				using (var cnx = sql.Connect(true))
				{
					Console.WriteLine(" > Connected to " + SqlHelper.GetServerVersion(cnx));
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(" > Failed!");
				Console.WriteLine(SqlHelper.GetErrorMessage(e, sql));
				return false;
			}

			// The name is joined into raw SQL, so it must start with a letter or underscore and
			// contain only letters, digits and _ @ $ #. For example, "stats_db" passes, while
			// "my-db" or an empty name is refused before any query is built.
			if (String.IsNullOrEmpty(datebase) || !Regex.IsMatch(datebase, @"^[A-Za-z_][A-Za-z0-9_@$#]*$"))
			{
				Console.WriteLine(" > Failed!");
				Console.WriteLine("Invalid database name");
				return false;
			}

			var query = sql.CreateRawQuery("DROP DATABASE " + datebase);

			Console.WriteLine(" > " + query.ToString());

			try
			{
				sql.ExecuteNonQuery(query);
			}
			catch (Exception e)
			{
				Console.WriteLine(" > Failed!");
				Console.WriteLine(SqlHelper.GetErrorMessage(e, sql));
				return false;
			}

			Console.WriteLine(" > " + datebase + " deleted");

			return true;
		}

		// in case of stats or PMV databases, real removal
		public static void UninstallRemoveDataBase()
		{
			Console.WriteLine("Deleting databases:");

			// The two drops are independent: the boolean result is not checked, so a failed stats
			// drop still lets the PMV drop run.
			if (Config.GetBoolean("stats/stats-enabled", false))
			{
				Console.WriteLine("Deleting Stats DB...");
				UninstallDropDB("stats/stats-config/statssql/");
			}


			if (Config.GetBoolean("pmv/pmv-enabled", false))
			{
				Console.WriteLine("Deleting VP DB...");
				UninstallDropDB("pmv/pmv-config/pmvsql/");
			}
		}
	}

}
