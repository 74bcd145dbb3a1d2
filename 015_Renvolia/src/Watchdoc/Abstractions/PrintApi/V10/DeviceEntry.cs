/*
 * JSON contract that pairs a device descriptor with its etag and a list of server strings. Record
 * equality compares Servers by reference.
 */
using System.Collections.Generic;

// ReSharper disable once IdentifierTypo
namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	using Renvolia;
	using Renvolia.Serialization.Json;

	public sealed record DeviceEntry
	{
		[JsonProperty("etag")]
		public string Etag { get; set; }

		[JsonProperty("device")]
		public DeviceDescriptor Device { get; set; }

		[JsonProperty("servers")]
		public List<string> Servers { get; set; }
	}
}
