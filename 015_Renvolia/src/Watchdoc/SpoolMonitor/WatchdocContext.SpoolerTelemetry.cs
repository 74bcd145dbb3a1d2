/*
 * Starts and stops the subsystems held on this context: the spooler with its job store, the IPP
 * client factory, the reports communicator, the telemetry sender and its scheduled task, the LDAP
 * server and the TCPConv listener. It also lists the IPP endpoints and removes old scan storage.
 * Each start method reads its settings from a config node, tears down any instance already held in
 * the matching property, builds and starts a new one, and stores it back only after start
 * succeeds; most failures are logged rather than rethrown. StartJobStore and StartIppClientFactory
 * fill JobStore and IppClientFactory, and StartRenvoliaSpooler copies whatever those properties
 * hold at call time, so they reach the spooler only if they ran earlier. Telemetry runs as a named
 * scheduled task whose callback reads the current Telemetry property on every run.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Configuration;
using Renvolia.Crypto;
using Renvolia.Data.JsonDb;
using Renvolia.FinishingEdition.SpoolEdition;
using Renvolia.Injection;
using Renvolia.Ldap.Server;
using Renvolia.Networking.Snmp;
using Renvolia.Printing.Ipp.Server;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Spooling.IPP.Transport;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor.Reports;
using Renvolia.Watchdoc.Telemetry;
using Renvolia.WES.Elatec;
using Renvolia.WES.Elatec.Server;
using Renvolia.WES.OpenPlatform;

namespace Renvolia.Watchdoc.SpoolMonitor
{

	public partial class WatchdocContext : IWatchdocContext
	{

		/// <summary>
		/// Validates the storage folder synchronously, so configuration and access errors surface
		/// to the caller, then starts spooler initialisation in the background and returns at once
		/// without awaiting it.
		/// </summary>
		internal Task StartRenvoliaSpooler([NotNull] CancellationToken ct)
		{
			// %data% is expanded by PathEnv.MapPath. The same key and default are read again by
			// StartJobStore, so both resolve to the same base folder.
			var basePath = PathEnv.MapPath(ConfigDoxSpooler.GetString("local/spool-storage", "%data%/Spools"));
			if (string.IsNullOrWhiteSpace(basePath))
			{
				throw new InvalidOperationException("Missing required default spool storage path. Please set a valid value for '/config/renvolia-spooler/local/spool-storage'.");
			}

			// Checked only after path validation, so a missing path is reported even when
			// cancellation has already been requested.
			ct.ThrowIfCancellationRequested();

			// config
			var config = new RenvoliaSpoolerSettings
			{
				BasePath = basePath,
				ProfileTimeouts = ConfigDoxSpooler.GetBoolean("local/@profile-timeouts", false),
				IppFactory = IppClientFactory
			};

			// configures stores and serializer

			// - spool store
			var serializerType = ConfigDoxSpooler.GetString("local/serialisation-type", "JSONDB");
			// Only the exact strings "JSONDB" and "MEMORY" are accepted; the comparison is
			// case-sensitive, and any other value aborts startup.
			switch (serializerType)
			{
				case "JSONDB":
				{
					var dbPath = PathEnv.MapPath(ConfigDoxSpooler.GetString("local/spool-db-path", "%data%"));
					config.UsingJsonDbSerializer(dbPath);
					break;
				}
				case "MEMORY":
				{
					config.UsingMemorySerializer();
					break;
				}
				default:
					throw new NotSupportedException($"Unsupported spool serializer type '{serializerType}' defined in '/config/renvolia-spooler/local/serialization-type' !");
			}

			// - job store
			config.JobStore = JobStore;

			// Note: make sure the Spools folder exists
			var storagePath = System.IO.Path.Combine(basePath, "JobStore");
			// Creation failures are wrapped in InvalidOperationException with the folder path and
			// inner exception, so the caller sees which folder failed.
			if (!Directory.Exists(storagePath))
			{
				Sioux.Warning($"Creating missing spool storage folder '{storagePath}' ...");
				try
				{
					Directory.CreateDirectory(storagePath);
				}
				catch (Exception e)
				{
					throw new InvalidOperationException($"Failed to create the spool storage folder '{storagePath}': [{e.GetType().GetFriendlyName()}]{e.Message}", e);
				}
			}

			// The write check is on by default; turning it off skips the probe file entirely.
			if (ConfigDoxSpooler.GetBoolean("local/perform-write-check", true))
			{
				// make sure that we have a write access to that folder
				try
				{
					// A GUID-named file keeps concurrent probes from colliding, and DeleteOnClose
					// removes it as soon as the empty using block disposes the stream.
					using (File.Create(System.IO.Path.Combine(storagePath, "check-" + Guid.NewGuid() + ".tmp"), 4096, FileOptions.DeleteOnClose))
					{}
				}
				catch (Exception e)
				{
					throw new InvalidOperationException($"Failed to create test file in the spool storage folder '{storagePath}'. The spool requires read/write access to this folder in order to oprerate. [{e.GetType().GetFriendlyName()}]{e.Message}", e);
				}
			}

			Sioux.Info("Starting Renvolia Spooler...");
			var spooler = new RenvoliaSpooler(this, config);
			// Spooler is published before Init completes, so other code can see a spooler that is
			// still initialising or that later fails to start.
			Spooler = spooler;

			// schedule the initialisation (in background)
			var started = DateTime.UtcNow;

			// The continuation is registered with ct, so a cancellation before Init finishes can
			// stop it from running. A canceled Init matches neither branch below and is not
			// logged.
			spooler.Init(ct).ContinueWith((t) =>
			{
				var elapsed = DateTime.UtcNow - started;
				if (t.Status == TaskStatus.RanToCompletion)
				{
					Sioux.Info($"Renvolia Spooler startup complete after {elapsed.TotalSeconds:N1} seconds.");
				}
				else if (t.Status == TaskStatus.Faulted)
				{
					Sioux.Error($"Renvolia Spooler failed to start after {elapsed.TotalSeconds:N1} seconds!", t.Exception!.UnwrapIfAggregate());
				}
			}, ct);

			// Completes immediately; outcome of the background Init is reported only through the
			// log entries above.
			return Task.CompletedTask;
		}

		internal void StopRenvoliaSpooler()
		{
			var spooler = Spooler;
			// A second call, or a call before start, finds Spooler null and returns without doing
			// anything.
			if (spooler == null) return;

			try
			{
				// The property is cleared before Dispose, so callers reading Spooler no longer get
				// an instance that is being torn down.
				this.Spooler = null;

				spooler.Dispose();
			}
			catch (Exception e)
			{
				// Dispose failures are logged as a warning and not rethrown, so shutdown
				// continues.
				Sioux.Warning("Failed to properly stop Renvolia Spooler: [" + e.GetType().Name + "] " + e.Message);
			}
		}

		internal void StartRenvoliaSpoolEditor()
		{
			// Builds a SpoolEditor with every constructor argument null and publishes it through
			// the SpoolEditor property.
			var rules = new SpoolEditor(
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null);
			SpoolEditor = rules;
		}

		#region Telemetry Methods...

		/// <summary>Start the reports Communicator engine</summary>
		internal async Task StartReportsCommunicatorAsync(CancellationToken ct)
		{
			// Checked before anything is torn down, so without a scheduler the existing
			// communicator stays in place.
			if (EventScheduler is null)
			{
				throw new InvalidOperationException("Reports communicator module requires an Event Scheduler!");
			}
			var oldCommunicator = ReportsCommunicator;
			if (oldCommunicator != null)
			{ // shutdown previous one, if any
				Sioux.Info("Killing previous Report Communicator...");
				ReportsCommunicator = null;
				try
				{
					// Errors from shutting down the old communicator are swallowed so a new one
					// can still be started.
					await oldCommunicator.ShutdownAsync();
				}
				catch { }
			}

			Sioux.Info("Starting Report Communicator...");
			try
			{

				var engine = new ReportsCommunicatorEngine(this);
				// ReportsCommunicator and the provider registration are set only after Init
				// returns; if Init throws, the property ends up null and the scheduling step below
				// is skipped.
				engine.Init();

				ReportsCommunicator = engine;
				// Replaces any earlier ReportsCommunicatorEngine registration in Provider so
				// resolvers get the new instance.
				Provider.Replace<ReportsCommunicatorEngine>(engine);
			}
			catch (Exception exc)
			{
				Sioux.Fatal("Error occured while starting the Reports communicator module", exc);
				ReportsCommunicator = null;

			}

			// A freshly started communicator stays running when schedules are disabled; this check
			// only decides whether reports get scheduled.
			if (!ConfigNotifications.GetBoolean("config/schedules-enabled", false))
			{
				if (Sioux.IsVerbose) Sioux.Verbose("Reports communicator is disabled, nothing will be scheduled.");
				return;
			}

			// Re-reads the property, so it is false when the engine failed to initialise above.
			if (ReportsCommunicator != null)
			{ // The reports communicator must be loaded to go any further
				Sioux.Verbose("Scheduling all reports...");
				try
				{
					await ReportsCommunicator.ScheduleUserReportsAsync(ConfigNotifications, ct);
					Sioux.Verbose("Report Communicator started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error occured while scheduling the reports", e);
				}
			}
		}

		#endregion Telemetry Methods...

		#region OPEN Platform Methods...

		/// <summary>
		/// Iterator method: the HttpServer null check and the property reads run only when
		/// enumeration starts, not when this method is called.
		/// </summary>
		internal IEnumerable<IIppServerEndpoint> GetIppEndpoints()
		{
			var server = HttpServer;
			if (server == null)
			{
				throw new InvalidOperationException("HTTP server is not available");
			}

			// Endpoints labelled "IP" use ServerPublicIp, those labelled "FQDN" use ServerDns, and
			// those labelled "ALIAS" use ServerAliasDns.
			var domainName = this.ServerPublicIp;
			var localIp = this.ServerDns;
			var proxyIp = this.ServerAliasDns;

			var endpointLocal = server.PrimaryEndPoint;

			// Every endpoint shares the primary endpoint's listening port and is HTTPS/IPPS or
			// HTTP/IPP, depending on whether that endpoint is secure.
			var port = endpointLocal.ListeningPort;

			if (endpointLocal.Secure)
			{ // HTTPS
				yield return IppServerEndpoint.CreateHttps("HTTPS-IP", domainName, port);
				yield return IppServerEndpoint.CreateIpps("IPPS-IP", domainName, port);

				yield return IppServerEndpoint.CreateHttps("HTTPS-FQDN", localIp, port);
				yield return IppServerEndpoint.CreateIpps("IPPS-FQDN", localIp, port);

				// The alias pair is emitted only when the alias differs from ServerDns, giving 6
				// endpoints instead of 4; an equal alias would only duplicate the FQDN pair.
				if (proxyIp != localIp)
				{
					yield return IppServerEndpoint.CreateHttps("HTTPS-ALIAS", proxyIp, port);
					yield return IppServerEndpoint.CreateIpps("IPPS-ALIAS", proxyIp, port);
				}
			}
			else
			{ // HTTP
				yield return IppServerEndpoint.CreateHttp("HTTP-IP", domainName, port);
				yield return IppServerEndpoint.CreateIpp("IPP-IP", domainName, port);

				yield return IppServerEndpoint.CreateHttp("HTTP-FQDN", localIp, port);
				yield return IppServerEndpoint.CreateIpp("IPP-FQDN", localIp, port);

				if (proxyIp != localIp)
				{
					yield return IppServerEndpoint.CreateHttp("HTTP-ALIAS", proxyIp, port);
					yield return IppServerEndpoint.CreateIpp("IPP-ALIAS", proxyIp, port);
				}
			}
		}

		#endregion OPEN Platform Methods...

		/// <summary>
		/// Uses the same storage path and serializer choice as StartRenvoliaSpooler. JobStore is
		/// assigned only after Init succeeds, so a failed Init keeps the previous value. The
		/// storage properties are set before Init and reflect the configuration even then.
		/// </summary>
		internal async Task StartJobStore([NotNull] CancellationToken ct)
		{
			Sioux.Info("Starting Job Store...");

			// Same path resolution and empty check as StartRenvoliaSpooler, which appends the same
			// "JobStore" subfolder.
			var storagePath = PathEnv.MapPath(ConfigDoxSpooler.GetString("local/spool-storage", "%data%/Spools"));
			if (string.IsNullOrWhiteSpace(storagePath))
			{
				throw new InvalidOperationException("Missing required default spool storage path. Please set a valid value for '/config/renvolia-spooler/local/spool-storage'.");
			}

			// Cancellation is checked once here; after this point the folder and database setup
			// run through to Init.
			ct.ThrowIfCancellationRequested();

			storagePath = System.IO.Path.Combine(storagePath, "JobStore");
			if (!Directory.Exists(storagePath))
			{
				// Unlike StartRenvoliaSpooler, folder creation is not wrapped here, so an IO
				// exception propagates to the caller unchanged.
				Directory.CreateDirectory(storagePath);
			}

			// - job store database
			JsonDbConfiguration dbConfig;
			var serializerType = ConfigDoxSpooler.GetString("local/serialisation-type", "JSONDB");
			// Mirrors the serializer switch in StartRenvoliaSpooler, with the same accepted values
			// and the same failure on any other value.
			switch (serializerType)
			{
				case "JSONDB":
				{
					var dbPath = PathEnv.MapPath(ConfigDoxSpooler.GetString("local/spool-db-path", "%data%"));
					dbConfig = new JsonDbDiskConfiguration { DataDirectory = dbPath };
					break;
				}
				case "MEMORY":
				{
					dbConfig = new JsonDbMemoryConfiguration();
					break;
				}
				default:
					throw new NotSupportedException($"Unsupported spool serializer type '{serializerType}' defined in '/config/renvolia-spooler/local/serialization-type' !");
			}

			// The job database is named "JobStore"; with JSONDB it is stored under the
			// spool-db-path directory, not under the storage folder.
			var serializer = new JsonDbJobStoreSerializer(new JsonDatabase("JobStore", dbConfig));

			// - data storage (optionally secured)
			var (dataManager, isEnabled, protector, compression) = GetDataManager(ConfigDoxSpooler, storagePath);
			// These three properties are assigned before Init runs.
			IsSecureSpoolStorageEnabled = isEnabled;
			SpoolStorageCompression = compression;
			SpoolStorageProtector = protector;

			var store = new JobStore(dataManager, serializer, Clock);
			// If Init throws or is canceled, the exception propagates and the new store is never
			// published.
			await store.Init(ct);
			JobStore = store;

			Sioux.Verbose("Job Store started.");
		}

		internal void StartIppClientFactory()
		{
			Sioux.Info("Starting IppClientFactory");

			// Looks up the queue configuration: first a local queue, then through the cluster's
			// proxy queue manager when one exists. It yields null when neither has the queue.
			Func<string, CancellationToken, Task<SpoolingQueueConfig>> getter = async (queueId, ct) =>
			{
				var queue = GetQueue(queueId, false);
				if (queue is not null)
				{
					return queue.ExtractSpoolingQueueConfig();
				}

				if (ClusterManager.ProxyQueueManager is not null)
				{
					var (result, managerQueueToForward) = await ClusterManager.ProxyQueueManager.TryGetQueue(queueId, ct);

					// A false result or a null queue from the proxy manager both count as not
					// found.
					if (result == false || managerQueueToForward == null)
					{
						// le wd manager ne dispose pas de la queue en question
						return null;
					}

					queue = managerQueueToForward;

					return queue.ExtractSpoolingQueueConfig();
				}

				return null;
			};

			// Only local queues are saved; a configuration for a queue known only to the proxy
			// manager is silently dropped.
			Action<string, SpoolingQueueConfig> setter = (queueId, config) =>
			{
				var queue = GetQueue(queueId, false);
				if (queue is not null)
				{
					// il existe
					queue.SaveSpoolingQueueConfig(config);
				}
			};

			// The last delegate opens an SNMP connection for a given address; the factory calls it
			// when it needs one.
			var ippClientFactory = new IppClientFactory(getter, setter, Clock, address =>
			{
				return SnmpConnection.Create(address);
			});

			IppClientFactory = ippClientFactory;
		}

		/// <summary>
		/// Decides between a secured and a plain data manager over a disk store rooted at the spool
		/// storage path. The returned enums are the configured values in both branches.
		/// </summary>
		private (IDataManager dataManager, bool isSecure, ProtectorProvider protector, CompressionProvider compression) GetDataManager([NotNull] ConfigNode node, [NotNull] string spoolStoragePath)
		{
			// get the data store
			bool secured = node.GetBoolean("local/secure-storage/@enabled", false);
			// Both providers default to None when their keys are absent.
			var compressionProvider = node.GetEnum<CompressionProvider>("local/secure-storage/compression-provider", CompressionProvider.None);
			var protectionProvider = node.GetEnum<ProtectorProvider>("local/secure-storage/protection-provider", ProtectorProvider.None);

			IDataManager providerManager;
			// Secured storage needs the enabled flag and at least one non-None provider. With
			// enabled=true and both providers None, the plain manager is used and isSecure is
			// false.
			if (secured && (compressionProvider != CompressionProvider.None || protectionProvider != ProtectorProvider.None))
			{
				ISecuredDataProtectionProvider protectionProviderInstance;
				// Only AES yields a real protector; any other value, None included, gets
				// FakeDataProtectionProvider. Example: enabled, Zstd and None give
				// ZStandardCompressionProvider with FakeDataProtectionProvider, and isSecure is
				// true.
				if (protectionProvider == ProtectorProvider.AES)
				{
					protectionProviderInstance = new SecuredFileAesDataProtectionProvider();
				}
				else
				{
					protectionProviderInstance = new FakeDataProtectionProvider();
				}

				ISerializableDataCompressionProvider compressionProviderInstance;
				if (compressionProvider == CompressionProvider.Zstd)
				{
					compressionProviderInstance = new ZStandardCompressionProvider();
				}
				else
				{
					compressionProviderInstance = new FakeDataCompressionProvider();
				}

				// Keys come from SecuredKeysManager on this context.
				providerManager = new SecuredDataManager(SecuredKeysManager, protectionProviderInstance, compressionProviderInstance, new DiskSecuredDataStore(spoolStoragePath));
				return (providerManager, true, protectionProvider, compressionProvider);
			}
			else
			{
				providerManager = new UnsecureDataManager(new DiskSecuredDataStore(spoolStoragePath));
				return (providerManager, false, protectionProvider, compressionProvider);
			}
		}

		/// <summary>
		/// Removes all old temporary scan storage directories
		/// </summary>
		public async Task CleanupOldScanStorage(CancellationToken ct)
		{
			// Records whether either legacy folder existed; database keys are cleaned only in that
			// case.
			var removedSomething = false;
			// se débarasser des anciens répértoires de scan
			var scanDir = PathEnv.MapPath("%data%/scanfiles");
			if (Directory.Exists(scanDir))
			{
				removedSomething = true;
				// Recursive delete; any IO failure propagates to the caller and leaves the cleanup
				// unfinished.
				Directory.Delete(scanDir, true);
			}

			// Supprimer l'ancien dossier FILEHOLDER indiqué dans le nom du répertoire sharé
			var fileholderDir = PathEnv.MapPath("FILEHOLDER");
			// "FILEHOLDER" has no %data% token, so PathEnv.MapPath resolves it as a bare relative
			// name.
			if (Directory.Exists(fileholderDir))
			{
				removedSomething = true;
				Directory.Delete(fileholderDir, true);
			}

			// supprimer tous les anciens scans queues storage
			if (removedSomething && JsonDbQueues != null)
			{
				// Only physical queues are scanned for keys; other queue types keep their entries.
				var queueIdList = EnumPrinterQueues<PhysicalQueue>(false)
					.Select(q => q.Id);
				foreach (var queueId in queueIdList)
				{
					// Each returned key is combined again with the "queueId:SCAN:" prefix before
					// deletion. Deletes for one queue run concurrently; queues are processed one
					// after another.
					var result = await JsonDbQueues.EnumKeysAsync($"{queueId}:SCAN:*", ct);

					await Task.WhenAll(result.Select(k => JsonDbQueues.DeleteAsync($"{queueId}:SCAN:{k}", ct)));
				}
			}
		}

		#region Telemetry

		/// <summary>
		/// (Re)starts the telemetry subsystem and schedules the telemetry task, if allowed by the configuration and the license.
		/// </summary>
		internal async Task StartTelemetryIfPossibleAsync([NotNull] CancellationToken ct)
		{
			// Checked first, so without a scheduler nothing is torn down and an exception is
			// thrown.
			if (EventScheduler is null)
			{
				throw new InvalidOperationException("Telemetry Sender module requires an Event Scheduler!");
			}

			// Make sure that the task is definitly killed
			await EventScheduler.DeleteTaskAsync("TelemetryTask", false, ct);

			var oldTelemetry = Telemetry;
			if (oldTelemetry != null)
			{ // shutdown previous one, if any
				Sioux.Info("Killing previous Telemetry Server...");
				Telemetry = null;
				try
				{
					// Shutdown errors from the old sender are swallowed so a restart can continue.
					oldTelemetry.Shutdown();
				}
				catch { }
			}

			// Disabled in config or by the license, the method returns with no sender and no
			// scheduled task, because both were removed above.
			if (!ConfigTelemetry.GetBoolean("enabled", false))
			{
				if (Sioux.IsVerbose) Sioux.Verbose("Telemetry Server is disabled.");
				return;
			}

			if (!License.IsTelemetryEnabled)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("Telemetry Server cannot be enabled because it is not allowed by the current License!");
				return;
			}

			Sioux.Info("Starting Telemetry SubSystem...");
			try
			{
				var host = ConfigTelemetry.GetString("host", "localhost");
				var secure = ConfigTelemetry.GetBoolean("ssl", true);
				// The default port depends on the ssl flag: 5756 when secure, 5757 otherwise. An
				// explicit port setting overrides both.
				var port = ConfigTelemetry.GetInt("port", secure ? 5756 : 5757);

				if (Sioux.IsInfo)
				{
					Sioux.Info($"Will send telemetry data to {host}:{port}{(secure ? " (Secure)" : string.Empty)}");
				}

				bool sendIgnoredQueues = ConfigTelemetry.GetBoolean("include-virtual-queues", false);

				bool keepAlive = ConfigTelemetry.GetBoolean("keep-alive", true);

				// create the sender component
				var sender = new TelemetrySender(
					this,
					host,
					port,
					secure,
					sendIgnoredQueues,
					keepAlive
				);

				// initialze it (and wait for startup)
				sender.Init();

				// Published only after Init returns; on failure Telemetry is reset to null below.
				this.Telemetry = sender;

				Sioux.Verbose("Telemetry SubSystem started.");
			}
			catch (Exception exc) when (!exc.IsFatalError())
			{
				Sioux.Fatal("Error occured while starting the Telemetry module", exc);
				Telemetry = null;
			}

			// Scheduling runs even when the sender failed to start; each run then finds Telemetry
			// null and only returns its state.
			var scheduled = await ScheduleTelemetryAsync(ct);

			if (!scheduled && Sioux.IsWarning)
			{
				Sioux.Warning("The telemetry task has not been started. No information will be sent !");
			}
		}

		/// <summary>
		/// Stop telemetry background task and subsystem when local configuration is changed to be <c>enabled=false</c>
		/// </summary>
		internal async Task StopTelemetryAsync(CancellationToken ct)
		{
			// Only acts when a sender exists, so with no sender the scheduled task is also left
			// untouched.
			var telemetry = Telemetry;
			if (telemetry != null)
			{
				Sioux.Info("Stopping Telemetry Subsystem...");
				// Cleared before the task is deleted, so a run already in progress sees null and
				// sends nothing.
				Telemetry = null;
				try
				{
					await EventScheduler.DeleteTaskAsync("TelemetryTask", false, ct);
					telemetry.Shutdown();

					Sioux.Verbose("Telemetry Subsystem stopped.");
				}
				catch (Exception e)
				{
					// Deletion or shutdown errors are logged and not rethrown; Telemetry stays
					// null.
					Sioux.Warning("Telemetry Subsystem failed to stop: [" + e.GetType().GetFriendlyName() + "] " + e.Message);
				}
			}
		}

		public string GenerateRestServerApiUrl()
		{
			const string baseUrlFormat = "https://{0}:{1}/{2}/server";
			var host = ServerDns;
			var port = HttpServer?.EndPoints?.FirstOrDefault(x => x.Secure)?.PublicPort ?? 5753; // default https port
			var path = Oem.Watchdoc.Name.ToLowerInvariant();

			return string.Format(baseUrlFormat, host, port, path);
		}

		/// <summary>Schedules the telemetry data send task on a regular basis.</summary>
		private Task<bool> ScheduleTelemetryAsync(CancellationToken ct)
		{
			// Repeats the caller's config and license checks so this method returns false by
			// itself when either blocks telemetry.
			if (!ConfigTelemetry.GetBoolean("enabled", false))
			{
				if (Sioux.IsInfo) Sioux.Info($"Cannot schedule the telemetry because it is disabled in the config");
				return Task.FromResult(false);
			}

			if (!License.IsTelemetryEnabled)
			{
				if(Sioux.IsWarning)
					Sioux.Warning("Telemetry Server cannot be enabled because it is not allowed by the current License!");
				return Task.FromResult(false);
			}

			ct.ThrowIfCancellationRequested();

			var reccurence = ConfigTelemetry.GetString("occurrence", "* * * * *");
			int randomDelay = ConfigTelemetry.GetInt("random-delay", 0);
			// The random-delay setting travels in the task state under "state.random", which
			// LaunchTelemetryTaskAsync reads back on each run.
			var stateInitialized = new JsonObject
			{
				["state.random"] = randomDelay
			};

			return EventScheduler.ScheduleTaskAsync(
				"TelemetryTask",
				stateInitialized,
				false, 5,
				reccurence,
				LaunchTelemetryTaskAsync,
				null,
				null,
				false,
				ct);
		}

		/// <summary>
		/// Scheduled callback. Every path returns the incoming state unchanged, so "state.random"
		/// persists across runs, and errors are logged instead of failing the task.
		/// </summary>
		private async Task<JsonObject> LaunchTelemetryTaskAsync(JsonObject jsonData, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			try
			{
				// Read once into a local, so a concurrent stop that clears the property does not
				// affect this run.
				var telemetry = this.Telemetry;
				if (telemetry != null)
				{
					if (Sioux.IsDebug) Sioux.Debug("Preparing telemetry data...");

					#region random delay handling

					var randomDelay = jsonData.Get<int>("state.random");

					if (randomDelay > 0)
					{
						// Masking with Int32.MaxValue clears the sign bit, so the delay lies in
						// 0..randomDelay-1. Example: a masked hash of 1234567 and randomDelay 60
						// give 1234567 % 60 = 7 seconds.
						var delay = ((ServerName.GetHashCode() & Int32.MaxValue) % randomDelay);
						if (Sioux.IsDebug)
						{
							Sioux.Debug($"Delay detected with value {randomDelay}. Will wait for {delay} seconds before sending telemetry data");
						}

						await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false);

						if (Sioux.IsDebug)
						{
							Sioux.Debug($"Waiting delay ended, preparing telemetry data.");
						}
					}
					#endregion

					try
					{
						// When the context is not ready, this run sends nothing and the next
						// scheduled run tries again.
						if (!telemetry.Context.IsReady)
						{
							return jsonData;
						}

						// send the request
						telemetry.PreparePacket();
						if (Sioux.IsDebug) Sioux.Debug("Telemetry packet has been queued for delivery.");
					}
					catch (Exception exc) when (!exc.IsFatalError())
					{
						Sioux.Warning("Failed to prepare the Telemetry packet: [" + exc.GetType().Name + "] " + exc.Message);
					}
				}
			}
			catch (Exception exc) when (!exc.IsFatalError())
			{
				if (Sioux.IsError) Sioux.Error("An error occurred while executing LaunchTelemetryTaskAsync()", exc);
			}

			return jsonData;
		}

		#endregion Telemetry

		#region LDAP...

		/// <summary>Crée et démarre le serveur LDAP</summary>
		internal void StartLdapServerIfPossible()
		{
			// Any running server is stopped first, so calling this again acts as a restart, and
			// disabling the feature leaves no server running.
			StopLdapServer();

			// The server is enabled by default when the key is absent.
			if (!ConfigDsp.GetBoolean("ldap/server-enabled", true))
			{
				if (Sioux.IsInfo) Sioux.Info("Will not start LDAP Server because it is disabled in the configuration.");
				return;
			}

			Sioux.Info("Starting LDAP Server...");

			try
			{
				var responder = new OpenPlatformLdapResponder(this);

				// forward some parameters from the configuration vers le serveur
				var cfg = new DspLdapServerConfig(
					ldapResponder: responder,
					bindAddress: IPAddress.Any,
					nonSslPort: ConfigDsp.GetInt("ldap/server-port"),
					sslPort: ConfigDsp.GetInt("ldap/server-ssl-port"),
					timeout: ConfigDsp.GetInt("ldap/timeout"),
					maxConnections: ConfigDsp.GetInt("ldap/max-connections"),
					receiveBufferSize: ConfigDsp.GetInt("ldap/receive-buffer-size"),
					cardSearchAttributeName: ConfigDsp.GetString("ldap/card-search-attribute"),
					pinSearchAttributeName: ConfigDsp.GetString("ldap/pin-search-attribute"),
					dumpPacketEnable: ConfigDsp.GetBoolean("ldap/dump-packet-enable"),
					dumpPacketPath: ConfigDsp.GetString("ldap/dump-packet-path")
				);

				// créer et démarrer le serveur LDAP

				var server = new DspLdapServer(cfg);
				server.Start();
				// Assigned only after Start succeeds; on failure the property is reset to null.
				LdapServer = server;

				Sioux.Verbose("LDAP Server started.");
			}
			catch (Exception exc) when (!exc.IsFatalError())
			{
				if (Sioux.IsFatal) Sioux.Fatal("Failed to start LDAP server!", exc);
				LdapServer = null;
			}
		}

		/// <summary>Stoper le serveur LDAP s'il est en cours d'exécution</summary>
		internal void StopLdapServer()
		{
			var ldapServer = LdapServer;
			if (ldapServer != null)
			{
				if (Sioux.IsDebug) Sioux.Debug("Stopping LDAP Server...");
				// Cleared before stopping, so other code no longer sees the server while it shuts
				// down.
				LdapServer = null;
				try
				{
					// Stop is called only on a running server; one that failed or already ended is
					// just dropped.
					if (ldapServer.IsRunning)
					{
						ldapServer.Stop();
					}

					if (Sioux.IsVerbose) Sioux.Verbose("LDAP Server has been stopped.");
				}
				catch (Exception exc) when (!exc.IsFatalError())
				{
					Sioux.Warning("Failed to stop NetPOD Server: [" + exc.GetType().Name + "] " + exc.Message);
				}
			}
		}

		#endregion

		#region WES...

		internal void StartTcpConvServerIfPossible()
		{
			// Replaces any existing listener; Stop is called only when it reports running.
			var oldTcpConv = TcpConvServer;
			if (oldTcpConv != null)
			{ // shutdown previous one, if any
				Sioux.Info("Killing previous DSP TCPConv Server");
				TcpConvServer = null;
				if (oldTcpConv.IsRunning)
				{
					oldTcpConv.Stop();
				}
			}

			// Read from ConfigRoot, unlike the LDAP settings; the server is enabled when the key
			// is absent.
			if (!ConfigRoot.GetBoolean("dsp/tcpconv/server-enabled", true))
			{
				if (Sioux.IsInfo) Sioux.Info("DSP TCPConv Server is disabled");
				return;
			}


			Sioux.Info("Starting TCPConv Server...");
			try
			{
				var elatec = new ElatecResponder(this);

				var config = new DspTcpConvListenerConfig(this, elatec);
				var listener = new DspTcpConvListener(config);
				listener.Start();
				// Published only after Start succeeds; any exception is logged and the property is
				// left null.
				TcpConvServer = listener;

				Sioux.Verbose("TCPConv Server started.");
			}
			catch (Exception exc)
			{
				if (Sioux.IsError) Sioux.Error("Could not start TCPConv Server", exc);
				TcpConvServer = null;
			}
		}

		#endregion
	}
}
