using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Authentification.OAuthModels.ResponseModels.OIDC
{
	/// <summary>Reply of the discovery document of an OpenID provider (.well-known/openid-configuration)</summary>
	public readonly struct OidcDiscoveryResult
	{
		private readonly JsonObject Json;

		public OidcDiscoveryResult(JsonObject json)
		{
			this.Json = json;
		}

		/// <summary>A missing reply (or a default value) counts as failed</summary>
		public bool HasFailed() => this.Json == null || this.Json.Has("error");

		public string? AuthorizationEndpoint => this.Json?.Get<string?>("authorization_endpoint");

		public string? TokenEndpoint => this.Json?.Get<string?>("token_endpoint");

		public string? UserinfoEndpoint => this.Json?.Get<string?>("userinfo_endpoint");

		public List<string>? GrantTypesSupported => this.Json?.GetArray("grant_types_supported")?.ToList<string>();
	}
}
