/*
 * Describes the configuration returned to a print client as a tree of JSON-mapped objects. The
 * response wraps platform info, which holds one section per platform. The Windows section branches
 * into service settings, spool retention and per-component timing groups. Most nested sections are
 * created by property initializers, so a newly built object already holds a full tree of defaults
 * until a value is assigned over it. The timing and retention values are plain integers, and the
 * types do not record their units.
 */
using Renvolia.Serialization.Json;
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	public sealed class ClientConfigurationResponse
	{
		[JsonProperty("platformInfo")]
		public ConfigurationPlatformInfo?  PlatformInfo { get; set; }
	}

	/// <summary>
	/// Being a record, two instances compare equal member by member, but Services is a Dictionary
	/// and is compared by reference, not by content. Win32, ChromeExt and Android have no
	/// initializers here, so they stay null until assigned.
	/// </summary>
	public sealed record ConfigurationPlatformInfo
	{
		/// <summary>Print station software type</summary>
		[JsonProperty("type")]
		public string?  Type { get; set; }

		[JsonProperty("services")]
		public Dictionary<string, string[]>?  Services { get; set; }

		/// <summary>Windows (Spooler) specific settings </summary>
		[JsonProperty("win32")]
		public Win32PlatformConfiguration? Win32 { get; set; }

		/// <summary>Chrome Extension specific settings</summary>
		[JsonProperty("chromeExt")]
		public ChromePlatformConfiguration ChromeExt { get; set; }

		/// <summary>Android SpoolBoy specific settings definition</summary>
		[JsonProperty("android")]
		public AndroidPlatformConfiguration Android { get; set; }
	}

	/// <summary>
	/// Each of the four sections starts as a new default instance, so a fresh object can be read
	/// as, for example, Service.Timings without a null check unless something assigns null.
	/// </summary>
	public sealed class Win32PlatformConfiguration
	{
		[JsonProperty("ui")]
		public ConfigurationUI UI { get; set; } = new ConfigurationUI();

		[JsonProperty("service")]
		public ConfigurationService Service { get; set; } = new ConfigurationService();
		
		[JsonProperty("portMonitor")]
		public ConfigurationPortMonitor PortMonitor { get; set; } = new ConfigurationPortMonitor();

		[JsonProperty("spoolRetention")]
		public ConfigurationSpoolRetention SpoolRetention { get; set; } = new ConfigurationSpoolRetention();
	}

	public sealed class ConfigurationService
	{

		[JsonProperty("discoverUri")]
		public string DiscoverUri { get; set; } = "#AUTODETECT#";

		[JsonProperty("printProcessor")]
		public string PrintProcessor { get; set; } = "winprint";

		[JsonProperty("logLevel")]
		public string LogLevel { get; set; } = "Information";

		[JsonProperty("monitorUsbPrinters")]
		public bool MonitorUsbPrinters { get; set; } = false;
		
		[JsonProperty("disableICMP")]
		public bool DisableICMP { get; set; } = false;

		/// <summary>
		/// Unlike the two flags above, this one is on by default.
		/// </summary>
		[JsonProperty("directPrintFallback")]
		public bool DirectPrintFallback { get; set; } = true;

		[JsonProperty("timings")]
		public ConfigurationServiceTimings Timings { get; set; } = new ConfigurationServiceTimings();

	}

	/// <summary>
	/// With the defaults, retention is off; once enabled, it carries a count of 50, a size of
	/// 104,857,600 bytes (1024 × 1024 × 100) and a duration of 744 (24 × 31).
	/// </summary>
	public sealed class ConfigurationSpoolRetention
	{
		[JsonProperty("enabled")]
		public bool Enabled { get; set; }

		[JsonProperty("count")]
		public int Count { get; set; } = 50;

		[JsonProperty("size")]
		public long Size { get; set; } = 1024 * 1024 * 100;     // 100 MiB

		[JsonProperty("duration")]
		public int Duration { get; set; } = 24 * 31;            // 744 hours

	}

	/// <summary>
	/// All sixteen groups get a fresh default instance from their initializers, so a new
	/// ConfigurationServiceTimings never starts with a null group.
	/// </summary>
	public sealed class ConfigurationServiceTimings
	{
		[JsonProperty("configuration")]
		public ConfigurationServiceTimingsConfiguration Configuration { get; set; } = new ConfigurationServiceTimingsConfiguration();

		[JsonProperty("discovery")]
		public ConfigurationServiceTimingsDiscovery Discovery { get; set; } = new ConfigurationServiceTimingsDiscovery();

		[JsonProperty("janitor")]
		public ConfigurationServiceTimingsJanitor Janitor { get; set; } = new ConfigurationServiceTimingsJanitor();

		[JsonProperty("job")]
		public ConfigurationServiceTimingsJob Job { get; set; } = new ConfigurationServiceTimingsJob();

		[JsonProperty("jobManager")]
		public ConfigurationServiceTimingsJobManager JobManager { get; set; } = new ConfigurationServiceTimingsJobManager();

		[JsonProperty("jobRecordManager")]
		public ConfigurationServiceTimingsJobRecordManager JobRecordManager { get; set; } = new ConfigurationServiceTimingsJobRecordManager();

		[JsonProperty("printServer")]
		public ConfigurationServiceTimingsPrintServer PrintServer { get; set; } = new ConfigurationServiceTimingsPrintServer();

		[JsonProperty("sessionMonitor")]
		public ConfigurationServiceTimingsSessionMonitor SessionMonitor { get; set; } = new ConfigurationServiceTimingsSessionMonitor();

		[JsonProperty("spoolerMonitor")]
		public ConfigurationServiceTimingsSpoolerMonitor SpoolerMonitor { get; set; } = new ConfigurationServiceTimingsSpoolerMonitor();

		[JsonProperty("timekeeper")]
		public ConfigurationServiceTimingsTimeKeeper TimeKeeper { get; set; } = new ConfigurationServiceTimingsTimeKeeper();

		[JsonProperty("user")]
		public ConfigurationServiceTimingsUser User { get; set; } = new ConfigurationServiceTimingsUser();
		
		[JsonProperty("driver")]
		public ConfigurationServiceTimingsDriver Driver { get; set; } = new ConfigurationServiceTimingsDriver();
		
		[JsonProperty("port")]
		public ConfigurationServiceTimingsPort Port { get; set; } = new ConfigurationServiceTimingsPort();
		
		[JsonProperty("printer")]
		public ConfigurationServiceTimingsPrinter Printer { get; set; } = new ConfigurationServiceTimingsPrinter();
		
		[JsonProperty("printerConfiguration")]
		public ConfigurationServiceTimingsPrinterConfiguration PrinterConfiguration { get; set; } = new ConfigurationServiceTimingsPrinterConfiguration();
		
		[JsonProperty("printerManager")]
		public ConfigurationServiceTimingsPrinterManager PrinterManager { get; set; } = new ConfigurationServiceTimingsPrinterManager();
	}

	public sealed class ConfigurationServiceTimingsConfiguration
	{
		/// <summary>
		/// Defaults to 3600, four times the 900 used by the discovery and janitor idle settings.
		/// </summary>
		[JsonProperty("idle")]
		public int Idle { get; set; } = 3600;
	}
	public sealed class ConfigurationServiceTimingsDiscovery
	{
		[JsonProperty("idle")]
		public int Idle { get; set; } = 900;

		[JsonProperty("searchingCooldown")]
		public int SearchingCooldown { get; set; } = 15;

		/// <summary>
		/// A separate setting from SearchingCooldown; its default of 60 is four times the basic 15.
		/// </summary>
		[JsonProperty("searchingCooldownExtended")]
		public int SearchingCooldownExtended { get; set; } = 60;
		
		[JsonProperty("cooldown")]
		public int Cooldown { get; set; } = 30;

		/// <summary>
		/// Defaults to 1, the smallest timing default in these types.
		/// </summary>
		[JsonProperty("tracerouteTimeout")]
		public int TracerouteTimeout { get; set; } = 1;
		
	}

	public sealed class ConfigurationServiceTimingsJanitor
	{
		[JsonProperty("idle")]
		public int Idle { get; set; } = 900;

		/// <summary>
		/// 3600 × 24 × 30 = 2,592,000. This value is independent of
		/// ConfigurationSpoolRetention.Duration (744), and nothing in these types keeps the two
		/// consistent.
		/// </summary>
		[JsonProperty("spoolRetention")]
		public int SpoolRetention { get; set; } = (3600 * 24 * 30);
	}

	public sealed class ConfigurationServiceTimingsJob
	{
		[JsonProperty("autoRedirect")]
		public int AutoRedirect { get; set; } = 300;
	}
}
