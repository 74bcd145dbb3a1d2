/*
 * JSON data contracts for version 1.0 of the print API that describe the sign-in options offered
 * to a client. The three string arrays carry lists of mode names for devices, supported modes and
 * SSO, and LoginModeConfig holds the per-provider settings. LoginModeConfiguration groups these
 * settings into two lists, Azure and OIDC, and each entry carries its own id and label.
 */
using System.Collections.Generic;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10
{
	public sealed class AuthInfos
	{
		[JsonProperty("device")] public string[] Device { get; set; }

		[JsonProperty("supported")] public string[] Supported { get; set; }

		[JsonProperty("sso")] public string[] Sso { get; set; }

		[JsonProperty("loginModeConfig")] public LoginModeConfiguration LoginModeConfig { get; set; }
	}

	public sealed class LoginModeConfiguration
	{
		[JsonProperty("azure")] public List<LoginModeAzureConfiguration> Azure { get; set; }

		[JsonProperty("oidc")] public List<LoginModeOIDCConfiguration> OIDC { get; set; }
	}

	public sealed class LoginModeAzureConfiguration
	{
		[JsonProperty("id")] public string Identifier { get; set; }

		[JsonProperty("label")] public string Label { get; set; }

		[JsonProperty("tenantId")] public string TenantId { get; set; }

		[JsonProperty("clientId")] public string ClientId { get; set; }
	}

	public sealed class LoginModeOIDCConfiguration
	{
		[JsonProperty("id")] public string Identifier { get; set; }

		[JsonProperty("label")] public string Label { get; set; }

		[JsonProperty("discoveryUrl")] public string DiscoveryUrl { get; set; }

		[JsonProperty("redirectUrl")] public string RedirectUrl { get; set; }

		[JsonProperty("clientId")] public string ClientId { get; set; }

		/// <summary>
		/// The JSON key is matched exactly as written in the attribute, not by the property name.
		/// Renaming the property leaves the wire format unchanged, while changing the string breaks
		/// existing payloads.
		/// </summary>
		[JsonProperty("AdditionnalAuthParam")] public string AdditionalAuthParams { get; set; }
	}
}
