/*
 * Two integer settings: Idle defaults to 10 and DriftThreshold defaults to 60.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsTimeKeeper
{
	[JsonProperty("idle")]
	public int Idle { get; set; } = 10;

	[JsonProperty("driftThreshold")]
	public int DriftThreshold { get; set; } = 60;
}
