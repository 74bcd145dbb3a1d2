/*
 * Response with an etag, an update instant, an optional time to live, an origin and a list of
 * LocationInfo items. Like its request, it is marked Obsolete.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

[Obsolete("Veuillez utiliser l'endpoint LocationList")]
public sealed class ClientLocalizeResponse
{
	[JsonProperty("etag")]
	public string Etag { get; set; } = null!;

	[JsonProperty("updated")]
	public Instant Updated { get; set; }

	[JsonProperty("ttl")]
	public TimeSpan? TimeToLive { get; set; }

	[JsonProperty("origin")]
	public string Origin { get; set; } = null!;

	/// <summary>
	/// Locations stays null until it is assigned or deserialized, because null! only silences
	/// nullable warnings.
	/// </summary>
	[JsonProperty("locations")]
	public List<LocationInfo> Locations { get; set; } = null!;
}
