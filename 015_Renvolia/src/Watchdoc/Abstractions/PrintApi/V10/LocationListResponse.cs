/*
 * Response with an etag, an update instant, an optional time to live, an origin and a LocationInfo
 * list. It has the same fields as the obsolete ClientLocalizeResponse.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class LocationListResponse
{
	[JsonProperty("etag")]
	public string Etag { get; set; } = null!;

	[JsonProperty("updated")]
	public Instant Updated { get; set; }

	[JsonProperty("ttl")]
	public TimeSpan? TimeToLive { get; set; }

	[JsonProperty("origin")]
	public string Origin { get; set; } = null!;

	[JsonProperty("locations")]
	public List<LocationInfo> Locations { get; set; } = null!;
}
