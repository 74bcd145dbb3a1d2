/*
 * Response that carries one optional resource string, which the property name calls Base64 text.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ClientResourceResponse
{
	[JsonProperty("resource")]
	public string? ResourceAsBase64 { get; set; }
}
