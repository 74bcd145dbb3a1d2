/*
 * Runs the service's startup configuration steps for the shared WatchdocContext and handles
 * spooler crash notices and the NetPOD server. ConfigurePerfCounters builds the statistics set
 * that ConfigureDataLogger then registers, so it must run first. Spool parsers, the language pack
 * and the cluster manager log fatal errors and rethrow other failures, so startup stops. A failed
 * license check falls back to a substitute license instead. NetPOD start failures are logged and
 * not rethrown. Crash notices only set flags, and the restart itself happens at the next periodic
 * check.
 */
using System;
using System.Diagnostics;
using Renvolia.Configuration;
using Renvolia.Globalization;
using Renvolia.Globalization.Wml;
using Renvolia.Injection;
using Renvolia.Monitoring;
using Renvolia.Networking;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System.Xml;
	using Renvolia.Data;
	using Renvolia.Diagnostics;
	using Renvolia.Monitoring.PdfConverter;
	using Renvolia.Monitoring.Reporting;
	using Renvolia.Printing.Ipp;
	using Renvolia.Security;
	using Renvolia.Text;
	using Renvolia.Tools.Serialization;
	using Renvolia.Watchdoc.Authentication;
	using Renvolia.Watchdoc.Events;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Logging;
	using Renvolia.Watchdoc.NetPod;
	using Renvolia.Watchdoc.PDL;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Monitoring.ExpertSystem;
	using Microsoft.Win32;
	using Renvolia.Web;
	using Renvolia.Collections.Caching;
	using Renvolia.Threading.Timers;
	using System.Collections.Concurrent;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Net;
	using System.Runtime.CompilerServices;
	using Renvolia.Networking.Snmp;
	using Renvolia.Web.Hosting;
	using Oem = Renvolia.Oem.Watchdoc;
	using Renvolia.ExpertSystem;
	using Renvolia.Serialization;
	using Renvolia.Watchdoc.SpoolMonitor.Distributed;
	using System.Collections.Immutable;
	using System.Reactive.Concurrency;
	using Renvolia.Integration;
	using Renvolia.Licensing;
	using Renvolia.Watchdoc.NetMon;
	using System.Net.Http;
	using Renvolia.Threading;
	using Renvolia.IO.Compression;

	public partial class WatchdocContext : IWatchdocContext
	{

		/// <summary>
		/// Restarts nothing here; it only sets state for the periodic check to act on. A null
		/// sender means the whole spooler, and a queue sender means just that queue.
		/// </summary>
		public void NotifySpoolerCrash(IPrinterQueue sender = null)
		{
			// Each guard returns quietly, so a crash notice during shutdown, an already-offline
			// spooler or a restart already in progress changes no state.
			if (StatusFlags.Stopping)
				return; //We are stopping anyhow
			if (!StatusFlags.SpoolerIsOnline)
				return; //Nothing to do, it is already offline
			if (StatusFlags.SpoolerIsRestarting)
				return; //We are already restarting the spooler , why on earth a queue send a "crash" signal ???
			if (HardwareInfo.ComputerShutdownStarted)
				return; //Stop complaining about spooling crashed because PC is shutting down

			// With a sender, the spooler stays marked online and only that queue is flagged.
			if (sender != null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning(string.Format(
						"Spooler crash notification received from {0} ! Will be restarted at the next periodic check",
						sender));
				}
				// Only a concrete PrinterQueue carries the restart flag, so any other
				// IPrinterQueue implementation is logged but left unflagged.
				var pq = sender as PrinterQueue;
				if (pq != null)
					pq.ShouldBeRestarted = true;
			}
			else
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Spooler crash notification received! Will restart ALL the queues at the next periodic check");
				}
				// After this, later calls return at the SpoolerIsOnline guard until something sets
				// the flag back to true.
				StatusFlags.SpoolerIsOnline = false;
			}
		}

		private void ConfigurePerfCounters()
		{
			// Every value is filed under "SERVER.LOCAL". Memory and uptime start from the current
			// working set and service uptime ticks, and the counters start at zero.
			MonitoredStatistics perfCounters = new MonitoredStatistics
								{
									StatsServerMemory =
										new MonitoredValue("SERVER.LOCAL", "MEMORY", MonitoredType.Level,
															Environment.WorkingSet, true),
									StatsServerUptime =
										new MonitoredValue("SERVER.LOCAL", "UPTIME", MonitoredType.Duration,
															ServiceUptime.Ticks),
									StatsServerSQLQueries =
										new MonitoredValue("SERVER.LOCAL", "SQLQUERIES", MonitoredType.Counter, 0, true),
									StatsDocsSpooled =
										new MonitoredValue("SERVER.LOCAL", "DOCSSPOOLED", MonitoredType.Counter, 0, true),
									StatsDocsPrinted =
										new MonitoredValue("SERVER.LOCAL", "DOCSPRINTED", MonitoredType.Counter, 0, true),
									StatsDocsDeleted =
										new MonitoredValue("SERVER.LOCAL", "DOCSDELETED", MonitoredType.Counter, 0, true),
									StatsPagesSpooled =
										new MonitoredValue("SERVER.LOCAL", "PAGESSPOOLED", MonitoredType.Counter, 0, true),
									StatsPagesPrinted =
										new MonitoredValue("SERVER.LOCAL", "PAGESPRINTED", MonitoredType.Counter, 0, true),
									StatsPagesDeleted =
										new MonitoredValue("SERVER.LOCAL", "PAGESDELETED", MonitoredType.Counter, 0, true),
									StatsSpoolDiskFree =
										new MonitoredValue("SERVER.LOCAL", "SPOOLDISKFREE", MonitoredType.Level),
									StatsStations =
										new MonitoredValue("SERVER.LOCAL", "STATIONS", MonitoredType.Level, 0, true),
									StatsFreeMemory = new MonitoredValue("SERVER.LOCAL", "FREEMEMORY", MonitoredType.Level),
									StatsLoadAverage =
										new MonitoredValue("SERVER.LOCAL", "LOADAVERAGE", MonitoredType.AverageLevel),
									StatsWatchdocLoadAverage =
										new MonitoredValue("SERVER.LOCAL", "WDLOADAVERAGE", MonitoredType.AverageLevel),
									StatsSpoolerLoadAverage =
										new MonitoredValue("SERVER.LOCAL", "SPLLOADAVERAGE", MonitoredType.AverageLevel),
									StatsSqlLoadAverage =
										new MonitoredValue("SERVER.LOCAL", "SQLLOADAVERAGE", MonitoredType.AverageLevel),
									StatsLdapLoadAverage =
										new MonitoredValue("SERVER.LOCAL", "LDAPLOADAVERAGE", MonitoredType.AverageLevel),
									StatsQueuedJobs =
										new MonitoredValue("SERVER.LOCAL", "QUEUEDJOBS", MonitoredType.Level, 0, true),
									StatsPrintApiCalls =
										new MonitoredValue("SERVER.LOCAL", "PRINTAPICALLS", MonitoredType.Counter, 0, true),
									StatsPrintApiSizeIn =
										new MonitoredValue("SERVER.LOCAL", "PRINTAPISIZEIN", MonitoredType.Counter, 0, true),
									StatsPrintApiSizeOut =
										new MonitoredValue("SERVER.LOCAL", "PRINTAPISIZEOUT", MonitoredType.Counter, 0, true),
									StatsPrintApiDistinctUsers =
										new MonitoredValue("SERVER.LOCAL", "PRINTAPIDISTINCTUSERS",
															MonitoredType.AverageLevel),
									StatsPrintApiDistinctDevices =
										new MonitoredValue("SERVER.LOCAL", "PRINTAPIDISTINCTDEVICES",
															MonitoredType.AverageLevel),
									StatsPrintApiOutdatedClients =
										new MonitoredValue("SERVER.LOCAL", "PRINTAPIOUTDATEDCLIENTS",
															MonitoredType.AverageLevel),
									StatsWesAuth = new MonitoredValue("SERVER.LOCAL", "WESAUTH", MonitoredType.Counter, 0, true)
								};

			// Published only once the whole set is built; ConfigureDataLogger reads this property
			// to register each value.
			PerfCounters = perfCounters;

		}

		private void ConfigureDataLogger()
		{
			//set the full application name, which will be sent to the SQLServer
			SqlHelper.ApplicationName = Oem.Name + " (" + ServerName + ")";
			Sioux.Info("Creating Datalogging Subsystem...");
			// Clearing before registering lets this run again with the current PerfCounters set
			// instead of stacking on earlier registrations.
			var dl = DataLogger;
			dl.Clear();
			// Requires ConfigurePerfCounters to have run first, since every StatsXxx member below
			// is read from this object.
			MonitoredStatistics perfCounters = this.PerfCounters;
			dl.RegisterValue(perfCounters.StatsServerMemory);
			dl.RegisterValue(perfCounters.StatsServerUptime);
			dl.RegisterValue(perfCounters.StatsServerSQLQueries);
			dl.RegisterValue(perfCounters.StatsDocsSpooled);
			dl.RegisterValue(perfCounters.StatsDocsPrinted);
			dl.RegisterValue(perfCounters.StatsDocsDeleted);
			dl.RegisterValue(perfCounters.StatsPagesSpooled);
			dl.RegisterValue(perfCounters.StatsPagesPrinted);
			dl.RegisterValue(perfCounters.StatsPagesDeleted);
			dl.RegisterValue(perfCounters.StatsSpoolDiskFree);
			dl.RegisterValue(perfCounters.StatsStations);
			dl.RegisterValue(perfCounters.StatsFreeMemory);
			dl.RegisterValue(perfCounters.StatsLoadAverage);
			dl.RegisterValue(perfCounters.StatsWatchdocLoadAverage);
			dl.RegisterValue(perfCounters.StatsSpoolerLoadAverage);
			dl.RegisterValue(perfCounters.StatsSqlLoadAverage);
			dl.RegisterValue(perfCounters.StatsLdapLoadAverage);
			dl.RegisterValue(perfCounters.StatsQueuedJobs);
			dl.RegisterValue(perfCounters.StatsPrintApiCalls);
			dl.RegisterValue(perfCounters.StatsPrintApiSizeIn);
			dl.RegisterValue(perfCounters.StatsPrintApiSizeOut);
			dl.RegisterValue(perfCounters.StatsPrintApiDistinctUsers);
			dl.RegisterValue(perfCounters.StatsPrintApiDistinctDevices);
			dl.RegisterValue(perfCounters.StatsPrintApiOutdatedClients);
			dl.RegisterValue(perfCounters.StatsWesAuth);
		}

		private void ConfigureSpoolParsers()
		{
			Sioux.Info("Loading Spool Parsers...");
			try
			{
				// Fatal errors are rethrown without a notification. Any other failure sends a
				// service-start error event and is still rethrown, so startup stops either way.
				LanguageFactory.LoadDefaultParsers();
				Sioux.Verbose("Spool Parsers loaded.");
			}
			catch (Exception ex)
			{
				if (Tools.ExceptionExtensions.IsFatalError(ex))
					throw;

				Notifications.SendServiceStartedErrorEvent(ex, "Failed to start Langage Parser Plugins", null);
				throw;
			}
		}

		private void ConfigureLicense()
		{
			WatchdocLicense license = null;
			try
			{
				// A throwing license lookup is logged as fatal but does not end startup; the
				// fallback below supplies a license.
				license = GetCurrentLicense();
			}
			catch (Exception ex)
			{
				Sioux.Fatal(Renvolia.Globalization.Wml.WmlMessages.CurrentApplication.GetLanguagePack((string)null, false).GetMessage("whiteboard/licence/invalid"), ex);
				try
				{
					// A failure to send the notification is swallowed so it cannot hide the
					// license error already logged.
					Notifications.SendServiceStartedErrorEvent(ex, "Failed while checking the server license", ex.Message);
				}
				catch
				{
					// ignored
				}
			}

			// After this step license is never null, so the IsValid and FriendlyText reads below
			// need no null check.
			if (license == null)
				license = GetLicense("null", null);

			License = license;
			// Replaces the registered WatchdocLicense so code that resolves it from the provider
			// gets this same instance.
			Provider.Replace<WatchdocLicense>(license);
			if (!license.IsValid)
			{
				Sioux.Error(license.FriendlyText);
				// An expired license is logged as an error and also written to the event log; an
				// invalid but unexpired license only logs its FriendlyText.
				if (license.IsExpired)
				{
					string txt =
						"The server license has expired! All printer queues will be disabled. " + license.FriendlyText;
					Sioux.Warning(txt);
					Sioux.EventLog(txt, EventLogEntryType.Error);
				}
			}
			else
			{
				Sioux.Info(license.FriendlyText);
				// WillExpireSoon decides the warning; the date in the message is formatted with
				// the current language pack.
				if (license.WillExpireSoon)
				{
					string txt = "Warning! The server license will expire in less than 31 days! (" +
								WmlMessages.CurrentApplication.GetLanguagePack().FormatDate(license.ExpirationDate) + ")";
					Sioux.Warning(txt);
					Sioux.EventLog(txt, EventLogEntryType.Warning);
				}
			}
		}

		private void ConfigureWml()
		{
			Sioux.Verbose("Loading language pack " + DefaultCultureCode + " ...");
			try
			{
				// Same pattern as the other configure steps: fatal errors rethrow as is, and other
				// failures are logged and rethrown so the service does not run without its
				// language pack.
				WmlInit();
			}
			catch (Exception ex)
			{
				if (Tools.ExceptionExtensions.IsFatalError(ex))
					throw;

				Sioux.Fatal("Failed to load the service language pack! Please check the ./data/language_*.xml files!", ex);
				throw;
			}
		}

		private void ConfigureCluster()
		{
			Sioux.Info("Starting Cluster Manager...");
			try
			{
				// A failure here is logged and rethrown, so startup stops without a cluster
				// manager.
				ClusterManager.Init();
				Sioux.Verbose("Cluster Manager started.");
			}
			catch (Exception ex)
			{
				if (Tools.ExceptionExtensions.IsFatalError(ex))
					throw;

				Sioux.Fatal("Failed to initialize the Cluster Manager!", ex);
				throw;
			}
		}

		private void ConfigureDnsHelper()
		{
			// Setup DNS Cache
			var nodeDns = GetConfigNode("dns", true);
			// Negative lifetimes are clamped to zero. For example, a ttl-success of minus 5
			// seconds becomes TimeSpan.Zero, and a missing attribute uses the DnsCache default.
			var success = nodeDns.GetDuration("@ttl-success", DnsCache.DefaultSuccessLifetime);
			if (success < TimeSpan.Zero) success = TimeSpan.Zero;
			var failure = nodeDns.GetDuration("@ttl-failed", DnsCache.DefaultFailureLifetime);
			if (failure < TimeSpan.Zero) failure = TimeSpan.Zero;
			// Entries from the "host" child nodes feed a DnsHostDictionary that is paired with a
			// DnsResolver, and lookups are cached with the clamped success and failure lifetimes.
			var dns = new DnsHelper(
				new HostDictionaryDnsResolver(
					new DnsHostDictionary(nodeDns.SelectNodes("host")),
					new DnsResolver(true)
				),
				new DnsCache(success, failure)
			);
			Dns = dns;
			// The same instance goes into both the context property and the static
			// DnsHelper.Instance.
			DnsHelper.Instance = dns;
		}

		/// <summary>
		/// Starts the Spool Server according to NetPOD.Xml config
		/// </summary>
		public void StartNetPodServerIfPossible()
		{
			// Stopping first makes this usable as a restart, and it ensures a disabled
			// configuration leaves no server running.
			StopNetPodServer();

			// Is the NetPod server enabled ?
			if (!ConfigNetPod.GetBoolean("podserver-enabled", true))
			{
				// A disabled server is an informational case, not an error; PodServer stays null.
				if (Sioux.IsInfo)
				{
					Sioux.Info("NetPOD Server will not be started because it is disabled in the configuration.");
				}
				return;
			}

			// Port to listen on.
			int podServerPort = ConfigNetPod.GetInt("podserver-port", 5743);
			// The port defaults to 5743 when "podserver-port" is missing.
			Sioux.Info(string.Format("Starting POD Server on port {0} ...", podServerPort));

			try
			{
				// PodServer is assigned only after Start succeeds, so a failed start leaves it
				// null. That failure is logged but not rethrown, and startup continues.
				var podServer = new PodServer(this, podServerPort);
				podServer.Start();
				PodServer = podServer;
				Sioux.Verbose("POD Server started.");
			}
			catch (Exception ex)
			{
				if (Tools.ExceptionExtensions.IsFatalError(ex))
					throw;

				Sioux.Fatal(WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("whiteboard/alert/podservercrash"), ex);
			}
		}

		/// <summary>
		/// Stop NetPod Server
		/// </summary>
		public void StopNetPodServer()
		{
			// The field is copied and cleared before Stop, so even a failed Stop leaves PodServer
			// null, and a second call does nothing.
			var podServer = PodServer;
			if (podServer != null)
			{
				Sioux.Debug("Stopping NetPOD Server...");
				PodServer = null;
				try
				{
					podServer.Stop();
					Sioux.Verbose("NetPOD Server has been stopped.");
				}
				catch (Exception ex)
				{
					if (Tools.ExceptionExtensions.IsFatalError(ex))
						throw;

					// Non-fatal stop failures are only logged, so StartNetPodServerIfPossible can
					// go on to start a new server.
					Sioux.Warning("NetPOD Server failed to stop: " + ex.Message);
				}
			}
		}

		private string GenerateDspCertificatePasswordLegacy()
		{
			// The result is the machine name, then '!', then Oem.Name, then '#'. For example, a
			// machine named PRN01 with an Oem.Name of X gives "PRN01!X#".
			return Environment.MachineName + '!' + Oem.Name + '#';
		}

	}
}
