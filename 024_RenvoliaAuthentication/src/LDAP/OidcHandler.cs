/*
 * Fetches OpenID Connect discovery metadata and user info over HTTP JSON requests, logging through
 * one shared sink. Discovery caches its result in DiscoveryInfos. GetUserInfos reuses that cache,
 * reruns discovery once if it has failed, then calls the advertised userinfo endpoint. Both send
 * each response through HandleResponse, which throws on non-JSON failures, follows 302 redirects
 * and returns the parsed object or null. Every request gets a new client from GetNewDspWebClient,
 * so RequestConfig must be set before any call.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Authentification.OAuthModels.ResponseModels.OIDC;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Time;
using Renvolia.Web.Client;

namespace Renvolia.Authentication.LDAP
{
	public class OidcHandler
	{

		/// <summary>
		/// Static, so it is shared by every instance; each call on it is guarded by its level flag
		/// so messages are only built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("OAuth", nameof(OidcHandler));

		private ITimeProvider Clock { get; set; }
		public string DiscoveryUrl { get; set; }
		public string TokenEndpoint { get; set; }
		public OidcDiscoveryResult DiscoveryInfos { get; set; }

		internal HandlerRequestConfig RequestConfig { get; set; }

		/// <summary>
		/// Returns the cache unless it reports failure or refresh is true; otherwise it fetches
		/// DiscoveryUrl and replaces the cache, whatever HandleResponse gives back.
		/// </summary>
		public async Task<OidcDiscoveryResult> Discovery(CancellationToken ct, bool refresh = false)
		{
			if (!DiscoveryInfos.HasFailed() && !refresh)
			{
				return DiscoveryInfos;
			}
			if (string.IsNullOrEmpty(DiscoveryUrl))
			{
				throw new InvalidOperationException("Internal configuration error: DiscoveryUrl is missing.");
			}
			if (Sioux.IsDebug)
			{
				Sioux.Debug("Perfoming Discovery on Endpoint: " + DiscoveryUrl);
			}

			using (var client = GetNewDspWebClient(DiscoveryUrl))
			{
				DspQuery query = await client.GetJsonAsync(DiscoveryUrl, ct);

				// A null here (unparsable JSON, a non-JSON success, or a 302 without Location)
				// goes straight into the OidcDiscoveryResult constructor.
				JsonObject jsonObject = await HandleResponse("Discovery", query, ct);

				DiscoveryInfos = new OidcDiscoveryResult(jsonObject);
			}

			return DiscoveryInfos;
		}

		/// <summary>
		/// Only a response that is both unsuccessful and not JSON throws. An error response with a
		/// JSON body falls through and is returned like a success.
		/// </summary>
		private async Task<JsonObject> HandleResponse(string id, DspQuery q, CancellationToken ct)
		{

			if (!q.Response.IsSuccessStatusCode && !q.Response.IsJsonBody)
			{
				if (q.Response.StatusCode == HttpStatusCode.NotFound)
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"{id} : The request failed [{q.Response.StatusCode}]. Endpoint not found: {q.Request.Url}");
					}
				}
				else
				{
					if (Sioux.IsError)
					{
						Sioux.Error($"{id} : The request failed and the response is not a JSON. Error is: [{q.Response.StatusCode}] {q.Response.ReasonPhrase}");
					}
				}

				throw new InvalidOperationException(q.Response.ReasonPhrase);
			}

			//it could be a mobile auth server !
			if (q.Response.StatusCode == HttpStatusCode.Found)
			{
				// This point is reached only when the first check passed. The Location target is
				// fetched with a new client and fed back in under the same id, so chained
				// redirects are followed one at a time.
				string newUrl = q.Response.Headers.Get("Location");

				if (string.IsNullOrEmpty(newUrl))
				{
					if (Sioux.IsError)
					{
						Sioux.Error(id + " : The request returned a 302 but no location header was found !");
					}

					return null;
				}

				if (Sioux.IsInfo)
				{
					Sioux.Info(id + " : The request returned a 302, trying to follow the new Url: " + newUrl + ".");
				}
				using (var client = GetNewDspWebClient(newUrl))
				{
					DspQuery query = await client.GetJsonAsync(newUrl, ct);

					JsonObject result = await HandleResponse(id, query, ct);

					return result;
				}
			}
			else if (q.Response.IsJsonBody)
			{
				var jsonObj = q.ResultAsJsonObject(false);
				// A null from the parser is logged and returned as null rather than thrown.
				if (jsonObj == null)
				{
					if (Sioux.IsError)
					{
						Sioux.Error(id + " : Cannot parse the JSON response.");
					}
					return null;
				}

				return jsonObj;
			}
			else
			{
				if (Sioux.IsError)
				{
					Sioux.Error(id + " : The request was successfull but did not return a JSON");
				}
				return null;
			}
		}

		/// <summary>
		/// Reruns discovery at most once per call, and only when the cache reports failure. A
		/// refreshed result that still fails, or that lacks a userinfo endpoint, throws
		/// InvalidOperationException.
		/// </summary>
		public async Task<OidcUserInfosResult> GetUserInfos(string userPrincipalName, string accessToken, CancellationToken ct)
		{
			Contract.Assert(!string.IsNullOrEmpty(accessToken));
			if (DiscoveryInfos.HasFailed())
			{
				await Discovery(ct, refresh: true);
			}

			if (DiscoveryInfos.HasFailed())
			{
				throw new InvalidOperationException("Discovery failed, unable to perform GetUserInfos request.");
			}
			if (string.IsNullOrEmpty(DiscoveryInfos.UserinfoEndpoint))
			{
				throw new InvalidOperationException("Discovery did not returned an endpoint to get user infos, unable to perform GetUserInfos request.");
			}

			if (Sioux.IsDebug)
			{
				Sioux.Debug("Perfoming GetUserInfos for " + userPrincipalName + " on Endpoint: " + DiscoveryInfos.UserinfoEndpoint);
			}

			using (var cli = GetNewDspWebClient(DiscoveryInfos.UserinfoEndpoint))
			{
				// The token goes only into the Bearer Authorization value; the log line above
				// names the user and endpoint but not the token.
				DspQuery query = await cli.GetJsonAsync(DiscoveryInfos.UserinfoEndpoint, new DspSettings.GetJson() { Authorization = "Bearer " + accessToken }, ct);
				JsonObject jsonObject = await HandleResponse("GetUserInfos", query, ct);

				return new OidcUserInfosResult(jsonObject);
			}
		}

		/// <summary>
		/// Read by GetNewDspWebClient. The proxy fields apply only when UseProxy is true, and host,
		/// port and credentials only when UseSystemProxy is false.
		/// </summary>
		public class HandlerRequestConfig
		{
			public SslProtocols SslProtocols { get; set; }
			public bool UseProxy { get; set; }
			public bool UseSystemProxy { get; set; }
			public string ProxyHost { get; set; }
			public int ProxyPort { get; set; }
			public string ProxyLogin { get; set; }
			public string ProxyPassword { get; set; }
			public string ProxyDomain { get; set; }
		}

		/// <summary>
		/// Applies SslProtocols with or without a proxy. It dereferences RequestConfig, so an unset
		/// config fails here.
		/// </summary>
		private DspWebClient GetNewDspWebClient(string url)
		{
			if (RequestConfig.UseProxy)
			{
				IWebProxy proxy = null;

				// we always create a proxy object (even if we have a system proxy, we may want to override login/password credentials)
				bool isSystemProxy = false;

				if (RequestConfig.UseSystemProxy)
				{
					// this will return a system IWebProxy based on IE Defaults (with LAN's proxy script, and credentials found in the Windows CredentialsManager if any)
					proxy = WebRequest.GetSystemWebProxy();
					isSystemProxy = true;
				}
				else
				{
					var uri = new Uri($"http://{RequestConfig.ProxyHost}:{RequestConfig.ProxyPort}");
					ICredentials credentials = null;

					// Credentials are attached only when both login and password are non-empty; a
					// login without a password leaves the proxy anonymous.
					if (!string.IsNullOrEmpty(RequestConfig.ProxyLogin) && !string.IsNullOrEmpty(RequestConfig.ProxyPassword))
					{
						// we do have some login/password credentials
						credentials = new NetworkCredential(RequestConfig.ProxyLogin, RequestConfig.ProxyPassword, RequestConfig.ProxyDomain);
					}
					// false keeps local addresses going through the proxy, and null gives no
					// bypass list.
					proxy = new WebProxy(uri, false, null, credentials);
				}

				// The resolved address is used only in the log messages below; the client receives
				// the proxy object itself.
				var targetProxyUri = proxy.GetProxy(new Uri(url));

				// dump the credential
				if (proxy.Credentials == null)
				{
					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Using {(isSystemProxy ? "system " : "")}proxy: {url} -> {targetProxyUri} without credentials.");
					}
				}
				else
				{
					var creds = proxy.Credentials.GetCredential(targetProxyUri, "");
					string credentials = (string.IsNullOrEmpty(creds.Domain) ? String.Empty : creds.Domain + "\\") + (string.IsNullOrEmpty(creds.UserName) ? String.Empty : creds.UserName);
					if (Sioux.IsDebug)
					{
						Sioux.Debug($"Using {(isSystemProxy ? "system " : "")}proxy: {url} via {targetProxyUri} with credentials: '{credentials}' {(string.IsNullOrEmpty(creds.Password) ? "without password" : "with password")}.");
					}
				}
				return new DspWebClient(url, proxy) { SecureProtocols = RequestConfig.SslProtocols };
			}
			else
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug("No proxy configured.");
				}
				return new DspWebClient(url, null) { SecureProtocols = RequestConfig.SslProtocols };
			}
		}
	}
}
