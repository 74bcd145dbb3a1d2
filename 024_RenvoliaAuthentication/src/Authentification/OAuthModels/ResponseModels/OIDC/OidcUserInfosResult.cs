using Renvolia.Authentication.AzureResponseModels;
using Renvolia.Serialization.Json;

namespace Renvolia.Authentification.OAuthModels.ResponseModels.OIDC
{
	/// <summary>Claims of a user, as the userinfo endpoint of an OpenID provider returns them</summary>
	public readonly struct OidcUserInfosResult
	{
		private readonly JsonObject Json;

		public OidcUserInfosResult(JsonObject json)
		{
			this.Json = json;
		}

		public JsonObject ToJson() => this.Json;

		public bool HasFailed() => this.Json == null || this.Json.Has("error");

		public ErrorResult? Error => this.Json?.GetObject("error") is { } err ? new ErrorResult(err) : null;

		/// <summary>Subject: the id of the user at the provider</summary>
		public string? Sub => this.Json?.Get<string?>("sub");

		public string? Name => this.Json?.Get<string?>("name");

		public string? Email => this.Json?.Get<string?>("email");
	}
}
