/*
 * Discovery request that bundles API versions (string keys mapped to string arrays), client info,
 * network info, and a customer id and key. All of these start as null.
 */
using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class DiscoverRequest
{
	[JsonProperty("apiVersions")]
	public Dictionary<string, string[]> ApiVersions { get; set; } = null!;

	[JsonProperty("client")]
	public ClientInfo Client { get; set; } = null!;

	[JsonProperty("network")]
	public NetworkInfo Network { get; set; } = null!;

	[JsonProperty("customerId")]
	public string CustomerId { get; set; } = null!;

	[JsonProperty("customerKey")]
	public string CustomerKey { get; set; } = null!;
}
