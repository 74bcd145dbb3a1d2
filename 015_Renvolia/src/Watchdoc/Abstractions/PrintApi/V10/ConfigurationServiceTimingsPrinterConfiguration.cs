/*
 * Holds one integer timing, ErrorCooldown, which defaults to 2.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsPrinterConfiguration
{
	[JsonProperty("errorCooldown")]
	public int ErrorCooldown { get; set; } = 2;
}
