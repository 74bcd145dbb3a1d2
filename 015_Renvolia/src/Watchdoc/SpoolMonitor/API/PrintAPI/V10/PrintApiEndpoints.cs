/*
 * Names the operations of version 1.0 of the print API as string constants, grouped under
 * discovery, devices and job management headings.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.API.PrintAPI.V10
{
	/// <summary>
	/// Each value is const, so it is copied into every assembly compiled against it, and a changed
	/// string reaches callers only when they are rebuilt.
	/// </summary>
	public static class PrintApiEndpoints
	{
		// Discovery
		public const string Discover = "discover";
		public const string ClientAuthorize = "clientAuthorize";
		public const string UserAuthorize = "userAuthorize";
		public const string LocationList = "locationList";
		public const string LocationDetect = "locationDetect";
		public const string Map = "map";

		// Devices
		public const string DevicesRedirections = "devicesRedirections";
		public const string DeviceFavorites = "deviceFavorites";
		public const string DeviceLookup = "deviceLookup";
		public const string DevicesInfo = "devicesInfo";

		public const string Drivers = "drivers";

		public const string JobRecord = "jobRecord";
		public const string UserProfile = "userProfile";
		public const string UserStats = "userStats";
		public const string ClientConfiguration = "clientConfiguration";
		public const string ClientResource = "clientResource";
		public const string Identicon = "identicon";

		/// <summary>
		/// Hello stands alone between the device and job groups. Its string, like every other here,
		/// is the member name with a lower-case first letter.
		/// </summary>
		public const string Hello = "hello";

		// Job Management
		public const string Authorize = "authorize";
		public const string Status = "status";
		public const string JobStart = "jobStart";
		public const string JobUpload = "jobUpload";
		public const string JobComplete = "jobComplete";
		public const string JobAbort = "jobAbort";
		public const string Log = "log";

		public const string JobList = "jobList";
		public const string JobsUnblock = "jobsUnblock";
		public const string JobsDelete = "jobsDelete";
		public const string JobStatus = "jobStatus";
	}
}
