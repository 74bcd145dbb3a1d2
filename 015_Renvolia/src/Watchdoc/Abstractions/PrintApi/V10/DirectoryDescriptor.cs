using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{

	/// <summary>User directory that clients can authenticate against</summary>
	public sealed class DirectoryDescriptor
	{

		[JsonProperty("id")]
		public string? Id { get; set; }

		/// <summary>Kind of directory: "WIN", "DB", "LDAP", "AZUREAD" or "OIDC"</summary>
		[JsonProperty("type")]
		public string? Type { get; set; }

		[JsonProperty("target")]
		public string? Target { get; set; }

		/// <summary>Authentication domains of the directory</summary>
		[JsonProperty("domain")]
		public string[]? Domain { get; set; }

		/// <summary>Name of the directory's provider, as shown to the user</summary>
		[JsonProperty("literal")]
		public string? Literal { get; set; }

		/// <summary>E-mail domains that select this directory</summary>
		[JsonProperty("discoveryDomains")]
		public string[]? DiscoveryDomains { get; set; }

		[JsonProperty("rank")]
		public int Rank { get; set; }

		/// <summary>Template of the login, as a handlebars expression</summary>
		[JsonProperty("handlebarsTemplate")]
		public string? HandlebarsTemplate { get; set; }

		[JsonProperty("azureClientId")]
		public string? AzureClientId { get; set; }

		[JsonProperty("azureTenantId")]
		public string? AzureTenantId { get; set; }

		[JsonProperty("oidcDiscoveryUrl")]
		public string? OidcDiscoveryUrl { get; set; }

		[JsonProperty("oidcClientId")]
		public string? OidcClientId { get; set; }

		[JsonProperty("technicalAccountLabel")]
		public string? TechnicalAccountLabel { get; set; }

		[JsonProperty("technicalAccountPassword")]
		public string? TechnicalAccountPassword { get; set; }

	}

}
