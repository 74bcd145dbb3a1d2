/*
 * Holds the desired configuration of one server target as a set of section builders, plus flags
 * that say which side services must run with it. A caller usually starts from FromScratch,
 * FromDefaultConfiguration or FromReferenceConfiguration, then chains the Using, Without, With,
 * Configure and Add methods, each of which changes this instance and returns it.
 * EnsureConfigIntegrity then checks the cross-references between sections (directories, pricings,
 * job pools, instances, queue groups) and throws InvalidOperationException at the first id that
 * does not resolve. GetSections yields the sections in a fixed order for consumers. The
 * replication methods copy version metadata, or whole items, from a master configuration onto a
 * slave one, matching items by type and id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using Renvolia.Authentication;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Injection;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// The debugger display shows Name and the Server builder's Id. The nameof pieces join into the
	/// expression "Name={Name}, Server.Id={Server.Id}", so renaming those members keeps the display
	/// in step.
	/// </summary>
	[DebuggerDisplay("Name={" + nameof(Name) + "}, Server.Id={" + nameof(Server) + "." + nameof(ServerBuilder.Id) + "}")]
	public sealed class DesiredTargetConfiguration
	{

		/// <summary>
		/// Chains to the named constructor with "Main" as the name.
		/// </summary>
		public DesiredTargetConfiguration()
			: this("Main")
		{ }

		public DesiredTargetConfiguration(string name)
		{
			// Within this type, Name only feeds error messages and the debugger display. A null
			// name is not rejected.
			this.Name = name;
		}

		public string Name { get; set; }

		/// <summary>
		/// Every section property initialized here starts as a fresh builder, so a newly
		/// constructed configuration has each of them non-null. The setters accept any value,
		/// including null.
		/// </summary>
		public GeneralBuilder General { get; set; } = new GeneralBuilder();

		public SecurityBuilder Security { get; set; } = new SecurityBuilder();

		public SpoolBuilder Spool { get; set; } = new SpoolBuilder();

		public ServerBuilder Server { get; set; } = new ServerBuilder();

		public DspBuilder Dsp { get; set; } = new DspBuilder();

		public QueueGroupsBuilder Groups { get; set; } = new QueueGroupsBuilder();

		public QueuesBuilder Queues { get; set; } = new QueuesBuilder();

		public JobPoolsBuilder JobPools { get; set; } = new JobPoolsBuilder();

		public CheckoutBuilder Checkout { get; set; } = new CheckoutBuilder();

		public FiltersBuilder Filters { get; set; } = new FiltersBuilder();

		public InstancesBuilder Instances { get; set; } = new InstancesBuilder();

		public DirectoriesBuilder Directories { get; set; } = new DirectoriesBuilder();

		public DataSourcesBuilder DataSources { get; set; } = new DataSourcesBuilder();

		public AclBuilder Acl { get; set; } = new AclBuilder();

		public LanguagesBuilder Languages { get; set; } = new LanguagesBuilder();

		public WmlBuilder Wml { get; set; } = new WmlBuilder();

		public NetPodBuilder NetPod { get; set; } = new NetPodBuilder();

		public PluginsBuilder Plugins { get; set; } = new PluginsBuilder();

		public BackupBuilder Backup { get; set; } = new BackupBuilder();

		public AuthenticationBuilder Authentication { get; set; } = new AuthenticationBuilder();

		public ClusterBuilder Cluster { get; set; } = new ClusterBuilder();

		public TelemetryBuilder Telemetry { get; set; } = new TelemetryBuilder();

		public HostsBuilder Hosts { get; set; } = new HostsBuilder();

		public DnsBuilder Dns { get; set; } = new DnsBuilder();

		public NetbiosBuilder Netbios { get; set; } = new NetbiosBuilder();

		public GeoSitesBuilder GeoSites { get; set; } = new GeoSitesBuilder();

		public ScanDestinationsBuilder ScanDestinations { get; set; } = new ScanDestinationsBuilder();

		public ClientsConfigurationBuilder ClientsConfiguration { get; set; } = new ClientsConfigurationBuilder();

		/// <summary>
		/// Maps a parent XPath to an XML fragment. AddCustomXml inserts with Dictionary.Add, so a
		/// second fragment for the same XPath throws ArgumentException. Neither FromScratch nor
		/// FromReferenceConfiguration touches this map.
		/// </summary>
		public Dictionary<string, string> CustomXml { get; set; } = new Dictionary<string, string>();

		public RenvoliaSpoolerBuilder RenvoliaSpooler { get; set; } = new RenvoliaSpoolerBuilder();

		public StatisticsBuilder Statistics { get; set; } = new StatisticsBuilder();

		public PmvDatabaseBuilder PmvDatabase { get; set; } = new PmvDatabaseBuilder();

		/// <summary>
		/// Resets the configuration to a minimal baseline. Collection sections are emptied, service
		/// flags are cleared, and the single-value sections are replaced by new or factory-made
		/// builders. Server, Domain, Izly, CustomXml, RenvoliaSpooler, ClientsConfiguration,
		/// NeedsSchedulerAlarms and the injected services keep their current values. Returns this
		/// for chaining.
		/// </summary>
		public DesiredTargetConfiguration FromScratch()
		{
			// Clear empties the existing collection objects. If this instance shares a collection
			// with another configuration, as FromReferenceConfiguration makes it do, that other
			// configuration loses those entries as well.
			this.Groups.Clear();
			this.Queues.Clear();
			this.JobPools.Clear();
			this.Filters.Clear();
			this.Instances.Clear();
			this.Directories.Clear();
			this.DataSources.Clear();
			this.Acl.Clear();
			this.GeoSites.Clear();
			this.ScanDestinations.Clear();

			this.NeedsNetPodServer = false;
			this.NeedsAuthManager = false;
			this.NeedsConfigUpdaterThread = false;
			this.NeedsRenvoliaSpooler = false;
			this.NeedsDriverStore = false;

			// General gets the factory's Test preset rather than a bare builder.
			this.General = ConfigBuilders.General.Test();
			this.Security = new SecurityBuilder();
			this.Spool = new SpoolBuilder();
			this.Dsp = new DspBuilder();
			this.Preview = ConfigBuilders.Preview.Default();
			this.Notifications = ConfigBuilders.Notifications.Disabled();
			this.Languages = ConfigBuilders.Languages.Default();
			this.Checkout = ConfigBuilders.Checkout.Default();
			// Statistics stays present but disabled, with the no-database preset attached. A later
			// UsingStatistics(Action) call enables this same builder instead of creating a new
			// one.
			this.Statistics = new StatisticsBuilder { Enabled = false }
				.WithDatabase(ConfigBuilders.Databases.None());
			this.PmvDatabase = new PmvDatabaseBuilder { Enabled = false, Sql = ConfigBuilders.Databases.None() };
			this.Backup = new BackupBuilder();
			this.Authentication = new AuthenticationBuilder();

			// Wml gets the class default culture code, which is the same fallback
			// WithDefaultCulture uses when given null.
			this.Wml = new WmlBuilder().WithLangCode(DEFAULT_CULTURE_CODE);
			this.Cluster = new ClusterBuilder();
			this.NetPod = new NetPodBuilder();
			this.Plugins = new PluginsBuilder();
			this.Telemetry = new TelemetryBuilder();
			this.Hosts = new HostsBuilder();
			this.Dns = new DnsBuilder();
			this.Netbios = new NetbiosBuilder();

			// A null Paybox is skipped by GetSections. UsingPayBox, WithPaybox or ConfigurePaybox
			// bring it back.
			this.Paybox = null;

			this.ScanDestinations = new ScanDestinationsBuilder();

			return this;
		}

		/// <summary>
		/// Runs FromScratch, then seeds the stock content. It adds five queue groups, one universal
		/// queue and two job pools. It adds fourteen system roles and eleven default role filters,
		/// and two instances with the first marked as default. It also adds two ACL templates, two
		/// ACL profiles, a billing-code data source, four geo-sites, three scan destinations and
		/// one default Windows client entry. No user directory is added, so EnsureConfigIntegrity
		/// fails until one is added with setAsDefault.
		/// </summary>
		public DesiredTargetConfiguration FromDefaultConfiguration()
		{
			this.FromScratch();

			this.General = ConfigBuilders.General.Test();
			this.Security = new SecurityBuilder();
			this.Spool = new SpoolBuilder();
			this.Backup = new BackupBuilder();
			this.Authentication = new AuthenticationBuilder();

			this.Dsp = new DspBuilder();
			// FromScratch leaves Server alone, so this is where the default configuration gets a
			// fresh server builder.
			this.Server = new ServerBuilder();
			this.Groups.Add(ConfigBuilders.Groups.Default());
			this.Groups.Add(ConfigBuilders.Groups.Remote());
			this.Groups.Add(ConfigBuilders.Groups.External());
			this.Groups.Add(ConfigBuilders.Groups.Virtual());
			this.Groups.Add(ConfigBuilders.Groups.Universal());
			this.Queues.Add(ConfigBuilders.Queues.UniversalGlobal());
			this.JobPools.Add(ConfigBuilders.Pools.Local());
			this.JobPools.Add(ConfigBuilders.Pools.Global());
			this.Checkout = ConfigBuilders.Checkout.Default();
			// System roles are created from a name only. The default roles below also carry a
			// fixed identifier string each, so those ids are the same on every build.
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_ADMIN"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_GUEST"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_ADMINSYSTEM"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_STATS"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_ADMINCOST"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_ADMINUSERS"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_MANAGEPMV"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_ADMINPMV"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_ADMINQUEUES"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_MANAGEQUEUES"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_ARCHIVES"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_PREVIEW"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_VIEW_USERPRIVACY"));
			this.Filters.Add(ConfigBuilders.Roles.CreateSystem("$ROLE_SKYPRINT"));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("GUESTS", "57415443-4844-4f43-0006-000000000001", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOCOLOR", "57415443-4844-4f43-0006-000000000002", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOSCAN", "57415443-4844-4f43-0006-000000000003", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOFAX", "57415443-4844-4f43-0006-000000000004", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOPRINT", "57415443-4844-4f43-0006-000000000005", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOUSBPRINT", "57415443-4844-4f43-0006-000000000006", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOUSBSCAN", "57415443-4844-4f43-0006-000000000007", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOEMAILSCAN", "57415443-4844-4f43-0006-000000000008", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOFOLDERSCAN", "57415443-4844-4f43-0006-000000000009", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOFTPSCAN", "57415443-4844-4f43-0006-000000000010", null));
			this.Filters.Add(ConfigBuilders.Roles.CreateDefault("NOCOPY", "57415443-4844-4f43-0006-000000000011", null));
			// Only the first instance is flagged as default. AddInstance always passes false, so
			// it never changes which instance is the default.
			this.Instances.Add(ConfigBuilders.Instances.Default(), isDefault: true);
			this.Instances.Add(ConfigBuilders.Instances.Accounting(), isDefault: false);
			// Web admin security is switched off in the ACL section, while its templates and
			// profiles are still added.
			this.Acl.WithWebAdminSecurity(use: false);
			this.Acl.Templates.Add(ConfigBuilders.Acl.Templates.WebAdmin());
			this.Acl.Templates.Add(ConfigBuilders.Acl.Templates.QueueUsage());
			this.Acl.Profiles.Add(ConfigBuilders.Acl.Profiles.ServerWebAdmin());
			this.Acl.Profiles.Add(ConfigBuilders.Acl.Profiles.QueueUsage());
			// The billing-code data source is set to use the statistics database, while Statistics
			// itself remains the disabled builder that FromScratch installed.
			this.DataSources.Add(ConfigBuilders.DataSources.DefaultBillingCodes().UseStatsDatabase());

			// The default configuration asks for the spooler and the authentication manager.
			// NeedsNetPodServer and NeedsConfigUpdaterThread keep the false values FromScratch
			// gave them, and NeedsDriverStore is set to false again below.
			this.NeedsRenvoliaSpooler = true;
			this.NeedsAuthManager = true;

			this.GeoSites.Add(ConfigBuilders.GeoSites.Root());
			this.GeoSites.Add(ConfigBuilders.GeoSites.World());
			this.GeoSites.Add(ConfigBuilders.GeoSites.Unknown());
			this.GeoSites.Add(ConfigBuilders.GeoSites.Cloud());

			this.ScanDestinations.Add(ConfigBuilders.ScanDestinations.Mail());
			this.ScanDestinations.Add(ConfigBuilders.ScanDestinations.MyMail());
			this.ScanDestinations.Add(ConfigBuilders.ScanDestinations.Folder());

			// FromScratch does not reset ClientsConfiguration, so this adds to whatever Windows
			// client entries it already holds.
			this.ClientsConfiguration.WindowsClientsConfiguration.Add(ConfigBuilders.WindowsClient.Default());

			// Unlike FromScratch, this replaces Wml with a builder that has no language code set.
			this.Wml = new WmlBuilder();
			this.Cluster = new ClusterBuilder();
			this.NetPod = new NetPodBuilder();
			this.Plugins = new PluginsBuilder();
			this.Telemetry = new TelemetryBuilder();
			this.Hosts = new HostsBuilder();
			this.Dns = new DnsBuilder();
			this.Netbios = new NetbiosBuilder();
			this.Paybox = null;

			this.NeedsDriverStore = false;

			return this;
		}

		/// <summary>
		/// Makes this configuration share the reference's section builders. Each property is
		/// assigned by reference, not copied, so later changes made through either configuration
		/// show up in both. Every property that FromScratch resets is then overwritten from the
		/// reference. Izly, CustomXml, Name and the injected services keep this instance's own
		/// values.
		/// </summary>
		public DesiredTargetConfiguration FromReferenceConfiguration(DesiredTargetConfiguration config)
		{
			Contract.NotNull(config);
			// Using itself as the reference is refused, because FromScratch would empty the very
			// collections that are about to be read back.
			if (object.ReferenceEquals(this, config)) throw new InvalidOperationException("Cannot use self as reference!");

			// FromScratch must run before the assignments. Run afterwards, its in-place Clear
			// calls would empty the collections now shared with the reference.
			this.FromScratch();

			this.General = config.General;
			this.Server = config.Server;
			this.Domain = config.Domain;
			this.Security = config.Security;
			this.Spool = config.Spool;
			this.Backup = config.Backup;
			this.Authentication = config.Authentication;

			this.Dsp = config.Dsp;
			this.Groups = config.Groups;
			this.Queues = config.Queues;
			this.JobPools = config.JobPools;
			this.Filters = config.Filters;
			this.Instances = config.Instances;
			this.Directories = config.Directories;
			this.DataSources = config.DataSources;
			this.Acl = config.Acl;
			this.Checkout = config.Checkout;
			this.Preview = config.Preview;
			this.Notifications = config.Notifications;
			this.Statistics = config.Statistics;
			this.PmvDatabase = config.PmvDatabase;
			this.RenvoliaSpooler = config.RenvoliaSpooler;

			this.NeedsRenvoliaSpooler = config.NeedsRenvoliaSpooler;
			this.NeedsConfigUpdaterThread = config.NeedsConfigUpdaterThread;
			this.NeedsNetPodServer = config.NeedsNetPodServer;
			this.NeedsAuthManager = config.NeedsAuthManager;
			this.NeedsSchedulerAlarms = config.NeedsSchedulerAlarms;
			this.Languages = config.Languages;
			this.Wml = config.Wml;
			this.Cluster = config.Cluster;
			this.NetPod = config.NetPod;
			this.Plugins = config.Plugins;
			this.Telemetry = config.Telemetry;
			this.Hosts = config.Hosts;
			this.Dns = config.Dns;
			this.Netbios = config.Netbios;
			this.Paybox = config.Paybox;
			this.GeoSites = config.GeoSites;
			this.ScanDestinations = config.ScanDestinations;
			this.ClientsConfiguration = config.ClientsConfiguration;

			this.NeedsDriverStore = config.NeedsDriverStore;

			return this;
		}

		/// <summary>
		/// Domain, Preview, Notifications, Paybox and Izly have no initializer, so they are null on
		/// a new instance until a factory method or setter fills them.
		/// </summary>
		public DomainBuilder Domain { get; set; }

		public PreviewBuilder Preview { get; set; }

		public NotificationsBuilder Notifications { get; set; }

		public PayboxBuilder Paybox { get; set; }

		public IzlyBuilder Izly { get; set; }

		/// <summary>
		/// Lazily yields the section builders in a fixed order. Only Domain and Paybox are skipped
		/// when null; every other property is yielded as it is. Consumers therefore must accept
		/// null entries after WithoutStatistics or WithoutPmvDatabase. Izly and CustomXml are not
		/// among the yielded sections.
		/// </summary>
		public IEnumerable<IConfigurationBuilder> GetSections()
		{
			yield return this.General;
			yield return this.Security;
			yield return this.Server;
			if (this.Domain != null) yield return this.Domain;
			yield return this.Dsp;
			yield return this.Spool;
			yield return this.Languages;
			yield return this.NetPod;
			yield return this.Plugins;
			yield return this.Statistics;
			yield return this.PmvDatabase;
			yield return this.Preview;
			yield return this.Backup;
			yield return this.Notifications;
			yield return this.Groups;
			yield return this.Queues;
			yield return this.Directories;
			yield return this.Authentication;
			yield return this.Acl;
			yield return this.Filters;
			yield return this.Checkout;
			yield return this.Instances;
			yield return this.Hosts;
			yield return this.Dns;
			yield return this.Netbios;
			yield return this.Wml;
			yield return this.DataSources;
			yield return this.Telemetry;
			yield return this.RenvoliaSpooler;
			yield return this.JobPools;
			yield return this.Cluster;
			if (this.Paybox != null) yield return this.Paybox;
			yield return this.GeoSites;
			yield return this.ScanDestinations;
			yield return this.ClientsConfiguration;
		}

		/// <summary>
		/// Fallback culture for the Wml language code, used by FromScratch and by
		/// WithDefaultCulture when it is given null.
		/// </summary>
		private const string DEFAULT_CULTURE_CODE = "fr-FR";

		public DesiredTargetConfiguration WithDefaultCulture(string code)
		{
			// Goes through ConfigureWml, so a null Wml is replaced by a new builder before the
			// code is set.
			this.ConfigureWml((wml) => wml.WithLangCode(code ?? DEFAULT_CULTURE_CODE));
			return this;
		}

		public bool NeedsRenvoliaSpooler { get; set; }

		/// <summary>
		/// Sets the spooler flag and fills in its builder's paths. Example on Windows: dbPath
		/// "C:\Data" with no spoolPath gives SpoolStoragePath "C:\Data\Spools" through
		/// Path.Combine. With every argument null, the existing builder values are kept and only
		/// the flag changes.
		/// </summary>
		public DesiredTargetConfiguration UsingRenvoliaSpooler(string dbPath = null, string spoolPath = null, string serializationType = null)
		{
			// The spool path is derived only when a database path is given and a spool path is
			// not. An explicit spoolPath always wins.
			if (dbPath != null && spoolPath == null) spoolPath = System.IO.Path.Combine(dbPath, "Spools");

			// Null arguments keep whatever the existing builder already holds. A null
			// RenvoliaSpooler is replaced by a new builder first.
			var cfg = this.RenvoliaSpooler ?? new RenvoliaSpoolerBuilder();
			cfg.SpoolDbPath = dbPath ?? cfg.SpoolDbPath;
			cfg.SpoolStoragePath = spoolPath ?? cfg.SpoolStoragePath;
			cfg.SerializationType = serializationType ?? cfg.SerializationType;
			this.RenvoliaSpooler = cfg;

			this.NeedsRenvoliaSpooler = true;
			return this;
		}

		/// <summary>
		/// Switches the server to its local cluster settings and disables the cluster section.
		/// </summary>
		public DesiredTargetConfiguration WithoutCluster()
		{
			this.Server.UseLocalClusterConfig = true;
			this.Cluster.Disable();
			return this;
		}

		/// <summary>
		/// Enables the cluster section with in-memory storage. Server.UseLocalClusterConfig is left
		/// as it is.
		/// </summary>
		public DesiredTargetConfiguration UsingMemoryProxyQueueManager()
		{
			this.Cluster.Enabled = true;
			this.Cluster.WithClusterStorage(ClusterStorage.MEMORY);
			return this;
		}

		/// <summary>
		/// This is only a flag: setting it does not change the NetPod section builder.
		/// </summary>
		public bool NeedsNetPodServer { get; set; }

		public DesiredTargetConfiguration UsingNetPodServer()
		{
			this.NeedsNetPodServer = true;
			return this;
		}

		public DesiredTargetConfiguration WithoutNetPodServer()
		{
			this.NeedsNetPodServer = false;
			return this;
		}

		/// <summary>
		/// Sets Enabled on the current Telemetry builder. There is no null fallback as in
		/// ConfigureTelemetry, so a null Telemetry makes this throw NullReferenceException.
		/// </summary>
		public DesiredTargetConfiguration UsingTelemetry()
		{
			this.Telemetry.Enabled = true;
			return this;
		}

		public DesiredTargetConfiguration WithoutTelemetry()
		{
			this.Telemetry.Enabled = false;
			return this;
		}

		/// <summary>
		/// Stores the given builder as it is. Passing null has the same effect as
		/// WithoutStatistics.
		/// </summary>
		public DesiredTargetConfiguration UsingStatistics(StatisticsBuilder stats)
		{
			this.Statistics = stats;
			return this;
		}

		/// <summary>
		/// Reuses the current Statistics builder, or a new one when it is null. Enabled is forced
		/// to true before the callback runs, so the callback can still set it back to false.
		/// </summary>
		public DesiredTargetConfiguration UsingStatistics(Action<StatisticsBuilder> configure = null)
		{
			var stats = this.Statistics ?? new StatisticsBuilder();
			stats.Enabled = true;
			configure?.Invoke(stats);
			this.Statistics = stats;
			return this;
		}

		public DesiredTargetConfiguration WithoutStatistics()
		{
			// After this, UsingStatistics(Action) starts again from a fresh builder.
			this.Statistics = null;
			return this;
		}

		public DesiredTargetConfiguration WithoutPmvDatabase()
		{
			this.PmvDatabase = null;
			return this;
		}

		/// <summary>
		/// Marks the server as using its local cluster settings and hands the database to the
		/// cluster section. Cluster must not be null here.
		/// </summary>
		public DesiredTargetConfiguration WithClusterDatabase(DatabaseConnectionSectionBuilder database)
		{
			this.Server.UseLocalClusterConfig = true;
			this.Cluster.WithDatabase(database);
			return this;
		}

		/// <summary>
		/// Installs a new PayboxBuilder and discards any existing one. ConfigurePaybox instead
		/// keeps and edits the current builder.
		/// </summary>
		public DesiredTargetConfiguration UsingPayBox()
		{
			this.Paybox = new PayboxBuilder();
			return this;
		}

		public DesiredTargetConfiguration WithoutPayBox()
		{
			this.Paybox = null;
			return this;
		}

		/// <summary>
		/// Keeps an existing Izly builder, or creates one, and lets the optional callback edit it.
		/// </summary>
		public DesiredTargetConfiguration UsingIzly(Action<IzlyBuilder> configure = null)
		{
			this.Izly = this.Izly ?? new IzlyBuilder();
			configure?.Invoke(this.Izly);
			return this;
		}

		public DesiredTargetConfiguration WithoutIzly()
		{
			this.Izly = null;
			return this;
		}

		public bool NeedsSchedulerAlarms { get; set; }

		public DesiredTargetConfiguration UsingSchedulerAlarms()
		{
			this.NeedsSchedulerAlarms = true;
			return this;
		}

		public DesiredTargetConfiguration WithoutSchedulerAlarms()
		{
			this.NeedsSchedulerAlarms = false;
			return this;
		}

		/// <summary>
		/// A null parentXPath throws ArgumentNullException, since Dictionary keys cannot be null.
		/// </summary>
		public DesiredTargetConfiguration AddCustomXml(string parentXPath, string xml)
		{
			this.CustomXml.Add(parentXPath, xml);
			return this;
		}

		/// <summary>
		/// Sets the server type to Single without touching Domain. A Domain set earlier by the
		/// master or slave methods stays in place, and GetSections still yields it.
		/// </summary>
		public DesiredTargetConfiguration ConfigureAsSingleServer(Action<ServerBuilder> configure = null)
		{
			this.Server.Type = WatchdocServerType.Single;
			configure?.Invoke(this.Server);
			return this;
		}

		/// <summary>
		/// Wraps the given domain info in a new master domain section and installs it as Domain. It
		/// then passes both the server builder and that section to the callback, so both can be
		/// edited together.
		/// </summary>
		public DesiredTargetConfiguration ConfigureAsMasterServer(DomainInfoBuilder domain, Action<ServerBuilder, MasterDomainBuilder> configure = null)
		{
			Contract.NotNull(domain);

			this.Server.Type = WatchdocServerType.Master;
			var info = new MasterDomainBuilder() { DomainInfo = domain };
			this.Domain = info;

			configure?.Invoke(this.Server, info);
			return this;
		}

		/// <summary>
		/// Same steps with a slave domain section. ApplyVersionsFromMaster and
		/// ReplicateConfigurationFromMaster require this server type on the receiving
		/// configuration.
		/// </summary>
		public DesiredTargetConfiguration ConfigureAsSlaveServer(DomainInfoBuilder domain, Action<ServerBuilder, SlaveDomainBuilder> configure = null)
		{
			Contract.NotNull(domain);

			this.Server.Type = WatchdocServerType.Slave;
			var info = new SlaveDomainBuilder() { DomainInfo = domain };
			this.Domain = info;

			configure?.Invoke(this.Server, info);
			return this;
		}

		/// <summary>
		/// Sets the DSP web server ports and points Server.DomainUri at the HTTPS loopback address
		/// with the secure port and a fixed server path. Example: UsingLocalWebServer(8443) turns
		/// off insecure access. UsingLocalWebServer(8443, 8080) also sets the insecure port to 8080
		/// and turns insecure access on.
		/// </summary>
		public DesiredTargetConfiguration UsingLocalWebServer(int webSecure, int? webInsecure = default)
		{
			this.ConfigureDsp((dsp) => dsp
				.ConfigureWebServer((web) =>
				{
					web.WebSecurePort = webSecure;
					if (webInsecure == null)
					{
						web.DisableInsecureAccess = true;
					}
					else
					{
						web.WebInsecurePort = webInsecure.Value;
						web.DisableInsecureAccess = false;
					}
				})
			);
			this.Server.DomainUri = $"https://127.0.0.1:{webSecure}/watchdoc/server";
			return this;
		}

		/// <summary>
		/// Returns the held collection itself, not a copy, so callers register services directly on
		/// it.
		/// </summary>
		public ServiceCollection GetInjectedServices()
		{
			return InjectedServices;
		}

		/// <summary>
		/// Created once per configuration and never replaced. FromScratch and
		/// FromReferenceConfiguration leave it alone.
		/// </summary>
		private ServiceCollection InjectedServices { get; } = new ServiceCollection();

		internal void InjectServices(ServiceCollection services)
		{
			// Adds this configuration's registered services to the caller's collection. Being
			// internal, it can only be called from within the same assembly.
			services.AddRange(InjectedServices);
		}

		/// <summary>
		/// A duplicate is detected by a linear Any scan comparing Id values with ==, and rejected
		/// with InvalidOperationException naming this configuration. After FromDefaultConfiguration
		/// the universal global queue is already present, so its id cannot be reused.
		/// </summary>
		public DesiredTargetConfiguration AddQueue(QueueBuilder queue)
		{
			Contract.NotNull(queue);

			if (this.Queues.Any((q) => q.Id == queue.Id))
			{
				throw new InvalidOperationException("There is already a Queue defined with id '" + queue.Id + "' in Test Configuration " + this.Name);
			}
			this.Queues.Add(queue);

			return this;
		}

		/// <summary>
		/// Same duplicate rule for queue groups. The five groups seeded by FromDefaultConfiguration
		/// count as existing ones.
		/// </summary>
		public DesiredTargetConfiguration AddQueueGroup(QueueGroupBuilder group)
		{
			Contract.NotNull(group);

			if (this.Groups.Any((g) => g.Id == group.Id))
			{
				throw new InvalidOperationException("There is already a Group defined with id '" + group.Id + "' in Test Configuration " + this.Name);
			}
			this.Groups.Add(group);

			return this;
		}

		/// <summary>
		/// Same duplicate rule for job pools, which include the local and global pools after
		/// FromDefaultConfiguration.
		/// </summary>
		public DesiredTargetConfiguration AddJobPool(JobPoolBuilder pool)
		{
			Contract.NotNull(pool);

			if (this.JobPools.Any((p) => p.Id == pool.Id))
			{
				throw new InvalidOperationException("There is already a Job-Pool defined with id '" + pool.Id + "' in Test Configuration " + this.Name);
			}
			this.JobPools.Add(pool);

			return this;
		}

		/// <summary>
		/// Detects a duplicate through the collection indexer, which must return null for an
		/// unknown id. The added instance is never made the default.
		/// </summary>
		public DesiredTargetConfiguration AddInstance(InstanceBuilder instance)
		{
			Contract.NotNull(instance);

			if (this.Instances[instance.Id] != null)
			{
				throw new InvalidOperationException("There is already an Instance defined with id '" + instance.Id + "' in Test Configuration " + this.Name);
			}
			this.Instances.Add(instance, isDefault: false);

			return this;
		}

		public DesiredTargetConfiguration WithGeneral(GeneralBuilder general)
		{
			Contract.NotNull(general);

			this.General = general;
			return this;
		}

		/// <summary>
		/// Follows the pattern of every Configure method here: take the current builder, or a new
		/// one when it is null, run the callback on it, then store it back. A null callback throws
		/// NullReferenceException before anything is stored.
		/// </summary>
		public DesiredTargetConfiguration ConfigureGeneral(Action<GeneralBuilder> configure)
		{
			var general = this.General ?? new GeneralBuilder();
			configure(general);
			this.General = general;
			return this;
		}

		public DesiredTargetConfiguration WithDsp(DspBuilder dsp)
		{
			Contract.NotNull(dsp);

			this.Dsp = dsp;
			return this;
		}

		public DesiredTargetConfiguration ConfigureDsp(Action<DspBuilder> configure)
		{
			var dsp = this.Dsp ?? new DspBuilder();
			configure(dsp);
			this.Dsp = dsp;
			return this;
		}

		/// <summary>
		/// ConfigureWebServer is called even when no callback is given, because the wrapping lambda
		/// tolerates null. Dsp must be non-null here, since there is no fallback as in
		/// ConfigureDsp.
		/// </summary>
		public DesiredTargetConfiguration UsingHttpServer(Action<HttpServerBuilder> configure = null)
		{
			this.Dsp.ConfigureWebServer((builder) => configure?.Invoke(builder));
			return this;
		}


		/// <summary>
		/// Same as UsingHttpServer, for the IPP server section.
		/// </summary>
		public DesiredTargetConfiguration UsingIppServer(Action<IppServerBuilder> configure = null)
		{
			this.Dsp.ConfigureIppServer((builder) => configure?.Invoke(builder));
			return this;
		}

		/// <summary>
		/// Filters include the system and default roles seeded by FromDefaultConfiguration, so a
		/// new filter cannot reuse one of their ids.
		/// </summary>
		public DesiredTargetConfiguration AddFilter(FilterBuilder filter)
		{
			Contract.NotNull(filter);

			if (this.Filters.Any((f) => f.Id == filter.Id))
			{
				throw new InvalidOperationException("There is already a Filter defined with id " + filter.Id + " in Test Configuration " + this.Name);
			}
			this.Filters.Add(filter);

			return this;
		}

		/// <summary>
		/// Checks the ACL template indexer for an existing id before adding. Acl must be non-null.
		/// </summary>
		public DesiredTargetConfiguration AddProfileTemplate(AclTemplateBuilder template)
		{
			Contract.NotNull(template);

			if (this.Acl.Templates[template.Id] != null)
			{
				throw new InvalidOperationException("There is already a Profile Template defined with id " + template.Id + " in Test Configuration " + this.Name);
			}
			this.Acl.Templates.Add(template);

			return this;
		}

		public DesiredTargetConfiguration AddProfile(AclProfileBuilder profile)
		{
			Contract.NotNull(profile);

			if (this.Acl.Profiles[profile.Id] != null)
			{
				throw new InvalidOperationException("There is already a Profile defined with id " + profile.Id + " in Test Configuration " + this.Name);
			}
			this.Acl.Profiles.Add(profile);

			return this;
		}

		public DesiredTargetConfiguration AddDataSource(DataSourceBuilder datasource)
		{
			Contract.NotNull(datasource);

			if (this.DataSources[datasource.Id] != null)
			{
				throw new InvalidOperationException("There is already a Data Source defined with id " + datasource.Id + " in Test Configuration " + this.Name);
			}
			this.DataSources.Add(datasource);

			return this;
		}

		public DesiredTargetConfiguration WithPreview(PreviewBuilder preview)
		{
			Contract.NotNull(preview);

			this.Preview = preview;
			return this;
		}

		public DesiredTargetConfiguration ConfigurePreview(Action<PreviewBuilder> configure)
		{
			var preview = this.Preview ?? new PreviewBuilder();
			configure(preview);
			this.Preview = preview;
			return this;
		}

		/// <summary>
		/// Unlike most With methods, this one accepts null, so it can also clear Notifications.
		/// </summary>
		public DesiredTargetConfiguration WithNotifications(NotificationsBuilder notifications)
		{
			this.Notifications = notifications;
			return this;
		}

		public DesiredTargetConfiguration ConfigureNotifications(Action<NotificationsBuilder> configure)
		{
			var notifications = this.Notifications ?? new NotificationsBuilder();
			configure(notifications);
			this.Notifications = notifications;
			return this;
		}

		public DesiredTargetConfiguration WithCheckout(CheckoutBuilder checkout)
		{
			Contract.NotNull(checkout);

			this.Checkout = checkout;
			return this;
		}

		public DesiredTargetConfiguration ConfigureCheckout(Action<CheckoutBuilder> configure)
		{
			var checkout = this.Checkout ?? new CheckoutBuilder();
			configure(checkout);
			this.Checkout = checkout;
			return this;
		}

		/// <summary>
		/// Stores whatever the checkout builder's AddPricing returns. A null Checkout is first
		/// replaced by a new builder. There is no duplicate check here.
		/// </summary>
		public DesiredTargetConfiguration AddPricing(PricingBuilder pricing)
		{
			Contract.NotNull(pricing);

			var checkout = this.Checkout ?? new CheckoutBuilder();
			this.Checkout = checkout.AddPricing(pricing);
			return this;
		}

		public DesiredTargetConfiguration AddPmvCode(PmvCodeBuilder pmvCode)
		{
			Contract.NotNull(pmvCode);

			var checkout = this.Checkout ?? new CheckoutBuilder();
			this.Checkout = checkout.AddPmvCode(pmvCode);
			return this;
		}

		public DesiredTargetConfiguration AddPmvRule(PmvRuleBuilder pmvRule)
		{
			Contract.NotNull(pmvRule);

			var checkout = this.Checkout ?? new CheckoutBuilder();
			this.Checkout = checkout.AddPmvRule(pmvRule);
			return this;
		}

		/// <summary>
		/// This overload replaces the whole languages section. The callback overload below edits
		/// the existing builder instead.
		/// </summary>
		public DesiredTargetConfiguration ConfigureLanguages(LanguagesBuilder languages)
		{
			Contract.NotNull(languages);

			this.Languages = languages;
			return this;
		}

		public DesiredTargetConfiguration ConfigureLanguages(Action<LanguagesBuilder> configure)
		{
			var languages = this.Languages ?? new LanguagesBuilder();
			configure(languages);
			this.Languages = languages;
			return this;
		}

		public bool NeedsAuthManager { get; set; }

		public DesiredTargetConfiguration UsingAuthManager()
		{
			this.NeedsAuthManager = true;
			return this;
		}

		public DesiredTargetConfiguration WithoutAuthManager()
		{
			this.NeedsAuthManager = false;
			return this;
		}

		/// <summary>
		/// Empties the directory list and clears the default id. EnsureConfigIntegrity then fails
		/// until a directory is added with setAsDefault true.
		/// </summary>
		public void ResetDirectories()
		{
			this.Directories.Clear();
			this.Directories.DefaultDirectory = null;
		}

		/// <summary>
		/// NeedsAuthManager is set before the duplicate check, so it is turned on even when the add
		/// then throws. With setAsDefault, any earlier default id is overwritten.
		/// </summary>
		public DesiredTargetConfiguration AddDirectory(DirectoryBuilder directory, bool setAsDefault = false)
		{
			Contract.NotNull(directory);

			this.NeedsAuthManager = true;

			if (this.Directories[directory.Id] != null)
			{
				throw new InvalidOperationException("There is already a Directory named '" + directory.Id + "' defined on this configuration");
			}
			this.Directories.Add(directory);
			if (setAsDefault) this.Directories.DefaultDirectory = directory.Id;
			return this;
		}

		public DesiredTargetConfiguration WithWml(WmlBuilder wml)
		{
			Contract.NotNull(wml);

			this.Wml = wml;
			return this;
		}

		public DesiredTargetConfiguration ConfigureWml(Action<WmlBuilder> configure)
		{
			var wml = this.Wml ?? new WmlBuilder();
			configure(wml);
			this.Wml = wml;
			return this;
		}

		public DesiredTargetConfiguration WithNetPod(NetPodBuilder netpod)
		{
			Contract.NotNull(netpod);

			this.NetPod = netpod;
			return this;
		}

		public DesiredTargetConfiguration ConfigureNetPod(Action<NetPodBuilder> configure)
		{
			var netpod = this.NetPod ?? new NetPodBuilder();
			configure(netpod);
			this.NetPod = netpod;
			return this;
		}

		public DesiredTargetConfiguration WithPlugins(PluginsBuilder plugins)
		{
			Contract.NotNull(plugins);

			this.Plugins = plugins;
			return this;
		}

		public DesiredTargetConfiguration ConfigurePlugins(Action<PluginsBuilder> configure)
		{
			var plugins = this.Plugins ?? new PluginsBuilder();
			configure(plugins);
			this.Plugins = plugins;
			return this;
		}

		public DesiredTargetConfiguration WithTelemetry(TelemetryBuilder telemetry)
		{
			Contract.NotNull(telemetry);

			this.Telemetry = telemetry;
			return this;
		}

		/// <summary>
		/// Replaces the telemetry section with an enabled builder for the given host. The port
		/// defaults from secure: false gives 5757, while true or null gives 5756, and Secure itself
		/// defaults to true. Example: WithTelemetry("h") gives port 5756 with Secure true.
		/// WithTelemetry("h", secure: false) gives 5757 with Secure false. An explicit port is kept
		/// whatever secure is.
		/// </summary>
		public DesiredTargetConfiguration WithTelemetry(string host, int? port = null, bool? secure = null)
		{
			this.Telemetry = new TelemetryBuilder()
			{
				Enabled = true,
				Host = host,
				Port = port ?? (secure == false ? 5757 : 5756),
				Secure = secure ?? true
			};
			return this;
		}

		public DesiredTargetConfiguration ConfigureTelemetry(Action<TelemetryBuilder> configure)
		{
			var telemetry = this.Telemetry ?? new TelemetryBuilder();
			configure(telemetry);
			this.Telemetry = telemetry;
			return this;
		}

		public DesiredTargetConfiguration WithHosts(HostsBuilder hosts)
		{
			Contract.NotNull(hosts);

			this.Hosts = hosts;
			return this;
		}

		public DesiredTargetConfiguration ConfigureHosts(Action<HostsBuilder> configure)
		{
			var hosts = this.Hosts ?? new HostsBuilder();
			configure(hosts);
			this.Hosts = hosts;
			return this;
		}

		public DesiredTargetConfiguration WithDns(DnsBuilder dns)
		{
			Contract.NotNull(dns);

			this.Dns = dns;
			return this;
		}

		public DesiredTargetConfiguration ConfigureDns(Action<DnsBuilder> configure)
		{
			var dns = this.Dns ?? new DnsBuilder();
			configure(dns);
			this.Dns = dns;
			return this;
		}

		public DesiredTargetConfiguration WithNetbios(NetbiosBuilder netbios)
		{
			Contract.NotNull(netbios);

			this.Netbios = netbios;
			return this;
		}

		public DesiredTargetConfiguration ConfigureNetbios(Action<NetbiosBuilder> configure)
		{
			var netbios = this.Netbios ?? new NetbiosBuilder();
			configure(netbios);
			this.Netbios = netbios;
			return this;
		}

		public DesiredTargetConfiguration WithPaybox(PayboxBuilder paybox)
		{
			Contract.NotNull(paybox);

			this.Paybox = paybox;
			return this;
		}

		public DesiredTargetConfiguration ConfigurePaybox(Action<PayboxBuilder> configure)
		{
			var paybox = this.Paybox ?? new PayboxBuilder();
			configure(paybox);
			this.Paybox = paybox;
			return this;
		}

		public DesiredTargetConfiguration WithIzly(IzlyBuilder izly)
		{
			Contract.NotNull(izly);

			this.Izly = izly;
			return this;
		}

		public DesiredTargetConfiguration ConfigureIzly(Action<IzlyBuilder> configure)
		{
			var izly = this.Izly ?? new IzlyBuilder();
			configure(izly);
			this.Izly = izly;
			return this;
		}

		/// <summary>
		/// Uses ContainsId on the geo-site collection for the duplicate check, rather than the
		/// indexer. The four geo-sites from FromDefaultConfiguration count as existing ones.
		/// </summary>
		public DesiredTargetConfiguration AddGeoSite(GeoSiteBuilder geosite)
		{
			Contract.NotNull(geosite);

			if (this.GeoSites.ContainsId(geosite.Id))
			{
				throw new InvalidOperationException("There is already a GeoSite defined with id '" + geosite.Id + "' in Test Configuration " + this.Name);
			}
			this.GeoSites.Add(geosite);

			return this;
		}

		/// <summary>
		/// Same linear duplicate scan for scan destinations, which hold Mail, MyMail and Folder
		/// after FromDefaultConfiguration.
		/// </summary>
		public DesiredTargetConfiguration AddScanDestination(ScanDestinationBuilder destination)
		{
			Contract.NotNull(destination);

			if (this.ScanDestinations.Any((q) => q.Id == destination.Id))
			{
				throw new InvalidOperationException("There is already a Scan Destination defined with id '" + destination.Id + "' in Test Configuration " + this.Name);
			}
			this.ScanDestinations.Add(destination);

			return this;
		}

		public bool NeedsConfigUpdaterThread { get; set; }

		public DesiredTargetConfiguration UsingConfigUpdaterThread()
		{
			this.NeedsConfigUpdaterThread = true;
			return this;
		}

		public DesiredTargetConfiguration WithCluster(ClusterBuilder cluster)
		{
			Contract.NotNull(cluster);

			this.Cluster = cluster;
			return this;
		}

		public DesiredTargetConfiguration ConfigureCluster(Action<ClusterBuilder> configure)
		{
			var cluster = this.Cluster ?? new ClusterBuilder();
			configure(cluster);
			this.Cluster = cluster;
			return this;
		}

		/// <summary>
		/// Cleared by FromScratch and FromDefaultConfiguration, and copied by
		/// FromReferenceConfiguration.
		/// </summary>
		public bool NeedsDriverStore { get; set; }

		public DesiredTargetConfiguration UsingDriverStore()
		{
			this.NeedsDriverStore = true;
			return this;
		}

		public DesiredTargetConfiguration WithoutDriverStore()
		{
			this.NeedsDriverStore = false;
			return this;
		}

		/// <summary>
		/// Validates cross-references in a fixed order: directory links and the default directory
		/// first, then queue groups, queues, job pools and filters. The first problem throws
		/// InvalidOperationException and stops the run, so later sections are left unchecked. Each
		/// directory reference it resolves through EnsureHasDirectory also sets NeedsAuthManager. A
		/// configuration with no directories always fails, because a default directory is required.
		/// </summary>
		public void EnsureConfigIntegrity()
		{
			// Directories
			foreach (var dir in this.Directories)
			{
				VerifyDirectoryConfigIntegrity(dir);
			}
			// A null and an empty default id both count as no default.
			if (string.IsNullOrEmpty(this.Directories.DefaultDirectory))
			{
				throw new InvalidOperationException("There is no default User Directory defined in the test configuration " + this.Name + " !");
			}
			// The default id must also resolve to a directory actually in the list.
			if (this.GetDirectory(this.Directories.DefaultDirectory) == null)
			{
				throw new InvalidOperationException("There default User Directory '" + this.Directories.DefaultDirectory + "' is missing from test configuration " + this.Name + " !");
			}

			// Groups
			foreach (var group in this.Groups)
			{
				VerifyQueueGroupConfigIntegrity(group);
			}

			// Queues
			foreach (var queue in this.Queues)
			{
				VerifyQueueConfigIntegrity(queue);
			}

			// Job Pools
			foreach (var pool in this.JobPools)
			{
				VerifyJobPoolConfigIntegrity(pool);
			}

			// Filters
			foreach (var filter in this.Filters)
			{
				VerifyFilterConfigIntegrity(filter);
			}
		}

		/// <summary>
		/// Throws when the id does not resolve. When parent is given, the message names the
		/// referencing builder's type and key from GetItemKey. On success it sets NeedsAuthManager.
		/// </summary>
		public void EnsureHasDirectory(string id, IConfigurationBuilder parent = null)
		{
			// Returns before the lookup, so this id passes even with no such directory and does
			// not set NeedsAuthManager.
			if (id == "$MAINTENANCE") return; // special internal case!

			if (this.GetDirectory(id) == null)
			{
				if (parent != null)
				{
					throw new InvalidOperationException("The " + parent.GetType().Name + " '" + parent.GetItemKey() + "' references the User Directory '" + id + "' which is missing from test configuration " + this.Name + " !");
				}
				else
				{
					throw new InvalidOperationException("The required User Directory '" + id + "' is missing from test configuration " + this.Name + " !");
				}
			}
			this.NeedsAuthManager = true;
		}

		/// <summary>
		/// Same pattern for data sources. A found data source also sets NeedsAuthManager.
		/// </summary>
		public void EnsureHasDataSource(string id, IConfigurationBuilder parent = null)
		{
			if (this.GetDataSource(id) == null)
			{
				if (parent != null)
				{
					throw new InvalidOperationException("The " + parent.GetType().Name + " '" + parent.GetItemKey() + "' references the DataSource '" + id + "' which is missing from test configuration " + this.Name + " !");
				}
				else
				{
					throw new InvalidOperationException("The required DataSource '" + id + "' is missing from test configuration " + this.Name + " !");
				}
			}
			this.NeedsAuthManager = true;
		}

		/// <summary>
		/// Looks pricings up in Checkout.Pricings. Unlike the directory and data-source checks,
		/// success sets no flag.
		/// </summary>
		public void EnsureHasPricing(string id, IConfigurationBuilder parent = null)
		{
			if (this.GetPricing(id) == null)
			{
				if (parent != null)
				{
					throw new InvalidOperationException("The " + parent.GetType().Name + " '" + parent.GetItemKey() + "' references the Pricing '" + id + "' which is missing from test configuration " + this.Name + " !");
				}
				else
				{
					throw new InvalidOperationException("The required Pricing '" + id + "' is missing from test configuration " + this.Name + " !");
				}
			}
		}

		/// <summary>
		/// Same pattern for job pools, with no flag set on success.
		/// </summary>
		public void EnsureHasJobPool(string id, IConfigurationBuilder parent = null)
		{
			if (this.GetJobPool(id) == null)
			{
				if (parent != null)
				{
					throw new InvalidOperationException("The " + parent.GetType().Name + " '" + parent.GetItemKey() + "' references the Job Pool '" + id + "' which is missing from test configuration " + this.Name + " !");
				}
				else
				{
					throw new InvalidOperationException("The required Job Pool '" + id + "' is missing from test configuration " + this.Name + " !");
				}
			}
		}

		/// <summary>
		/// Same pattern for instances, with no flag set on success.
		/// </summary>
		public void EnsureHasInstance(string id, IConfigurationBuilder parent = null)
		{
			if (this.GetInstance(id) == null)
			{
				if (parent != null)
				{
					throw new InvalidOperationException("The " + parent.GetType().Name + " '" + parent.GetItemKey() + "' references the Instance '" + id + "' which is missing from test configuration " + this.Name + " !");
				}
				else
				{
					throw new InvalidOperationException("The required Instance '" + id + "' is missing from test configuration " + this.Name + " !");
				}
			}
		}

		/// <summary>
		/// Follows a directory's links to other directories: every sub-directory of a meta
		/// directory, and the aliased directory of alias, SQL card and SQL proxy directories. Other
		/// directory types pass without checks. Each call checks one level only. A chain A to B to
		/// C is still covered, because EnsureConfigIntegrity visits B as well and checks that C
		/// exists.
		/// </summary>
		private void VerifyDirectoryConfigIntegrity(DirectoryBuilder dir)
		{
			switch (dir)
			{
				case MetaDirectoryBuilder meta:
				{
					foreach (var sub in meta.SubDirectories)
						EnsureHasDirectory(sub, dir);
					break;
				}
				case AliasDirectoryBuilder alias:
				{
					EnsureHasDirectory(alias.AliasedDirectory, dir);
					break;
				}
				case SqlCardDirectoryBuilder card:
				{
					EnsureHasDirectory(card.AliasedDirectory, dir);
					break;
				}
				case SqlProxyDirectoryBuilder proxy:
				{
					EnsureHasDirectory(proxy.AliasedDirectory, dir);
					break;
				}
			}
		}

		private void VerifyJobPoolConfigIntegrity(JobPoolBuilder pool)
		{
		}

		/// <summary>
		/// A pricing id is checked only when the group does not defer to the server and the id is
		/// non-empty. Example: with Cost.UseServer true and RealPricing "P1", the check is skipped
		/// even if P1 does not exist.
		/// </summary>
		private void VerifyQueueGroupConfigIntegrity(QueueGroupBuilder group)
		{
			if (!group.Cost.UseServer && !string.IsNullOrEmpty(group.Cost.RealPricing))
			{
				this.EnsureHasPricing(group.Cost.RealPricing, group);
			}
			if (!group.Checkout.UseServer && !string.IsNullOrEmpty(group.Checkout.DefaultPricing))
			{
				this.EnsureHasPricing(group.Checkout.DefaultPricing, group);
			}
		}

		/// <summary>
		/// Every queue must name an existing queue group. Its own pricing ids are then checked when
		/// it does not defer to the group. Last come the type-specific references: the job-ticket
		/// pool for virtual and universal queues, and the NetPod profile instance for a physical
		/// queue with NetPod enabled.
		/// </summary>
		private void VerifyQueueConfigIntegrity(QueueBuilder queue)
		{
			var group = this.GetGroup(queue.Group);
			if (group == null)
			{
				throw new InvalidOperationException("The Queue '" + queue.Id + "' references Queue-Group '" + queue.Group + "' which is not present in the test configuration!");
			}

			if (!queue.Cost.UseGroup && !string.IsNullOrEmpty(queue.Cost.RealPricing))
			{
				if (this.GetPricing(queue.Cost.RealPricing) == null)
				{
					this.EnsureHasPricing(queue.Cost.RealPricing, queue);
				}
			}
			if (!queue.Checkout.UseGroup && !string.IsNullOrEmpty(queue.Checkout.DefaultPricing))
			{
				this.EnsureHasPricing(queue.Checkout.DefaultPricing, queue);
			}

			switch (queue)
			{
				case VirtualQueueBuilder virt:
				{
					if (!string.IsNullOrEmpty(virt.JobTicketPool))
					{
						this.EnsureHasJobPool(virt.JobTicketPool, queue);
					}
					break;
				}
				case PhysicalQueueBuilder phys:
				{
					// A null NetPod section counts as disabled, so no instance is required then.
					if (phys.NetPod?.Enabled ?? false)
					{
						this.EnsureHasInstance(phys.NetPod.Profile, queue);
					}
					break;
				}
				case UniversalQueueBuilder univ:
				{
					if (!string.IsNullOrEmpty(univ.JobTicketPool))
					{
						this.EnsureHasJobPool(univ.JobTicketPool, queue);
					}
					break;
				}
			}
		}

		/// <summary>
		/// For roles, Token.ParseAccount splits each group and user account into a directory part
		/// and a name, and only the directory part is checked.
		/// </summary>
		private void VerifyFilterConfigIntegrity(FilterBuilder filter)
		{
			switch (filter)
			{
				case RuleBasedFilterBuilder rule:
				{
					var rules = rule.Rules;
					foreach (var entry in rules)
					{
					}
					break;
				}
				case RoleBuilder role:
				{
					foreach (var account in role.Groups)
					{
						Token.ParseAccount(account, out string dir, out string user);
						// An account without a directory part is checked against the default
						// directory. EnsureConfigIntegrity has already proven that this directory
						// exists, because it runs the directory checks before the filters.
						dir = dir ?? this.Directories.DefaultDirectory;
						this.EnsureHasDirectory(dir, filter);
					}

					foreach (var account in role.Users)
					{
						Token.ParseAccount(account, out string dir, out string user);
						dir = dir ?? this.Directories.DefaultDirectory;
						this.EnsureHasDirectory(dir, filter);
					}
					break;
				}
			}
		}

		/// <summary>
		/// Each lookup delegates to the collection indexer. The duplicate checks in the Add methods
		/// rely on that indexer returning null for an unknown id.
		/// </summary>
		public QueueBuilder GetQueue(string id)
		{
			return this.Queues[id];
		}

		public QueueGroupBuilder GetGroup(string id)
		{
			return this.Groups[id];
		}

		public JobPoolBuilder GetJobPool(string id)
		{
			return this.JobPools[id];
		}

		public GeoSiteBuilder GetGeosite(string id)
		{
			return this.GeoSites[id];
		}

		public InstanceBuilder GetInstance(string id)
		{
			return this.Instances[id];
		}

		public DirectoryBuilder GetDirectory(string id)
		{
			return this.Directories[id];
		}

		/// <summary>
		/// Throws only when required is true and nothing is found; otherwise a missing id returns
		/// null. The double cast through object compiles for any TBuilder and throws
		/// InvalidCastException at run time if the found directory is of another type.
		/// </summary>
		public TBuilder GetDirectory<TBuilder>(string id, bool required = false)
			where TBuilder : DirectoryBuilder<TBuilder>
		{
			var dir = this.Directories[id];
			if (required && dir == null)
			{
				throw new InvalidOperationException("The required User Directory '" + id + "' is missing from test configuration " + this.Name + " !");
			}
			return (TBuilder) (object) dir;
		}

		public FilterBuilder GetFilter(string id)
		{
			return this.Filters[id];
		}

		/// <summary>
		/// Reads from the checkout section, so a null Checkout makes every pricing lookup throw.
		/// </summary>
		public PricingBuilder GetPricing(string id)
		{
			return this.Checkout.Pricings[id];
		}

		public DataSourceBuilder GetDataSource(string id)
		{
			return this.DataSources[id];
		}

		/// <summary>
		/// Builds the seed "type:id:offset" and hashes its UTF-8 bytes with
		/// Murmur3Hash128.FromBytes, so equal inputs always give the same Guid. Example: type
		/// "queue", id "Q1" and the default offset give the seed "queue:Q1:0". Raising offset lets
		/// one item derive several distinct Guids.
		/// </summary>
		public static Guid MakeDeterministicGuid(string type, string id, int offset=0)
		{
			string seed = type + ":" + id + ":" + offset.ToString();
			return Renvolia.IO.Hashing.Murmur3Hash128.FromBytes(System.Slice.FromStringUtf8(seed));
		}

		/// <summary>
		/// Like UsingLocalWebServer with insecure access off, it sets the secure port and the
		/// loopback DomainUri. It also binds the web server to the loopback address and turns off
		/// the web log. It returns nothing, so it cannot be chained.
		/// </summary>
		public void SetupLocally(int port)
		{
			this.ConfigureDsp((dsp) => dsp
				.ConfigureWebServer((web) =>
				{
					web.WebBindAddress = IPAddress.Loopback;
					web.WebSecurePort = port;
					web.DisableInsecureAccess = true;
					web.EnableWebLog = false;
				})
			);
			this.Server.DomainUri = $"https://127.0.0.1:{port}/watchdoc/server";
		}

		/// <summary>
		/// Lazily yields the items marked ItemGlobal from each replicable collection, in a fixed
		/// order. ScanDestinations and ClientsConfiguration are null-checked, while the other
		/// collections are read directly.
		/// </summary>
		public IEnumerable<IReplicableConfigurationBuilder> ReplicableItems()
		{
			foreach (var item in this.Directories)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			foreach (var item in this.DataSources)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			foreach (var item in this.Filters)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			foreach (var item in this.Checkout.Pricings)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			foreach (var item in this.Checkout.PmvCodes)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			foreach (var item in this.Checkout.PmvRules)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			foreach (var item in this.Instances)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			foreach (var item in this.Acl.Profiles)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			foreach (var item in this.JobPools)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			if (this.ScanDestinations != null)
			{
				foreach (var item in this.ScanDestinations)
				{
					if (item.ItemGlobal)
						yield return item;
				}
			}

			foreach (var item in this.GeoSites)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			foreach (var item in this.Groups)
			{
				if (item.ItemGlobal)
					yield return item;
			}

			// Only universal queues take part, matching the single queue type
			// ReplicateConfigurationFromMaster can store back.
			foreach (var item in this.Queues.Where(q => q.Type == QueueType.Universal))
			{
				if (item.ItemGlobal)
					yield return item;
			}

			if (this.ClientsConfiguration?.WindowsClientsConfiguration != null)
			{
				foreach (var item in this.ClientsConfiguration.WindowsClientsConfiguration)
				{
					if (item.ItemGlobal)
						yield return item;
				}
			}
		}

		/// <summary>
		/// Copies identity and version metadata only, never the item's content. The given owner is
		/// used only when the source has none.
		/// </summary>
		private static void ApplyVersions(IReplicableConfigurationBuilder source, IReplicableConfigurationBuilder destination, string owner = null)
		{
			destination.ItemGuid = source.ItemGuid;
			destination.ItemVersion = source.ItemVersion;
			destination.ItemModified = source.ItemModified;
			destination.ItemModifiedUtc = source.ItemModifiedUtc;
			destination.ItemEtag = source.ItemEtag;
			destination.ItemOwner = source.ItemOwner ?? owner;
		}

		/// <summary>
		/// Stamps this slave's global items with the master's Guid, version, modification times and
		/// etag. Items are matched by the key ItemType + ":" + Id, so an item of type T with id X
		/// is keyed "T:X". Items present on only one side are left alone. Preconditions: master is
		/// another instance, its server type is Master with a non-empty Id, and this instance's
		/// server type is Slave.
		/// </summary>
		public void ApplyVersionsFromMaster(DesiredTargetConfiguration master)
		{
			Contract.NotNull(master);
			if (object.ReferenceEquals(this, master)) throw new ArgumentException("Cannot apply a configuration to itself!", nameof(master));

			if (master.Server.Type != WatchdocServerType.Master) throw new ArgumentException("Applied configuration must be from a master server.", nameof(master));
			if (string.IsNullOrEmpty(master.Server.Id)) throw new ArgumentException("Master configuration is missing a required server id.");
			if (this.Server.Type != WatchdocServerType.Slave) throw new InvalidOperationException("Can only replicate configuration onto Slave servers.");

			string replicaOwner = master.Server.Id;

			// ToDictionary throws ArgumentException if two global items on one side share the same
			// type and id.
			var masterItems = master.ReplicableItems().ToDictionary(x => x.ItemType + ":" + x.Id);
			var replicaItems = this.ReplicableItems().ToDictionary(x => x.ItemType + ":" + x.Id);

			foreach (var replica in replicaItems.Values)
			{
				if (masterItems.TryGetValue(replica.ItemType + ":" + replica.Id, out var source))
				{
					ApplyVersions(source, replica, replicaOwner);
				}
			}
		}

		/// <summary>
		/// Brings the master's global items onto this slave. An item already present at the same
		/// version only has its owner, modification times and etag refreshed. Any other item,
		/// whether new or at another version, is deep-copied through a JSON round trip and assigned
		/// by id into the matching collection. Slave items that the master lacks are kept.
		/// Preconditions are the same as for ApplyVersionsFromMaster.
		/// </summary>
		public void ReplicateConfigurationFromMaster(DesiredTargetConfiguration master)
		{
			Contract.NotNull(master);
			if (object.ReferenceEquals(this, master)) throw new ArgumentException("Cannot apply a configuration to itself!", nameof(master));

			if (master.Server.Type != WatchdocServerType.Master) throw new ArgumentException("Applied configuration must be from a master server.", nameof(master));
			if (string.IsNullOrEmpty(master.Server.Id)) throw new ArgumentException("Master configuration is missing a required server id.");
			if (this.Server.Type != WatchdocServerType.Slave) throw new InvalidOperationException("Can only replicate configuration onto Slave servers.");

			string replicaOwner = master.Server.Id;

			var masterItems = master.ReplicableItems().ToDictionary(x => x.ItemType + ":" + x.Id);
			var replicaItems = this.ReplicableItems().ToDictionary(x => x.ItemType + ":" + x.Id);

			foreach (var source in masterItems.Values)
			{
				// Equal versions are taken to mean equal content, so only the metadata is updated
				// and the existing replica object stays in place.
				if (replicaItems.TryGetValue(source.ItemType + ":" + source.Id, out var replica) && replica.ItemVersion == source.ItemVersion)
				{
					// updating etag is enough
					replica.ItemOwner = replicaOwner;
					replica.ItemModified = source.ItemModified;
					replica.ItemModifiedUtc = source.ItemModifiedUtc;
					replica.ItemEtag = source.ItemEtag;
					continue;
				}

				// serialize the master value to json, and then clone it back to the correct type
				string json = CrystalJson.Serialize(source);
				// The round trip produces a separate object graph, so later edits on the slave do
				// not reach the master's builder. The owner is overwritten in the parsed JSON
				// before binding.
				var obj = CrystalJson.ParseObject(json);
				// update the owner
				obj["ItemOwner"] = replicaOwner;

				// bind to a new copy of the correct builder type
				var clone = (IReplicableConfigurationBuilder) obj.Bind(source.GetType());
				// The clone is routed by its runtime type to the collection it belongs to, and
				// stored through that collection's indexer under the source id. Any replicable
				// type without a case here throws NotSupportedException, which stops the
				// replication midway with earlier items already stored.
				switch (clone)
				{
					case DirectoryBuilder directory:
						this.Directories[source.Id] = directory;
						continue;
					case DataSourceBuilder datasource:
						this.DataSources[source.Id] = datasource;
						continue;
					case FilterBuilder filter:
						this.Filters[source.Id] = filter;
						continue;
					case PricingBuilder pricing:
						this.Checkout.Pricings[source.Id] = pricing;
						continue;
					case PmvCodeBuilder pmvCode:
						this.Checkout.PmvCodes[source.Id] = pmvCode;
						continue;
					case PmvRuleBuilder pmvRule:
						this.Checkout.PmvRules[source.Id] = pmvRule;
						continue;
					case InstanceBuilder instance:
						this.Instances[source.Id] = instance;
						continue;
					case AclProfileBuilder acl:
						this.Acl.Profiles[source.Id] = acl;
						continue;
					case JobPoolBuilder pool:
						this.JobPools[source.Id] = pool;
						continue;
					case QueueGroupBuilder group:
						this.Groups[source.Id] = group;
						continue;
					case UniversalQueueBuilder univ:
						//note: for now, we only support replication of Universal queues (root and devices)
						this.Queues[source.Id] = univ;
						continue;
					default:
						throw new NotSupportedException("Does not know how to replicate new configuration builder type '" + TypeHelper.GetFriendlyName(clone.GetType()) + "'.");
				}
			}
		}
	}

}
