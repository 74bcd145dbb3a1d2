/*
 * Holds one integer timing, SendingCooldown, which defaults to 60.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ConfigurationServiceTimingsJobRecordManager
{
	[JsonProperty("sendingCooldown")]
	public int SendingCooldown { get; set; } = 60;
}
