/*
 * Sends a directory's requests to its OIDC server. User lookups by principal name, id, on-premises
 * account name or mail all go through GetFromUsersApi: it gets the daemon's access token, joins
 * the path onto OidcApiUrl and decodes the reply through HandleResponse. LoginUser posts a user's
 * credentials to the token endpoint instead. That endpoint comes from discovery when the directory
 * has none stored. Each request builds its own web client and disposes it once the reply is
 * handled.
 */
using Renvolia.Authentication.AzureResponseModels;
using Renvolia.Serialization.Json;

namespace Renvolia.Authentication.LDAP
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Requests sent to the OIDC server: the users API (OidcApiUrl, Graph-like) and the token endpoint</summary>
	public partial class OidcDirectoryAuthority
	{

		/// <summary>Escapes a value used inside a quoted OData string literal</summary>
		private static string EscapeODataLiteral(string value) => value?.Replace("'", "''");

		/// <summary>GET on the users API of the directory, with the daemon's access token</summary>
		private async Task<JsonObject> GetFromUsersApi(UserDirectory directory, string path, bool addConsistencyLevelHeader, CancellationToken ct, params (string key, string value)[] args)
		{
			// The token is fetched before the client is built, then handed to GetRequest along
			// with the query arguments.
			var accessToken = await RenewAccessTokenIfNeeded(directory, ct);
			// TrimEnd keeps exactly one slash at the join, so "api/" + "users" gives "api/users"
			// and not "api//users".
			var uri = directory.OidcApiUrl.TrimEnd('/') + "/" + path;
			using (var client = GetNewDspWebClient(directory, uri))
			{
				var query = await GetRequest(client, uri, accessToken, ct, addConsistencyLevelHeader, args);
				return await HandleResponse(directory, query, ct);
			}
		}

		private async Task<UserInfosResult> SearchUserByPrincipalName(UserDirectory directory, string userPrincipalName, CancellationToken ct)
		{
			// $select limits the reply to these fields. otherMails is included here, while the id
			// lookup asks for the default field set.
			var fields = "businessPhones,displayName,givenName,jobTitle,mail,mobilePhone,officeLocation,preferredLanguage,surname,userPrincipalName,id,otherMails";
			return new UserInfosResult(await GetFromUsersApi(directory, "users/{userPrincipalName}", false, ct, ("userPrincipalName", userPrincipalName), ("$select", fields)));
		}

		private async Task<UserInfosResult> SearchUserById(UserDirectory directory, string id, CancellationToken ct)
		{
			return new UserInfosResult(await GetFromUsersApi(directory, "users/{id}", false, ct, ("id", id)));
		}

		private async Task<UsersRequestResult> SearchUserBySamAccountName(UserDirectory directory, string samAccountName, CancellationToken ct)
		{
			// an advanced query: only accepted with $count and the ConsistencyLevel header
			return new UsersRequestResult(await GetFromUsersApi(directory, "users", true, ct, ("$filter", "onPremisesSamAccountName eq '" + EscapeODataLiteral(samAccountName) + "'"), ("$count", "true")));
		}

		private async Task<UsersRequestResult> SearchUserByMail(UserDirectory directory, string mail, CancellationToken ct)
		{
			// A plain equality filter on mail needs no ConsistencyLevel header. The escaping turns
			// O'Brien into O''Brien, so the quoted literal stays closed.
			return new UsersRequestResult(await GetFromUsersApi(directory, "users", false, ct, ("$filter", "mail eq '" + EscapeODataLiteral(mail) + "'")));
		}

		/// <summary>Logs a user in on the token endpoint (password grant). Returns the token response of the login request.</summary>
		public async Task<AzureOAuthUserTokenResult> LoginUser(UserDirectory directory, string userPrincipalName, string password, CancellationToken ct)
		{
			// A missing or empty endpoint triggers discovery. Both discovered endpoints are stored
			// on the directory, so later logins skip discovery.
			if (!(directory["oidc_token_endpoint"] is string tokenEndPoint) || tokenEndPoint.Length == 0)
			{
				var infos = await GetInfosFromDiscovery(directory, ct);
				tokenEndPoint = infos.TokenEndpoint;
				directory["oidc_user_endpoint"] = infos.UserinfoEndpoint;
				directory["oidc_token_endpoint"] = infos.TokenEndpoint;
			}
			// A non-empty OidcLoginUri overrides the target of the POST, but the client is still
			// built with the token endpoint.
			var uri = new Uri(string.IsNullOrEmpty(directory.OidcLoginUri) ? tokenEndPoint : directory.OidcLoginUri);

			using (var client = GetNewDspWebClient(directory, tokenEndPoint))
			{
				// No access token is passed here; the form carries the daemon's client id and
				// secret with the user's name and password.
				var query = await PostRequest(client, uri, null, ct,
					("client_id", directory.OidcDaemonClientId),
					("client_secret", directory.OidcDaemonClientSecret),
					("username", userPrincipalName),
					(GRANT_TYPE_PASSWORD, password),
					("grant_type", GRANT_TYPE_PASSWORD));
				return new AzureOAuthUserTokenResult(await HandleResponse(directory, query, ct));
			}
		}

	}
}
