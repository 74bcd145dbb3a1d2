/*
 * A settable set of per-module switches for the service, one boolean for each subsystem, such as
 * spooler, cluster, web and LDAP servers, scheduler and telemetry, plus a test-mode flag.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	using Renvolia;

	public sealed class ModuleFlags
	{
		/// <summary>
		/// TestMode is the only switch that starts false; every module flag starts true, so a
		/// module is off only when its flag is set to false.
		/// </summary>
		public bool TestMode { get; set; }
		public bool FilterManagerEnabled { get; set; } = true;
		public bool LanguageParserEnabled { get; set; } = true;
		/// <summary>
		/// RenvoliaSpoolerEnabled and SpoolerEnabled are separate switches, so each can be turned
		/// off without the other.
		/// </summary>
		public bool RenvoliaSpoolerEnabled { get; set; } = true;
		public bool DataLoggerEnabled { get; set; } = true;
		public bool SpoolerEnabled { get; set; } = true;
		public bool ClusterEnabled { get; set; } = true;
		public bool ConfigUpdaterEnabled { get; set; } = true;
		public bool AuthManagerEnabled { get; set; } = true;
		public bool DataSourceManagerEnabled { get; set; } = true;
		public bool ClientsConfigurationManagerEnabled { get; set; } = true;
		public bool CheckoutEnabled { get; set; } = true;
		public bool PreviewCacheEnabled { get; set; } = true;
		public bool ArchiveEnabled { get; set; } = true;
		public bool StatCollectorEnabled { get; set; } = true;
		public bool BankEnabled { get; set; } = true;
		public bool PodServerEnabled { get; set; } = true;
		public bool DspWebServerEnabled { get; set; } = true;
		public bool IppServerEnabled { get; set; } = true;
		public bool LdapServerEnabled { get; set; } = true;
		public bool TcpConvServerEnabled { get; set; } = true;
		public bool SchedulerEnabled { get; set; } = true;
		public bool SchedulerAlarmsEnabled { get; set; } = true;
		public bool QueuesEnabled { get; set; } = true;
		public bool EventsEnabled { get; set; } = true;
		public bool WmlEnabled { get; set; } = true;
		public bool ProfileManagerEnabled { get; set; } = true;
		public bool InstanceManagerEnabled { get; set; } = true;
		public bool FinishingTemplatesManagerEnabled { get; set; } = true;
		public bool TelemetryEnabled { get; set; } = true;
		public bool PayBoxEnabled { get; set; } = true;
		public bool IzlyEnabled { get; set; } = true;
		public bool PrivilegedWorkerEnabled { get; set; } = true;
		public bool GeoSitesManagerEnabled { get; set; } = true;
		public bool MvcPerfomanceManagerEnabled { get; set; } = true;
		public bool DriverStoreEnabled { get; set; } = true;

	}
}
