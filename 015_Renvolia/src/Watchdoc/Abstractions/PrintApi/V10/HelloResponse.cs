using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Hello Response Body for the Hello end-point</summary>
	public sealed class HelloResponse
	{

		/// <summary>ServerId of the server</summary>
		[JsonProperty("serverId")]
		public string? ServerId { get; set; }

		/// <summary>Explicit name set for this server</summary>
		[JsonProperty("serverName")]
		public string? ServerName { get; set; }

		/// <summary>Version of the WatchDoc Server. Will have the form "{Major}.{Minor}.{Patch}"</summary>
		[JsonProperty("serverVersion")]
		public string? ServerVersion { get; set; }

		/// <summary>Role of the WatchDoc Server</summary>
		[JsonProperty("serverRole")]
		/// <remarks>Can be "NATIVE" or "WATCHDOC"</remarks>
		public string? ServerRole { get; set; }

		/// <summary>List of any tags that informs clients about nominal behavior for this server</summary>
		[JsonProperty("tags")]
		public string[]? Tags { get; set; }

		/// <summary>Current server time (nullable because of WD-5458)</summary>
		[JsonProperty("systemTime")]
		public Instant? SystemTime { get; set; }

		/// <summary>List of supported API version by this server</summary>
		[JsonProperty("apiVersions")]
		public Dictionary<string, string>? ApiVersions { get; set; }

		/// <summary>Dictionary of services supported by this server, keyed by API version (ex: v10), listing any one or more service name (ex: "server", "spooler", "converter", ...)</summary>
		[JsonProperty("services")]
		public Dictionary<string, string[]>? Services { get; set; }

		/// <summary>Suggested configuration for this client</summary>
		[JsonProperty("configuration")]
		public PrintServerConfiguration? Configuration { get; set; }

		/// <summary>WD-296: Observed client IP address (maybe NULL) </summary>
		[JsonProperty("observedIpAddress")]
		public string? ObservedIpAddress { get; set; }

		/// <summary>If TRUE, the device should stop any attempt at pushing new jobs to the server. Used when a server goes into maintenance for example.</summary>
		[JsonProperty("disable")]
		public bool? Disable { get; set; }

		/// <summary>Maximum amount of time that the server will reject any operation from this device.</summary>
		[JsonProperty("disableCooldown")]
		public TimeSpan? DisableCooldown { get; set; }

		[JsonProperty("etag")]
		public string? Etag { get; set; }

		[JsonProperty("updated")]
		public Instant Updated { get; set; }

		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		/// <summary>Id of the server that answered</summary>
		[JsonProperty("origin")]
		public string? Origin { get; set; }

		[JsonProperty("version")]
		public string? Version { get; set; }

		[JsonProperty("name")]
		public string? Name { get; set; }

		[JsonProperty("icon")]
		public ServerIconDescriptor? Icon { get; set; }

		/// <summary>External address of the server</summary>
		[JsonProperty("url")]
		public string? Url { get; set; }

		[JsonProperty("hint")]
		public string? Hint { get; set; }

		/// <summary>Ways of logging in that the server accepts ("PASSWORD", "AZURE", "OIDC")</summary>
		[JsonProperty("authModes")]
		public List<string>? AuthModes { get; set; }

		[JsonProperty("azureDirectories")]
		public List<LoginModeAzureConfiguration>? AzureDirectories { get; set; }

		[JsonProperty("oidcDirectories")]
		public List<LoginModeOIDCConfiguration>? OidcDirectories { get; set; }

		[JsonProperty("ldapHint")]
		public string? LdapHint { get; set; }

		[JsonProperty("directories")]
		public Dictionary<string, DirectoryDescriptor>? Directories { get; set; }

		/// <summary>Prefix of the device favorites keys</summary>
		[JsonProperty("devicePrefix")]
		public string? DevicePrefix { get; set; }

		[JsonProperty("providers")]
		public Dictionary<string, ProviderDescriptor>? Providers { get; set; }

		[JsonProperty("servers")]
		public List<ServerDescriptor>? Servers { get; set; }

		[JsonProperty("webPrint")]
		public WebPrintOptionsDescriptor? WebPrint { get; set; }

		[JsonProperty("geoSites")]
		public Dictionary<string, GeoSiteDescriptor>? GeoSites { get; set; }

		/// <summary>Session of the user, when the client is already authenticated</summary>
		[JsonProperty("session")]
		public TokenResponseDescriptor? Session { get; set; }

		[JsonProperty("pushRegistration")]
		public PushRegistrationDescriptor? PushRegistration { get; set; }

		/// <summary>NTLM settings of the server</summary>
		[JsonProperty("ntlm")]
		public Dictionary<string, string>? Ntlm { get; set; }

	}

	/// <summary>Suggested configuration for a device</summary>
	public sealed class PrintServerConfiguration
	{

		/// <summary>E-tag of the configuration. This e-tag should be stored on the device and sent back in any request that uses this configuration. If the e-tag is outdated, the request might be rejected.</summary>
		[JsonProperty("etag")]
		public string? Etag { get; set; }

		/// <summary>Timestamp of the last update of this configuration</summary>
		[JsonProperty("updated")]
		public Instant Updated { get; set; }

		/// <summary>Maximum amount of time to cache this configuration. After the TTL is reached, the device MUST check for a new configuration.</summary>
		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		/// <summary>Name of the source of this configuration. For example, this could be "watchdoc.bd" if the configuration comes from a row in the 'devices" table of the WatchDoc database.</summary>
		[JsonProperty("origin")]
		public string? Origin { get; set; }

		/// <summary>Default maximum size for a chunk of transfer. This value MUST be greater than 256 bytes and less than 128 KiB (131072 bytes). 30720 is a good default value.</summary>
		[JsonProperty("chunkSize")]
		public int? ChunkSize { get; set; }

		/// <summary>Absolute maximum size for a chunk of transfer. This value MUST be greater than 256 bytes, less than 1 MiB (1048576 bytes), and must be greater than or equal to 'chunkSize'. Use a value of -1 for unlimited (NOT RECOMMENDED)</summary>
		[JsonProperty("maxChunkSize")]
		public int? MaxChunkSize { get; set; }

		/// <summary>Maximum number of retry attempts in case this job was rejected by the spooler on the same device because of a faulty/misconfigured driver on the device. Value must be positive (or zero to disable). This MUST NOT be used by the server to implement "Print Security / As MFP mode" as in this case, the job would be considered to be printed twice.</summary>
		[JsonProperty("retryPrintOnError")]
		public int? RetryPrintOnError { get; set; }

		/// <summary>Minimum amount of delay between two request pulling for new jobs to this server. Used when device do not support push notifications. Must be between 1 and 30 seconds (default: 5 seconds)</summary>
		[JsonProperty("pollingDelay")]
		public TimeSpan? PollingDelay { get; set; }

		/// <summary>Mechanism used to listen for push notifications on this server</summary>
		[JsonProperty("pushNotifications")]
		public string? PushNotifications { get; set; }

	}

}
