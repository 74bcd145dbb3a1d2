using Renvolia.Serialization.Json;

namespace Renvolia.Authentification.OAuthModels.ResponseModels.OAuth
{
	/// <summary>Reply of the token endpoint of an OAuth 2.0 provider</summary>
	public sealed class OAuthTokenResult
	{
		[JsonProperty("access_token")]
		public string? AccessToken { get; set; }

		/// <summary>Lifetime of the access token, in seconds</summary>
		[JsonProperty("expires_in")]
		public int? ExpiresIn { get; set; }

		[JsonProperty("token_type")]
		public string? TokenType { get; set; }
	}
}
