/*
 * Brings the service context from constructed to running, and back down. PostInitAsync starts the
 * server thread and builds the task scheduler. It then starts each optional module, gated by the
 * Modules flags and, for network listeners and payment plugins, also by startAllServices. After
 * that it initializes and warms up the printer queues, retries managers that failed earlier, and
 * wires scan storage. It then sets IsReady, pulses the Crystal lock and finishes any pending
 * update operation. StopAsync stops what was started, logging each failure and going on. Reboot
 * shuts down and restarts either the given queues or all of them.
 */
#pragma warning disable CS3001
#undef DEBUG_LINKED_QUEUES
#undef DEBUG_REQUESTS
#undef DEBUG_SECURITY

namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Configuration;
	using Renvolia.Crypto;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Security.Cryptography;
	using Renvolia.Globalization.Wml;
	using Renvolia.Monitoring.PdfConverter;
	using Renvolia.Payment.Pmv;
	using Renvolia.Spooling.CoreTypes;
	using Renvolia.Tools;
	using Renvolia.Threading;
	using Renvolia.Threading.Tasks;
	using Renvolia.Watchdoc.Authentication;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Jobs;
	using Renvolia.Watchdoc.Logging;
	using Renvolia.Watchdoc.Printing;
	using Renvolia.Watchdoc.Quotas;
	using Renvolia.Watchdoc.Reporting;
	using Renvolia.Watchdoc.Queues;
	using Renvolia.Watchdoc.Scheduling;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor.Distributed;
	using Renvolia.Watchdoc.SpoolMonitor.PrivilegedService;
	using Renvolia.Watchdoc.SpoolMonitor.Wmps;
	using Renvolia.Watchdoc.Statistics;
	using global::System.Net.Http;
	using AuthManagers = Renvolia.Watchdoc.Authentication;
	using Net = Renvolia.Networking;
	using Task = System.Threading.Tasks.Task;

	/// <summary>
	/// Watchdoc execution context
	/// </summary>
	public partial class WatchdocContext : IWatchdocContext
	{

		#region Regular Start/Stop...

		/// <summary>
		/// A non-fatal failure inside a module block is usually only logged, so startup goes on. An
		/// exception that reaches the outer catch is different: the context is marked not ready,
		/// Online and Starting are cleared, an error is sent and Crystal is pulsed before the
		/// exception is rethrown. The privileged worker rethrow is one such exception.
		/// </summary>
		internal async Task PostInitAsync(bool startAllServices, CancellationToken ct)
		{
			try
			{
				#region Démarrage des threads du serveur

				// A failure to start the server thread is logged as fatal but does not abort the
				// rest of the startup.
				if (this.Server != null)
				{
					try
					{
						this.Server.Start();
					}
					catch (Exception ex)
					{
						Sioux.Fatal(string.Format("Failed to start the {0} background thread", this.Server.Type), ex);
					}
				}
				#endregion

				#region Démarrage des managers

				#region Task Scheduler

				#region Démarrage du Scheduler

				if (Modules.SchedulerEnabled)
				{
					// The old scheduler is detached from the property before it is stopped, so a
					// second run of this method (as after a full Reboot) never leaves two
					// schedulers attached.
					Scheduler prevScheduler = this.Scheduler;
					if (prevScheduler != null)
					{
						Sioux.Info("Killing previous Scheduler...");
						this.Scheduler = null;
						if (prevScheduler.IsRunning)
						{
							prevScheduler.Stop();
						}
					}

					int processorsCount = HardwareInfo.GetCpuCount();
					Scheduler sched;
					if (processorsCount > 1)
					{
						// Worker count is twice the cores minus one, capped at 8: 2 cores give 3,
						// 4 cores give 7, and 6 cores give 11, which is capped to 8.
						int j = Math.Min((processorsCount * 2) - 1, 8);
						sched = new Scheduler(j);
						Sioux.Info(string.Format("Multi-core ({0}) scheduler enabled : J={1} workers", processorsCount, j));
					}
					else
					{
						// This is the same count the two-core case produces (2 × 2 − 1).
						int j = 3; // nombre de "threads" pour assurer la disponibilité si les 2 premiers sont Blocked
						sched = new Scheduler(j);
						Sioux.Info(string.Format("Mono-core scheduler enabled : J={0} workers", j));
					}

					// Tasks that fail inside the scheduler are turned into admin error
					// notifications instead of being lost on a worker thread.
					sched.OnTaskFailed = (evt) =>
					{
						this.Notifications.SendAdminErrorEvent(evt.Error, evt.Exception);
					};
					// The scheduler is only created and attached here; it is started later, after
					// statistics, data logging and the bank have been initialized.
					this.Scheduler = sched;
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping Scheduler module (disabled)");
				}
				#endregion

				#region PrivilegedWorker Manager

				// Unlike the other modules, an initialization failure here is rethrown and aborts
				// the whole startup through the outer catch. The skip message is also logged when
				// the module is enabled but startAllServices is false.
				if (Modules.PrivilegedWorkerEnabled && startAllServices)
				{
					if (this.PrivilegedWorkerManager != null)
					{
						Sioux.Info("Starting PrivilegedWorkerManager...");
						try
						{
							await this.PrivilegedWorkerManager.InitAsync(null, null, ct);
							if (Sioux.IsVerbose) Sioux.Verbose("PrivilegedWorkerManager started.");
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{
							Sioux.Fatal("Failed to initialize the PrivilegedWorker manager!", ex);
							throw;
						}
					}
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping PrivilegedWorker module (disabled)");
				}
				#endregion

				#region StatManager

				if (Modules.StatCollectorEnabled)
				{
					if (Sioux.IsVerbose) Sioux.Verbose("Starting StatManager...");
					try
					{
						this.Statistics.Init();
						// StatsIsOnline mirrors the outcome; a false value is retried once more
						// after the queues have warmed up.
						StatusFlags.StatsIsOnline = true;
					}
					catch (Exception statEx) when (!statEx.IsFatalError())
					{
						Sioux.Warning(WmlMessages.CurrentApplication.GetLanguagePack(null, false).FormatMessage("whiteboard/alert/statscrashed", statEx.Message));
						StatusFlags.StatsIsOnline = false;
					}
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping StatManager module (disabled)");
				}

				#endregion

				#region DataLogger

				// A null DataLogger also takes the else branch, so the "disabled" message covers a
				// missing logger too.
				if (Modules.DataLoggerEnabled && this.DataLogger != null)
				{
					try
					{
						Sioux.Info("Starting Datalogging Subsystem...");
						this.DataLogger.Start();
						Sioux.Info("Datalogging Subsystem started.");
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						Sioux.Fatal("Error while starting Data Logging Service", ex);
					}
				}
				else
				{
					Sioux.Debug("Skipping Datalogging module (disabled)");
				}
				#endregion

				#region PayBank

				// As with statistics, a failure leaves BankIsOnline false and gets a second
				// attempt after queue warmup.
				if (Modules.BankEnabled)
				{
					try
					{
						this.Bank.Init();
						StatusFlags.BankIsOnline = true;
						Sioux.Info("Quota Manager started.");
					}
					catch (Exception bankEx) when (!bankEx.IsFatalError())
					{
						Sioux.Warning(WmlMessages.CurrentApplication.GetLanguagePack(null, false).FormatMessage("whiteboard/alert/pmvcrashed", bankEx.Message));
						StatusFlags.BankIsOnline = false;
					}
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping Quota Manager module (disabled)");
				}
				#endregion

				#region Démarrage du scheduler

				// Starts the scheduler built above. The periodic alarms added further down are
				// queued into this instance.
				if (Modules.SchedulerEnabled && this.Scheduler != null)
				{
					Sioux.Info("Starting TaskScheduler...");
					try
					{
						this.Scheduler.Start();
						if (Sioux.IsVerbose) Sioux.Verbose("TaskScheduler started.");
					}
					catch (Exception schedEx)
					{
						Sioux.Fatal("Failed to start TaskScheduler", schedEx);
					}
				}

				#endregion

				#region PODServer (.NET Remoting)

				// Network listeners are started only when startAllServices is true, whatever the
				// module flag says.
				if (Modules.PodServerEnabled && startAllServices)
				{
					StartNetPodServerIfPossible();
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping POD Server module (disabled)");
				}

				#endregion

				#region JSON DB

				// The JSON database starts regardless of module flags and of startAllServices.
				StartJsonDatabase(ct);

				#endregion

				#region DSP Server

				if (Modules.DspWebServerEnabled && startAllServices)
				{
					StartDspWebServerIfPossible();
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping DSP Web Server module (disabled)");
				}
				#endregion

				#region LDAP Server

				if (Modules.LdapServerEnabled && startAllServices)
				{
					StartLdapServerIfPossible();
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping LDAP Server module (disabled)");
				}
				#endregion

				#region TCPConvServer

				if (Modules.TcpConvServerEnabled && startAllServices)
				{
					StartTcpConvServerIfPossible();
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping TCPConv module (disabled)");
				}
				#endregion

				#region PdfConverter Plugin

				// The report factory is gated by the statistics flag rather than its own flag. A
				// failure leaves ReportFactory null.
				if (Modules.StatCollectorEnabled)
				{
					Sioux.Info("Initializing ReportFactory...");
					try
					{
						var factory = Renvolia.Web.Hosting.EmbeddedResourceContentProvider.Create("Renvolia.Monitoring.Reporting.Templates", typeof(ReportBuilder));
						this.ReportFactory = new ReportFactory(1, 1, ReportBuilder.ConfigureReportRazorEngine(factory), factory);
						if (Sioux.IsVerbose) Sioux.Verbose("ReportFactory initialized.");
					}
					catch (Exception pdfEx) when (!pdfEx.IsFatalError())
					{
						Sioux.Fatal("Failed to initialize the ReportFactory", pdfEx);
						this.ReportFactory = null;
					}
				}

				#endregion

				#region Queues Manager

				if (Modules.QueuesEnabled)
				{
					Sioux.Info("Initializing queues...");

					// Job tickets are cleared before any queue is initialized, with a reason
					// string of "init-" followed by the server id. Reboot uses "reboot-" instead.
					this.ClusterManager.JobTicketManager?.ClearAllJobs("init-" + this.ServerId);

					// Each queue is initialized in its own try, so one failing queue is logged and
					// the others still initialize.
					foreach (PrinterQueue q in EnumPrinterQueues<PrinterQueue>(false))
					{
						try
						{
							q.Init();
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{
							Sioux.Error(
								WmlMessages.CurrentApplication.GetLanguagePack(null, false).FormatMessage("whiteboard/alert/queuecrashed", q.Name),
								ex
							);
						}
					}

					if (Sioux.IsVerbose) Sioux.Verbose("Queues initialized.");
				}

				#endregion

				#region Background Timer Jobs (alarmes)

				// Alarms need the scheduler, so enabling only the alarms flag starts nothing.
				if (Modules.SchedulerEnabled && Modules.SchedulerAlarmsEnabled)
				{
					Sioux.Info("Starting Periodic Task Manager...");

					DateTime now = DateTime.Now;

					// The hourly alarm fires at the next full hour: at 14:37:20 it is set for
					// 15:00:00.
					DateTime nextHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1);
					this.Scheduler.AddAlarm(nextHour, OnEveryHourEventHandler, null, null, null, nextHour);

					DateTime nextMinute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddMinutes(1);
					// The first minute alarm keeps at least 5 seconds of margin. At 14:37:57 the
					// next minute, 14:38:00, is only 3 s away, so the alarm moves to 14:39:00.
					if (nextMinute.Subtract(now).TotalSeconds < 5.0) nextMinute = nextMinute.AddMinutes(1);
					this.Scheduler.AddAlarm(nextMinute, OnEveryMinuteEventHandler, null, null, null, nextMinute);

					if (Sioux.IsVerbose) Sioux.Verbose("Periodic Task Manager started.");
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping Perodic Task Manager module (disabled)");
				}

				#endregion

				#region Paybox Manager

				if (Modules.PayBoxEnabled && startAllServices)
				{
					Sioux.Info("Starting PAYBOX Manager...");
					try
					{
						this.PayBox = new Renvolia.Watchdoc.Quotas.PayBox(this);
						Sioux.Info("PAYBOX Manager started.");
					}
					catch (Exception payboxEx) when (!payboxEx.IsFatalError())
					{
						Sioux.Fatal("Error while starting PayBox plugin", payboxEx);
						this.PayBox = null;
					}
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping Paybox module (disabled)");
				}
				#endregion

				#region Izly Manager

				if (Modules.IzlyEnabled && startAllServices)
				{
					// Only a config value that compares equal to true enables the plugin; false,
					// and anything else, falls to the debug message.
					if (this.GetConfigNode("izly", true).GetBoolean("enabled") == true)
					{
						Sioux.Info("Starting IZLY Manager...");
						try
						{
							// The property is set before Init runs, so when Init throws, the catch
							// is what resets it to null.
							var izly = this.Izly = new Renvolia.Watchdoc.Quotas.Izly(this);
							izly.Init();
							Sioux.Info("IZLY Manager started.");
						}
						catch (Exception izlyEx) when (!izlyEx.IsFatalError())
						{
							Sioux.Fatal("Error while starting Izly plugin", izlyEx);
							this.Izly = null;
						}
					}
					else
					{
						if (Sioux.IsDebug) Sioux.Debug("Izly is not enabled");
					}
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping Izly module (disabled)");
				}
				#endregion

				#region TemplatesMgr

				// Any exception here, fatal or not, is logged and startup continues.
				try
				{
					Sioux.Info("Synchronizing Admin Scan Templates...");
					await this.Instances.SynchronizeAdminScanTemplates(ct);
					if (Sioux.IsVerbose) Sioux.Verbose("Admin Scan Templates synchronized.");
				}
				catch (Exception ex)
				{
					Sioux.Fatal("Failed to synchronize Admin Scan Templates", ex);
				}

				#endregion

				#region Warmup des instances

				if (Modules.QueuesEnabled)
				{
					Sioux.Info("Warming up all queues...");
					// Outside test mode, warmup pauses 750 ms after every 50 counted queues. With
					// 120 printer queues, it pauses after the 50th and the 100th, adding 1.5 s.
					// Proxy, worker and anonymous queues are neither throttled nor counted, so the
					// summary leaves them out.
					int throttler = 0;
					int started = 0;
					var st = DateTime.UtcNow;
					foreach (var q in EnumPrinterQueues<PrinterQueue>(true))
					{
						try
						{
							q?.WarmBoot(false, false);
						}
						catch (Exception ex) when (!ex.IsFatalError())
						{
							Sioux.Error(WmlMessages.CurrentApplication.GetLanguagePack(null, false).FormatMessage("whiteboard/alert/queuecrashed", q.Name), ex);
						}

						// on ne throttle pas les ProxyQueues
						if (q.Type != QueueType.Proxy && q.Type != QueueType.WorkerQueue && q.Type != QueueType.Anonymous)
						{
							++started;
							if (!Modules.TestMode)
							{
								// on ajoute un délai entre chaque imprimante pour éviter d'ammorcer toute les pompes en meme temps
								++throttler;
								if (throttler >= 50)
								{
									if (Sioux.IsInfo) Sioux.Info(string.Format(
										"Rate limiting warmup of queues ({0} started, {1:N1}s elapsed)...",
										started,
										(DateTime.UtcNow - st).TotalSeconds
									));
									// Thread.Sleep blocks the thread running this async method for
									// the pause, rather than yielding it.
									Thread.Sleep(750);
									throttler = 0;
								}
							}
						}
					}
					if (Sioux.IsInfo) Sioux.Info(string.Format(
						"Warmup of {0} queues took {1:N1} sec.",
						started,
						(DateTime.UtcNow - st).TotalSeconds
					));
				}

				#endregion

				// Directory post-initialization is tied to the same two flags as the periodic
				// alarms.
				if (Modules.SchedulerEnabled && Modules.SchedulerAlarmsEnabled)
				{
					await this.Directories.PostInitAsync(ct);
				}

				// Online turns true here, before the retries, DriverStore, mailbox, proxy queue
				// and scan setup below have run.
				StatusFlags.Online = true;

				#region Re-initialisation des managers partiellement démarrés

				// Second chance for statistics that failed in the first pass.
				if (Modules.StatCollectorEnabled && !this.Statistics.IsReady)
				{
					Sioux.Info("Initializing StatCollector...");
					try
					{
						this.Statistics.Init();
						StatusFlags.StatsIsOnline = true;
						if (Sioux.IsVerbose) Sioux.Verbose("StatCollector initialized.");
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						Sioux.Error(WmlMessages.CurrentApplication.GetLanguagePack(null, false).GetMessage("whiteboard/alert/statscrashedagain"), ex);
						StatusFlags.StatsIsOnline = false;
					}
				}
				// Second chance for the bank. Success sets BankIsOnline; a failure is logged and
				// leaves it false.
				if (Modules.BankEnabled && !this.Bank.IsReady)
				{
					Sioux.Info("Initializing PMV Manager...");
					try
					{
						this.Bank.Init();
						StatusFlags.BankIsOnline = true;
						Sioux.Info("PMV Manager initialized.");
					}
					catch (Exception ex) when (!ex.IsFatalError())
					{
						Sioux.Error(WmlMessages.CurrentApplication.GetLanguagePack(null, false).GetMessage("whiteboard/alert/statscrashedagain"), ex);
						StatusFlags.BankIsOnline = false;
					}
				}

				#endregion

				#region DriverStore

				if (Modules.DriverStoreEnabled)
				{
					try
					{
						// The store path comes from driver-store-path, defaulting to
						// "%data%/DriverStore".
						await this.DriverStore.InitAsync(this.ConfigGeneral.GetString("driver-store-path", "%data%/DriverStore"), ct);
					}
					catch (Exception ex)
					{
						Sioux.Fatal("Failed to initialize DriverStore", ex);
					}
				}
				else
				{
					if (Sioux.IsDebug) Sioux.Debug("Skipping DriverStore module (disabled)");
				}

				#endregion

				#region MailBoxManager

				// The mailbox service is initialized only on the domain master; a null Server
				// skips it.
				if (this.Server?.IsDomainMaster == true)
				{
					try
					{
						await this.MailBoxService.Init(ct);
					}
					catch (Exception ex)
					{
						Sioux.Fatal("Failed to initialize MailboxService", ex);
					}
				}
				#endregion

				#region OperationStarterService

				// on vérifie si c'est un serveur membre (pas un standalone)
				if (this.Server is Renvolia.Watchdoc.Servers.MemberServer memberServer)
				{
					// The operation starter service is initialized only on member servers that are
					// not the domain master.
					if (!this.Server.IsDomainMaster)
					{
						try
						{
							this.OperationStarterService.Init();
						}
						catch (Exception ex)
						{
							Sioux.Fatal("Failed to initialize OperationStarterService", ex);
						}
					}
				}
				#endregion

				#region ProxyQueueEngine

				// Proxy queue configuration is loaded only when the cluster manager has a proxy
				// queue manager. A load failure is logged and startup goes on.
				if (this.ClusterManager.ProxyQueueManager != null)
				{
					// Synchroniser la configuration des queues avec la DB...
					if (Sioux.IsDebug) Sioux.Debug("Loading config for all ProxyQueues");
					try
					{
						await this.ClusterManager.ProxyQueueManager.LoadQueues(ct);
					}
					catch (Exception ex)
					{
						Sioux.Fatal("Failed to initialize Proxy Queue Manager", ex);
					}
				}
				#endregion

				// Scan storage is rooted at %data%/Scans. The returned tuple gives the data
				// manager, whether storage is secure, and the compression and protector that are
				// stored on the context below.
				var prepareScanResult = GetDataManager(this.ConfigScanDestinations, PathEnv.MapPath("%data%/Scans"));

				this.IsSecureScanStorageEnabled = prepareScanResult.isSecure;
				// Scan files are kept for the number of hours in scan-to-url/file-retention-hours,
				// 8 when it is not set.
				this.ScanTicketManager = new Renvolia.WES.Scan.ScanTicketManager(
					this.JsonDbQueues,
					prepareScanResult.dataManager,
					NodaTime.Duration.FromHours(ConfigRoot.GetInt("scan-to-url/file-retention-hours", 8)),
					this.Clock
				);

				this.ScanStorageCompression = prepareScanResult.compression;
				this.ScanStorageProtector = prepareScanResult.protector;

				#region Scan Workers

				this.ScanPostProcessorManager = new Renvolia.WES.Scan.ScanPostProcessing.ScanPostProcessorManager(this, this.JsonDbQueues, this.ScanTicketManager, ConfigScanPostProcessors,
					PathEnv.MapPath("%data%/ScanWorkTemp")
				);

				// The post-processor manager is initialized before the old scan storage cleanup
				// starts on the next step.
				this.ScanPostProcessorManager.Init();

				//note: on run dans un task pour pas bloquer le reste de l'initialisation
				TaskHelpers.Observed(Task.Run(() => CleanupOldScanStorage(ct), ct));
				#endregion

				#endregion

				#endregion
			}
			catch (Exception initException)
			{
				// Failure path: the flags are reset and waiters are released before rethrowing, so
				// callers do not wait forever for a readiness that will not come.
				Sioux.Fatal("Service PostInit failed!!!", initException);

				this.IsReady = false;
				StatusFlags.Online = false;
				StatusFlags.Starting = false;

				this.Notifications.SendServiceStartedErrorEvent(
					initException,
					"Service failed to start properly!",
					"PostInit Failed"
				);

				// Monitor.Pulse must be called while holding the lock on the same object, and it
				// wakes a single waiter.
				lock (this.Crystal)
				{
					Monitor.Pulse(this.Crystal); // This will release any pending Waith loop on crystal
				}

				throw;
			}

			// On success Starting is cleared here, outside the try; the failure path clears it in
			// the catch.
			StatusFlags.Starting = false;

			var freeMemory = HardwareInfo.GetAvailableMemory();
			var totalMemory = HardwareInfo.GetTotalMemory();

			#region Performance Counters

			// The performance counter may be absent, in which case the free memory figure is
			// simply not recorded.
			PerfCounters.StatsFreeMemory?.Set(freeMemory);

			#endregion

			if (Sioux.IsInfo)
			{
				Sioux.Info(
					$"Started with {KTL.FormatSize(freeMemory)} / {KTL.FormatSize(totalMemory)} free memory " +
					$"on the server ({HardwareInfo.GetProcessorNameString()} ; {HardwareInfo.MachineDescription}) " +
					$"at watchdoc={KTL.Round2Dec(SystemLoadManager.AverageWatchdocLoad, 2)}% ({KTL.Round2Dec(SystemLoadManager.CurrentWatchdocLoad, 2)}%)" +
					$" and cpu={KTL.Round2Dec(SystemLoadManager.AverageCpuLoad, 2)}% ({KTL.Round2Dec(SystemLoadManager.CurrentCpuLoad, 2)}%)" +
					" load factor"
				);

				// IP addresses and network state are logged only when info logging is on; they do
				// not affect startup.
				var ipAdresses = Net.NetworkAPI.GetLocalIpAddresses(false);
				if (ipAdresses?.Count > 0)
				{
					Sioux.Info("List of server IP address(es): " + String.Join(", ", ipAdresses));
				}
				else
				{
					Sioux.Info("The server does not seem to have any publicly visible IP addresses?");
				}

				if (!Net.NetworkAPI.IsNetworkAvailable)
				{
					Sioux.Warning("The server does not seem to have any active network connection!");
				}
			}

			// The started event is sent and IsReady is set before the pulse, so a woken waiter
			// already sees the context as ready.
			this.Notifications.SendServiceStartedEvent();

			this.IsReady = true;
			lock (this.Crystal)
			{
				Monitor.Pulse(this.Crystal); // This will release any pending Waith loop on crystal
			}

			// Configuration changes pending from startup are written only now, once the service is
			// ready.
			Config.SaveIfPending();
			Sioux.Info(Oem.Watchdoc.Name + " is ready. (Started in " + DateTime.Now.Subtract(this.m_lastRestartTime).FormatDuration() + ")");

			#region Cleanup du update operation

			// A current-update-operation node means the service is restarting after an update. The
			// outcome is reported through the operation starter service, and the node is removed
			// afterwards.
			if (this.ConfigGeneral.IsNotEmpty("current-update-operation"))
			{
				string info = this.ConfigGeneral.GetConfigNode("current-update-operation").OuterXml;
				if (Sioux.IsDebug) Sioux.Debug("We are currently restarting after an update!");
				if (Sioux.IsVerbose) Sioux.Verbose("UpdateOperationXml : " + info.Replace(Environment.NewLine, "").Replace("\t", ""));

				// With a missing process id, the default of -1 skips the wait on the update
				// process.
				int pid = this.ConfigGeneral.GetInt("current-update-operation/process-id", -1);

				var weSawTheExit = false;
				int exitCode = 0;
				if (pid > 0)
				{
					try
					{
						var childProcess = Process.GetProcessById(pid);
						// Waits at most 10 s (10000 ms) for the update process. If the process has
						// already gone, GetProcessById throws, the warning is logged and
						// weSawTheExit stays false, so the outcome falls back to the version
						// comparison.
						weSawTheExit = childProcess.WaitForExit((int) TimeSpan.FromSeconds(10).TotalMilliseconds);
						if (weSawTheExit) exitCode = childProcess.ExitCode;
					}
					catch (Exception ex)
					{
						if (Sioux.IsWarning) Sioux.Warning(string.Format("CurrentUpdateOperation : Failed to retrieve the process {0} (It may have already been stopped)", pid), ex);
					}
				}

				string prevVersion = this.ConfigGeneral.GetString("current-update-operation/initial-version");
				var operationId = this.ConfigGeneral.GetString("current-update-operation/operation-id");
				if (!string.IsNullOrEmpty(operationId))
				{
					if (Sioux.IsDebug) Sioux.Debug("OperationId found to be " + operationId);
					var tempFolder = this.ConfigGeneral.GetString("current-update-operation/temp-folder");

					if (Directory.Exists(tempFolder))
					{
						// Bien qu'on devrait s'attendre à avoir un seul fichier qu'on y retrouve toujours, on va supporter le cas d'utilisation de plusieurs fichiers

						string[] logFiles = Directory.GetFiles(tempFolder, "*.log");

						if (logFiles.Length >= 1)
						{
							try
							{
								var backupFolder = this.ConfigGeneral.GetString("current-update-operation/backup-folder");
								// Directory.Exists is false for an empty or missing path. The
								// throw then ends the block before any log line is sent, and the
								// temp folder is kept.
								if (!Directory.Exists(backupFolder)) throw new DirectoryNotFoundException("Directory '" + backupFolder + "' does not appear to exists...");

								//on va dumper chacune des lignes de log présent dans le fichier
								foreach (var logfile in logFiles)
								{
									if (Sioux.IsDebug) Sioux.Debug("Inserting log records from logfile '" + logfile + "' for update operation [" + operationId + "]");

									foreach (string line in File.ReadLines(logfile))
									{
										string log = line;
										// Lines starting with "20" and longer than 24 characters
										// lose their first 24 characters. A 30-character line of
										// that kind is sent as its last 6 characters.
										if (line.StartsWith("20") && line.Length > 24)
										{
											log = line.Substring(24);
										}
										await this.OperationStarterService.LogInfo(operationId, log, ct);
									}

									if (!string.IsNullOrEmpty(backupFolder))
									{
										var fileInfo = new FileInfo(logfile);
										string backupFile = Path.Combine(backupFolder, fileInfo.Name);
										if (Sioux.IsDebug) Sioux.Debug("Backuping logfile '" + logfile + "' to '" + backupFile + "' for update operation [" + operationId + "]");
										// File.Move throws if a file of that name is already in
										// the backup folder. The outer catch then stops the
										// remaining files and the folder deletion.
										File.Move(logfile, backupFile);
									}
								}
								if (Sioux.IsDebug) Sioux.Debug("Deleting temp folder '" + tempFolder + "' for successful update operation [" + operationId + "]");
								// The temp folder is deleted only after every log file has been
								// sent and moved.
								Directory.Delete(tempFolder, true);
							}
							catch (Exception ex)
							{
								if (Sioux.IsError) Sioux.Error("Failed to backup log files for operation [" + operationId + "]", ex);
							}
						}
						else
						{
							if (Sioux.IsWarning) Sioux.Warning("Failed to retrieve the current operation log file. Files count in temp folder : " + logFiles.Length);
						}
					}
					else
					{
						if (Sioux.IsWarning) Sioux.Warning("Failed to retrieve the current operation log file. Temp folder '" + tempFolder + "' doesn't exists");
					}

					// When the exit was seen, the exit code decides: 0 is success, anything else
					// is failure. Otherwise a version differing from the initial one (ignoring
					// case) counts as success, and an unchanged version counts as failure.
					if (weSawTheExit)
					{
						if (exitCode == 0)
						{
							await this.OperationStarterService.LogInfo(operationId, "The service has successfully been updated and is now running in version : " + this.Server.Version, ct);
						}
						else
						{
							await this.OperationStarterService.LogFailure(operationId, "Failed to update the service. Exit Code " + exitCode, ct);
						}
					}
					else if (!string.Equals(prevVersion, Server.Version, StringComparison.OrdinalIgnoreCase))
					{
						await this.OperationStarterService.LogInfo(operationId, "The service has successfully been updated and is now running in version : " + this.Server.Version, ct);
					}
					else
					{
						await this.OperationStarterService.LogFailure(operationId, "The service had a previous version of '" + prevVersion + "' and is now running in version '" + this.Server.Version + "'", ct);
					}
				}
				else
				{
					Sioux.Error("There is a current-update-operation node but no operation-id... Discarding...");
				}

				//ON NETTOIE LA CONFIG!
				this.ConfigGeneral.RemoveNode("current-update-operation");
				// The node is removed and saved on every path, including a missing operation id,
				// so an update outcome is handled only once.
				Config.Save();
			}
			else
			{
				if (Sioux.IsDebug) Sioux.Debug("This is a normal startup ... no update...");
			}
			#endregion
		}

		/// <summary>Tears down the Watchdoc context</summary>
		/// <returns>True if the context was previously running, false if it was already stopped</returns>
		/// <remarks>This will block until the service has fully torn down, and all critical tasks have completed</remarks>
		public bool Stop()
		{
			// Returns true at once when the context is not ready. Otherwise it blocks on StopAsync
			// with no cancellation.
			if (!IsReady) return true;
			var ct = CancellationToken.None;
			return this.StopAsync(ct).GetAwaiter().GetResult();
		}

		/// <summary>Stops, in the reverse order of InitAsync and PostInitAsync, what they started: the listeners, the telemetry, the scheduler, the queues, the server and the stores</summary>
		/// <remarks>A part that fails to stop is logged, and the others are still stopped.</remarks>
		public async Task<bool> StopAsync(CancellationToken ct)
		{
			// Returns false when there is nothing to stop. The Stopping flag stays raised until
			// every part below has been handled.
			if (!IsReady) return false;
			Sioux.Info(Oem.Watchdoc.Name + " is stopping...");
			StatusFlags.Stopping = true;

			// Only non-fatal exceptions are caught and logged as warnings; fatal ones escape and
			// end StopAsync.
			void TryStop(string what, Action stop)
			{
				try
				{
					stop();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning("Failed to stop " + what + ": [" + e.GetType().Name + "] " + e.Message);
				}
			}

			// The TCP conversion server reference is dropped even when it was not running.
			TryStop("TCPConv Server", () => { if (this.TcpConvServer is { IsRunning: true } tcpConv) tcpConv.Stop(); this.TcpConvServer = null; });
			TryStop("LDAP Server", StopLdapServer);
			TryStop("DSP Web Server", StopDspWebServer);
			TryStop("IPP Server", () => StopIppServer());
			TryStop("NetPod Server", StopNetPodServer);
			try
			{
				// Telemetry is stopped with await outside TryStop, because TryStop only takes a
				// synchronous action; failures are logged the same way.
				await StopTelemetryAsync(ct);
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("Failed to stop the telemetry: [" + e.GetType().Name + "] " + e.Message);
			}
			TryStop("Scheduler", () => this.Scheduler?.Stop());

			// as in Reboot, every queue is asked to stop before any is shut down
			var queues = EnumPrinterQueues<PrinterQueue>(true);
			foreach (var queue in queues) queue.InitiateShutdown(batched: true);
			foreach (var queue in queues) queue.Shutdown(batched: true);
			TryStop("Archive Manager", () => this.Archives?.Shutdown());
			// its database synchronization waits between passes (an hour), and is told to end here
			TryStop("GeoSites Manager", () => this.GeoSitesManager?.Shutdown());

			// Server.Stop runs before Server.Shutdown, both inside one TryStop, so a failing Stop
			// skips Shutdown.
			TryStop("Server", () => { this.Server?.Stop(); this.Server?.Shutdown(); });
			TryStop("Data Logger", () => this.DataLogger?.Stop());
			TryStop("Bank", () => this.Bank?.Shutdown());
			TryStop("Statistics", () => this.Statistics?.Shutdown());
			TryStop("Spooler", StopRenvoliaSpooler);
			TryStop("Json Database", StopJsonDatabase);
			TryStop("Load Manager", SystemLoadManager.Stop);

			// IsReady is cleared last, so a second Stop issued while this one runs still sees the
			// context as ready.
			this.IsReady = false;
			StatusFlags.Online = false;
			StatusFlags.Stopping = false;
			Sioux.Info(Oem.Watchdoc.Name + " is stopped");
			return true;
		}

		#endregion

		/// <summary>
		/// A null or empty collection reboots every queue and reruns PostInit. Otherwise only the
		/// given queues are shut down and warm-booted again. SpoolerIsRestarting stays raised until
		/// the finally block.
		/// </summary>
		public void Reboot(ICollection<PrinterQueue> queues)
		{
			// The assertion is checked only in debug builds; release builds reboot regardless of
			// queue state.
			Debug.Assert(StatusFlags.AreQueuesOnline);
			StatusFlags.SpoolerIsRestarting = true;

			Stopwatch reboot = Stopwatch.StartNew();

			try
			{
				if (queues != null)
				{
					// The one-second pause happens whenever a collection is passed, even an empty
					// one, but not for null.
					Thread.Sleep(TimeSpan.FromSeconds(1)); // 1 "sec"
				}

				bool reboot_all;

				if (queues == null || queues.Count == 0)
				{
					Sioux.Warning("  _   _   _______________________________________________   _   _  ");
					Sioux.Warning("_/!\\_/!\\_/Rebooting spooler subsystem after Windows crash\\_/!\\_/!\\_");

					queues = EnumPrinterQueues<PrinterQueue>(false);
					reboot_all = true;
				}
				else
				{
					Sioux.Warning("  _   _   ________________________________________________________   _   _  ");
					Sioux.Warning("_/!\\_/!\\_/Partial rebooting of spooler subsystem after queue crash\\_/!\\_/!\\_");

					foreach (PrinterQueue queue in queues)
					{
						Sioux.Warning("-> " + queue.Id + " (" + queue.Name + ")");
					}

					reboot_all = false;
				}

				// Every queue is asked to stop before any queue is shut down, and null entries are
				// skipped in both passes.
				foreach (PrinterQueue queue in queues)
				{
					queue?.InitiateShutdown(batched: true);
				}

				foreach (PrinterQueue queue in queues)
				{
					queue?.Shutdown(batched: true);
				}

				if (reboot_all)
				{
					// The list is cleared under the write lock so concurrent readers never see it
					// half cleared.
					using (ThreadMaster.WriteLockDisposable v = ThreadMaster.GetWriteLock(this.PrinterQueuesLock))
					{
						this.PrinterQueues.Clear();
					}

					this.PrintSystem?.PrepareForReboot();

					// Job tickets are cleared with a reason of "reboot-" followed by the server
					// id, before the queues are reloaded.
					this.ClusterManager.JobTicketManager?.ClearAllJobs("reboot-" + this.ServerId);

					LoadPrinterQueues();

					// The reloaded queues replace the old list. In the full case PostInit then
					// runs on a separate thread, so Reboot does not wait for the queues to warm
					// up.
					queues = EnumPrinterQueues<PrinterQueue>(false);
				}

				// Restartement des queues
				if (reboot_all)
				{
					//On redemarre le context principale.
					ThreadMaster.RunAsync(PostInit, true, Oem.Watchdoc.Name + "Reboot", ThreadPriority.AboveNormal);
				}
				else
				{
					// In the partial case each queue's cache is reset and it is warm-booted in its
					// own try, so one failure does not stop the others.
					foreach (PrinterQueue queue in queues)
					{
						try
						{
							queue.ResetInternalCache(false);
							queue.WarmBoot(true, false);
						}
						catch (Exception ex)
						{
							Sioux.Error(WmlMessages.CurrentApplication.GetLanguagePack(null, false).FormatMessage("whiteboard/alert/queuecrashed", queue.Name), ex);
						}
					}
				}

				// The final one-second pause is included in the measured restart time.
				Thread.Sleep(TimeSpan.FromSeconds(1)); // 1 "sec"
				reboot.Stop();

				if (Sioux.IsInfo) Sioux.Info(string.Format("Spooler subsystem restarted in {0:N1} sec", reboot.Elapsed.TotalSeconds));
				Notifications.SendAdminErrorEvent("The Windows Spooler service has crashed, and Watchdoc has restarted all the queues in order to recover from it! Please check the event logs and the general health of the server! Spooler crashes are usually caused by faulty drivers or print monitors.");
			}
			catch (Exception ex)
			{
				// Any failure here leaves the spooler offline; the finally block still clears
				// SpoolerIsRestarting.
				Sioux.Fatal("/!\\ SPOOLER FAILED TO REBOOT AND WILL STAY OFFLINE /!\\ " + ex.Message, ex);
			}
			finally
			{
				StatusFlags.SpoolerIsRestarting = false;
			}
		}

	}
}
