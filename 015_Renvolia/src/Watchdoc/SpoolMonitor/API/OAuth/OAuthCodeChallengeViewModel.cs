/*
 * Defines the JSON shape, with camel-case names such as "id" for TemporaryId, returned to the
 * browser to start an authorization request.
 */
using Renvolia.Serialization.Json;

#nullable enable

namespace Renvolia.Watchdoc.SpoolMonitor.API.OAuth
{
	public class OAuthCodeChallengeViewModel
	{
		[JsonProperty("id")]
		public string? TemporaryId { get; set; }

		[JsonProperty("state")]
		public string? State { get; set; }

		[JsonProperty("codeChallenge")]
		public string? CodeChallenge { get; set; }
		
		[JsonProperty("clientId")]
		public string? ClientId { get; set; }
		
		[JsonProperty("responseType")]
		public string? ResponseType { get; set; }
		
		[JsonProperty("scope")]
		public string? Scope { get; set; }
		
		/// <summary>
		/// GenerateCodeChallenge fills every property except this one, CheckStateUri and
		/// CodeExchangeUri, which it leaves null.
		/// </summary>
		[JsonProperty("redirectUri")]
		public string? RedirectUri { get; set; }
		
		[JsonProperty("codeChallengeMethod")]
		public string? CodeChallengeMethod { get; set; }

		[JsonProperty("loginEndpoint")]
		public string? LoginEndpoint { get; set; }

		[JsonProperty("checkStateUri")]
		public string? CheckStateUri { get; set; }

		[JsonProperty("codeExchangeUri")]
		public string? CodeExchangeUri { get; set; }
	}
}
