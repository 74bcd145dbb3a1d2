using System;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>Session of an authenticated user, with the refresh token that the client sends back</summary>
	public sealed class TokenResponseDescriptor
	{

		/// <summary>Signed refresh token</summary>
		[JsonProperty("token")]
		public string? Token { get; set; }

		[JsonProperty("account")]
		public string? Account { get; set; }

		[JsonProperty("domain")]
		public string? Domain { get; set; }

		[JsonProperty("displayName")]
		public string? DisplayName { get; set; }

		[JsonProperty("email")]
		public string? EMail { get; set; }

		/// <summary>MD5 hash of the e-mail address, used to show the user's avatar</summary>
		[JsonProperty("emailMd5")]
		public string? EMailMd5 { get; set; }

		[JsonProperty("tokenExpiration")]
		public DateTime TokenExpiration { get; set; }

		/// <summary>Id of the server that issued the token</summary>
		[JsonProperty("origin")]
		public string? Origin { get; set; }

	}

}
