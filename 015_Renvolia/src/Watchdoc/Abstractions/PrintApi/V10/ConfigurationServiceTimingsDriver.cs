/*
 * Holds one integer timing, ErrorCooldown, which defaults to 10.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsDriver
{
	[JsonProperty("errorCooldown")]
	public int ErrorCooldown { get; set; } = 10;
}
