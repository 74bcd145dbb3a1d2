/*
 * Starts the service once. It resets the status flags, tunes the thread pool, checks and prepares
 * the configuration, sets up key protection and FIPS mode, then creates the local server role and
 * brings up each subsystem that is enabled in Modules, in a fixed order. Most subsystem failures
 * are logged as fatal and startup continues; an unloaded configuration or a failure to create the
 * local server throws instead. The final warm-up goes to PostInitAsync, either awaited here or run
 * on its own thread through PostInit. m_lastRestartTime is shared with that later stage and is set
 * before it runs.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Security.Cryptography;
	using System.Security.Principal;
	using System.Threading.Channels;
	using Renvolia.Data.JsonDb;
	using Renvolia.Diagnostics;
	using Renvolia.IO.Compression;
	using Renvolia.Monitoring.ExpertSystem;
	using Renvolia.Monitoring.Reporting;
	using Renvolia.Security.Cryptography;
	using Renvolia.Text;
	using Renvolia.Threading;
	using Renvolia.Tools;
	using Renvolia.Crypto;
	using Renvolia.Watchdoc.Archiving.Local;
	using Renvolia.Watchdoc.Filters;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.Watchdoc.Pricings;
	using Renvolia.Watchdoc.Profiles;
	using Renvolia.Web;
	using Renvolia.Web.DataProtection;
	using System;
	using System.Linq;
	using System.Management;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Web;
	using Renvolia;
	using Renvolia.Configuration;
	using Renvolia.Globalization.Wml;
	using Renvolia.Logging.Distributed;
	using Renvolia.Security;
	using Renvolia.Spooling;
	using Renvolia.Threading.Tasks;
	using Renvolia.Time;
	using Renvolia.WES;
	using Renvolia.Watchdoc.HAL;
	using Renvolia.Watchdoc.NetMon;
	using Renvolia.Watchdoc.Servers;
	using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
	using Renvolia.Watchdoc.SpoolMonitor.ClientsConfiguration;
	using Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates;
	using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
	using System.ServiceProcess;
	using System.Threading.Tasks.Dataflow;
	using Renvolia.Collections.Caching;
	using Renvolia.IO;
	using Renvolia.Printing.Ipp;
	using Renvolia.Security.Certificates;
	using Renvolia.Watchdoc.SpoolMonitor.API;

	public partial class WatchdocContext : IWatchdocContext
	{

		/// <summary>
		/// When inline is true, the task completes only after PostInitAsync has finished. Otherwise
		/// the warm-up runs on a separate thread and this method returns without waiting for it. ct
		/// reaches only the awaited start-up calls; the synchronous module blocks do not check it.
		/// </summary>
		public async Task InitAsync(bool inline, CancellationToken ct)
		{
			// A call made once the context is ready does nothing, so the status flags and the
			// subsystems set up below are left as they are.
			if (this.IsReady) return; // already done

			Sioux.Info(Oem.Watchdoc.Name + " is starting...");

			// A fresh flags object replaces any earlier one. It marks the service as starting and
			// not yet online while the subsystems come up.
			StatusFlags = new();
			StatusFlags.Online = false;
			StatusFlags.Starting = true;

			// register the moment we are actually started
			// (note: needs to be set before the PostInit has been called)
			m_lastRestartTime = DateTime.Now;

			// threadpool
			try
			{
				// Example with 4 cores: threads = 16, so at least 16 worker and 16 I/O threads are
				// kept, with a ceiling of 320 each. The maximum is set first so that it never sits
				// below the new minimum.
				int cores = HardwareInfo.GetCpuCount();
				int threads = cores * 4; //increase number of threads per processor (from 1)
				ThreadPool.SetMaxThreads(threads * 20, threads * 20);
				ThreadPool.SetMinThreads(threads, threads);
			}
			catch (Exception e)
			{
				// Failures here, including from the CPU count, only leave the thread pool at its
				// current limits; startup goes on.
				Sioux.Warning("Failed to setup the ThreadPool and threads: [" + e.GetType().Name + "] " + e.Message);
			}

			// init Load Manager and start it
			SystemLoadManager.Start();

			// This check runs after SystemLoadManager.Start, so the load manager is already
			// running when this throws.
			if (!Config.IsValid)
			{
				Sioux.Fatal("Configuration must already be loaded!");
				throw new InvalidOperationException("Configuration file must be loaded before initializing the service!");
			}

			SetupInternalConfig();

			// Deferred saves are on unless the option is set to true. The SaveLater call below
			// depends on this.
			if (!ConfigGeneral.GetBoolean("disable-deferred-config-save", false))
			{
				if (Sioux.IsDebug) Sioux.Debug("Deferred configuration saves are allowed");
				Config.IsDeferredSaveAllowed = true;
			}

			if (!Config.IsSaveDisabled && ConfigGeneral.GetBoolean("backup-config-startup", true))
			{
				// The backup goes next to the loaded configuration file under a fixed name. It is
				// skipped when saving is disabled, and a failure only logs a warning.
				string backupFile = Path.Combine(Path.GetDirectoryName(Config.Path), "config.startup.bak");
				try
				{
					Config.Backup(backupFile, false);
				}
				catch (Exception e)
				{
					Sioux.Warning("Failed to backup previous config.xml file: [" + e.GetType().Name + "] " + e.Message);
				}
			}

			GalleryManager = new GalleryManager(this);

			// The configuration is upgraded before any later subsystem reads its own section.
			CheckAndUpgradeConfiguration(this.ServerVersion);

			ConfigureDnsHelper();

			try
			{
				// If the constructor throws, the property is not assigned. If Init throws, it
				// holds an instance that was never initialised. Either way only an error is logged
				// and startup continues.
				SecuredKeysManager = new SecuredKeysManager(this.ConfigProvider);
				var dataProtectionProvider = new DpapiDataProtectionProvider(DataProtectionScope.LocalMachine);
				SecuredKeysManager.Init(dataProtectionProvider.CreateProtector(""));
			}
			catch (Exception ex)
			{
				Sioux.Error("Unable to initialize the SecuredKeysManager : " + ex.Message, ex);
			}

			// Configure Secure password encryption
			if (SecureConfig.Init())
			{
				// A true result from Init means the configuration changed; a deferred save is
				// queued rather than writing the file at once.
				Config.SaveLater();
			}

			// On a first run, password encryption is switched on in the configuration node.
			// Nothing here saves it right away.
			if (IsFirstTime)
			{
				ConfigNode passwordPolicy = GetConfigNode("general/password-encryption");
				passwordPolicy.SetBoolean("enabled", true);
			}

			// enforce FIPS if required by policy

			try
			{
				// The hash providers are remapped before the server and the modules below are
				// started.
				if (FipsHelper.IsFipsComplianceEnforced)
				{
					if (Sioux.IsWarning) Sioux.Warning("FIPS compliance is enforced by policy. Will use the set of authorized algorithms, but some features may not be available!");

					// Enforce all the classes allowed in FIPS compliance mode
					FipsHelper.RemapHashProviders();
				}
				else
				{
					if (Sioux.IsInfo) Sioux.Info("FIPS compliance is not required. Using default algorithm implementations.");
				}
			}
			catch (Exception x)
			{
				// A failure is logged as fatal but does not stop startup.
				Sioux.Fatal("Failed to configure FIPS compliance", x);
			}

			if (Modules.WmlEnabled)
			{
				ConfigureWml();
			}

			//configure global event settings
			if (Modules.EventsEnabled)
			{
				Sioux.Verbose($"Loading events...");
				try
				{
					this.Notifications.Init();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// The filter on !IsFatalError lets fatal errors propagate out of InitAsync.
					// Every other exception is only logged. The same pattern is used by the module
					// blocks below.
					Sioux.Fatal("Failed to load the Events configuration", e);
				}
			}

			ConfigureLicense();

			Sioux.Verbose($"Starting Server Manager...");
			try
			{
				// Server is assigned before Init, so Init and ComputeServerTags can read it
				// through this context.
				var server = CreateLocalServer();
				this.Server = server;
				server.Init();

				ComputeServerTags();

				// The role is matched on the runtime type. A server of any other type logs
				// nothing.
				switch (server)
				{
					case MasterServer ms:
					{
						Sioux.Info($"Local server {ms.Id} ({ms.Guid}) is the MASTER of domain {ms.DomainId}, with {ms.DomainController.MemberCount} member(s)");
						break;
					}
					case SlaveServer ss:
					{
						Sioux.Info($"Local server {ss.Id} ({ss.Guid}) is a SLAVE in domain {ss.DomainId}, ruled by {ss.DomainPrimaryServer} ({ss.DomainController.PrimaryMaster.Uri}), with status {ss.MembershipState}/{ss.MembershipOperation}");
						break;
					}
					case SingleServer single:
					{
						Sioux.Info("Local server " + single.Id + " (" + single.Guid + ") is running in SINGLE mode.");
						break;
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Unlike the module blocks below, this failure clears Server and rethrows, which
				// aborts InitAsync.
				Sioux.Fatal("A problem has occurred while activating the Watchdoc Server sub-system: " + e.Message + ". Please consult the logs and check the configuration file.", e);
				this.Server = null;
				throw;
			}

			// Start the scheduler
			await StartSchedulerAsync(ct);

			if (Modules.RenvoliaSpoolerEnabled)
			{
				// The job store is started before the IPP client factory and the spooler, and the
				// spool editor comes last.
				await StartJobStore(ct);
				StartIppClientFactory();
				await StartRenvoliaSpooler(ct);
				StartRenvoliaSpoolEditor();
			}

			if (Modules.TelemetryEnabled)
			{
				await StartTelemetryIfPossibleAsync(ct);
			}

			// Master, single and any other non-slave servers start the reports communicator.
			// Server is never null here, because a failure above rethrows.
			if (this.Server is not SlaveServer)
			{
				await StartReportsCommunicatorAsync(ct);
			}

			ConfigurePerfCounters();

			if (Modules.DataLoggerEnabled || Modules.QueuesEnabled)
			{
				ConfigureDataLogger();
			}

			// Both the module flag and this context's own ClusterEnabled setting must be true.
			if (Modules.ClusterEnabled && this.ClusterEnabled)
			{
				// cluster should be BEFORE dataSource or workflows, because they depend on it ...
				ConfigureCluster();
			}

			if (Modules.SpoolerEnabled)
			{
				ConfigureSpooler();
			}

			if (Modules.GeoSitesManagerEnabled)
			{
				Sioux.Info("Starting GeoSitesManager...");
				try
				{
					// Only a master or single server updates the geosite database; other roles
					// just load the stored information.
					GeoSitesManager.UpdateDatabase = this.Server is MasterServer or SingleServer;
					GeoSitesManager?.Init();
					GeoSitesManager?.LoadInfos();
					Sioux.Verbose("GeoSiteManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while starting the GeoSites Manager", e);
				}
			}

			if (Modules.LanguageParserEnabled)
			{
				ConfigureSpoolParsers();
			}

			if (Modules.AuthManagerEnabled)
			{
				Sioux.Info("Starting AuthManager...");
				try
				{
					this.Authentication?.Init();
					Sioux.Verbose("AuthManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while starting the User Directory Manager", e);
				}
			}

			if (Modules.FilterManagerEnabled)
			{
				Sioux.Info("Starting FilterManager...");
				try
				{
					this.Filters.Init();
					Sioux.Verbose("FilterManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while loading the Filters configuration", e);
				}
			}

			if (Modules.InstanceManagerEnabled)
			{
				Sioux.Info("Starting InstanceManager...");
				try
				{
					this.Instances.Init();
					Sioux.Verbose("InstanceManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while loading the Instances configuration", e);
				}
			}

			// Scan destinations have their own try block, so they still load when Instances.Init
			// failed above.
			if (Modules.InstanceManagerEnabled)
			{
				Sioux.Info("Loading Scan Destinations...");
				try
				{
					ScanDestinations.Init();
					if (IsFirstTime)
					{
						// Default destinations are created only on a first run.
						ScanDestinations.CreateDefaultDestinations();
					}
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while loading the Scan Destinations from configuration", e);
				}
			}

			if (Modules.FinishingTemplatesManagerEnabled)
			{
				Sioux.Info("Starting FinishingTemplateManager...");
				try
				{
					this.FinishingTemplates.Init();
					Sioux.Verbose("FinishingTemplateManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while loading the FinishingTemplateManager configuration", e);
				}
			}

			if (Modules.ProfileManagerEnabled)
			{
				Sioux.Info("Starting ProfileManager...");
				try
				{
					this.Profiles.Init();
					Sioux.Verbose("ProfileManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while loading the Profiles configuration", e);
				}
			}

			if (Modules.CheckoutEnabled)
			{
				Sioux.Info("Starting PricingManager...");
				try
				{
					this.Pricings.Init();
					Sioux.Verbose("PricingManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while loading the Pricing configuration", e);
				}
			}

			if (Modules.DataSourceManagerEnabled)
			{
				Sioux.Info("Starting DataSourceManager...");
				try
				{
					this.DataSources?.Init();
					this.DataSources?.CreateDefaultDataSource();
					Sioux.Verbose("DataSourceManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while starting the DataSource Manager", e);
				}
			}

			if (Modules.ClientsConfigurationManagerEnabled)
			{
				Sioux.Info("Starting ClientsConfigurationManager...");
				try
				{
					ClientsConfigurationManager?.Init();
					ClientsConfigurationManager?.CreateDefaultWindowsClient();
					Sioux.Verbose("ClientsConfigurationManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while starting the ClientsConfiguration Manager", e);
				}
			}

			if (Modules.PreviewCacheEnabled)
			{
				Sioux.Info("Starting PreviewCache...");

				// PreviewCache is published only after Init succeeds and is reset to null on
				// failure, so consumers never see a half-started cache.
				var cache = new PreviewCache(this);
				try
				{
					cache.Init();
					this.PreviewCache = cache;
					Sioux.Verbose("PreviewCache started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while starting the Preview Cache Manager", e);
					this.PreviewCache = null;
				}
			}

			if (Modules.ArchiveEnabled)
			{
				Sioux.Info("Starting ArchiveManager...");

				var manager = new LocalArchiveAgent(this);
				// Archives is assigned before Init runs, so it stays set even when Init throws.
				this.Archives = manager;
				try
				{
					manager.Init();
					Sioux.Verbose("ArchiveManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Archive Manager did not start properly and will be disabled", e);
				}
			}

			// NOTE: must be starting AFTER the CUPS and the Profiles, or we won't be resetting job attributes...
			if (Modules.QueuesEnabled)
			{
				Sioux.Info("Starting PrintManager...");
				try
				{
					LoadPrinterQueues();
					Sioux.Verbose("PrintManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// The alert text is taken from the current application's language pack by its
					// message key.
					Sioux.Fatal(WmlMessages.CurrentApplication.GetLanguagePack().GetMessage("whiteboard/alert/queuescrash"), e);
				}
			}

			// Entries live for 15 days, and the lambda returns each string unchanged.
			LastSelectedBillingCodes = new PerItemsDynamicCache<string>(TimeSpan.FromDays(15), (c) => c);

			// Start the SSOManager after all other settings are Ok
			Sioux.Info("Starting SSOManager...");
			try
			{
				// The SSO manager is built whatever the module flags are, after every other
				// subsystem has been set up.
				SSOManager = new SingleSignOnManager(this);
				Sioux.Info("SSOManager started.");
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Fatal("Error while starting the SSO Manager", e);
			}

			if (Modules.IppServerEnabled)
			{
				StartIppServerIfPossible();
			}

			if (Modules.MvcPerfomanceManagerEnabled)
			{
				Sioux.Info("Starting MvcPerformance...");
				try
				{
					MvcPerformanceManager?.Init();
					Sioux.Verbose("MvcPerformanceManager started.");
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Fatal("Error while starting the MvcPerformanceManager", e);
				}
			}

			// This is a case-insensitive substring match; for example, an ID of "PRINT-WATCHDOG01"
			// matches. It only produces a log message.
			if (ServerId.IndexOf("WATCHDOG", StringComparison.OrdinalIgnoreCase) >= 0
				|| ServerName.IndexOf("WATCHDOG", StringComparison.OrdinalIgnoreCase) >= 0
				|| ServerDns.IndexOf("WATCHDOG", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				if (Sioux.IsFatal)
				{
					Sioux.Fatal($"We detected that you incorrectly spelled either the server ID ({ServerId}), name ({ServerName}) or the DNS name ({ServerDns}) of this server. The product name is 'watchdoC' (with a 'C') and not 'watchdoG' (like the hardware reset timer). If you spelled it wrong, it is likely that remote clients will not be able to resolve the DNS name into a valid IP address. If this is the actual server name, we ask you politely to (PLEASE!) rename it either to the correct name ('WATCHDOC') or, even better, to a more sensible name like 'SRVPRINT' or 'PRINTSRV01'. Thank you.");
				}
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info(Oem.Watchdoc.Name + " is warming up...");
			}

			// start the warmup thread, that will perform perfcounter recovery and start the system
			if (inline)
			{
				// ConfigureAwait(false) lets the remaining lines run on a thread-pool thread after
				// the warm-up finishes.
				await PostInitAsync(true, ct).ConfigureAwait(false);
			}
			else
			{
				// The thread gets an above-normal priority and the boxed value true as its state.
				// InitAsync carries on at once, so the lines below run alongside the warm-up.
				ThreadMaster.RunAsync(PostInit, true, Oem.Watchdoc.Name + "Init", ThreadPriority.AboveNormal);
			}

			//collect OAuthCodes and tokens-> should be passed at runtime.
			this.JsonDbOAuthCodesTokens = new JsonDatabase("OAuthTokens", JsonDbMemoryConfiguration.Empty());
			this.JsonDbOAuthCodesTokens.Open();
			Sioux.Verbose("OAuthCodes JsonDatabase has been started");
		}

		/// <summary>
		/// Thread entry point for the non-inline warm-up. state must be a boxed bool or the cast
		/// throws. No cancellation token reaches PostInitAsync, and the thread blocks until it
		/// completes. GetAwaiter().GetResult() rethrows the original exception rather than an
		/// AggregateException.
		/// </summary>
		private void PostInit(object state)
		{
			bool inline = (bool) state;
			var ct = CancellationToken.None;
			PostInitAsync(inline, ct).GetAwaiter().GetResult();
		}

	}

}
