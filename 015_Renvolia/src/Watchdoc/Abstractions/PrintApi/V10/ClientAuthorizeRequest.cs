/*
 * Describes a client asking for authorization, with free-text source and step fields and nested
 * client and network details; every member is nullable.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	public sealed class ClientAuthorizeRequest
	{

		[JsonProperty("source")]
		public string?  Source { get; set; }

		[JsonProperty("step")]
		public string?  Step { get; set; }

		[JsonProperty("client")]
		public ClientInfo?  Client { get; set; }

		[JsonProperty("network")]
		public NetworkInfo?  Network { get; set; }

	}
}
