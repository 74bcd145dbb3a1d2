/*
 * Three integer timings with defaults of Idle 30, Snapshot 3600 and Wait 5. None of them is
 * range-checked.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsSpoolerMonitor
{
	[JsonProperty("idle")]
	public int Idle { get; set; } = 30;

	[JsonProperty("snapshot")]
	public int Snapshot { get; set; } = 3600;

	[JsonProperty("wait")]
	public int Wait { get; set; } = 5;
}
