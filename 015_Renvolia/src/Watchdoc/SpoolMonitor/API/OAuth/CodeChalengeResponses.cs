/*
 * Holds the results of PKCE code generation and of a token-exchange attempt.
 */
using System.Net.Http;
using Renvolia.Serialization.Json;

#nullable enable

namespace Renvolia.Watchdoc.SpoolMonitor.API.OAuth
{
	/// <summary>
	/// Immutable once built. CodeChallenge holds the digest as hex, and CodeChallengesBase64Url
	/// holds the form sent to the authorize endpoint.
	/// </summary>
	public class CodeChallengeResponse
	{
		public string State { get; }

		public string CodeVerifier { get; }

		public string CodeChallenge { get; }

		public string CodeChallengesBase64Url { get; }

		public string CodeChallengeMethod { get; }

		public CodeChallengeResponse(string state, string codeChallenge, string codeChallengesBase64Url, string codeChallengeMethod, string codeVerifier)
		{
			this.State = state;
			this.CodeChallenge = codeChallenge;
			CodeChallengesBase64Url = codeChallengesBase64Url;
			CodeChallengeMethod = codeChallengeMethod;
			this.CodeVerifier = codeVerifier;
		}
	}

	/// <summary>
	/// Success is set true only together with a deserialized Result; otherwise ErrorMessage holds
	/// the reason phrase or the error body.
	/// </summary>
	public sealed class CodeExchangeResponse
	{
		public bool Success { get; set; }

		public string? ErrorMessage { get; set; }

		public OAuthTokenResult? Result { get; set; }

		public HttpResponseMessage ResponseMessage { get; set; }
	}
}
