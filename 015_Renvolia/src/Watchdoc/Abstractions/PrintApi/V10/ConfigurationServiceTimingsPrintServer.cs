/*
 * Five integer timings. The defaults keep Cooldown (5) below MaxCooldown (120) and IdleStep (60)
 * below MaxIdle (1800), but no code enforces either order.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsPrintServer
{
	[JsonProperty("maxIdle")]
	public int MaxIdle { get; set; } = 1800;

	[JsonProperty("idleStep")]
	public int IdleStep { get; set; } = 60;

	[JsonProperty("cooldown")]
	public int Cooldown { get; set; } = 5;

	[JsonProperty("maxCooldown")]
	public int MaxCooldown { get; set; } = 120;

	[JsonProperty("tracerouteTimeout")]
	public int TracerouteTimeout { get; set; } = 1;
}
