/*
 * Holds one integer timing, Idle, which defaults to 30.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsSessionMonitor
{
	[JsonProperty("idle")]
	public int Idle { get; set; } = 30;
}
