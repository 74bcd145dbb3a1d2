/*
 * Record for a device info query by ids, etags, format, platform, fields and locations. Because it
 * is a record, two instances compare by value across all of their properties.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed record DevicesInfoRequest
{
	[JsonProperty("token")]
	public string? Token { get; set; }

	[JsonProperty("culture")]
	public string? Culture { get; set; }

	/// <summary>
	/// Channel has no JsonProperty attribute, unlike every other property here.
	/// </summary>
	public string? Channel { get; set; }

	[JsonProperty("ids")]
	public string[]? Ids { get; set; }

	[JsonProperty("etags")]
	public string[]? Etags { get; set; }

	[JsonProperty("format")]
	public string? Format { get; set; }

	[JsonProperty("platform")]
	public string? Platform { get; set; }

	[JsonProperty("deviceFields")]
	public string[]? DeviceFields { get; set; }

	[JsonProperty("userLocation")]
	public string? UserLocation { get; set; }

	[JsonProperty("clientLocation")]
	public string? ClientLocation { get; set; }
}
