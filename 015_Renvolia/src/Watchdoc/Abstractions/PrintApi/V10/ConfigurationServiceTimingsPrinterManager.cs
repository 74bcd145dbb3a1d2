/*
 * Three integer timings with defaults of Idle 60, ErrorCooldown 2 and Check 3600. All can be set
 * without validation.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsPrinterManager
{
	[JsonProperty("idle")]
	public int Idle { get; set; } = 60;

	[JsonProperty("errorCooldown")]
	public int ErrorCooldown { get; set; } = 2;

	[JsonProperty("check")]
	public int Check { get; set; } = 3600;
}
