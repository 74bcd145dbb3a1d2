/*
 * Holds the reply to a client authorization: an id, a token, and a map from service name to a
 * string array.
 */
using Renvolia.Serialization.Json;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	public sealed class ClientAuthorizeResponse
	{

		[JsonProperty("id")]
		public string?  Id { get; set; }

		[JsonProperty("token")]
		public string?  Token { get; set; }

		[JsonProperty("services")]
		public Dictionary<string, string[]>?  Services { get; set; }

	}
}
