/*
 * Two integer timings, ErrorCooldown and SpoolerWait, which both default to 30 and are not
 * validated.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsPort
{
	[JsonProperty("errorCooldown")]
	public int ErrorCooldown { get; set; } = 30;

	[JsonProperty("spoolerWait")]
	public int SpoolerWait { get; set; } = 30;
}
