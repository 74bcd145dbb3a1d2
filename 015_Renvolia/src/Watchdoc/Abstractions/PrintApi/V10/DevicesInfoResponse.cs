/*
 * Record response with an update instant, an optional time to live, an origin and a list of
 * DeviceEntry items. Devices stays null until it is set.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed record DevicesInfoResponse
{
	[JsonProperty("updated")]
	public Instant Updated { get; set; }

	[JsonProperty("ttl")]
	public TimeSpan? TimeToLive { get; set; }

	[JsonProperty("origin")]
	public string Origin { get; set; } = null!;

	[JsonProperty("devices")]
	public List<DeviceEntry> Devices { get; set; } = null!;
}
