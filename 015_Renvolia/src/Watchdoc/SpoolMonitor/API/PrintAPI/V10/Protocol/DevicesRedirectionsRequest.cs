/*
 * JSON request body for device redirections: a token, a list of source device ids, and user and
 * client location strings, under camelCase keys.
 */
using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.SpoolMonitor.API.PrintAPI.V10.Protocol
{
	public sealed class DevicesRedirectionsRequest
	{

		[JsonProperty("token")]
		public string Token { get; set; }

		[JsonProperty("sourceDevicesId")]
		public List<string> SourceDevicesId { get; set; }

		[JsonProperty("userLocation")]
		public string UserLocation { get; set; }

		[JsonProperty("clientLocation")]
		public string ClientLocation { get; set; }
	}

}
