/*
 * Lookup response with a nullable result string and a nullable origin.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class DeviceLookupResponse
{
	[JsonProperty("result")]
	public string? Result { get; set; }

	[JsonProperty("origin")]
	public string? Origin { get; set; }
}
