/*
 * Runs a per-minute health check of the print server service and then re-arms itself for the next
 * minute. On each tick it compares high-resolution timer time with wall-clock time to catch drift
 * or a late wake-up. It publishes memory, load and print API counters, logs a status line every
 * five minutes, and warns when CPU load crosses thresholds that depend on the CPU count. It then
 * pings the Windows spooler, the statistics, JSON and quota databases, using StatusFlags so that
 * only an online/offline transition gives a fatal or recovery message. The needMsg/needError flags
 * gathered along the way decide notifications and the shared DurationOffline counter, and a
 * spooler restart may be queued on the thread pool. The finally block schedules the next alarm
 * from the previously scheduled date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Data;
using Renvolia.Data.JsonDb;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Logging;
using Renvolia.IO.Compression;
using Renvolia.Payment.Pmv;
using Renvolia.Security;
using Renvolia.Serialization;
using Renvolia.Spooling;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.Events;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Scheduling;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
using Renvolia.Watchdoc.SpoolMonitor.Distributed;
using Renvolia.Watchdoc.Statistics;
using Microsoft.Win32;
using NodaTime;
using Channel = System.Threading.Channels.Channel;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	using Renvolia.Networking.Snmp;
	using Renvolia.Printing.Ipp;
	using Renvolia.Serialization.Json;
	using Renvolia.Spooling.CoreTypes;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Quotas;
	using Renvolia.Web;

	public partial class WatchdocContext : IWatchdocContext
	{

		/// <summary>Event raised every minute that check that everything is going fine</summary>
		private void OnEveryMinuteEventHandler(object sender, AlarmEventArgs e)
		{
			// This return happens before the try/finally, so a tick skipped while the service is
			// not online does not schedule a following alarm from this call.
			if (!StatusFlags.Online)
			{ // the service is still initializing?
				if (Sioux.IsProfile) Sioux.Profile("Skipping status report because service is not online");
				return;
			}
			// Captured before the try so the finally block can read its Param, the date this alarm
			// was scheduled for.
			Alarm alarm = e.Alarm;
			try
			{
				DateTime now = DateTime.Now;

				long now_qpc = HiPerfTimer.Ticks;
				// The counter stays zero until one tick has completed, so the first run only
				// records baselines for the next comparison.
				if (m_qpcDriftCounter > 0)
				{
					TimeSpan qpc_delta = HiPerfTimer.GetDuration(now_qpc - m_qpcDriftCounter);
					TimeSpan now_delta = now - m_clockDriftCounter;
					if (Sioux.IsProfile) Sioux.Profile($"Clock check: QPC delta = {qpc_delta.TotalSeconds:N3} sec, Clock delta = {now_delta.TotalSeconds:N3} sec");
					// Drift is reported when the ratio leaves 0.8 to 1.25. Example: the clock
					// advanced 60 s but QPC only 45 s, and 45 < 48 gives the "only" warning; QPC
					// at 76 s > 75 gives the "more than" warning.
					if (qpc_delta.TotalSeconds < now_delta.TotalSeconds * 0.8)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Possible clock drift detected: our clock has advanced {now_delta.TotalSeconds:N1} seconds, but the CPU seems to have run for only {qpc_delta.TotalSeconds:N1} seconds.");
					}
					else if (qpc_delta.TotalSeconds > now_delta.TotalSeconds * 1.25)
					{
						if (Sioux.IsWarning) Sioux.Warning($"Possible clock drift detected: our clock has advanced {now_delta.TotalSeconds:N1} seconds, but the CPU seems to have run for more than {qpc_delta.TotalSeconds:N1} seconds.");
					}
					// Fires for seconds 11 through 54. Example: a tick at second 30 reports 30
					// seconds late, while second 58 does not because the alarm may run slightly
					// early.
					if (now.Second > 10 && now.Second < (60-5)) // We should have been woken up between 0-10 or 55-60
					{
						if (Sioux.IsWarning) Sioux.Warning($"Possible slowdown detected: the timer is {now.Second:N1} seconds late. Either the cpu is oversubscribed, or all the threads in the ThreadPool were blocked for too long.");
					}
				}
				// Baselines are refreshed on every tick, so each comparison covers only the
				// interval since the previous tick.
				m_qpcDriftCounter = now_qpc;
				m_clockDriftCounter = now;

				// save config to the file if it has been changed
				Renvolia.Configuration.Config.SaveIfPending();

				// The zombie check and the stat cache refresh run on worker threads, so this
				// handler does not wait for them.
				ThreadMaster.UnsafeQueueUserWorkItem(PeriodicCheckSchedulerForZombies, null, nameof(PeriodicCheckSchedulerForZombies));

				ThreadMaster.UnsafeQueueUserWorkItem(PeriodicStatCollectorRefreshCache, null, nameof(PeriodicStatCollectorRefreshCache));

				// A failure while collecting metrics only logs a warning here, so the spooler and
				// database checks below still run.
				try
				{
					long totalMemory = HardwareInfo.GetTotalMemory();
					long availableMemory = HardwareInfo.GetAvailableMemory();
					long memoryUsage = Environment.WorkingSet;
					float cpuLoadPercent = SystemLoadManager.AverageCpuLoad;
					float watchdocLoadPercent = SystemLoadManager.Average1hWatchdocLoad;
					float spoolerLoadPercent = SystemLoadManager.Average1hSpoolerLoad;
					float sqlLoadPercent = SystemLoadManager.Average1hSqlLoad;
					float ldapLoadPercent = SystemLoadManager.Average1hLdapLoad;
					long sqlRequests = SqlProxy.GlobalRequestsCount;

#pragma warning disable 612 // type or member is obsolete
					// A null PrintSystem reports 0 bytes of free spool disk.
					long diskFree = PrintSystem?.SpoolerDiskFree ?? 0L;
#pragma warning restore 612 // type or member is obsolete

					int queuedJobsCount = this.Jobs.Count;

					var pmapi = MvcPerformanceManager.PrintApiPerformances();

					var counters = PerfCounters;

					// update global counters

					counters.StatsServerMemory?.Set(memoryUsage);
					counters.StatsServerUptime?.Set(this.ServiceUptime);
					counters.StatsServerSQLQueries?.Set(sqlRequests);
					counters.StatsSpoolDiskFree?.Set(diskFree);
					counters.StatsFreeMemory?.Set(availableMemory);
					counters.StatsStations?.Set(StationCount);
					// Load values are percentages scaled by 100 and rounded to keep two decimals
					// in an integer counter, e.g. 12.34% becomes 1234.
					counters.StatsLoadAverage?.Inc((long)Math.Round(cpuLoadPercent * 100));
					counters.StatsWatchdocLoadAverage?.Inc((long)Math.Round(watchdocLoadPercent * 100));
					counters.StatsSpoolerLoadAverage?.Inc((long)Math.Round(spoolerLoadPercent * 100));
					counters.StatsSqlLoadAverage?.Inc((long)Math.Round(sqlLoadPercent * 100));
					counters.StatsLdapLoadAverage?.Inc((long)Math.Round(ldapLoadPercent * 100));
					counters.StatsQueuedJobs?.Set(queuedJobsCount);

					// update print api counter
					counters.StatsPrintApiCalls?.Set(pmapi.Calls);
					counters.StatsPrintApiSizeIn?.Set(pmapi.SizeIn);
					counters.StatsPrintApiSizeOut?.Set(pmapi.SizeOut);
					counters.StatsPrintApiDistinctUsers?.Set(pmapi.DistinctUsers);
					counters.StatsPrintApiDistinctDevices?.Set(pmapi.DistinctDevices);
					counters.StatsPrintApiOutdatedClients?.Set(pmapi.OutdatedClients);

					// every 5 min
					if (Sioux.IsInfo && now.Minute != 0 && now.Minute % 5 == 0)
					{
						var sb = new StringBuilder(512);
						sb.Append("Server status: used_mem=")
							.Append(FormatStatusSize(memoryUsage))
							.Append(" (")
							.Append(FormatStatusSize(GC.GetTotalMemory(false)))
							.Append(')');
						sb.Append(", free_mem=")
							.Append(FormatStatusSize(availableMemory))
							.Append(" (")
							.Append(totalMemory == 0 ? "0%" : FormatStatusPercentBar(100f * availableMemory / totalMemory, true))
							.Append(')');
#pragma warning disable 612 // type or member is obsolete
						sb.Append(", free_disk=").Append(FormatStatusSize(diskFree));
#pragma warning restore 612 // type or member is obsolete
						sb.Append(", " + Oem.Watchdoc.Name.ToLowerInvariant() + "_load=").Append(FormatStatusPercentBar(watchdocLoadPercent, true)).Append(" avg (cur=").Append(FormatStatusPercent(SystemLoadManager.CurrentWatchdocLoad)).Append(')');
						// The approximate core count scales the hourly average by the CPU count,
						// e.g. 50% on 8 CPUs gives 50 × 0.01 × 8 = 4.0 core.
						sb.Append(", cpu_load=").Append(FormatStatusPercentBar(SystemLoadManager.Average1hCpuLoad, true)).Append(" avg (~").Append((SystemLoadManager.Average1hCpuLoad * 0.01f * HardwareInfo.GetCpuCount()).ToString("F1", CultureInfo.InvariantCulture)).Append(" core, cur=").Append(FormatStatusPercent(SystemLoadManager.CurrentCpuLoad)).Append(')');
						sb.Append(", kernel=").Append(FormatStatusPercent(SystemLoadManager.Average1hSystemLoad)).Append(" avg");
						sb.Append(", spooler=").Append(FormatStatusPercentBar(spoolerLoadPercent, true)).Append(" avg");
						sb.Append(", sql=").Append(FormatStatusPercent(sqlLoadPercent)).Append(" avg");
						sb.Append(", ldap=").Append(FormatStatusPercent(ldapLoadPercent)).Append(" avg");
						sb.Append(", pid=").Append(AWDSpoolMonitor.ServerPID);
						sb.Append(", uptime=").Append(ServiceUptime.FormatDuration());

						Sioux.Info(sb.ToString());
					}

					// Analyse the load average, and warn if it is above a threshold that depends on the number of CPUs.
					// This code must be run every minutes so that it does not drift (because it reset the counters).
					int cpuCount = HardwareInfo.GetCpuCount();
					// 95 / cpuCount is integer division before conversion to float, so 4 CPUs give
					// 23 rather than 23.75.
					float alertThreshold = cpuCount == 2 ? 45 : (cpuCount == 1 ? 75 : 95 / cpuCount); // 1cpu=75%, 2cpu=45%, 3cpu=31%, 4cpu=23%, 5cpu=19%, 6cpu=15%, 7cpu=13%, etc...
					float panicThreshold = cpuCount == 2 ? 80 : (cpuCount == 1 ? 95 : 55); // 1cpu=95%, 2cpu=80%, 3+cpu=55%

					if (cpuLoadPercent >= alertThreshold)
					{
						var proc = SystemLoadManager.CurrentBigBad;
						string top = proc != null ? proc.Name + " (PID " + proc.Id + ") at " + Tools.KTL.Round2Dec(proc.CpuLoad, 2) + '%' : "(unknown)";
						// With no known top process the text reads "(unknown)" and cores is 0; a
						// process at 25% on 8 CPUs gives 2.0 cores.
						float cores = proc == null ? 0 : (proc.CpuLoad)* 0.01f * cpuCount;

						// The alert is blamed on this service when the top process has the current
						// process id.
						bool isFromUs = proc != null && proc.Id == System.Diagnostics.Process.GetCurrentProcess().Id;
						bool isExtreme = cpuLoadPercent >= panicThreshold;
						string message = "cpu_load=" + Tools.KTL.Round2Dec(cpuLoadPercent, 2) + "% (cur=" + Tools.KTL.Round2Dec(SystemLoadManager.CurrentCpuLoad, 2)
							+ "%, 1h=" + Tools.KTL.Round2Dec(SystemLoadManager.Average1hCpuLoad, 2) + "%), "
							+ Oem.Watchdoc.Name.ToLowerInvariant() + "_load=" + Tools.KTL.Round2Dec(SystemLoadManager.AverageWatchdocLoad, 2) + "%"
							+ " (cur=" + Tools.KTL.Round2Dec(SystemLoadManager.CurrentWatchdocLoad, 2)
							+ "%, 1h=" + Tools.KTL.Round2Dec(SystemLoadManager.Average1hWatchdocLoad, 2) + "%), free_mem="
							+ Tools.KTL.FormatSize(availableMemory);
						if (isFromUs)
						{
							 message = $"{Oem.Watchdoc.Name} service is using too much CPU (~{cores.ToString("F1", CultureInfo.InvariantCulture)}/{Environment.ProcessorCount} core): {message}, used_mem={Tools.KTL.FormatSize(memoryUsage)}, uptime={ServiceUptime.FormatDuration()}";
						}
						else if (proc != null && proc.CpuLoad >= 0.5f * cpuLoadPercent)
						{
							message = $"The process '{proc.Name}' is using a lot of CPU (~{cores.ToString("F1", CultureInfo.InvariantCulture)}/{Environment.ProcessorCount} core): {message}, top_process={top}";
						}
						else
						{
							message = $"One or more processes are using a lot of CPU (~{(cpuLoadPercent*0.01f*cpuCount).ToString("F1", CultureInfo.InvariantCulture)}/{Environment.ProcessorCount} core): {message}, top_process={top}";
						}

						if (isExtreme)
						{
							message = "Extreme CPU freeze detected!! " + message;
						}
						else
						{
							message = "CPU freeze detected!! " + message;
						}

						// Only extreme loads reach the Windows event log; when the service itself
						// is the cause, an error is logged and DoNightlyReport(true) runs between
						// separator lines.
						if (isExtreme)
						{
							if (isFromUs)
							{
								Sioux.Info("--------------------------------------------");
								Sioux.Error(message);
								DoNightlyReport(true);
								Sioux.Info("--------------------------------------------");
							}
							else
							{
								Sioux.Warning(message);
							}
							Sioux.EventLog(message, EventLogEntryType.Warning);
						}
						else
						{
							if (isFromUs)
							{
								Sioux.Error(message);
							}
							else
							{
								Sioux.Warning(message);
							}
						}
					}

					// Reset the average load counters.
					SystemLoadManager.ResetAverage();
					// Unlike the status line, this also matches minute 0, so the five-minute
					// average is reset on every multiple of five.
					if (now.Minute % 5 == 0)
					{ // Every 5min, reset the 5min average. This ensures the persistent value (5 minutes) and the UI value are comparable (although not the ones in RAM).
						SystemLoadManager.ResetFiveMinuteAverage();
					}
				}
				catch (Exception error)
				{
					// Fatal errors are rethrown and also pass through the outer catch, so they
					// propagate only after the finally block has rescheduled.
					if (error.IsFatalError()) throw;
					Sioux.Warning("Periodic performance counters update failed: " + error.Message);
				}

				// needMsg marks any status change, needError a component that went down on this
				// tick; a null sickQueues with a restart requested means all queues are restarted.
				bool needMsg = false;
				bool needError = false;
				bool needSpoolerRestart = false;
				List<PrinterQueue> sickQueues = null;

				// check the Windows print Spooler
				if (!(PrintSystem?.Ping() ?? false))
				{
					// A null PrintSystem counts as a failed ping, so the spooler is treated as
					// down.
					if (StatusFlags.SpoolerIsOnline)
					{
						Sioux.Fatal("### Failed to contact the Windows Spooler Service !");
						// The chained assignment sets both needError and needMsg to true.
						needMsg |= needError = true;
					}
					else
					{
						// Only the first failed tick is fatal and raises an error notification;
						// later ones just log an error.
						Sioux.Error("### The Windows Spooler Service is still not reachable!");
					}
					StatusFlags.SpoolerIsOnline = false;
				}
				else
				{
					// When the spooler comes back, sickQueues stays null, so the whole spooling
					// subsystem is restarted.
					if (!StatusFlags.SpoolerIsOnline)
					{
						Sioux.Info("### The Windows Spooler Service is back online!");
						needSpoolerRestart = true;
						StatusFlags.SpoolerIsRestarting = true;
						needMsg = true;
					}
					else if (!StatusFlags.SpoolerRebootRequested)
					{
						// look for enabled printer queues that need to be restarted
						var queues = EnumPrinterQueues<PrinterQueue>(false);
						foreach (PrinterQueue queue in queues)
						{
							// Disabled queues are ignored even when they report that they should
							// be restarted.
							if (queue.ShouldBeRestarted && queue.IsEnabled)
							{
								if (sickQueues == null)
								{
									sickQueues = new List<PrinterQueue>();
								}

								Sioux.Warning("Queue '" + queue.Id + "' seems to be sick and will be restarted!");
								sickQueues.Add(queue);
								needSpoolerRestart = true;
							}
						}
					}
					StatusFlags.SpoolerIsOnline = true;
				}

				if (Statistics.IsEnabled)
				{
					if (!Statistics.Ping())
					{
						// On the transition to offline the statistics subsystem is shut down once;
						// later ticks only warn.
						if (StatusFlags.StatsIsOnline)
						{
							Sioux.Fatal(Oem.Watchdoc.Name + " was unable to ping the Statistics database! All jobs history, device status and server metrics will be LOST! Please investigate this problem immediately! Details about the error can be found in the preceding event entries, and in the logs.");
							needMsg |= needError = true;
							Statistics.Shutdown();
						}
						else
						{
							string strWarnMsg = String.Format("The Statistics database is still not responding! (downtime {0} minutes)", StatusFlags.DurationOffline);
							Sioux.Warning(strWarnMsg);
							// No need to write to event log every minute, this is really spammy
							if (StatusFlags.DurationOffline == 2 || StatusFlags.DurationOffline % 5 == 0)
							{
								Sioux.EventLog(strWarnMsg, EventLogEntryType.Warning);
							}
						}
						// The application session id changes on every tick where the ping fails.
						Statistics.ChangeApplicationSessionId();
						StatusFlags.StatsIsOnline = false;
					}
					else
					{
						if (!StatusFlags.StatsIsOnline)
						{
							string infoMsg = String.Format("The statistics database server is active again after a downtime of {0} minutes.", StatusFlags.DurationOffline);
							Sioux.Info(infoMsg);
							Sioux.EventLog(infoMsg, EventLogEntryType.Information);

							//reset the sql statements queues and restart statistics
							Statistics.Reboot();
							Sioux.Info("Stats collection has been resumed.");

							needMsg = true;
						}
						StatusFlags.StatsIsOnline = true;
					}

					// check if there is a data replication to process
					if (StatusFlags.StatsIsOnline && Statistics.IsDataReplicationEnabled)
					{
						DateTime nextReplication = Statistics.NextDataReplicationActualDate;
						if (nextReplication <= DateTime.Now)
						{ // it's time to do it!
							if (Statistics.IsDataReplicationRunning)
							{ // ouch?!? previous process still running!
								string strWarnMsg = "Time for a data transfert, but the previous one is still running! If this message persists, please investigate. Either the SQL server is too slow, or the time interval is too short";
								Sioux.Warning(strWarnMsg);
								Sioux.EventLog(strWarnMsg, EventLogEntryType.Warning);
							}
							else
							{
								if (Sioux.IsDebug) Sioux.Debug("It's time for a new data replication!");
								Statistics.DataReplicationStart(false);
							}
						}
					}
				}

				if (JsonDbQueues != null)
				{
					// CheckConnection returns a success flag plus an error text that is put into
					// the messages below.
					var (isOk, error) = JsonDbQueues.CheckConnection();

					if (isOk)
					{
						if (!StatusFlags.JsonDbIsOnline)
						{
							Sioux.Info("### The JSON database is back online!");
							needMsg = true;
						}
						StatusFlags.JsonDbIsOnline = true;
					}
					else
					{
						if (StatusFlags.JsonDbIsOnline)
						{
							Sioux.Error(Oem.Watchdoc.Name + " was unable to reach the JSON database! due to \"" + error + "\" interServer features are down! Please investigate this problem immediately! Details about the error can be found in the preceding event entries, and in the logs.");
							needMsg |= needError = true;
						}
						else
						{
							string strWarnMsg = $"The JSON database is still not responding (\"{error}\")! (downtime {StatusFlags.DurationOffline} minutes)";
							Sioux.Warning(strWarnMsg);
							// No need to write to event log every minute, this is really spammy
							if (StatusFlags.DurationOffline == 2 || StatusFlags.DurationOffline % 5 == 0)
							{
								Sioux.EventLog(strWarnMsg, EventLogEntryType.Warning);
							}
						}

						StatusFlags.JsonDbIsOnline = false;
					}
				}

				if (ClusterManager.ProxyQueueManager != null)
				{
					if (Sioux.IsDebug) Sioux.Debug("Refreshing config for ProxyQueues");
					// The returned value is discarded, so the handler does not wait for the proxy
					// queue reload.
					var _ = ClusterManager.ProxyQueueManager.LoadQueues(CancellationToken.None);
				}


				// check the quotas database
				if (Bank.IsEnabled)
				{
					if (!Bank.Ping())
					{
						if (StatusFlags.BankIsOnline)
						{
							Sioux.Fatal(Oem.Watchdoc.Name + " was unable to ping the Quota database! If quotas are enabled, print jobs may be held on the Print Server! Please investigate this problem immediately! Details about the error can be found in the preceding event entries, and in the logs.");
							// On the transition to offline the quota subsystem is shut down once;
							// it is restarted by Bank.Reboot when the ping succeeds again.
							Bank.Shutdown();
							needMsg |= needError = true;
						}
						else
						{
							string strWarnMsg = String.Format("The Quota database is still not responding! (downtime {0} minutes)", StatusFlags.DurationOffline);
							Sioux.Warning(strWarnMsg);
							// No need to write to event log every minute, this is really spammy
							if (StatusFlags.DurationOffline == 2 || StatusFlags.DurationOffline % 5 == 0)
							{
								Sioux.EventLog(strWarnMsg, EventLogEntryType.Warning);
							}
						}
						StatusFlags.BankIsOnline = false;
					}
					else
					{
						if (!StatusFlags.BankIsOnline)
						{
							string infoMsg = String.Format("The Quota database server is active again after a downtime of {0} minutes.", StatusFlags.DurationOffline);
							Sioux.Info(infoMsg);
							Sioux.EventLog(infoMsg, EventLogEntryType.Information);

							Bank.Reboot();
							Sioux.Info("PMV management has been resumed.");

							needMsg = true;
						}
						StatusFlags.BankIsOnline = true;
					}
				}

				// izly cleanup
				if (Izly != null)
				{
					// Keys are gathered first and removed in a second loop so the collection is
					// not modified while it is being enumerated.
					var todo = new List<string>();
					var nowInstant = this.Clock.GetCurrentInstant();

					foreach (var kv in Izly.IzlyManager)
					{
						// An entry is removed only when it is flagged for disposal and its
						// DisposeNotBefore instant has passed.
						if (kv.Value.ShouldBeDisposed && kv.Value.DisposeNotBefore <= nowInstant)
						{
							todo.Add(kv.Key);
						}
					}
					foreach (var key in todo)
					{
						Izly.IzlyManager.Remove(key);
					}
				}

				// lets do something?
				if (needError)
				{
					Notifications.SendServiceErrorEvent();
					StatusFlags.DurationOffline++;
				}
				else if (needMsg)
				{
					// Only the spooler, statistics and quota flags decide the reset. Example:
					// statistics recover while the quota database is still down, so the counter
					// keeps growing and a notification is sent.
					if (StatusFlags.SpoolerIsOnline && StatusFlags.StatsIsOnline && StatusFlags.BankIsOnline)
					{
						StatusFlags.DurationOffline = 0;
					}
					else
					{
						StatusFlags.DurationOffline++;
						Notifications.SendServiceErrorEvent();
					}
				}

				// if windows spooler is back or if a sick queue has been detected, we should restart the spooling subsystem ...
				if (needSpoolerRestart)
				{
					// A null list means the spooler itself came back, so every queue is restarted.
					if (sickQueues == null) Sioux.Warning("Scheduling restart of ALL queues!");
					else Sioux.Warning($"Scheduling restart of {sickQueues.Count:N0} queues!");
					// Set before queueing so the next tick skips the sick-queue scan; the worker's
					// finally clears it whatever the outcome.
					StatusFlags.SpoolerRebootRequested = true;
					ThreadPool.QueueUserWorkItem((object state) =>
						{
							try
							{
								// The lambda captures sickQueues, so the worker restarts exactly
								// the queues found on this tick.
								Reboot(sickQueues);
							}
							catch (ThreadAbortException)
							{
								// A thread abort is logged and rethrown; any other exception is
								// logged as fatal and swallowed.
								Sioux.Fatal("The " + Oem.Watchdoc.Name + @" service was shut down while reconnecting to the Windows Print Spooler service. Please, try to wait a little longer before stopping the service. It can take up to a minute or two for Watchdoc to reestablish contact after a Print Spooler crash!");
								throw;
							}
							catch (Exception error)
							{
								Sioux.Fatal("Spooler subsystem restart failed!!!", error);
							}
							finally
							{
								StatusFlags.SpoolerRebootRequested = false;
							}
						}
					  );
				}

				if (JobStore != null)
				{
					// Partial jobs older than 15 minutes are removed in the background; the
					// handler does not wait for it.
					JobStore.RemovePartialJobsAsync(Duration.FromMinutes(15), CancellationToken.None).Observed();
				}

				// clean up old user authentication caches
				Authentication.CleanUserStates();
			}
			catch (Exception error)
			{
				// Non-fatal errors are logged, and a failure of the logging itself is swallowed so
				// the finally block still reschedules.
				if (error.IsFatalError()) throw;
				try
				{
					Sioux.Fatal("Periodic per-minute event failed!", error);
				}
				catch
				{
				}
			}
			finally
			{
				// schedule the next event
				DateTime nextAlarmDate = (DateTime)alarm.Param;
				// DateTime.MinValue in Param falls back to the current time; otherwise the next
				// date is built from the scheduled one.
				if (nextAlarmDate == DateTime.MinValue) nextAlarmDate = DateTime.Now;
				nextAlarmDate = nextAlarmDate.AddMinutes(1);
				// Minutes are added until the date is at least 20 s away. Example: scheduled
				// 10:05:00 and finishing at 10:05:50, 10:06:00 is only 10 s away, so the next
				// alarm is 10:07:00.
				while (nextAlarmDate.Subtract(DateTime.Now).TotalSeconds < 20)
				{
					nextAlarmDate = nextAlarmDate.AddMinutes(1);
				}
				// The date is passed again as the alarm parameter, so each tick computes from its
				// scheduled minute rather than its actual run time; with a null Scheduler no
				// further tick is scheduled.
				Scheduler?.AddAlarm(nextAlarmDate, OnEveryMinuteEventHandler, null, null, null, nextAlarmDate);

				HiPerfTimer.SynchronizeSystemClock(false);
			}
		}
	}
}
