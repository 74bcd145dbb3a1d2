/*
 * String keys for licence features and, in a separate class, for licence variables, where Oem is
 * the only one.
 */
namespace Renvolia.Watchdoc.SpoolMonitor
{
	public static class WatchdocLicenseFeatures
	{
		public const string Demo = "Demo";
		public const string Cluster = "Cluster";
		public const string ClientWebSite = "ClientWebSite";
		public const string Preview = "Preview";
		public const string External = "External";
		public const string Blocking = "Blocking";
		public const string Telemetry = "Telemetry";
		public const string Experimental = "Experimental";
		public const string Paybox = "Paybox";
	}

	public static class WatchdocLicenseVariables
	{
		/// <summary>
		/// The value is upper case "OEM", while the member is named Oem.
		/// </summary>
		public const string Oem = "OEM";
	}
}
