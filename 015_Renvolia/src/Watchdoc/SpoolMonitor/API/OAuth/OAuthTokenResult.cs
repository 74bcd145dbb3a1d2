using Renvolia.Serialization.Json;

#nullable enable

namespace Renvolia.Watchdoc.SpoolMonitor.API.OAuth
{
	/// <summary>
	/// access_token:	The requested access token. The app can use this token to authenticate to the secured resource, such as a web API.
	/// token_type: 	Indicates the token type value. The only type that Azure AD supports is Bearer
	/// expires_in:		How long the access token is valid(in seconds).
	/// scope:			The scope for which the access token is valid.
	/// refresh_token:	An OAuth 2.0 refresh token. The app can use this token to acquire additional access tokens after the current access token expires. Refresh tokens are long-lived, and can retain access to resources for extended periods of time.Note: Only provided if offline_access scope was requested.
	/// </summary>
	public class OAuthTokenResult
	{
		/// <summary>
		/// Fields map to the snake_case token reply; they are read with WithoutCaseOnFields.
		/// </summary>
		[JsonProperty("access_token")]
		public string? Access_Token { get; set; }

		[JsonProperty("refresh_token")]
		public string? Refresh_Token { get; set; }

		/// <summary>
		/// Kept as a string, so callers must parse the seconds themselves.
		/// </summary>
		[JsonProperty("expires_in")]
		public string? Expires_In { get; set; }

		[JsonProperty("scope")]
		public string? Scope { get; set; }

		[JsonProperty("token_type")]
		public string? TokenType { get; set; }
	}

	/// <summary>
	/// Stored under the temporary id between the challenge and the exchange; CodeVerifier is later
	/// sent as code_verifier, and CodeChallenge holds the hex form.
	/// </summary>
	public sealed class OAuthCodeExchangeSecrets
	{
		public string State { get; set; }

		public string CodeVerifier { get; set; }

		public string CodeChallenge { get; set; }

		public string CodeChallengeMethod { get; set; }
	}
}
