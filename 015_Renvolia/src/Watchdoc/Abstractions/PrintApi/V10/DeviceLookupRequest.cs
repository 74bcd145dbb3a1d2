/*
 * Lookup request with an optional token plus a device id and a device code. Both are nullable, and
 * nothing requires either one.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class DeviceLookupRequest
{
	[JsonProperty("token")]
	public string? Token { get; set; }

	[JsonProperty("deviceId")]
	public string? DeviceId { get; set; }

	[JsonProperty("deviceCode")]
	public string? DeviceCode { get; set; }
}
