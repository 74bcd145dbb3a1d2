/*
 * Favorites response with an etag, an update instant, an optional time to live, an origin, the
 * device strings and an optional changed flag.
 */
using System;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class DeviceFavoritesResponse
{
	[JsonProperty("etag")]
	public string Etag { get; set; } = null!;

	/// <summary>
	/// Until a value is assigned, Updated holds NodaTime's default Instant, which is the Unix
	/// epoch.
	/// </summary>
	[JsonProperty("updated")]
	public Instant Updated { get; set; } = default;

	[JsonProperty("ttl")]
	public TimeSpan? TimeToLive { get; set; } = null;

	[JsonProperty("origin")]
	public string Origin { get; set; } = null!;

	[JsonProperty("devices")]
	public string[] Devices { get; set; } = null!;

	/// <summary>
	/// Because Changed is a nullable bool, a missing value stays null instead of becoming false.
	/// </summary>
	[JsonProperty("changed")]
	public bool? Changed { get; set; }
}
