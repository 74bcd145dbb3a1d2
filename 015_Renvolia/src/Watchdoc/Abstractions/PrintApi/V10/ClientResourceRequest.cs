/*
 * Request that pairs a ClientInfo with an optional token. Client starts as null until it is
 * assigned.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ClientResourceRequest
{
	[JsonProperty("client")]
	public ClientInfo Client { get; set; } = null!;

	[JsonProperty("token")]
	public string? Token { get; set; }
}
