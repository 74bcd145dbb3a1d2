/*
 * Five integer job-management timings with fixed defaults. The defaults keep MinRetry (15) below
 * MaxRetry (300), but no code enforces that order.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsJobManager
{
	[JsonProperty("idle")]
	public int Idle { get; set; } = 30;

	[JsonProperty("historyRetention")]
	public int HistoryRetention { get; set; } = 1296000;

	[JsonProperty("minRetry")]
	public int MinRetry { get; set; } = 15;

	[JsonProperty("maxRetry")]
	public int MaxRetry { get; set; } = 300;

	[JsonProperty("serversUnreachableNotification")]
	public int ServersUnreachableNotification { get; set; } = 1800;
}
