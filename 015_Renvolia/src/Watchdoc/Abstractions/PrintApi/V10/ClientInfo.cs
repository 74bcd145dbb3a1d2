/*
 * JSON contract for a client that identifies itself to the print API. It carries the client's
 * type, id, token, location, asset, user agent and runtime details.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	public sealed class ClientInfo
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("token")]
		public string Token { get; set; }

		[JsonProperty("location")]
		public string LocationId { get; set; }

		[JsonProperty("assetId")]
		public string AssetId { get; set; }

		[JsonProperty("userAgent")]
		public string UserAgent { get; set; }

		/// <summary>
		/// Because the type is nullable, a missing "managed" key stays null, which is different
		/// from an explicit false.
		/// </summary>
		[JsonProperty("managed")]
		public bool? Managed { get; set; }

		[JsonProperty("clientRuntimeId")]
		public string ClientRuntimeId { get; set; }

		[JsonProperty("clientRuntimeVendor")]
		public string ClientRuntimeVendor { get; set; }

		[JsonProperty("clientVersion")]
		public string ClientVersion { get; set; }
		
	}
}
