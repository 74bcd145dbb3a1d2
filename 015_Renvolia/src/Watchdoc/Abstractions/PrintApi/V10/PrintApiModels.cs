namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using Renvolia.Serialization.Json;
	using Renvolia.Watchdoc.Abstractions.PrintApi.Common;
	using static Renvolia.Watchdoc.Statistics.StatCollector;
	using NodaTime;

	#region Locations

	public sealed class LocationDetectRequest
	{

		[JsonProperty("token")]
		public string? Token { get; set; }

		public string? UserLocation { get; set; }

		public string? ClientLocation { get; set; }

		[JsonProperty("address")]
		public string? Address { get; set; }
	}

	public sealed class LocationDetectResponse
	{

		[JsonProperty("etag")]
		public string? Etag { get; set; }

		/// <summary>
		/// Not nullable: if updated is missing, this stays at default(Instant), the Unix epoch,
		/// which cannot be told apart from a real timestamp.
		/// </summary>
		[JsonProperty("updated")]
		public Instant Updated { get; set; }

		/// <summary>
		/// Null means no lifetime was given; TimeSpan.Zero is a distinct, explicit value.
		/// </summary>
		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		[JsonProperty("origin")]
		public string? Origin { get; set; }

		[JsonProperty("check")]
		public string? Check { get; set; }

		[JsonProperty("locations")]
		public List<LocationCandidate>? Locations { get; set; }
	}

	#endregion

	#region Server Map

	public sealed class MapRequest
	{

		/// <summary>Login Token (if already authenticated)</summary>
		[JsonProperty("token")]
		public string? Token { get; set; }

		/// <summary>Declared client culture (en, fr, ...)</summary>
		[JsonProperty("culture")]
		public string? Culture { get; set; }

		/// <summary>Print API channel</summary>
		public string? Channel { get; set; }

		/// <summary>Desired format for the results (application/json, application/tap+json)</summary>
		[JsonProperty("format")]
		public string? Format { get; set; }

		/// <summary>Current operating platform (Desktop, Tablet, Mobile)</summary>
		[JsonProperty("platform")]
		public string? Platform { get; set; }

		/// <summary>Maintenance mode (Off/On or reason)</summary>
		[JsonProperty("maintenanceMode")]
		public string? MaintenanceMode { get; set; }

		/// <summary>Hint for the user's physical location</summary>
		[JsonProperty("userLocation")]
		public string? UserLocation { get; set; }

		/// <summary>Hint for the client machine's physical location</summary>
		[JsonProperty("clientLocation")]
		public string? ClientLocation { get; set; }

		/// <summary>Client type/source (Unknown, Web, Client, ...)</summary>
		[JsonProperty("origin")]
		public string? Origin { get; set; }

		/// <summary>WAN/VPN IP address of the client (as seen by the server)</summary>
		[JsonProperty("originAddress")]
		public string? OriginAddress { get; set; }

		/// <summary>Declared LAN address of the client</summary>
		[JsonProperty("clientAddress")]
		public string? ClientAddress { get; set; }

		public string? Filter { get; set; }

		/// <summary>Server extra fields desired in the result ("tags", ...)</summary>
		[JsonProperty("serverFields")]
		public string[]? ServerFields { get; set; }

		/// <summary>Device extra fields desired in the result (redaction, ...)</summary>
		[JsonProperty("deviceFields")]
		public string[]? DeviceFields { get; set; }

		/// <summary>Id of the lane of the client that sends the document</summary>
		[JsonProperty("clientId")]
		public string? ClientId { get; set; }

		/// <summary>Sequence number of the document at the client, or -1 when the document is known by its local id</summary>
		[JsonProperty("sequenceId")]
		public int SequenceId { get; set; } = -1;

		[JsonProperty("localDocumentId")]
		public string? LocalDocumentId { get; set; }

		/// <summary>Id of the device that prints the job</summary>
		[JsonProperty("deviceId")]
		public string? DeviceId { get; set; }

		[JsonProperty("printJobId")]
		public long PrintJobId { get; set; }

		/// <summary>User value of the print quota token</summary>
		[JsonProperty("USR")]
		public string? USR { get; set; }

		/// <summary>Time of day value of the print quota token</summary>
		[JsonProperty("TOD")]
		public string? TOD { get; set; }

		/// <summary>Document to print</summary>
		[JsonProperty("DOC")]
		public MapDocument? DOC { get; set; }

		/// <summary>Print asset: the lane that prints the job</summary>
		[JsonProperty("asset")]
		public MapAsset? Asset { get; set; }

		[JsonProperty("acceptLanguage")]
		public string? AcceptLanguage { get; set; }

		/// <summary>Explicit culture of the client, which overrides <see cref="AcceptLanguage"/></summary>
		[JsonProperty("locale")]
		public string? Locale { get; set; }

		/// <summary>Print quotas of the user</summary>
		[JsonProperty("quotas")]
		public JsonObject? Quotas { get; set; }

		public sealed class MapDocument
		{

			[JsonProperty("originalFileName")]
			public string? OriginalFileName { get; set; }

			[JsonProperty("contentType")]
			public string? ContentType { get; set; }

			/// <summary>Name of the document on the client</summary>
			[JsonProperty("localName")]
			public string? LocalName { get; set; }

			/// <summary>Address from which the document can be downloaded</summary>
			[JsonProperty("contentUrl")]
			public string? ContentUrl { get; set; }

		}

		public sealed class MapAsset
		{

			[JsonProperty("lane")]
			public MapLane? Lane { get; set; }

			[JsonProperty("jobRequestId")]
			public string? JobRequestId { get; set; }

			/// <summary>The job is printed later</summary>
			[JsonProperty("deferred")]
			public bool? Deferred { get; set; }

		}

		public sealed class MapLane
		{

			[JsonProperty("id")]
			public string? Id { get; set; }

			/// <summary>Address of the lane, in which "{token}" stands for the print quota token</summary>
			[JsonProperty("path")]
			public string? Path { get; set; }

			[JsonProperty("deviceId")]
			public string? DeviceId { get; set; }

		}

	}

	public sealed class MapResponse
	{

		[JsonProperty("etag")]
		public string? Etag { get; set; }

		/// <summary>
		/// As with LocationDetectResponse.Updated, a missing value reads as the Unix epoch rather
		/// than as absent.
		/// </summary>
		[JsonProperty("updated")]
		public Instant Updated { get; set; }

		/// <summary>
		/// Null means no lifetime was given, unlike an explicit zero.
		/// </summary>
		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		[JsonProperty("origin")]
		public string? Origin { get; set; }

		[JsonProperty("servers")]
		public List<ServerDescriptor>? Servers { get; set; }

		[JsonProperty("deviceFormat")]
		public string? DeviceFormat { get; set; }

		[JsonProperty("devices")]
		public List<DeviceEntry>? Devices { get; set; }

		/// <summary>
		/// Null when the response carries no ranking section; callers must check before reading
		/// Favorites, Devices or Applications.
		/// </summary>
		[JsonProperty("ranking")]
		public RankingInfo? Ranking { get; set; }

		[JsonProperty("deferred")]
		public bool? Deferred { get; set; }

		/// <summary>Root domain of the redirection addresses</summary>
		[JsonProperty("rootDomain")]
		public string? RootDomain { get; set; }

		[JsonProperty("customParameters")]
		public string? CustomParameters { get; set; }

		[JsonProperty("customPrimaryUrl")]
		public string? CustomPrimaryUrl { get; set; }

		[JsonProperty("customFallbackUrl")]
		public string? CustomFallbackUrl { get; set; }

		[JsonProperty("mainOptions")]
		public List<string>? MainOptions { get; set; }

		[JsonProperty("displayOptions")]
		public List<string>? DisplayOptions { get; set; }

		[JsonProperty("printerName")]
		public string? PrinterName { get; set; }

		[JsonProperty("printerAcceptColor")]
		public bool PrinterAcceptColor { get; set; }

		[JsonProperty("printerAcceptDuplex")]
		public bool PrinterAcceptDuplex { get; set; }

		[JsonProperty("jobAcceptStaple")]
		public bool JobAcceptStaple { get; set; }

		[JsonProperty("jobAcceptPunch")]
		public bool JobAcceptPunch { get; set; }

		[JsonProperty("jobAcceptFolding")]
		public bool JobAcceptFolding { get; set; }

		/// <summary>The job is released at once, without waiting at the device</summary>
		[JsonProperty("forceRelease")]
		public bool ForceRelease { get; set; }

	}

	public sealed class RankingInfo
	{

		[JsonProperty("favorites")]
		public List<string>? Favorites { get; set; }

		[JsonProperty("devices")]
		public List<DeviceRecordInfo>? Devices { get; set; }

		/// <summary>
		/// Serialized as "apps". The key, not the property name, is the wire contract, so renaming
		/// Applications is harmless but changing the key is not.
		/// </summary>
		[JsonProperty("apps")]
		public List<ApplicationRecordInfo>? Applications { get; set; }

	}

	public sealed class DeviceRecordInfo
	{

		[JsonProperty("origin")]
		public string? Origin { get; set; }

		[JsonProperty("device")]
		public string? Device { get; set; }

		[JsonProperty("last")]
		public Instant? LastUsed { get; set; }

		[JsonProperty("usage")]
		public long[]? Usage { get; set; }

	}

	public sealed class ApplicationRecordInfo
	{

		[JsonProperty("app")]
		public string? Application { get; set; }

		[JsonProperty("device")]
		public string? Device { get; set; }

		[JsonProperty("last")]
		public Instant? LastUsed { get; set; }

	}

	public sealed class UserCredentialsInfo
	{

		[JsonProperty("account")]
		public string? Account { get; set; }

		[JsonProperty("password")]
		public string? Password { get; set; }

		[JsonProperty("directoryId")]
		public string? DirectoryId { get; set; }

		[JsonProperty("sub")]
		public string? Sub { get; set; }

		[JsonProperty("email")]
		public string? Email { get; set; }

		[JsonProperty("token")]
		public string? Token { get; set; }

	}

	#endregion

	#region Status

	public sealed class StatusRequest
	{
		[JsonProperty("etag")]
		public string? Etag { get; set; }

		/// <summary>
		/// An unset value is default(Instant), the Unix epoch, never null, so the receiver gets a
		/// time even when none was set.
		/// </summary>
		[JsonProperty("systemTime")]
		public Instant SystemTime { get; set; }

		[JsonProperty("retryCount")]
		public int? RetryCount { get; set; }

		[JsonProperty("lastError")]
		public string? LastError { get; set; }
	}

	public sealed class StatusResponse
	{

		[JsonProperty("etag")]
		public string? Etag { get; set; }

		[JsonProperty("serverId")]
		public string? ServerId { get; set; }

		[JsonProperty("serverVersion")]
		public string? ServerVersion { get; set; }

		/// <summary>
		/// Not nullable, so a missing serverUptime reads as TimeSpan.Zero.
		/// </summary>
		[JsonProperty("serverUptime")]
		public TimeSpan ServerUptime { get; set; }

		[JsonProperty("systemTime")]
		public Instant SystemTime { get; set; }

		[JsonProperty("token")]
		public string? Token { get; set; }

	}

	#endregion

	#region User Stats

	/// <summary>Request for the server's statistics</summary>
	/// <remarks>
	/// Toutes les propriétés sont nullables.
	/// </remarks>
	public sealed class UserStatsRequest
	{
		[JsonProperty("token")]
		public string? Token { get; set; }

		/// <summary>Période sur laquelle calculer les stats (défaut: Month)</summary>
		[JsonProperty("period")]
		public string? Period { get; set; }

		/// <summary>Filtre sur une queue en particulier</summary>
		[JsonProperty("queue")]
		public string? Queue { get; set; }

		/// <summary>Filtre sur le nom d'une station de print</summary>
		[JsonProperty("station")]
		public string? Station { get; set; }

		/// <summary>Nature du filtre de print jobs (par défaut, Printed | Deleted | Restored | Retrieved | Cut | Forwarded)</summary>
		[JsonProperty("job-type")]
		public string? JobType { get; set; }

	}

	/// <summary>Server list of statistics</summary>
	public sealed class UserStatsResponse
	{
		/// <summary>
		/// Null means the server did not say whether statistics are ready, which is not the same as
		/// false. From and To below are init-only, so they are set only while the object is created
		/// or deserialized; they are DateTime, unlike the Instant fields elsewhere.
		/// </summary>
		[JsonProperty("stats-ready")]
		public bool? StatsReady { get; set; }

		/// <summary>Date à laquelle commence la période de statistiques (0:00:00 jour début)</summary>
		[JsonProperty("from")]
		public DateTime From { get; init; }

		/// <summary>Date à laquelle finit la période de statistiques (23:59:59 jour fin)</summary>
		[JsonProperty("to")]
		public DateTime To { get; init; }

		/// <summary>
		/// Null and an empty list are both possible, so callers must handle each.
		/// </summary>
		[JsonProperty("volumetry-by-queue")]
		public List<QueueVolumetry>? VolumetryByQueue { get; set; }

	}

	public sealed class UserProfileRequest
	{
		[JsonProperty("token")]
		public string? Token { get; set; }

	}

	public sealed class UserProfileResponse
	{

		[JsonProperty("account")]
		public string? Account { get; set; }

		[JsonProperty("name")]
		public string? Name { get; set; }

		[JsonProperty("first-name")]
		public string? FirstName { get; set; }

		[JsonProperty("last-name")]
		public string? LastName { get; set; }

		[JsonProperty("full-name")]
		public string? FullName { get; set; }

		[JsonProperty("nickname")]
		public string? NickName { get; set; }

		[JsonProperty("email")]
		public string? Email { get; set; }

		[JsonProperty("puk")]
		public string? Puk { get; set; }

		[JsonProperty("pin")]
		public string? Pin { get; set; }

		[JsonProperty("avatar-url")]
		public string? AvatarUrl { get; set; }

		[JsonProperty("data")]
		public Dictionary<string, string>? Data { get; set; }

	}

	/// <summary>
	/// Every member is nullable, and nothing here enforces which ones a given Step needs.
	/// </summary>
	public sealed class UserAuthorize
	{

		[JsonProperty("token")]
		public string? Token { get; set; }

		[JsonProperty("source")]
		public string? Source { get; set; }

		[JsonProperty("step")]
		public string? Step { get; set; }

		[JsonProperty("user")]
		public UserCredentialsInfo? User { get; set; }

	}

	public sealed class UserAuthorizeResponse
	{

		[JsonProperty("account")]
		public string? Account { get; set; }

		[JsonProperty("authority")]
		public string? Authority { get; set; }

		[JsonProperty("displayName")]
		public string? DisplayName { get; set; }

		public string? Pseudo { get; set; }

		[JsonProperty("email")]
		public string? Email { get; set; }

		/// <summary>
		/// Obsolete only raises compiler warnings where the property is used in code; it is still
		/// serialized, so the avatarUri key stays in the payload.
		/// </summary>
		[JsonProperty("avatarUri"), Obsolete("Use a service for the avatar!")]
		public string? AvatarUri { get; set; }

		[JsonProperty("token")]
		public string? Token { get; set; }

		[JsonProperty("customers")]
		public List<UserCustomerDescriptor>? Customers { get; set; }
	}

	public sealed class UserCustomerDescriptor
	{

		[JsonProperty("id")]
		public string? Id { get; set; }

		[JsonProperty("name")]
		public string? Name { get; set; }

		/// <summary>
		/// Same shape as ServerDescriptor.Services: one key can list several values, and the
		/// dictionary may be null.
		/// </summary>
		[JsonProperty("services")]
		public Dictionary<string, string[]>? Services { get; set; }

	}

	#endregion

	#region TAPSRV Descriptor (v10)

	/// <summary>
	/// Built with nameof, so renaming Id or Name keeps this debugger display pointing at real
	/// members.
	/// </summary>
	[DebuggerDisplay("Id={" + nameof(ServerDescriptor.Id) + "}, Name={" + nameof(ServerDescriptor.Name) + "}")]
	public sealed class ServerDescriptor
	{

		[JsonProperty("id")]
		public string? Id { get; set; }

		[JsonProperty("name")]
		public string? Name { get; set; }

		/// <summary>
		/// Sent and read under "instance", although the property is CustomerId.
		/// </summary>
		[JsonProperty("instance")]
		public string? CustomerId { get; set; }

		[JsonProperty("tags")]
		public string[]? Tags { get; set; }

		[JsonProperty("apiVersions")]
		public Dictionary<string, string[]>? ApiVersions { get; set; }

		[JsonProperty("endpoints")]
		public List<ServerEndpointDescriptor>? Endpoints { get; set; }

		/// <summary>
		/// Each service maps to an array of values, so one key can list several entries; the
		/// dictionary and any array may also be null.
		/// </summary>
		[JsonProperty("services")]
		public Dictionary<string, string[]>? Services { get; set; }

		/// <summary>
		/// Get-only and constant, so every descriptor serializes "LEGACY" here, and any productType
		/// value in incoming JSON is never stored.
		/// </summary>
		[JsonProperty("productType")]
		public string ProductType => "LEGACY";

		[JsonProperty("productVersion")]
		public string? ProductVersion { get; set; }

	}

	public sealed class ServerEndpointDescriptor
	{

		public ServerEndpointDescriptor()
		{ }

		public ServerEndpointDescriptor(string uri)
		{
			this.Uri = uri;
		}

		[JsonProperty("uri")]
		public string? Uri { get; set; }

		[JsonProperty("name")]
		public string? Name { get; set; }

		[JsonProperty("ranges")]
		public string[]? NetworkRanges { get; set; }

		[JsonProperty("tags")]
		public string[]? Tags { get; set; }
	}


	#endregion

}
