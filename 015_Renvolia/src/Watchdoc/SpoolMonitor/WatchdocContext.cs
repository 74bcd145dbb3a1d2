using Renvolia.Authentication;
using Renvolia.Collections.Caching;
using Renvolia.Configuration;
using Renvolia.Crypto;
using Renvolia.Data.JsonDb;
using Renvolia.FinishingEdition.SpoolEdition;
using Renvolia.Injection;
using Renvolia.Logging;
using Renvolia.Monitoring.PdfConverter;
using Renvolia.Payment.Pmv;
using Renvolia.Scheduling;
using Renvolia.Security;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.CoreTypes;
using Renvolia.Spooling.IPP.Transport;
using Renvolia.Text;
using Renvolia.Serialization;
using Renvolia.Watchdoc.Archiving;
using Renvolia.Watchdoc.Archiving.Local;
using Renvolia.Watchdoc.Authentication;
using Renvolia.Watchdoc.Events;
using Renvolia.Watchdoc.Filters;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.IdenticodeGenerator;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Ipp;
using Renvolia.Watchdoc.Jobs;
using Renvolia.Watchdoc.Logging;
using Renvolia.Watchdoc.Notifications;
using Renvolia.Watchdoc.NetPod;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.Printing;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Quotas;
using Renvolia.Watchdoc.Scheduling;
using Renvolia.Watchdoc.Servers;
using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
using Renvolia.Watchdoc.SpoolMonitor.ClientsConfiguration;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;
using Renvolia.Watchdoc.SpoolMonitor.Distributed;
using Renvolia.Watchdoc.SpoolMonitor.FinishingTemplates;
using Renvolia.Watchdoc.SpoolMonitor.PrivilegedService;
using Renvolia.Watchdoc.SpoolMonitor.Queues;
using Renvolia.Watchdoc.SpoolMonitor.Reports;
using Renvolia.Watchdoc.Telemetry;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;
using Renvolia.Watchdoc.SpoolMonitor.Wmps;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.MailBox;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.QueueInstaller;
using Renvolia.Watchdoc.SpoolMonitor.Wmps.Update;
using Renvolia.Watchdoc.Statistics;
using Renvolia.Watchdoc.Statistics.Replication;
using Renvolia.Watchdoc.NetMon;
using Renvolia.WES;
using Renvolia.WES.Scan;
using Renvolia.WES.Scan.ScanPostProcessing;
using NodaTime;
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using Renvolia.Watchdoc.GeoSites;
using Renvolia.Web.Hosting;
using Renvolia.Printing;
using Renvolia.Ldap.Server;
using Renvolia.WES.Elatec.Server;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	[DebuggerDisplay("Id={ServerId}")]
	public partial class WatchdocContext : IWatchdocContext
	{
		#region Variables globales ...

		/// <summary>
		/// XPath par défaut à utiliser pour trouver la configuration
		/// </summary>
		public const string DefaultXPath = "";

		#endregion

		#region Référence sur les services de l'application ...

		/// <summary>
		/// Get-only, so it can be assigned only during construction and stays the same provider for
		/// the life of the context.
		/// </summary>
		public IServiceProvider Provider { get; }

		#endregion

		#region Environnement ...

		/// <summary>
		/// Chemin XPath de la configuration
		/// </summary>
		public string XPath { get; set; }

		/// <summary>
		/// Name of the current environment
		/// </summary>
		public string EnvironmentName { get; set; }

		/// <summary>
		/// Private and get-only: other code reaches services through Provider, never through this
		/// collection.
		/// </summary>
		private ServiceCollection Services { get; }
		/// <summary>
		/// Get-only, so the configuration source cannot be swapped after construction. Section
		/// nodes are re-read from it, not replaced through it.
		/// </summary>
		public IXmlConfigProvider ConfigProvider { get; }
		public SecureConfigurationHelper SecureConfig { get; }

		#endregion

		#region Services & Configuration ...

		/// <summary>
		/// NodaTime clock used as the time source. Reading the time through it lets a fixed or fake
		/// clock stand in for the system clock.
		/// </summary>
		public IClock Clock { get; }

		/// <summary>
		/// Moteur Crystal management
		/// </summary>
		public CrystalAWD Crystal { get; }

		#region Server ...

		/// <summary>
		/// Configuration of the base engine.
		/// </summary>
		public WatchdocServer Server { get; set; }

		/// <summary>
		/// Evaluated on every access rather than copied, so a later assignment to the settable
		/// Server is what callers see through IWatchdocContext.
		/// </summary>
		IWatchdocServer IWatchdocContext.Server =>  this.Server;

		#endregion

		#region Spooler

		/// <summary>
		/// Communicator with the printer queue
		/// </summary>
		public IHALSpool PrintSystem { get; set; }

		/// <summary>
		/// Kept separate from PrintSystem. Nothing in this class links the two, so assigning one
		/// leaves the other unchanged.
		/// </summary>
		internal Func<IHALSpool> PrintSystemGenerator { get; set; }

		#endregion

		#region Borne d'authentification et autorisation d'accès ...

		/// <summary>
		/// Get-only, like the other managers declared without a setter. It is fixed once the
		/// context is built, unlike the settable servers further down.
		/// </summary>
		public AuthManager Authentication { get; }

		#endregion

		#region Comptage des travaux

		public StatCollector Statistics { get; }

		#endregion

		#region Quoteur PMV

		public Bank Bank { get; }

		#endregion

		#region Data Logging

		/// <summary>
		/// Logger that records.
		/// </summary>
		public DataLoggingService DataLogger { get; }

		#endregion

		#region Filters

		/// <summary>
		/// Contient - et gère - l'ensemble des filtres qui ont été définis.
		/// </summary>
		public FilterManager Filters { get; }

		#endregion

		#region Pricings

		/// <summary>
		/// Contient - et gère - l'ensemble des PMV qui ont été définis.
		/// </summary>
		public PricingManager Pricings { get; }

		#endregion

		#region Instances ...

		/// <summary>
		/// Contient - et gère - l'ensemble des instances de système d'impression qui ont été définies.
		/// </summary>
		public InstanceManager Instances { get; }

		#endregion

		#region FinishingTemplates ...

		/// <summary>
		/// Contient - et gère - l'ensemble des templates de finition disponibles pour l'installation.
		/// </summary>
		public FinishingTemplateManager FinishingTemplates { get; }

		#endregion

		#region ScanDestinations ...

		public ScanDestinationsManager ScanDestinations { get; }

		/// <summary>
		/// Private setter, unlike the get-only ScanDestinations. It can be assigned after
		/// construction, but only from inside this class.
		/// </summary>
		public ScanTicketManager ScanTicketManager { get; private set; }

		/// <summary>
		/// Written with its full namespace so the name binds to this type whatever other imported
		/// namespaces declare.
		/// </summary>
		public Renvolia.WES.Scan.ScanPostProcessing.ScanPostProcessorManager ScanPostProcessorManager { get; private set; }

		#endregion

		#region Profiles ...

		/// <summary>
		/// Contient - et gère - l'ensemble des machines clientes
		/// </summary>
		public ProfileManager Profiles { get; }

		#endregion

		#region Directories ...

		/// <summary>
		/// Contient - et gère - l'ensemble des annuaires.
		/// </summary>
		public DirectoryManager Directories { get; }

		#endregion

		#region DataSources

		public DataSourceManager DataSources { get; }

		#endregion

		#region Client Configurations

		public ClientsConfigurationManager ClientsConfigurationManager { get; }

		#endregion

		#region Quotas ...

		/// <summary>
		/// Contient - et gère - l'ensemble des quotas.
		/// </summary>
		public QuotaManager Quotas { get; }

		#endregion

		#region PreviewCache ...

		public PreviewCache PreviewCache { get; set; }

		#endregion

		#region ArchiveAgent ...

		public LocalArchiveAgent Archives { get; set; }

		#endregion

		#region Scheduler ...

		/// <summary>
		/// Qualified with its namespace to tell it apart from the Renvolia.Scheduling.Scheduler
		/// used by EventScheduler.
		/// </summary>
		public Renvolia.Watchdoc.Scheduling.Scheduler Scheduler { get; set; }

		#endregion

		#region HTTP Server ...

		public DspWebServer HttpServer { get; set; }

		/// <summary>
		/// ReportFactory instance ensuring the generation of pdfs
		/// </summary>
		public ReportFactory ReportFactory { get; set; }

		#endregion

		#region NetPOD Server ...

		/// <summary>
		/// Typed as an interface and settable, so any IPodServer implementation can be assigned
		/// after construction.
		/// </summary>
		public IPodServer PodServer { get; set; }

		#endregion

		#region JSON Database ...

		/// <summary>
		/// Queues and OAuth codes/tokens live in two separate JsonDatabase instances, so replacing
		/// one store leaves the other untouched.
		/// </summary>
		public JsonDatabase JsonDbQueues { get; set; }

		public JsonDatabase JsonDbOAuthCodesTokens { get; set; }

		#endregion

		#region Event Scheduler ...

		/// <summary>
		/// Fully qualified because both Renvolia.Scheduling and Renvolia.Watchdoc.Scheduling are
		/// imported. This event scheduler and the Scheduler property above are different types.
		/// </summary>
		public Renvolia.Scheduling.Scheduler EventScheduler { get; set; }

		#endregion

		#region Event Managers ...

		public EventManager Notifications { get; }

		#endregion

		#region CluterManager ...

		public ClusterManager ClusterManager { get; set; }

		#endregion

		#region Telemetry ...

		public TelemetrySender Telemetry { get; set; }

		#endregion

		#region Reports ...

		public ReportsCommunicatorEngine ReportsCommunicator { get; set; }

		#endregion

		#region LDAP Server ...

		public DspLdapServer LdapServer { get; set; }

		#endregion

		#region TCP-CONV Server ...

		public DspTcpConvListener TcpConvServer { get; set; }

		#endregion

		#region Dépôt de cagnottes ...

		public PayBox PayBox { get; set; }

		#endregion

		#region Izly quotas

		public Izly Izly { get; set; }

		#endregion

		#region Configuration du spooleur ...

		/// <summary>
		/// Configuration of the spooler
		/// </summary>
		public RenvoliaSpooler Spooler { get; set; }

		/// <summary>
		/// Editor of document
		/// </summary>
		public SpoolEditor SpoolEditor { get; set; }

		/// <summary>
		/// Factory of client of IPP
		/// </summary>
		public IppClientFactory IppClientFactory { get; private set; }

		/// <summary>
		/// Last selected billing code
		/// </summary>
		public PerItemsDynamicCache<string> LastSelectedBillingCodes { get; set; }

		/// <summary>
		/// Si true, les droits de la file d'attente sont pris en compte (et non plus les droits de l'imprimante).
		/// </summary>
		public bool UseJobQueueRights => this.ConfigQueues.GetBoolean("use-jobqueue-rights", false);

		public UserSettingsManager UserSettings { get; set; }

		#endregion

		#region QueueUsage ...

		/// <summary>
		/// Manage the usage of the queue
		/// </summary>
		public QueueUsageManager QueueUsageManager { get; set; }

		#endregion

		#region Gallery

		public GalleryManager GalleryManager { get; set; }

		#endregion

		#region WES : session ...

		public DistributedWesActiveSessionManager WesActiveSessionManager { get; set; }

		#endregion

		#region Réplication ...

		public ReplicationSessionManager ReplicationSessionManager { get; set; }

		#endregion

		#region SSO ...

		public SingleSignOnManager SSOManager { get; set; }

		#endregion

		#region PowerShell worker process

		public PrivilegedWorkerManager PrivilegedWorkerManager { get; }

		#endregion

		#region Clés sécurisées

		public SecuredKeysManager SecuredKeysManager { get; set; }

		#endregion

		#region Encrypted job ...

		/// <summary>
		/// Private setter: only this class assigns the job store, though any caller can read it.
		/// </summary>
		public JobStore JobStore { get; private set; }

		/// <summary>
		/// Spool storage has its own flag, protector and compression provider, separate from the
		/// scan storage set below. Changing one set does not affect the other.
		/// </summary>
		public bool IsSecureSpoolStorageEnabled { get; private set; }
		public ProtectorProvider SpoolStorageProtector { get; private set; }
		public CompressionProvider SpoolStorageCompression { get; private set; }

		/// <summary>
		/// Scan storage counterpart of the spool storage settings above, kept independent of them.
		/// </summary>
		public bool IsSecureScanStorageEnabled { get; private set; }
		public ProtectorProvider ScanStorageProtector { get; private set; }
		public CompressionProvider ScanStorageCompression { get; private set; }

		#endregion

		#region GeoSites

		/// <summary>
		/// Contient - et gère - l'ensemble des GeoSitess qui ont été définies.
		/// </summary>
		public GeoSitesManager GeoSitesManager { get; }

		#endregion

		#region IdenticodeGenerator

		public IdenticonGenerator IdenticonGenerator { get; }

		#endregion

		#region MVC Performance

		public MvcPerformanceManager MvcPerformanceManager { get; }

		#endregion

		#region IPP Server

		/// <summary>Serveur IPP (actif si Watchdog est maitre)</summary>
		public IppServerManager IppServer { get; set; }

		#endregion

		#region WMPS queue installer engine ...

		public QueueInstallerService QueueInstallerService { get; set; }

		#endregion

		#region WMPS network service ...

		public WmpsNetworkService WmpsNetworkService { get; set; }

		public WmpsQueueService WmpsQueueService { get; set; }

		public IDriverStore DriverStore { get; set; }

		public UpdateStore UpdateStore { get; set; }

		public UpdateStarterService UpdateStarterService { get; set; }

		#endregion

		#region WMPS script executor

		/// <summary>
		/// Service used by WMPS to execute a powershell script
		/// </summary>
		public WmpsScriptExecutorService WmpsScriptExecutorService { get; set; }

		#endregion

		#region Operation service

		public WmpsOperationService WmpsOperationService { get; set; }

		#endregion

		#region Powershell operations feedback handler

		public WmpsPowerShellOperationsFeedbackHandlerService WmpsPsFeedbackHandlerService { get; set; }

		#endregion

		#region NetworkScan Service

		public NetworkScanService NetworkScanService { get; set; }

		#endregion

		#region Mail Box Notification Service

		public MailBoxService MailBoxService { get; set; }

		/// <summary>The servers that queues are created on, as the direct calls and the mailbox reach them.</summary>
		public WmpsServersDispatcher WmpsServersDispatcher => new WmpsServersDispatcher(this);

		public WmpsServersDispatcher MailboxServersDispatcher => this.WmpsServersDispatcher;

		#endregion

		#region OperationStarter Service

		public OperationStarterService OperationStarterService { get; set; }

		#endregion

		#region Wes Deployment Service

		public WesDeploymentService WesDeploymentService { get; set; }

		#endregion

		#endregion

		/// <summary>
		/// Number of remote queues (Netpod, DistributedNetpod, Printerlink)
		/// </summary>
		private int m_remoteQueueCount = 0;

		/// <summary>
		/// Number of SPS jobqueues
		/// </summary>
		private int m_externalQueueCount = 0;

		/// <summary>
		/// Number of SPS queues
		/// </summary>
		private int m_jobQueueCount = 0;

		/// <summary>
		/// Number of NetMon queues
		/// </summary>
		private int m_netMonQueueCount = 0;

		/// <summary>
		/// Number of Universal Queues
		/// </summary>
		private int m_universalQueueCount = 0;

		/// <summary>
		/// Number of Proxy Queues
		/// </summary>
		private int m_proxyQueueCount = 0;

		/// <summary>
		/// Stored as a DateTime rather than through Clock, so it is not affected by any clock
		/// substituted for Clock.
		/// </summary>
		private DateTime m_lastRestartTime;

		#region Stat Profilings ...

		/// <summary>
		/// Last sampled totals, kept between profiling passes. Declared as long so cumulative
		/// document counts do not wrap where an int would.
		/// </summary>
		private long m_profPreviousDocsSpooled;

		/// <summary>
		/// Last sampled page total; long for the same reason, since page counts grow faster than
		/// document counts.
		/// </summary>
		private long m_profPreviousPagesSpooled;

		#endregion

		#region Clock/QPC Drift ...

		/// <summary>
		/// Read together with m_clockDriftCounter. This holds a raw counter value and the other
		/// holds the wall-clock time taken alongside it, so drift shows as the gap between their
		/// elapsed amounts at the next reading.
		/// </summary>
		private long m_qpcDriftCounter;

		/// <summary>
		/// Must be refreshed together with m_qpcDriftCounter. Updating only one pairs readings from
		/// different moments and skews the drift figure.
		/// </summary>
		private DateTime m_clockDriftCounter;

		#endregion

		#region Configuration Nodes...

		/// <summary>
		/// Configuration sections are internal fields, not properties, so any type in this assembly
		/// can read or replace them. Members that read a node on each call, such as
		/// UseJobQueueRights, pick up a replacement straight away.
		/// </summary>
		internal ConfigNode ConfigRoot;

		internal ConfigNode ConfigGeneral;

		internal ConfigNode ConfigWml;

		internal ConfigNode ConfigServer;

		internal ConfigNode ConfigSecurity;

		internal ConfigNode ConfigSpool;

		/// <summary>
		/// UseJobQueueRights reads "use-jobqueue-rights" from this node on every call, defaulting
		/// to false. Replacing the node therefore changes the answer at once, with no cached value
		/// to refresh.
		/// </summary>
		internal ConfigNode ConfigQueues;

		internal ConfigNode ConfigQueueGroups;

		internal ConfigNode ConfigJobPools;

		internal ConfigNode ConfigFilters;

		internal ConfigNode ConfigInstances;

		internal ConfigNode ConfigFinishingTemplates;

		internal ConfigNode ConfigScanPostProcessors;

		internal ConfigNode ConfigScanDestinations;

		internal ConfigNode ConfigProfiles;

		internal ConfigNode ConfigDirectories;

		internal ConfigNode ConfigDataSources;

		internal ConfigNode ConfigCheckout;

		internal ConfigNode ConfigPreview;

		internal ConfigNode ConfigDsp;

		internal ConfigNode ConfigHosts;

		internal ConfigNode ConfigCertificates;

		internal ConfigNode ConfigNetPod;

		internal ConfigNode ConfigDoxSpooler;

		internal ConfigNode ConfigStats;

		internal ConfigNode ConfigTelemetry;

		internal ConfigNode ConfigNotifications;

		internal ConfigNode ConfigCluster;

		internal ConfigNode ConfigDomain;

		internal ConfigNode ConfigPrintClients;

		internal ConfigNode ConfigGeoSites;

		internal ConfigNode ConfigClientsConfiguration;

		/// <summary>
		/// Izly settings section, read separately from the Izly property it configures.
		/// </summary>
		internal ConfigNode ConfigIzly;

		#endregion
	}
	public partial class WatchdocContext
	{
		/// <summary>
		/// Signs a query to another server of the domain as the replication controllers check it: an Authorization header with
		/// KEY ("server-" + this server's id), HASH_ALGO and CHALLENGE, the signature of the request's message token by this server's key
		/// </summary>
		public void MakeRemoteQuery(Renvolia.Web.Client.DspQuery query)
		{
			Contract.NotNull(query, nameof(query));
			if (!query.Request.Headers.Has("Date")) query.Request.Date = DateTimeOffset.UtcNow;

			const string hashAlgo = "SHA256";
			string keyId = "server-" + this.ServerId;
			string challenge = this.Server.MessageSigner.GetSignature(Renvolia.WES.Java.WesMessageSigning.ComputeMessageToken(query), hashAlgo, keyId);

			string authz = Renvolia.Web.HttpHeader.AppendTokenValue("", "KEY", keyId);
			authz = Renvolia.Web.HttpHeader.AppendTokenValue(authz, "HASH_ALGO", hashAlgo);
			query.Request.Authorization = Renvolia.Web.HttpHeader.AppendTokenValue(authz, "CHALLENGE", challenge);
		}
	}
}
