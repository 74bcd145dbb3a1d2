/*
 * Runs the service's hourly maintenance pass, and at the midnight run it also writes a nightly
 * report and cleans caches. OnEveryHourEventHandler re-arms itself one hour after its planned
 * time. It logs a memory, load and throughput status line, raises memory and network warnings, and
 * resets hourly counters. It then drives quota resets, pre-authorization cleanup, certificate
 * expiry notifications, license checking and old-session cleanup. DoNightlyReport builds the
 * profiling lines that the midnight run logs. A separate alarm handler resets PUK codes for a
 * directory, retries every five minutes, and in a finally block re-registers its alarm when the
 * alarm carries its parameter record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Renvolia.Authentication;
using Renvolia.Authentication.SQL;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Logging;
using Renvolia.Licensing;
using Renvolia.Networking;
using Renvolia.Payment.Pmv;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Scheduling;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.Statistics;
using NodaTime;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	public partial class WatchdocContext : IWatchdocContext
	{

		#region Profiling...

		/// <summary>Archive les statistiques de performances (une fois par jour)</summary>
		/// <param name="unscheduled">True si la sauvegarde est déclenchée manuellement, ou false si c'est une action planifiée classique (ce dernier écrit aussi le rapport dans le journal d'événements)</param>
		private void DoNightlyReport(bool unscheduled)
		{

			// Collects every report line first, so the same text can go to the info log line by
			// line and, for a scheduled run, into one event log entry.
			var lines = new List<string>();
			var sb = new StringBuilder();
			lines.Add("User directories profiling data:");
			string defDir = this.Directories.DefaultDirectory;
			// Writes one line per directory and flags the default directory with a trailing '*'.
			// The average is total milliseconds divided by request count, rounded to three
			// decimals: 1500 ms over 4 requests gives 375. Zero requests prints 0 instead of
			// dividing.
			foreach (var dir in this.Directories.EnumDirectories())
			{
				sb.Append("- Directory '").Append(dir.Id).Append("'");
				if (dir.Id == defDir) sb.Append('*');
				sb.Append(" [").Append(dir.AuthorityId);
				sb.Append("]: requests=").Append(dir.RequestsCount).Append(" (failed=").Append(dir.FailuresCount).Append(", freezed=").Append(dir.FreezesCount);
				sb.Append("); duration=").Append(dir.TotalDuration).Append(" (average=").Append(dir.RequestsCount == 0 ? 0 : Math.Round(dir.TotalDuration.TotalMilliseconds / dir.RequestsCount, 3, MidpointRounding.AwayFromZero)).Append("ms, max=").Append(Math.Round(dir.MaxDuration.TotalMilliseconds, 3, MidpointRounding.AwayFromZero)).Append("ms");
				sb.Append("); cache=").Append(dir.CacheRatio).Append("% (hit=").Append(dir.CacheHits).Append(", miss=").Append(dir.CacheMiss).Append(")");
				lines.Add(sb.ToString());
				// Resetting Length reuses the single builder for the next line instead of
				// allocating a new one.
				sb.Length = 0;
			}

			lines.Add("SQL database profiling data:");
			var stats = this.Statistics;
			// Freeze time is printed in seconds, while average and max query times are in
			// milliseconds; all are rounded to three decimals away from zero.
			sb.Append("- Statistics [").Append(stats.ServerType.ToString());
			sb.Append("]: queries=").Append(stats.RequestsCount).Append(" (failed=").Append(stats.FailuresCount).Append(", freezed=").Append(stats.FreezesCount).Append(" [").Append(Math.Round(stats.FreezesDuration.TotalSeconds, 3, MidpointRounding.AwayFromZero)).Append(" sec]");
			sb.Append("); duration=").Append(stats.TotalDuration).Append(" (average=").Append(Math.Round(stats.RequestsCount == 0 ? 0 : stats.TotalDuration.TotalMilliseconds / stats.RequestsCount, 3, MidpointRounding.AwayFromZero)).Append(" ms, max=").Append(Math.Round(stats.MaxDuration.TotalMilliseconds, 3, MidpointRounding.AwayFromZero)).Append(" ms)");
			lines.Add(sb.ToString());
			sb.Length = 0;

			lines.Add("Task scheduler profiling data:");
			// With no scheduler the header is still emitted, just with no worker lines under it.
			if (this.Scheduler != null)
			{
				foreach (var task in this.Scheduler.EnumWorkers())
				{
					sb.Append("- ").Append(task.Id).Append(": tasks=").Append(task.TotalCount).Append(" (failed=").Append(task.FailureCount).Append(", cancelled=").Append(task.CancellationCount);
					sb.Append("); duration=").Append(task.TotalDuration.FormatDuration());
					lines.Add(sb.ToString());
					sb.Length = 0;
				}
			}

			var srv = this.HttpServer;
			if (srv != null)
			{
				lines.Add("DSP Web Server:");
				sb.Append("- sockets=").Append(srv.ProfilingAcceptedSockets).Append(", connections=").Append(srv.ProfilingCompletedClients).Append(", requests=").Append(srv.ProfilingCompletedRequests);
				sb.Append(", received_bytes=").Append(srv.ProfilingReceivedBytes).Append(", sent_bytes=").Append(srv.ProfilingSentBytes);
				sb.Append(", total_duration=").Append(srv.ProfilingTotalDuration);
				lines.Add(sb.ToString());
				sb.Length = 0;
				// The HTTP server counters are cleared right after being read, so each report
				// covers only the period since the previous one. Directory and SQL counters are
				// not cleared here, and worker counters are reset by the midnight branch of the
				// hourly handler.
				srv.ProfilingClear();
			}

			foreach (var line in lines)
			{
				Sioux.Info(line);
			}

			// A manual (unscheduled) run only writes to the info log. A scheduled run also writes
			// the whole report, prefixed with server name, version and process id, as a single
			// Information event.
			if (!unscheduled)
			{
				Sioux.EventLog($"Nightly report for {this.ServerName} (v{this.ServerVersion}, PID {AWDSpoolMonitor.ServerPID}) :{Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine, lines.ToArray())}", EventLogEntryType.Information);
			}
		}

		#endregion Profiling...

		#region Master / Slave node methods...

		/// <summary>Returns the URI of the primary master of the domain this server belongs to</summary>
		public Uri GetMasterUri()
		{
			// The cast below relies on this check: a domain member is expected to be a
			// MemberServer, whose domain controller exposes the primary master's proxy URI.
			if (this.Server.IsMemberOfDomain is false) throw new NotImplementedException("This server is not a member of a Domain.");
			var node = this.Server as MemberServer;

			return node.DomainController.PrimaryMaster.Proxy.Uri;
		}

		#endregion Master / Slave node methods...

		#region IWatchdocContext...

		/// <summary>
		/// Hourly alarm callback. The alarm parameter must be the DateTime the run was planned for,
		/// or the unboxing cast throws. Every time comparison below uses that planned time rather
		/// than the clock, so a late run behaves as if it were on time.
		/// </summary>
		public void OnEveryHourEventHandler(object sender, AlarmEventArgs e)
		{
			// When the service is offline the method returns before re-arming, so this call adds
			// no next hourly alarm.
			if (this.StatusFlags.Online == false)
			{
				if (Sioux.IsProfile) Sioux.Profile("Skipping hourly status report because service is not online");
				return;
			}

			var alarm = e.Alarm;
			var plannedAt = (DateTime)alarm.Param;
			// The next alarm is derived from the planned time, not from now, so delays do not
			// accumulate: a run planned for 13:00 that starts at 13:02 still schedules 14:00. It
			// is added before any other work, so an exception further down cannot lose it. With no
			// scheduler, nothing is added.
			var nextAt = plannedAt.AddHours(1);
			this.Scheduler?.AddAlarm(nextAt, OnEveryHourEventHandler, null, null, null, param: nextAt);

			// Memory and disk figures are sampled once and shared by the status line and the
			// warnings below. A missing print system reports 0 free disk.
			long availableMemory = HardwareInfo.GetAvailableMemory();
			long workingSet = Environment.WorkingSet;
			var selfProc = Process.GetCurrentProcess();
			long vmSize = selfProc.VirtualMemorySize64;
			long pagedBytes = selfProc.PagedMemorySize64;
			long managedBytes = System.GC.GetTotalMemory(forceFullCollection: false);
			long availableDisk = this.PrintSystem?.SpoolerDiskFree ?? 0;

			var profilings = this.PerfCounters;

			// Total memory is only queried when the status line will actually be logged.
			if (Sioux.IsInfo)
			{
				// quick status info on this server that should appear in the ServerDetails.txt dump

				long totalMemory = HardwareInfo.GetTotalMemory();

				var sb = new StringBuilder(512);

				sb.Append("Server status: used_mem=(clr=").Append(FormatStatusSize(managedBytes)).Append(", ws=").Append(FormatStatusSize(workingSet)).Append(", virt=").Append(FormatStatusSize(vmSize)).Append(", paged=").Append(FormatStatusSize(pagedBytes)).Append(')');
				// Free memory is shown as a percentage of total: 2 GB free of 8 GB gives 25%. A
				// total of 0 prints "0%" instead of dividing by zero.
				sb.Append(", free_mem=").Append(FormatStatusSize(availableMemory)).Append(" (").Append(totalMemory == 0 ? "0%" : FormatStatusPercentBar(100f * availableMemory / totalMemory, true)).Append(')');
				sb.Append(", free_disk=").Append(FormatStatusSize(availableDisk));
				sb.Append(", " + Oem.Watchdoc.Name.ToLowerInvariant() + "_load=").Append(FormatStatusPercentBar(SystemLoadManager.Average1hWatchdocLoad, true)).Append(" avg (cur=").Append(FormatStatusPercent(SystemLoadManager.CurrentWatchdocLoad)).Append(')');
				// The core estimate scales the hourly average CPU percentage by the core count:
				// 50% on 8 cores prints "~4.0 core", formatted with the invariant culture.
				sb.Append(", cpu_load=").Append(FormatStatusPercentBar(SystemLoadManager.Average1hCpuLoad, true)).Append(" avg (~").Append((SystemLoadManager.Average1hCpuLoad * 0.01f * HardwareInfo.GetCpuCount()).ToString("F1", CultureInfo.InvariantCulture)).Append(" core, cur=").Append(FormatStatusPercent(SystemLoadManager.CurrentCpuLoad)).Append(')');
				sb.Append(", kernel=").Append(FormatStatusPercent(SystemLoadManager.Average1hSystemLoad)).Append(" avg");
				sb.Append(", spooler=").Append(FormatStatusPercentBar(SystemLoadManager.Average1hSpoolerLoad, true)).Append(" avg");
				sb.Append(", sql=").Append(FormatStatusPercent(SystemLoadManager.Average1hSqlLoad)).Append(" avg");
				sb.Append(", ldap=").Append(FormatStatusPercent(SystemLoadManager.Average1hLdapLoad)).Append(" avg");

				sb.Append(", uptime=").Append(ServiceUptime.FormatDuration());
				sb.Append(", pid=").Append(AWDSpoolMonitor.ServerPID);
				sb.Append(", current_jobs=").Append(this.Jobs.Count);
				if (profilings.StatsDocsSpooled != null)
				{
					// Throughput is how much the spooled document and page counters grew since the
					// levels saved at the end of the previous hourly run.
					sb.Append(", throughput=").Append(profilings.StatsDocsSpooled.Level - m_profPreviousDocsSpooled).
						Append(" jobs (").Append(profilings.StatsPagesSpooled.Level - m_profPreviousPagesSpooled).Append(" pages)");
				}

				sb.Append(", version=").Append(ServerVersion);

				Sioux.Info(sb.ToString());
			}

			// Thresholds are in bytes, so 64 MB is 67,108,864. A working set above 640 MB logs a
			// warning, but it reaches the event log only when free memory is also below 64 MB. Low
			// memory alone reaches the event log only below 16 MB.
			const long MB = 1024 * 1024;
			bool lowMem = availableMemory < 64 * MB; //< 64 mb
			bool highMem = workingSet > 640 * MB; //> 640 mb

			if (highMem)
			{
				string msg = String.Format("{0} seems to be using a lot of memory! This may be caused by a memory leak or an unusual activity on the system, please investigate. free_mem={1}, used_mem=(clr={2}, ws={3}, virt={4})", Oem.Watchdoc.Name, KTL.FormatSize(availableMemory), KTL.FormatSize(managedBytes), KTL.FormatSize(workingSet), KTL.FormatSize(vmSize));
				if (Sioux.IsWarning) Sioux.Warning(msg);
				if (lowMem) Sioux.EventLog(msg, EventLogEntryType.Warning);
			}
			else if (lowMem)
			{
				string msg = String.Format("The system is running low en free memory! free_mem={0}, used_mem=(clr={1}, ws={2}, virt={3})", KTL.FormatSize(availableMemory), KTL.FormatSize(managedBytes), KTL.FormatSize(workingSet), KTL.FormatSize(vmSize));
				if (Sioux.IsWarning) Sioux.Warning(msg);
				if (availableMemory < 16 * MB) Sioux.EventLog(msg, EventLogEntryType.Warning); //< 16 mg
			}

			if (NetworkAPI.IsNetworkAvailable == false)
			{
				Sioux.Warning("The server does not seem to have any active network connection!");
			}

			// Saves the current counter levels as the baseline for next hour's throughput; a
			// missing counter saves 0.
			m_profPreviousDocsSpooled = profilings.StatsDocsSpooled?.Level ?? 0;
			m_profPreviousPagesSpooled = profilings.StatsPagesSpooled?.Level ?? 0;
			// Hourly thread-pool statistics and load averages are reset only after they have been
			// printed, so each status line describes the hour just ended. A full garbage
			// collection follows once reporting is done.
			ThreadMaster.ThreadPoolResetStats();
			SystemLoadManager.ResetHourlyAverage();
			System.GC.Collect();

			// Midnight run, when the planned hour is 0. The three blocks are wrapped separately: a
			// failing report does not stop the cache cleanup, and neither stops the scan file
			// cleanup. Fatal errors are not caught.
			if (plannedAt.Hour == 0)
			{ // tous les soirs a minuit, dump le rapport nocturne
				try
				{
					Sioux.Info("--- Nightly report -------------------------");
					DoNightlyReport(unscheduled: false);
					Sioux.Info("--------------------------------------------");
				}
				catch (Exception ex) when (ex.IsFatalError() == false)
				{
					Sioux.Error("Failed to dump nightly statistics: " + ex.Message);
				}

				try
				{
					// on supprime tous les gros objets de cache pour éviter d'éventuelles fuites mémoire
					if (Statistics.IsEnabled)
					{
						// Large cached statistics objects are dropped once a day.
						Statistics.ClearCache();
					}

					// on remet à zéro les infos de timings/profiling
					if (Scheduler != null)
					{
						foreach (var task in Scheduler.EnumWorkers())
						{
							// Worker profiling counters are reset only after the nightly report
							// above has printed them.
							task.ProfilingReset();
						}
					}

					// clean preview images
					if (IsPreviewCacheEnabled)
					{
						PreviewCache.PeriodicCleanup();
					}

					// clear the DNS cache
					Dns.Reset();

					// if the PayBox is running, remove old transaction files
					if (this.PayBox != null && this.License.GetFeature("Paybox", LicenseFlag.Denied) == LicenseFlag.Allowed)
					{
						// Removes transaction files per state after an age in minutes read from
						// configuration; each age defaults to 1440 minutes, one day. This runs
						// only when the component exists and the license explicitly allows the
						// feature; a missing feature defaults to Denied.
						PayBox.CleanupPayboxTransaction("error", ConfigRoot.GetLong("paybox/pbx_errorcleanup", 24 * 60 /* un jour, 1440 minutes */));
						PayBox.CleanupPayboxTransaction("canceled", ConfigRoot.GetLong("paybox/pbx_canceledcleanup", 24 * 60 /* un jour, 1440 minutes */));
						PayBox.CleanupPayboxTransaction("done", ConfigRoot.GetLong("paybox/pbx_donecleanup", 24 * 60 /* un jour, 1440 minutes */));
					}

					// nettoyer les queues proxy orphelines d'une queue distribuée qui a été supprimée
					if (this.ClusterManager.IsEnabled && this.ClusterManager.ProxyQueueManager != null)
					{ //async
						// The returned task is discarded, so the cleanup continues in the
						// background and its errors are not caught by the surrounding try.
						var _ = this.ClusterManager.ProxyQueueManager.RemoveDeletedQueues(CancellationToken.None);
					}
				}
				catch (Exception ex) when (ex.IsFatalError() == false)
				{
					Sioux.Error("Failed to clear the caches: " + ex.Message);
				}

				try
				{
					// 177029 : Suite à l'erreur /6898, il est maintenant nécessaire de scanner régulièrement le répertoire de dépot des images
					//	de scan pour supprimer les anciens fichiers non reclaimés
					if (ScanTicketManager != null) ScanTicketManager.RemoveOldFiles();
				}
				catch (Exception ex) when (ex.IsFatalError() == false)
				{
					if (Sioux.IsError) Sioux.Error("Error caught while cleaning scan files : " + ex.Message);
				}
			}

			// Readiness is read again before the storage update, so that update is skipped if
			// statistics are no longer ready after the reboot check.
			if (this.Statistics.IsReady)
			{
				this.Statistics.CheckIfDatabaseNeedsReboot();
			}

			if (this.Statistics.IsReady)
			{
				Statistics.UpdateStorageStats();
			}

			//
			// Performs periodic quota check
			//

			if (Bank.IsReady && Quotas.IsPmvPeriodicCheckEnabled)
			{
				try
				{
					// Each account due for a reset is processed in turn. An exception from any
					// account ends the loop for the remaining ones; it is logged, and the hour
					// continues with the steps below. Unlike the other catches here, this one has
					// no fatal-error filter.
					var retrievedPmvs = Bank.Manager.ListPmvToReset();
					if (retrievedPmvs.Count > 0)
					{
						Sioux.Info($"Periodic quota update: found {retrievedPmvs.Count:N0} account(s) that need to be updated.");

						foreach (var pmv in retrievedPmvs)
						{
							double roundingError;
							// The roundingError output is both logged and written into the
							// statistics transaction below.
							TransactionErrorCode st = pmv.Reset(false, Quotas.DoPmvPeriodicCheckOnlyOnceIfMissed, out roundingError);
							if (st != TransactionErrorCode.Success)
							{
								Sioux.Error($"Unable to reset quota #{pmv.Id} of user {pmv.UserDomain}\\{pmv.UserName} using rule {pmv.Rule}: {st}");
							}
							else
							{
								Sioux.Info($"Quota #{pmv.Id} of user {pmv.UserDomain}\\{pmv.Name} has been automatically reset to {pmv.Value} ({roundingError}) using rule {pmv.Rule}. Next reset is scheduled at {pmv.NextReset:O})");
							}

							// A statistics transaction is written whether or not the reset
							// succeeded: an ADMIN gift from the loopback address carrying the
							// previous and new values. It is committed on success and aborted with
							// the error code otherwise. This step is skipped when statistics are
							// not ready or are read-only.
							if (Statistics.IsReady && Statistics.IsReadOnly == false)
							{
								var tx = Statistics.TransactionStart(
									pmv.UserDomain,
									pmv.UserName,
									pmv.FullName,
									"ADMIN",
									"",
									roundingError,
									pmv.PreviousValue,
									pmv.Value,
									"PMV" + pmv.Code,
									TransactionOperationCode.Gift,
									"127.0.0.1",
									Oem.Misc.UserAgent
								);

								if (st == TransactionErrorCode.Success)
								{
									tx?.Commit();
								}
								else
								{
									tx?.Abort(st.ToString());
								}
							}

						}
					}
				}
				catch (Exception ex)
				{
					Sioux.Error("Error occurred during the periodic quota check: " + ex.Message, ex);
				}
			}
			else if (Sioux.IsDebug)
			{
				Sioux.Debug("Skipping periodic quota check");
			}

			if (Bank.IsReady && Bank.Manager.IsReady)
			{
				// Runs every hour, regardless of the periodic quota setting.
				Bank.Manager.CleanUpExpiredPreAuthorizations();
			}

			// Check for cold storage archiving tickets that were assigned to a service node but are unprocessed since then. Requeue these tickets so that another service node can handle them (K697-69598)

			if (this.PrivilegedWorkerManager?.IsReady == true)
			{
				// Blocks the alarm thread until the requeue completes, unlike the background
				// cleanups elsewhere in this method.
				this.PrivilegedWorkerManager.RequeueColdStorageTickets().GetAwaiter().GetResult();
			}

			//
			// Check if we need to send cert almost expired/cert expired notifications
			//

			int certExpiredReminderDays = this.ConfigNotifications.GetInt("events/event[@id=\"$DSPCERTALMOSTEXPIRED\"]/alert-certificate/reminder-days", 30);
			int certAlmostExpiredReminderInterval = this.ConfigNotifications.GetInt("events/event[@id=\"$DSPCERTALMOSTEXPIRED\"]/alert-certificate/reminder-interval-days", 1);
			int certExpiredReminderInterval = this.ConfigNotifications.GetInt("events/event[@id=\"$DSPCERTEXPIRED\"]/alert-certificate/expired-interval-hours", 1);

			// A certificate is almost expired when its NotAfter falls inside the window that
			// starts at the planned time. With a 30-day window, one ending in 20 days qualifies;
			// one already past NotAfter counts as expired instead.
			DateTime certExpiredReminderDate = plannedAt + TimeSpan.FromDays(certExpiredReminderDays);
			var certAlmostExpiredReminderIntervalSpan = TimeSpan.FromDays(certAlmostExpiredReminderInterval);
			var certExpiredReminderIntervalSpan = TimeSpan.FromHours(certExpiredReminderInterval);

			// Only secure endpoints are checked, and no HTTP server yields an empty sequence.
			// Certificates without an id share the key "http-server" in both reminder
			// dictionaries.
			foreach (var ep in this.HttpServer?.EndPoints.Where(ep => ep.Secure) ?? [])
			{
				string certId = ep.SslCertId ?? "http-server";

				bool hasExpired = ep.SslCertificate.NotAfter < plannedAt;
				bool almostHasExpired = !hasExpired && ep.SslCertificate.NotAfter < certExpiredReminderDate;

				if (hasExpired)
				{

					if (!m_expiredCertEventDates.TryGetValue(certId, out var dateCertExpiredEventSend))
					{
						dateCertExpiredEventSend = DateTime.MinValue;
					}

					// A first sighting uses DateTime.MinValue, so the notification is sent at
					// once. The stored date is one minute before the planned time because the test
					// is strict: with a 1-hour interval, a send at 10:00 stores 09:59, and at
					// 11:00 09:59+1h = 10:59 < 11:00, so it repeats. Storing 10:00 would delay the
					// repeat until 12:00.
					if (dateCertExpiredEventSend + certExpiredReminderIntervalSpan < plannedAt)
					{
						this.Notifications.SendDspCertExpired(certId, ep.SslCertificate.NotAfter);
						m_expiredCertEventDates[certId] = plannedAt.AddMinutes(-1);
					}

				}
				else if (almostHasExpired)
				{

					if (!m_almostExpiredCertEventDates.TryGetValue(certId, out var dateCertAlmostExpiredEventSend))
					{
						dateCertAlmostExpiredEventSend = DateTime.MinValue;
					}

					// Uses the same scheme with a day-based interval. The two dictionaries are
					// separate, so a certificate moving into the expired state gets its first
					// expired notification immediately.
					if (dateCertAlmostExpiredEventSend + certAlmostExpiredReminderIntervalSpan < plannedAt)
					{
						this.Notifications.SendDspCertAlmostExpired(certId, ep.SslCertificate.NotAfter);
						m_almostExpiredCertEventDates[certId] = plannedAt.AddMinutes(-1);
					}

				}

			}

			//
			// 154861 - Delete old ScanTicket
			//
			// Suite à l'arreté d'envoi de la tache planifiée, on lance un clean de suppression des ScanTickets inutilisés
			//
			if (this.ScanTicketManager != null) TaskHelpers.Observed(this.ScanTicketManager.RemoveOldEntries(CancellationToken.None));

			//
			// K166136 - Check for license expiration and prevent printing if everything has expired
			//

			this.CheckLicenseExpiration();

			#region [Task] RemoveOldSessionsFromWorkflow

			var wesManager = this.WesActiveSessionManager;
			if (wesManager != null)
			{
				// Cleans sessions older than 15 days (a NodaTime Duration) in every queue. The
				// task is handed to TaskHelpers.Observed rather than awaited, so this run does not
				// wait for it.
				TaskHelpers.Observed(wesManager.CleanupOldSessionsInAllQueues(Duration.FromDays(15), CancellationToken.None));
			}

			#endregion
		}

		/// <summary>Update the current license status</summary>
		private void CheckLicenseExpiration()
		{
			// Nothing happens for a missing or already invalid license.
			var current = this.License;
			if (current != null && current.IsValid)
			{
				bool expired = false;
				if (current.StatusCode == LicenseStatusCode.EvaluationOngoing)
				{ // we are in evaluation mode...
					var demoLicense = current.ActiveLicense as DemoLicense;
					// The evaluation check needs statistics. The period ends 40 days after the
					// oldest recorded job: if that job is 50 days old, the end passed 10 days ago,
					// and the demo license is invalidated as EvaluationExpired.
					if (demoLicense != null && demoLicense.IsExpired == false && this.Statistics.IsReady)
					{ // check if we are still inside the "allowed evaluation period"

						// If reading the oldest job date fails, a warning is logged and the
						// license is treated as not expired.
						try
						{
							// 13704: take the oldest job date into account
							var oldestJobDate = this.Statistics.DocumentGetOldestJobDate();

							// Base evaluation period on the oldest used document date for the 40 days reference
							DateTime period = oldestJobDate.AddDays(40);
							if (period < DateTime.Now)
							{ // period exceeded
								if(Sioux.IsError) Sioux.Error(String.Format("Evaluation period exceeded ({0} < {1} < {2})", oldestJobDate, period, demoLicense.ExpirationDate));
								expired = true;
								demoLicense.Invalidate(LicenseStatusCode.EvaluationExpired);
							}
						}
						catch (Exception e) when (e.IsFatalError() == false)
						{
							//136073 : In cas of error, condition is supposedly always true (no expiration)
							if (Sioux.IsWarning) Sioux.Warning("Failed to check demo license validity: [" + e.GetType().Name + "] " + e.Message);
						}
					}
				}

				// Either the license's own validity check or the evaluation result above triggers
				// the shutdown: a fatal log, a license notification, then each enabled queue
				// disabled with reason NoLicense.
				if (current.CheckIfStillValid() == false || expired)
				{ // global license is no more valid -> disable all queues

					Sioux.Fatal("The license has expired! All queues will be disabled. " + current.FriendlyText);

					this.Notifications.SendServiceLicenseEvent(current);

					// 34713: always iterate on queues even when removing them because 
					// a whole set of SOAP service might become unavailable -> this may generate overhead
					// the easiest solution is thus to iterate on queues and just disable them
					foreach (var q in this.EnumPrinterQueues<PrinterQueue>(false))
					{
						// Each queue has its own try, so one failing queue does not stop the
						// others from being disabled.
						try
						{
							if (q.IsEnabled)
							{
								q.Disable(QueueDisabledReason.NoLicense);
							}
						}
						catch (Exception e)
						{
							Sioux.Warning("Failed to disable queue '" + q.Id + "' : " + e.Message);
						}
					}

					// Persists the queue state changes made above in a single save.
					Config.SaveIfPending(); // save queue events

					if (Sioux.IsInfo) Sioux.Info($"All {this.PrinterQueuesCount:N0} queue(s) have been disabled due to license expiration!");
				}
			}
		}

		/// <summary>Identifie les noeuds qui appatiennent à l'arbre du geosite en paramètre</summary>
		private IEnumerable<string> GetQueueGeoSitePath(QueueIndexedAttributes q)
		{
			// Maps a queue's geo site to the ids on its path to the root. A null site is looked up
			// as "$unknown", and a site that cannot be found yields an empty sequence.
			return this.GeoSitesManager.GetGeoSite(q.GeoSite ?? "$unknown", false)?.PathToRoot.Select(x => x.Id) ?? [];
		}

		private IEnumerable<string> GetMemberGeoSitePath(IDomainMemberView m)
		{
			// Same lookup, for a domain member's geo site.
			return this.GeoSitesManager.GetGeoSite(m.GeoSite ?? "$unknown", false)?.PathToRoot.Select(x => x.Id) ?? [];
		}

		private IEnumerable<string> GetServerGeoSitePath(IDomainMemberView m)
		{
			// Same lookup, for a server viewed as a domain member.
			return this.GeoSitesManager.GetGeoSite(m.GeoSite ?? "$unknown", false)?.PathToRoot.Select(x => x.Id) ?? [];
		}


		#endregion IWatchdocContext...

		#region Private Members...

		/// <summary>
		/// Static log sink used by every method of this class in this file.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("SPL", "WatchdocContext");

		private static readonly Regex UpdateWmlRx = new Regex("\\$WML{[a-zA-Z\\/0-9.(\"\\[\\]@='-_]*}");

		/// <summary>
		/// Alarm parameter for the PUK reset handler: the authority and directory to re-register,
		/// and how many retries have already been made.
		/// </summary>
		public sealed record ResetDirectoryPukAlarmParam
		{

			public SqlPukAuthority Authority { get; init; }

			public UserDirectory Directory { get; init; }

			public int RetryCount { get; init; }

		}

		#endregion Private Members...

		#region Alarm Handling...

		/// <summary>
		/// Alarm callback that resets all PUK codes of the alarm's directory. It acts only when the
		/// directory's authority is a SqlPukAuthority and the parameter is a
		/// ResetDirectoryPukAlarmParam; any other combination is logged as an error.
		/// </summary>
		public void OnDirectoryResetPukCodesEventHandler(object sender, AlarmEventArgs e)
		{
			var alarm = e.Alarm;

			try
			{
				if (alarm?.Directory == null)
				{
					if (Sioux.IsError) Sioux.Error("OnDirectoryResetPukCodesEventHandler called without alarm or directory!");
					return;
				}

				// verifier si le directory de l'alarme estVRAIMENT un linked puk

				if (alarm.Directory.Authority is SqlPukAuthority authority && alarm.Param is ResetDirectoryPukAlarmParam param)
				{

					// On success the authority is reset, and every directory linked to this one
					// (case-insensitive id match) is reset. The directory's configuration is then
					// rewritten with version +1, new timestamps and a new GUID, and change
					// listeners are notified.
					if (authority.ResetAllPuks(alarm.Directory))
					{

						if (Sioux.IsInfo) Sioux.Info($"Successfully reseted Puk codes for directory [{param.Directory.Id}]#{param.RetryCount}");

						authority.Reset(alarm.Directory);   // increment associated users

						// marque les directory qui sont lié à notre puk directory pour les regenerer			            
						foreach (var dir in Directories.EnumDirectories())
						{
							if (string.Equals(dir.LinkedPukDirectory, alarm.Directory.Id, StringComparison.OrdinalIgnoreCase))
							{
								dir.Reset(false);
							}
						}

						// touch the directory.. to force auto-reset
						var d = Directories.GetDirectory(alarm.Directory.Id, false);
						if (d != null)
						{
							// Rewriting the same XML with a bumped version is what marks the
							// directory as changed.
							d.SetConfig(d.ConfigNode.OuterXml, d.ItemVersion + 1, d.ItemOwner, DateTime.Now, DateTime.UtcNow, Guid.NewGuid().ToString());

							// 136252 : notifier le changement de config
							Directories.NotifyConfigChange();
						}
					}
					else
					{
						// Retries every 5 minutes while the count is at most 288. Since 288 × 5
						// minutes = 1440 minutes, roughly one day, this occurrence is given up
						// after that.
						if (param.RetryCount <= 288) // recheck un jour... apres on laisse tombé... 
						{
							if (Sioux.IsWarning) Sioux.Warning($"Rescheduling Puk Code Reset for directory [{param.Directory.Id}]#{param.RetryCount + 1} in 5 minutes...");
							// The new parameter carries only the directory and the incremented
							// count.
							Scheduler.AddAlarm(TimeSpan.FromMinutes(5), OnDirectoryResetPukCodesEventHandler, null, null, alarm.Directory, new ResetDirectoryPukAlarmParam { Directory = alarm.Directory, RetryCount = param.RetryCount + 1 });
						}
						else
						{
							if (Sioux.IsError) Sioux.Error("Failed to reset PUK codes every 5 minutes for a day for [" + param.Directory.Id + "]... skipping this occurence");
						}
					}
				}
				else
				{
					if (Sioux.IsError) Sioux.Error($"Unsupported IAuthority '{alarm.Directory.Authority.GetType()}' for directory [{alarm.Directory.Id}]");
				}
			}
			catch (Exception ex)
			{
				// Any exception, fatal ones included, is logged here rather than passed back to
				// the scheduler.
				if (Sioux.IsError) Sioux.Error("Failed to reset puk codes for directory [" + (alarm?.Directory?.Id ?? "<null>") + "]", ex);
			}
			finally
			{
				// Runs on every exit path where the alarm carries the parameter record, including
				// the failure and retry paths. It re-registers the reset alarm using the
				// parameter's authority and directory.
				if (alarm?.Param is ResetDirectoryPukAlarmParam param) 
				{
					this.Directories.SetResetPukAlarm(param.Authority, param.Directory);
				}
			}
		}

		#endregion

	}

}
