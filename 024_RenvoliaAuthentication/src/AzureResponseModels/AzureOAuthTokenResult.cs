using Renvolia.Serialization.Json;

namespace Renvolia.Authentication.AzureResponseModels
{
	/// <summary>Reply of the token endpoint of Microsoft Entra ID</summary>
	public sealed class AzureOAuthTokenResult
	{
		[JsonProperty("access_token")]
		public string AccessToken { get; set; }

		/// <summary>Lifetime of the access token, in seconds</summary>
		[JsonProperty("expires_in")]
		public int? ExpiresIn { get; set; }

		[JsonProperty("ext_expires_in")]
		public int? ExtExpiresIn { get; set; }

		[JsonProperty("token_type")]
		public string TokenType { get; set; }
	}
}
