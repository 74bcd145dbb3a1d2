/*
 * Carries an etag and a token as the JSON body of an authorization request.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	public sealed class AuthorizeRequest
	{

		[JsonProperty("etag")]
		public string? Etag { get; set; }

		[JsonProperty("token")]
		public string? Token { get; set; }

	}

}
