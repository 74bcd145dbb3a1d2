/*
 * Request with a token, a culture and a root string. It is marked Obsolete, so each use raises a
 * compiler warning that points callers to LocationList.
 */
using System;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

[Obsolete("Veuillez utiliser l'endpoint LocationList")]
public sealed class ClientLocalizeRequest
{
	[JsonProperty("token")]
	public string? Token { get; set; }

	[JsonProperty("culture")]
	public string? Culture { get; set; }

	[JsonProperty("root")]
	public string Root { get; set; } = null!;
}
