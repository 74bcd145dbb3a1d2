/*
 * Request with a token, a culture and a root string, the same shape as the obsolete
 * ClientLocalizeRequest.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class LocationListRequest
{
	[JsonProperty("token")]
	public string? Token { get; set; }

	[JsonProperty("culture")]
	public string? Culture { get; set; }

	[JsonProperty("root")]
	public string Root { get; set; } = null!;
}
