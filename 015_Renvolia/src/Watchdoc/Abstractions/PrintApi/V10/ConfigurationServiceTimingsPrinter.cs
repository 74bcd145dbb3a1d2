/*
 * Three integer timings: Idle and Configuration default to 60, and ErrorCooldown defaults to 30.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsPrinter
{
	[JsonProperty("idle")]
	public int Idle { get; set; } = 60;

	[JsonProperty("errorCooldown")]
	public int ErrorCooldown { get; set; } = 30;

	[JsonProperty("configuration")]
	public int Configuration { get; set; } = 60;
}
