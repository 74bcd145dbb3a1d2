/*
 * Part of WatchdocContext that builds the spool monitor's shared state and wires its managers
 * together. The fields hold string-keyed registries of spoolers, printer queues, queue groups, job
 * pools, jobs and stations, plus FixedIndex lookups from groups, tags, geo sites, job-ticket pools
 * and redirections to queue ids. The constructor checks the base XPath, resolves this instance's
 * config node, and registers shared infrastructure and Deferred.Of placeholders in a
 * ServiceCollection. It then lets the caller add registrations, builds the provider, and creates
 * each manager in a fixed order. Each instance is handed to the provider through Define, matching
 * its earlier placeholder.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Collections;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.IO;
using Renvolia.Networking;
using Renvolia.Payment.Pmv;
using Renvolia.Security;
using Renvolia.Serialization.Json;
using Renvolia.Time;
using Renvolia.Watchdoc.Events;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.Quotas;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Logging;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Statistics.Replication;
using Renvolia.Memory;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Watchdoc.SpoolMonitor.ClientsConfiguration;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Renvolia.Watchdoc.SpoolMonitor.Distributed;
using Renvolia.Watchdoc.SpoolMonitor.Queues;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;
using Renvolia.Watchdoc.SpoolMonitor.Reports;
using Renvolia.Scheduling;
using Renvolia.Threading.Tasks;
using NodaTime;
using Renvolia.Collections.Caching;
using Renvolia.Web.Hosting;
using Renvolia.Monitoring.ExpertSystem;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates;
using WatchdocScan = Renvolia.WES.Scan;
using Renvolia.WES.Scan;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Diagnostics.Logging;
using Renvolia.Injection;
using Renvolia.Monitoring.Reporting;
using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.Update;
using Renvolia.WES;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Timers;
using System.Web.Hosting;
using Renvolia.Web;
using Renvolia.Watchdoc.SpoolMonitor.PrivilegedService;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using DateTime = System.DateTime;
using Renvolia.Data;
using Renvolia.Data.JsonDb;
using Renvolia.Licensing;
using Renvolia.JobTicketManager;

// ReSharper disable FunctionComplexityOverflow
// ReSharper disable MethodOverloadWithOptionalParameter
// ReSharper disable InconsistentlySynchronizedField
// ReSharper disable RedundantBaseConstructorCall
// ReSharper disable ClassNeverInstantiated.Global
namespace Renvolia.Watchdoc.SpoolMonitor
{
	public partial class WatchdocContext : IWatchdocContext
	{
		#region Global

		/// <summary>
		/// Ordinal comparer makes spooler lookup case-sensitive, so "Spool1" and "spool1" are
		/// separate entries.
		/// </summary>
		public Dictionary<string, IHALSpool> Spoolers { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Keys are compared ordinally (case-sensitive); the lock on the next line is the
		/// reader-writer lock declared beside it.
		/// </summary>
		internal Dictionary<string, IPrinterQueue> PrinterQueues { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Recursion is allowed, so a thread that already holds the lock can take it again (for
		/// example a write lock inside a nested call) without deadlocking itself.
		/// </summary>
		private readonly ReaderWriterLockSlim PrinterQueuesLock = new(LockRecursionPolicy.SupportsRecursion);

		internal Dictionary<string, PrinterQueueGroup> PrinterGroups { get; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Internal rather than private, unlike the queue lock, so other classes in the assembly
		/// can take it; it also allows recursive acquisition.
		/// </summary>
		internal readonly ReaderWriterLockSlim PrinterGroupsLock = new(LockRecursionPolicy.SupportsRecursion);

		internal Dictionary<string, JobPool> JobPools { get; } = new(StringComparer.Ordinal);

		/// <summary>
		/// Both comparers are ordinal, so keys and the queue ids they map to are matched
		/// case-sensitively.
		/// </summary>
		internal FixedIndex<string, string> IndexQueuesByGroup { get; } = new(StringComparer.Ordinal, StringComparer.Ordinal);
		internal FixedIndex<string, string> IndexQueuesByTag { get; } = new(StringComparer.Ordinal, StringComparer.Ordinal);

		internal FixedIndex<string, string> IndexQueuesByGeoSiteExact { get; } = new(StringComparer.Ordinal, StringComparer.Ordinal); // SiteId => PrinterQueue
		internal FixedIndex<string, string> IndexQueuesByGeoSiteRecursive { get; } = new(StringComparer.Ordinal, StringComparer.Ordinal);// SiteId => PrinterQueue
		internal FixedIndex<string, string> IndexServersByGeoSiteExact { get; } = new(StringComparer.Ordinal, StringComparer.Ordinal);// SiteId => ServerId at one of the queues exact site
		internal FixedIndex<string, string> IndexServersByGeoSiteRecursive { get; } = new(StringComparer.Ordinal, StringComparer.Ordinal);// SiteId => ServerId at one of the queues recursive site

		internal FixedIndex<string, string> IndexByJobTicketPool { get; } = new(StringComparer.Ordinal, StringComparer.Ordinal); // PoolId => PrinterQueueId

		internal FixedIndex<string, string> IndexRedirectionSources { get; } = new(StringComparer.Ordinal, StringComparer.Ordinal); // { client } => printer queue
		internal FixedIndex<string, string> IndexRedirectionTargets { get; } = new(StringComparer.Ordinal, StringComparer.Ordinal); // { redirection } => printer queue

		/// <summary>
		/// The collection expression uses the default string comparer, which is ordinal and
		/// case-sensitive, the same as the explicit comparers above.
		/// </summary>
		internal Dictionary<string, IJob> Jobs { get; } = [];
		/// <summary>
		/// Unlike the other registries, stations match case-insensitively, so "PC01" and "pc01"
		/// resolve to one entry.
		/// </summary>
		internal Dictionary<string, Station> Stations { get; } = new(StringComparer.OrdinalIgnoreCase);

		public LockDictionary PmvUserLocks { get; } = [];

		/// <summary>
		/// Captured once when the context is constructed, in local time rather than UTC.
		/// </summary>
		private readonly DateTime m_serviceStartTime = DateTime.Now;

		public MonitoredStatistics PerfCounters { get; private set; } = new MonitoredStatistics();

		/// <summary>
		/// Shares the process-wide DnsHelper instance instead of creating one per context.
		/// </summary>
		public DnsHelper Dns { get; private set; } = DnsHelper.Instance;

		public MonitoredStatusFlags StatusFlags { get; private set; } = new MonitoredStatusFlags();

		public ModuleFlags Modules { get; private set; } = new ModuleFlags();

		/// <summary>
		/// Publicly settable, unlike the other service properties, so the directory can be replaced
		/// after construction.
		/// </summary>
		public DspServicesDirectory WebServices { get; set; } = new();

		private Dictionary<string, DateTime> m_expiredCertEventDates = new();
		private Dictionary<string, DateTime> m_almostExpiredCertEventDates = new();

		#endregion
		#region Init

		/// <summary>
		/// Builds the whole context; xpath selects this instance's config node, and injectServices
		/// may add or override registrations before the provider is built.
		/// </summary>
		public WatchdocContext(string xpath = null, Action<ServiceCollection> injectServices = null)
		{
			// Runs before any configuration or service is touched, so everything below sees the
			// prepared environment.
			this.InitializeEnvironment();

			// A null base path is treated as the root, the same as an empty one.
			if (xpath == null) xpath = "";
			// A trailing slash is rejected: "/a/b/" and "/" throw, while "/a/b" and "" pass. Paths
			// are later built by appending to this base.
			if (xpath.Length > 0 && xpath[xpath.Length - 1] == '/') throw new ArgumentException("Base XPath must not end with a '/'!", nameof(xpath));
			this.XPath = xpath;

			// The process-wide providers are read once into locals, so the same instances go both
			// into the context properties and into the service registrations.
			var configProvider = Config.Provider;
			var logProvider = SiouxLog.Provider;
			var clock = NodaTime.SystemClock.Instance;
			var time = GlobalTime.Default;

			// main Config Node for the WatchDoc instance, based on XPAth
			this.ConfigProvider = configProvider;
			// Every instance-specific setting is read below this node; the same xpath is also
			// passed on to AuthManager, DataSourceManager and GeoSitesManager.
			this.ConfigRoot = this.ConfigProvider.GetConfigNode(xpath);

			// base Services
			var services = new ServiceCollection();
			this.Services = services;
			this.Clock = clock;
			// Bound to ConfigRoot, so secure reads are scoped to this instance's node rather than
			// to the whole configuration.
			this.SecureConfig = new SecureConfigurationHelper(this.ConfigRoot);
			// Created before any service registration, receiving the context itself.
			this.Crystal = new CrystalAWD(this);

#pragma warning disable CS0618
			// hook services
			services.AddSingleton<Renvolia.Watchdoc.HAL.IWatchdocContext>(this); // singleton instance, injected externally
			// The context is registered under both the HAL interface and its concrete type, so
			// either resolves to this same object.
			services.AddSingleton<Renvolia.Watchdoc.SpoolMonitor.WatchdocContext>(this); // singleton itself
			services.AddSingleton<NodaTime.IClock>(clock); // global clock
			services.AddSingleton<Renvolia.Time.ITimeProvider>(time); // global time
			services.AddSingleton<Renvolia.Diagnostics.Logging.ILogProvider>(logProvider); // global logging
			services.AddSingleton<Renvolia.Configuration.IXmlConfigProvider>(configProvider); // singleton instance, shared with everybody
			services.AddSingleton<Renvolia.Configuration.IXmlSecureConfigReader>(this.SecureConfig); // reads the primary configNode for this instance

			// deferred services
			services.AddSingleton(Deferred.Of<Payment.Pmv.Bank>());
			services.AddSingleton(Deferred.Of<JobTicketManager.JobTicketManager>());

			// deferred WatchDoc services
			services.AddSingleton(Deferred.Of<StatCollector>());
			services.AddSingleton(Deferred.Of<DataLoggingService>());
			services.AddSingleton(Deferred.Of<QuotaManager>());
			services.AddSingleton(Deferred.Of<AuthManager>());
			services.AddSingleton(Deferred.Of<DataSourceManager>());
			services.AddSingleton(Deferred.Of<ClientsConfigurationManager>());
			services.AddSingleton(Deferred.Of<DirectoryManager>());
			services.AddSingleton(Deferred.Of<FilterManager>());
			services.AddSingleton(Deferred.Of<PricingManager>());
			services.AddSingleton(Deferred.Of<InstanceManager>());
			services.AddSingleton(Deferred.Of<FinishingTemplateManager>());
			services.AddSingleton(Deferred.Of<ScanDestinationsManager>());
			services.AddSingleton(Deferred.Of<ScanTicketManager>());
			services.AddSingleton(Deferred.Of<ProfileManager>());
			services.AddSingleton(Deferred.Of<EventManager>());
			services.AddSingleton(Deferred.Of<ReplicationSessionManager>());
			services.AddSingleton(Deferred.Of<ILicenseContext>());
			services.AddSingleton(Deferred.Of<WatchdocLicense>());
			services.AddSingleton(Deferred.Of<ClusterManager>());
			services.AddSingleton(Deferred.Of<QueueInstallerService>());
			services.AddSingleton(Deferred.Of<WmpsQueueService>());
			services.AddSingleton(Deferred.Of<WmpsNetworkService>());
			services.AddSingleton(Deferred.Of<WmpsScriptExecutorService>());
			services.AddSingleton(Deferred.Of<WmpsOperationService>());
			services.AddSingleton(Deferred.Of<WmpsPowerShellOperationsFeedbackHandlerService>());
			services.AddSingleton(Deferred.Of<IDriverStore>());
			services.AddSingleton(Deferred.Of<UpdateStore>());
			services.AddSingleton(Deferred.Of<UpdateStarterService>());
			services.AddSingleton(Deferred.Of<NetworkScanService>());
			services.AddSingleton(Deferred.Of<NameCounter>());
			services.AddSingleton(Deferred.Of<MailBoxService>());
			services.AddSingleton(Deferred.Of<OperationStarterService>());
			services.AddSingleton(Deferred.Of<WesDeploymentService>());
			services.AddSingleton(Deferred.Of<Renvolia.Scheduling.Scheduler>());
			services.AddSingleton(Deferred.Of<ReportsCommunicatorEngine>());
			services.AddSingleton(Deferred.Of<UserSettingsManager>());
			services.AddSingleton(Deferred.Of<QueueUsageManager>());
			services.AddSingleton(Deferred.Of<GalleryManager>());
			services.AddSingleton(Deferred.Of<DistributedWesActiveSessionManager>());
			services.AddSingleton(Deferred.Of<PrivilegedWorkerManager>());
			services.AddSingleton(Deferred.Of<GeoSitesManager>());
			services.AddSingleton(Deferred.Of<MvcPerformanceManager>());
			services.AddSingleton(Deferred.Of<Watchdoc.IdenticodeGenerator.IdenticonGenerator>());

			// external services
			injectServices?.Invoke(services);
#pragma warning restore CS0618
			// Caller-supplied registrations were added just before this, so they are part of the
			// built provider.
			var sp = services.BuildServiceProvider();
			this.Provider = sp;
			// From here each manager is created and at once defined on the provider, so every
			// manager built earlier in this sequence is already defined when a later constructor
			// runs; reordering these pairs changes what is available to each constructor.
			this.LicenseContext  = new WatchdocLicenseContext(this);
			sp.Define<ILicenseContext>(this.LicenseContext);
			this.Statistics = new StatCollector(this);
			sp.Define<StatCollector>(this.Statistics);
			this.DataLogger = new DataLoggingService(this);
			sp.Define<DataLoggingService>(this.DataLogger);
			// Bank is built from the configuration provider and secure reader rather than from the
			// context.
			this.Bank = new Bank(this.ConfigProvider, this.SecureConfig);
			sp.Define<Bank>(this.Bank);
			// AuthManager receives the service provider instead of the context, so the provider
			// must already be built at this point.
			this.Authentication = new AuthManager(sp, xpath: xpath);
			sp.Define<AuthManager>(this.Authentication);
			// Gets the base XPath explicitly, along with the configuration provider and the secure
			// reader.
			this.DataSources = new DataSourceManager(this, this.ConfigProvider, this.SecureConfig, xpath);
			sp.Define<DataSourceManager>(this.DataSources);
			this.Directories = new DirectoryManager(this);
			sp.Define<DirectoryManager>(this.Directories);
			this.Quotas = new QuotaManager(this);
			sp.Define<QuotaManager>(this.Quotas);
			this.Filters = new FilterManager(this);
			sp.Define<FilterManager>(this.Filters);
			this.Pricings = new PricingManager(this);
			sp.Define<PricingManager>(this.Pricings);
			this.ClientsConfigurationManager = new ClientsConfigurationManager(this);
			sp.Define<ClientsConfigurationManager>(this.ClientsConfigurationManager);
			this.Profiles = new ProfileManager(this);
			sp.Define<ProfileManager>(this.Profiles);
			this.Instances = new InstanceManager(this);
			sp.Define<InstanceManager>(this.Instances);
			this.FinishingTemplates = new FinishingTemplateManager(this);
			sp.Define<FinishingTemplateManager>(this.FinishingTemplates);

			this.ScanDestinations = new ScanDestinationsManager(this);
			sp.Define<ScanDestinationsManager>(this.ScanDestinations);

			this.Notifications = new EventManager(this);
			sp.Define<EventManager>(this.Notifications);

			this.ClusterManager = new ClusterManager(this);
			sp.Define<ClusterManager>(this.ClusterManager);

			this.QueueInstallerService = new QueueInstallerService(this);
			sp.Define<QueueInstallerService>(this.QueueInstallerService);

			this.WmpsQueueService = new WmpsQueueService(this);
			sp.Define<WmpsQueueService>(this.WmpsQueueService);
			this.WmpsNetworkService = new WmpsNetworkService(this);
			sp.Define<WmpsNetworkService>(this.WmpsNetworkService);
			this.WmpsScriptExecutorService = new WmpsScriptExecutorService(this);
			sp.Define<WmpsScriptExecutorService>(this.WmpsScriptExecutorService);
			this.WmpsOperationService = new WmpsOperationService(this);
			sp.Define<WmpsOperationService>(this.WmpsOperationService);
			this.WmpsPsFeedbackHandlerService = new WmpsPowerShellOperationsFeedbackHandlerService(this);
			sp.Define<WmpsPowerShellOperationsFeedbackHandlerService>(this.WmpsPsFeedbackHandlerService);
			this.MailBoxService = new MailBoxService(this);
			sp.Define<MailBoxService>(this.MailBoxService);
			this.OperationStarterService = new OperationStarterService(this);
			sp.Define<OperationStarterService>(this.OperationStarterService);
			this.WesDeploymentService = new WesDeploymentService(this);
			sp.Define<WesDeploymentService>(this.WesDeploymentService);

			// Receives the shared NodaTime clock alongside the context; the second argument is
			// passed as null.
			this.PrivilegedWorkerManager = new PrivilegedWorkerManager(this, null, clock);
			sp.Define<PrivilegedWorkerManager>(this.PrivilegedWorkerManager);

			// Also receives the base XPath, like AuthManager and DataSourceManager.
			this.GeoSitesManager = new GeoSitesManager(this, xpath);
			sp.Define<GeoSitesManager>(this.GeoSitesManager);

			// The concrete DriverStore is defined under the IDriverStore interface, matching the
			// interface-typed placeholder registered earlier.
			this.DriverStore = new DriverStore(this);
			sp.Define<IDriverStore>(this.DriverStore);

			this.UpdateStore = new UpdateStore(this);
			sp.Define<UpdateStore>(this.UpdateStore);

			this.UpdateStarterService = new UpdateStarterService(this);
			sp.Define<UpdateStarterService>(this.UpdateStarterService);

			this.NetworkScanService = new NetworkScanService(this, 128);
			sp.Define<NetworkScanService>(this.NetworkScanService);

			this.MvcPerformanceManager = new MvcPerformanceManager(this);
			sp.Define<MvcPerformanceManager>(this.MvcPerformanceManager);

			// Last manager created; it is defined under the same IdenticonGenerator type that was
			// registered as a placeholder.
			this.IdenticonGenerator = new Watchdoc.IdenticodeGenerator.IdenticonGenerator(this);
			sp.Define<Watchdoc.IdenticodeGenerator.IdenticonGenerator>(this.IdenticonGenerator);
		}
		#endregion
	}
}
