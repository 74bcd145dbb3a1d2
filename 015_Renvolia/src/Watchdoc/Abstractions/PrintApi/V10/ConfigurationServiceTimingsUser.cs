/*
 * Five integer timings with defaults of Idle 30, Unauthorized 60, Cooldown 30, Map 1800 and
 * Registry 900.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsUser
{
	[JsonProperty("idle")]
	public int Idle { get; set; } = 30;

	[JsonProperty("unauthorized")]
	public int Unauthorized { get; set; } = 60;

	[JsonProperty("cooldown")]
	public int Cooldown { get; set; } = 30;

	[JsonProperty("map")]
	public int Map { get; set; } = 1800;

	[JsonProperty("registry")]
	public int Registry { get; set; } = 900;
}
