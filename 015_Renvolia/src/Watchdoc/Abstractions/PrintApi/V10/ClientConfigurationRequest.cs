/*
 * Asks for client configuration by pairing the client's details with a token.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	public sealed class ClientConfigurationRequest
	{
		[JsonProperty("client")]
		public ClientInfo?  Client { get; set; }

		[JsonProperty("token")]
		public string?  Token { get; set; }
	}
}
