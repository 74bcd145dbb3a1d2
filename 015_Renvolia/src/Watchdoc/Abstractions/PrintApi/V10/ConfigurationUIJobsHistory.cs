/*
 * Two integer limits for the UI job history: Count defaults to 50 and Duration to 744.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationUIJobsHistory
{
	[JsonProperty("count")]
	public int Count { get; set; } = 50;

	[JsonProperty("duration")]
	public int Duration { get; set; } = 744;
}
