/*
 * Runs an OpenID Connect authorization-code login with a PKCE verifier against a user directory's
 * identity provider. GenerateCodeChallenge creates a random verifier and its SHA-256 challenge,
 * stores them under a temporary id, and returns what a browser needs to start the login.
 * PerformCodeExchange later posts the returned code with the stored verifier to the token
 * endpoint, and GetUserInfos calls the userinfo endpoint with the resulting access token. All
 * three read endpoints from a discovery document that is fetched lazily and kept on the instance
 * once a fetch succeeds. Every HTTP reply passes through HandleResponse, which logs and throws on
 * non-JSON failures, follows a 302, and otherwise returns the parsed JSON object or null.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Crypto;
using Renvolia.Web.Client;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Authentication;
using Renvolia.Authentification.OAuthModels.ResponseModels.OIDC;

namespace Renvolia.Watchdoc.SpoolMonitor.API.OAuth
{
    public class OidcOAuth
    {
        /// <summary>
        /// The 66 characters a verifier or state may use: letters, digits and '-', '.', '_', '~',
        /// none of which need escaping in a URL.
        /// </summary>
        public const string ALLOWED_CHARACTERS = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-._~";
        /// <summary>
        /// The canonical method name; GenerateAuthCodes also accepts s256, sha256 and Sha256, and
        /// echoes back whichever spelling it was given.
        /// </summary>
        public const string PREFERED_HASH_ALGORITHM = "S256";

        /// <summary>
        /// Bounds that GenerateAuthCodes enforces on the verifier length; GenerateCodeChallenge
        /// always asks for the maximum.
        /// </summary>
        public const int CODE_VERIFIER_MIN_SIZE = 43;
        public const int CODE_VERIFIER_MAX_SIZE = 128;
        /// <summary>
        /// Length of a random state when the caller supplies none; GenerateCodeChallenge never
        /// reaches that case because it always passes a non-empty state.
        /// </summary>
        private const int STATE_DEFAULT_SIZE = 10;

        private const string SCOPE_OPENID = "openid";
        private const string SCOPE_PROFILE = "profile";
        private const string SCOPE_EMAIL = "email";
        private const string SCOPE_PHONE = "phone";
        private const string SCOPE_OFFLINE_ACCESS = "offline_access";

        /// <summary>
        /// Shared by every instance; each log call below is guarded by the matching level check, so
        /// interpolated messages are only built when that level is enabled.
        /// </summary>
        private static readonly SiouxSink Sioux = new("OAuth", "AzureOAuth");
        private WatchdocContext Context { get; }
        /// <summary>
        /// Null until a discovery call succeeds; a failed fetch leaves it null, so the next call
        /// tries again.
        /// </summary>
        private OidcDiscoveryResult? DiscoveryInfos { get; set; }

        public OidcOAuth(WatchdocContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Starts a login for the directory and has to run before PerformCodeExchange, which needs
        /// the verifier stored here.
        /// </summary>
        public async Task<OAuthCodeChallengeViewModel> GenerateCodeChallenge(UserDirectory directory, string? websiteState, CancellationToken ct)
        {
            // Discovery is needed here only for the authorization endpoint placed in the view
            // model.
            if (DiscoveryInfos == null)
            {
                var discoveryInfos = await GetInfosFromDiscovery(directory, ct);
                if (!discoveryInfos.HasFailed())
                {
                    DiscoveryInfos = discoveryInfos;
                }
            }

            // Ties the browser round trip to the stored secrets, for example 'dir1:' followed by a
            // new GUID; it also serves as the state when the caller gives none.
            var tempId = $"{directory.Id}:{Guid.NewGuid()}";
            websiteState = string.IsNullOrEmpty(websiteState) ? tempId : websiteState;
            // The verifier is always 128 characters, and because websiteState is non-empty at this
            // point, the state is passed through unchanged rather than randomly generated.
            var codeChallengeResponse = GenerateAuthCodes(PREFERED_HASH_ALGORITHM, CODE_VERIFIER_MAX_SIZE, websiteState);

            // Joined with spaces below into 'openid profile email'.
            var scopes = new List<string> { SCOPE_OPENID, SCOPE_PROFILE, SCOPE_EMAIL };

            // Keeps the secrets under the temporary id so PerformCodeExchange can later send the
            // verifier; the id returned in the view model lets the caller find them again.
            await Context.JsonDbOAuthCodesTokens.AddOrUpdateAsync(
                tempId,
                () => new OAuthCodeExchangeSecrets(),
                (infos, exists) =>
                {
                    if (exists)
                    {
                        infos.CodeChallenge = codeChallengeResponse.CodeChallenge;
                        infos.CodeVerifier = codeChallengeResponse.CodeVerifier;
                        infos.State = codeChallengeResponse.State;
                        infos.CodeChallengeMethod = codeChallengeResponse.CodeChallengeMethod;
                    }
                    return true;
                }, ct);

            // Only the base64url challenge goes to the browser; the verifier stays on the server
            // side.
            var challenge = new OAuthCodeChallengeViewModel()
            {
                TemporaryId = tempId,
                State = codeChallengeResponse.State,
                CodeChallenge = codeChallengeResponse.CodeChallengesBase64Url,
                CodeChallengeMethod = codeChallengeResponse.CodeChallengeMethod,
                ClientId = directory.OidcWebClientId,
                LoginEndpoint = DiscoveryInfos.Value.AuthorizationEndpoint!.ToString(),
                ResponseType = "code",
                Scope = String.Join(" ", scopes),
            };

            return challenge;
        }

        /// <summary>
        /// Validates the method and size, draws a random verifier and state, and returns the
        /// SHA-256 challenge both as lowercase hex and as base64url. Throws ArgumentException for
        /// an empty method or a size outside 43..128 (for example 42 or 129), and
        /// NotSupportedException for any method other than the four SHA-256 spellings.
        /// </summary>
        public CodeChallengeResponse GenerateAuthCodes(string codeChallengeMethod, int codeVerifierSize, string? websiteState = null)
        {
            if (string.IsNullOrEmpty(codeChallengeMethod))
            {
                throw new ArgumentException("The codeChallengeMethod cannot be an empty string.");
            }

            if (codeVerifierSize < CODE_VERIFIER_MIN_SIZE)
            {
                throw new ArgumentException("The size must be at least 43.");
            }

            if (codeVerifierSize > CODE_VERIFIER_MAX_SIZE)
            {
                throw new ArgumentException("The size must be at most 128.");
            }

            var codeVerifier    = GenerateRandomString(codeVerifierSize);
            // A null websiteState gets a 10-character random state, while an empty string is kept
            // as it is.
            var state           = websiteState != null ? websiteState : GenerateRandomString(STATE_DEFAULT_SIZE);

            if(codeChallengeMethod == "s256" || codeChallengeMethod == PREFERED_HASH_ALGORITHM || codeChallengeMethod == "sha256" || codeChallengeMethod == "Sha256")
            {
                using (var s256 = SHA256.Create())
                {
                    // The challenge hashes the UTF-8 bytes of the verifier text itself; the
                    // identity provider repeats this hash on the verifier sent at exchange time
                    // and compares the two.
                    var s256_hash           = s256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
                    var codeChallengeB64url = Base64Encoding.ToBase64UrlString(s256_hash);
                    var codeChallengeHex    = s256_hash.AsSlice().ToHexaString(useLowerCase: true);

                    return new CodeChallengeResponse(
                        state,
                        codeChallengeHex,
                        codeChallengeB64url,
                        codeChallengeMethod,
                        codeVerifier
                    );
                }
            }
            else
            {
                throw new NotSupportedException($"Unsupported code challenge method '{codeChallengeMethod}'.");
            }
        }

        /// <summary>
        /// Builds a string of size characters, each picked from ALLOWED_CHARACTERS by a
        /// cryptographic random 32-bit value. The remainder modulo 66 lies in -65..65, so Math.Abs
        /// brings it into 0..65; for example, a value of -70 gives -4 and index 4, which is 'e'.
        /// </summary>
        private string GenerateRandomString(int size)
        {
            var stringBuilder = new StringBuilder(size);
            using (var rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < size; i++)
                {
                    var bytes = new byte[4];
                    rng.GetBytes(bytes);
                    var value = BitConverter.ToInt32(bytes, 0);
                    var index = Math.Abs(value % ALLOWED_CHARACTERS.Length);
                    stringBuilder.Append(ALLOWED_CHARACTERS[index]);
                }
            }
        
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Wraps the token endpoint's JSON reply; a null object becomes an empty one so the
        /// accessors can read it.
        /// </summary>
        public readonly struct CodeExchangeResponse : IJsonPackable
        {
            private readonly JsonObject Json;

            public CodeExchangeResponse(JsonObject json)
            {
                this.Json = json ?? JsonObject.Empty;
            }

            public JsonObject ToJson() => Json;

            JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
            {
                return Json;
            }

            /// <summary>
            /// True when the reply carries an 'error' member, which HandleResponse lets through
            /// because error bodies are JSON.
            /// </summary>
            public bool HasFailed() => Json == null || Json.Has("error");
            /// <summary>
            /// Reads the error fields from the same JSON object rather than from a nested member.
            /// </summary>
            public CodeExchangeError? Error => Json.Has("error") ? new CodeExchangeError(Json) : null;
            public string AccessToken => Json?.Get<string>("access_token");
            public string TokenType => Json?.Get<string>("token_type");
            /// <summary>
            /// Read as text rather than converted to a number.
            /// </summary>
            public string ExpiresIn => Json?.Get<string>("expires_in");
            public string RefreshToken => Json?.Get<string>("refresh_token");
            public string Scope => Json?.Get<string>("scope");
        }

        /// <summary>
        /// View over the error members of a token endpoint reply.
        /// </summary>
        public readonly struct CodeExchangeError : IJsonPackable
        {
            private readonly JsonObject Json;

            public CodeExchangeError(JsonObject json)
            {
                this.Json = json ?? JsonObject.Empty;
            }

            public JsonObject ToJson() => Json;

            JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
            {
                return Json;
            }

            public string Code => Json?.Get<string>("error");
            public string Description => Json?.Get<string>("error_description");
            public string Uri => Json?.Get<string>("error_uri");
        }

        /// <summary>
        /// Exchanges the authorization code for tokens, sending the verifier stored by
        /// GenerateCodeChallenge so the provider can check it against the earlier challenge.
        /// </summary>
        public async Task<CodeExchangeResponse> PerformCodeExchange(UserDirectory directory, OAuthCodeExchangeSecrets tokenSecrets, string code, string receiveAuthorizationCodeUrl, CancellationToken ct)
        {
            if (DiscoveryInfos == null)
            {
                var infos = await GetInfosFromDiscovery(directory, ct);
                if (!infos.HasFailed())
                {
                    DiscoveryInfos = infos;
                }
            }
            // Null when discovery has never succeeded, which leads to the exception below.
            string? token_endpoint = DiscoveryInfos?.TokenEndpoint;

            if (string.IsNullOrEmpty(token_endpoint))
            {
                if (Sioux.IsError) Sioux.Error($"The discovery endpoint '{directory.OidcDiscoveryUrl}' did not return any value for property: 'token_endpoint'");
                throw new InvalidOperationException("No token endpoint returned by the discovery service.");
            }

            if (Sioux.IsDebug) Sioux.Debug($"Will perform code exchange on endpoint: '{token_endpoint}'");

            // Sent as a URL-encoded form built by GetBodyASlice, carrying the client secret and
            // the verifier.
            var body = new Dictionary<string, string>
            {
                { "client_id", directory.OidcWebClientId },
                { "client_secret", directory.OidcWebClientSecret },
                { "code", code},
                { "grant_type", "authorization_code" },
                { "code_verifier", tokenSecrets.CodeVerifier },
                { "redirect_uri", receiveAuthorizationCodeUrl }
            };

            using (var client = GetNewDspWebClient(directory, token_endpoint))
            {
                // The content type has to match the form encoding produced by GetBodyASlice.
                var query = await client.PostAsync(token_endpoint, GetBodyASlice(body), settings: new() { ContentType="application/x-www-form-urlencoded" }, ct);
                // An error reply from the provider still parses as JSON, so it surfaces through
                // CodeExchangeResponse.HasFailed rather than as an exception.
                var json = await HandleResponse(directory, query, ct);
                return new CodeExchangeResponse(json);
            }
        }
        
        /// <summary>
        /// Reads the signed-in user's claims from the userinfo endpoint, using the access token
        /// obtained by PerformCodeExchange.
        /// </summary>
        public async Task<OidcUserInfosResult> GetUserInfos(UserDirectory directory, string accessToken, CancellationToken ct)
        {
            if (DiscoveryInfos == null)
            {
                var infos = await GetInfosFromDiscovery(directory, ct);
                if (!infos.HasFailed())
                {
                    DiscoveryInfos = infos;
                }
            }

            using (var client = GetNewDspWebClient(directory, DiscoveryInfos.Value.UserinfoEndpoint))
            {
                var getUserInfosQuery = await client.GetJsonAsync(DiscoveryInfos.Value.UserinfoEndpoint, new() { Authorization = $"Bearer {accessToken}" }, ct);
                var json = await HandleResponse(directory, getUserInfosQuery, ct);

                return new OidcUserInfosResult(json);
            }
        }

        /// <summary>
        /// Fetches the discovery document afresh on each call; the caching happens in the callers.
        /// </summary>
        public async Task<OidcDiscoveryResult> GetInfosFromDiscovery(UserDirectory directory, CancellationToken ct)
        {
            var query = await PerformDiscoveryRequest(directory, ct);
            var json = await HandleResponse(directory, query, ct);

            return new OidcDiscoveryResult(json);
        }

        private async Task<DspQuery> PerformDiscoveryRequest(UserDirectory directory, CancellationToken ct)
        {
            // Stops with a contract failure before any request is made when the directory has no
            // discovery URL.
            Renvolia.Diagnostics.Contracts.Contract.Assert(!string.IsNullOrEmpty(directory.OidcDiscoveryUrl), "The discovery URL is not configured.");

            using (var client = GetNewDspWebClient(directory, directory.OidcDiscoveryUrl))
            {
                return await client.GetJsonAsync(directory.OidcDiscoveryUrl, ct);
            }
        }

        /// <summary>
        /// Turns a query into its JSON object. Throws only when the status is a failure and the
        /// body is not JSON; a failing reply with a JSON body is returned for the caller to
        /// inspect. Returns null when a redirect has no Location, the JSON cannot be parsed, or a
        /// successful body is not JSON.
        /// </summary>
        private async Task<JsonObject?> HandleResponse(UserDirectory directory, DspQuery query, CancellationToken ct)
        {
            if (!query.Response.IsSuccessStatusCode && !query.Response.IsJsonBody)
            {
                // A 404 is logged with the requested URL so a wrong endpoint address shows up in
                // the log.
                if (query.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    if (Sioux.IsError) Sioux.Error($"{directory.Id} : The request failed [{query.Response.StatusCode}]. Endpoint not found: {query.Request.Url}");
                }
                else
                {
                    if (Sioux.IsError) Sioux.Error($"{directory.Id} : The request failed and the response is not a JSON. Error is: [{query.Response.StatusCode}] {query.Response.ReasonPhrase}");
                }

                throw new InvalidOperationException(query.Response.ReasonPhrase);
            }

            // A 302 is followed with a GET to the new location, keeping the original Authorization
            // header, and the new reply goes through this same method, so later redirects are
            // followed too.
            if (query.Response.StatusCode == System.Net.HttpStatusCode.Found)
            {
                var newLocation = query.Response.Headers.Get("Location");
                if (string.IsNullOrEmpty(newLocation))
                {
                    if (Sioux.IsError) Sioux.Error($"{directory.AuthorityId} : The request returned a 302 but no location header was found !");
                    return null;
                }

                if (Sioux.IsInfo) Sioux.Info($"{directory.AuthorityId} : The request returned a 302, trying to follow the new Url: {newLocation}.");

                using (var client = GetNewDspWebClient(directory, newLocation))
                {
                    var newQuery = await client.GetJsonAsync(newLocation, new() { Authorization = query.Request?.Authorization }, ct);
                    return await HandleResponse(directory, newQuery, ct);
                }
            }

            if (query.Response.IsJsonBody)
            {
                var json = query.ResultAsJsonObject();
                if (json == null)
                {
                    if (Sioux.IsError) Sioux.Error($"{directory.AuthorityId} : Cannot parse the JSON response.");
                    return null;
                }

                return json;
            }

            if (Sioux.IsError) Sioux.Error($"{directory.AuthorityId} : The request was successfull but did not return a JSON");
            return null;
        }

        /// <summary>
        /// Creates a new client per request, disposed by each caller's using block, limited to the
        /// server's configured SSL protocols.
        /// </summary>
        private DspWebClient GetNewDspWebClient(UserDirectory directory, string url)
        {
            return new DspWebClient(url, null)
            {
                SecureProtocols = Context.ServerSslProtocols
            };
        }

        /// <summary>
        /// Encodes pairs as application/x-www-form-urlencoded: pairs are joined by '&amp;', and
        /// keys and values are escaped with spaces turned into '+', so ('redirect_uri', 'a b')
        /// becomes 'redirect_uri=a+b'. A null or empty value yields 'key='.
        /// </summary>
        private Slice GetBodyASlice(IEnumerable<KeyValuePair<string, string>> body)
        {
            var bodyStringBuilder = new StringBuilder();
            foreach (KeyValuePair<string, string> entry in body)
            {
                if (bodyStringBuilder.Length > 0)
                    bodyStringBuilder.Append('&');

                bodyStringBuilder.Append(string.IsNullOrEmpty(entry.Key) ? string.Empty : Uri.EscapeDataString(entry.Key).Replace("%20", "+"));
                bodyStringBuilder.Append('=');
                bodyStringBuilder.Append(string.IsNullOrEmpty(entry.Value) ? string.Empty : Uri.EscapeDataString(entry.Value).Replace("%20", "+"));
            }

            return Slice.FromStringUtf8(bodyStringBuilder.ToString());
        }
    }

}
