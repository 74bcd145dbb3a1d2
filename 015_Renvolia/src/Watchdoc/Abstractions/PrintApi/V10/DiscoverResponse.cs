using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Discover Response Body for the <c>GET /api/v10/sys/discover</c> endpoint</summary>
	public sealed class DiscoverResponse
	{

		/// <summary>Server ID</summary>
		[JsonProperty("serverId")]
		public string? ServerId { get; set; }

		/// <summary>Server name (as configured)</summary>
		[JsonProperty("serverName")]
		public string? ServerName { get; set; }

		/// <summary>Version of the server, in semver format</summary>
		[JsonProperty("serverVersion")]
		public string? ServerVersion { get; set; }

		/// <summary>WatchDoc server role (<c>WATCHDOC</c> or <c>NATIVE</c>)</summary>
		[JsonProperty("serverRole")]
		/// <remarks>Can be "NATIVE" or "WATCHDOC"</remarks>
		public string? ServerRole { get; set; }

		/// <summary>List of any tags that informs clients about nominal behavior for this server</summary>
		[JsonProperty("tags")]
		public string[]? Tags { get; set; }

		/// <summary>List of supported API version by this server</summary>
		[JsonProperty("apiVersions")]
		public Dictionary<string, string>? ApiVersions { get; set; }

		/// <summary>Dictionary of services supported by this server, keyed by API name and version (ex: V10), listing any one or more service name (ex: "server", "spooler", "converter", ...)</summary>
		[JsonProperty("services")]
		public Dictionary<string, string[]>? Services { get; set; }

		/// <summary>If specified, the server suggests a new configuration to acquire, acknowledging ownership for the device.</summary>
		[JsonProperty("configuration")]
		public DiscoveryServerConfiguration? Configuration { get; set; }

		/// <summary>WD-296: Observed client IP address (maybe NULL) </summary>
		[JsonProperty("observedIpAddress")]
		public string? ObservedIpAddress { get; set; }

		/// <summary>If TRUE, the device should stop any attempt at pushing new jobs to the server. Used when a server goes into maintenance for example.</summary>
		[JsonProperty("disable")]
		public bool? Disable { get; set; }

		/// <summary>Maximum amount of time that the server will reject any operation from this device.</summary>
		[JsonProperty("disableCooldown")]
		public TimeSpan? DisableCooldown { get; set; }

	}

	/// <summary>Suggested configuration for a device (based on properties found in the 'devices' table of WATCHDOC DB</summary>
	public sealed class DiscoveryServerConfiguration
	{

		/// <summary>E-tag of the configuration. This e-tag should be stored on the device and sent back in any request that uses this configuration. If the e-tag is outdated, the request might be rejected.</summary>
		[JsonProperty("etag")]
		public string? Etag { get; set; }

		/// <summary>Timestamp of the last update of this configuration (eg: A change of the table 'devices' in the database for this specific field)</summary>
		[JsonProperty("updated")]
		public Instant Updated { get; set; }

		/// <summary>Name of the source of this configuration. For example, this could be "watchdoc.bd" if the configuration comes from a row in the 'devices" table of the WatchDoc database.</summary>
		[JsonProperty("origin")]
		public string? Origin { get; set; }

		/// <summary>Maximum amount of time to cache this configuration. After the TTL is reached, the device MUST check for a new configuration.</summary>
		[JsonProperty("ttl")]
		public TimeSpan? TimeToLive { get; set; }

		/// <summary>Minimum amount of delay between two request pulling for new jobs to this server. Used when device do not support push notifications. Must be between 1 and 30 seconds (default: 5 seconds)</summary>
		[JsonProperty("pollingDelay")]
		public TimeSpan? PollingDelay { get; set; }

		/// <summary>Mechanism used to listen for push notifications on this server</summary>
		[JsonProperty("pushNotifications")]
		public string? PushNotifications { get; set; }

		/// <summary>Authentication schemes supported by this server</summary>
		[JsonProperty("authentication")]
		public AuthInfos? Authentication { get; set; }

		/// <summary>Maximum number of jobs to send in a single batch of "push" notifications </summary>
		[JsonProperty("deviceBatchMaxSize")]
		public int? DeviceBatchMaxSize { get; set; }

	}

}
