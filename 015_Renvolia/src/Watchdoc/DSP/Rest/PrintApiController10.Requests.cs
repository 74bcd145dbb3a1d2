/*
 * Serves the print API routes for drivers, client configuration and client resources. Each action
 * adds CORS headers and then reads the JSON envelope through TryParseRequest, which checks the
 * protocol version, records the correlation id and extracts the payload property named after the
 * service. Each action answers through Success or MakeError, which choose the body layout from the
 * protocol version. Version 1.0 writes hashAlgo, keyId and challenge into the body, while other
 * versions go through SignedJson, which signs the body into an Authorization header.
 * OnBeforeAction validates the access token before an action runs and stores Ticket and
 * CurrentUser, and the performance tracker reads Ticket and the User-Agent. TryParseRequest must
 * run before Success or MakeError for the request's cid to be echoed back.
 */
namespace Renvolia.Watchdoc.DSP.Rest
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Text.RegularExpressions;
	using Renvolia.Diagnostics;
	using Renvolia.IO.Compression;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;
	using Renvolia.Tools;
    using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
    using Renvolia.Web.Mvc;
    using NodaTime;
    using NodaTime.Text;
    using Renvolia.Web.Hosting;
    using Renvolia.Security;
    using Renvolia.Web.Client;
    using Renvolia.Authentication;
    using Renvolia.Crypto.AuthTickets;
    using System.Net;
    using Renvolia.Diagnostics.Contracts;
    using Renvolia.Logging.Distributed;
    using Renvolia.Runtime;
    using Renvolia.Threading;
    using Renvolia.Watchdoc.SpoolMonitor;
    using Renvolia.Watchdoc.SpoolMonitor.API.MvcPerformance;
    using Renvolia.Watchdoc.SpoolMonitor.ClientsConfiguration;
    using System.Threading.Tasks;
    using System.Collections.Immutable;
    using System.IO;
    using Renvolia.Web;
    using System.IO.Compression;

	public partial class PrintApiController10 : SpoolMonitor.API.MvcPerformance.MvcPerformanceController
	{

		/// <summary>
		/// Returns the driver packages for the requested OS, together with a server descriptor that
		/// lists the hello service URL and one endpoint per server endpoint.
		/// </summary>
		[HttpPostAttribute("~/print/1.0/drivers")]
		public async Task<DspResult> Drivers()
		{
			// The headers are added before parsing, so error responses from the parse step also
			// carry them.
			this.AddCorsHeaders();

			if (Sioux.IsDebug)
			{
				Sioux.Debug($"PrintAPI['drivers'] called from {this.Request.RemoteAddress}");
			}

            // On failure `error` is already a complete response, so it is returned as is; on
            // success CorrelationId has also been set as a side effect.
            if (!this.TryParseRequest<DriversRequest>("drivers", out var request, out var error, out string cid, out string protocolVersion)) return error;

			var driverPackageDescriptors = this.Watchdoc.DriverStore.GetDriverPackageDescriptors(request.OS);

			const string name = "drivers";
			// CustomerId takes the same value as Id, the server id.
			var result = new DriversResponse()
			{
				Server = new ServerDescriptor
				{
					Id = this.Watchdoc.ServerId,
					Name = this.Watchdoc.Server.Name,
					CustomerId = this.Watchdoc.ServerId,
					Services = new Dictionary<string, string[]>
					{
						{ "hello", new[] { this.ActionUrl(nameof(this.Hello)) } }
					},
					Endpoints = this.Server.EndPoints.Select(ep => new ServerEndpointDescriptor
					{
						Uri = KTL.FormatUri(ep.Secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, this.Watchdoc.ServerDns, ep.PublicPort),
						Name = ep.Secure ? "SecureEndpoint" : "UnsecureEndpoint"
					}).ToList(),
					ProductVersion = this.Watchdoc.ServerVersion
				},
				DriverPackages = driverPackageDescriptors
			};

			// protocolVersion selects the envelope: "1.0" gives the inline-signed form, and any
			// other value gives the header-signed 1.1 form.
			return Success(name, result, protocolVersion);
		}

		#region Private Properties...

		/// <summary>
		/// Set by OnBeforeAction; it can be null when token validation succeeds without producing a
		/// ticket.
		/// </summary>
		private AuthTicket? Ticket { get; set; }
		/// <summary>
		/// Null when there is no ticket, when the ticket carries no user id, or when the login
		/// mapping fails.
		/// </summary>
		private Token CurrentUser { get; set; }

		#endregion

		#region Constructeur...

		/// <summary>Constructeur</summary>
		public PrintApiController10(WatchdocContext watchdoc, IClock clock = null)
			: base(watchdoc, clock)
		{
			Contract.NotNull(watchdoc, nameof(watchdoc));
		}

		#endregion

		protected override CrystalJsonSettings JsonSettings => CrystalJsonSettings.JsonIndented;

		/// <summary>
		/// Runs before an action and rejects it with Unauthorized when the access token does not
		/// validate at the clock's current instant.
		/// </summary>
		protected override DspResult OnBeforeAction(object[] args)
		{
			if (!TryValidateAccessToken(Clock.GetCurrentInstant(), out var ticket))
			{
				return Unauthorized();
			}

			this.Ticket = ticket;

			Token user = null;
			if (ticket != null && ticket.UserId != null)
			{
				user = Token.Create();
				// The ticket's user id is split into a login and an authority, which Login then
				// uses to look up the local account.
				Token.ParseAccount(ticket.UserId, out string login, out string authority);
				if (!this.Watchdoc.Authentication.Login(user, LoginOptions.None, authority, login))
				{
					//Ignore the fact that we failed to map the ticket user id to our user base.
					user = null;
				}
			}

			// Assigned on every path, so CurrentUser ends up null whenever no mapping succeeded.
			CurrentUser = user;

			// The base result is returned, so the base class's own pre-action handling still
			// applies after the ticket is stored.
			return base.OnBeforeAction(args);
		}

		/// <summary>
		/// Answers the CORS preflight with the same four headers as AddCorsHeaders and an empty
		/// success; a Max-Age of 86400 seconds lets a browser cache the preflight for one day.
		/// </summary>
		protected internal override DspResult OnOptionsRequest()
		{
			// to allow cross origin requests
			var actionName = this.Action.Name;

			this.Response.Headers.Add("Access-Control-Allow-Origin", "*");
			this.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
			this.Response.Headers.Add("Access-Control-Allow-Methods", "GET,HEAD,OPTIONS,POST,PUT");
			this.Response.Headers.Add("Access-Control-Max-Age", 86400);

			return Success();
		}

		/// <summary>
		/// Holds the same header set as OnOptionsRequest; each action calls it first.
		/// </summary>
		private void AddCorsHeaders()
		{
			this.Response.Headers.Add("Access-Control-Allow-Origin", "*");
			this.Response.Headers.Add("Access-Control-Allow-Credentials", "true");
			this.Response.Headers.Add("Access-Control-Allow-Methods", "GET,HEAD,OPTIONS,POST,PUT");
			this.Response.Headers.Add("Access-Control-Max-Age", 86400);
		}

		/// <summary>
		/// Ticket may still be null here, so Device and User can start empty;
		/// FinalizePerformanceTracker fills them in later.
		/// </summary>
		protected override PerformanceTrackerBase InitializePerformanceTracker()
		{
			var tracker = new PrintApiPerformanceTracker();
			tracker.Device = this.Ticket?.DeviceId;
			tracker.User = this.Ticket?.UserId;

			string agent = this.Request.UserAgent;
			// For an agent such as "Foo/2.3 (PAPI Windows [10.0])", the groups give
			// PrintAPIVersion "2.3", DeviceType "Windows" and DeviceVersion "10.0". DeviceType
			// backtracks off the trailing space, because the pattern needs a space before the
			// bracket.
			string pattern = @".*\/(?<PrintAPIVersion>[^\(]*)\ \(PAPI (?<DeviceType>[^\[]*)\ \[(?<DeviceVersion>[^\]]*)\].*";

			var match = Regex.Match(agent, pattern);

			// A Count of 4 means the whole match plus the three named groups; when the agent does
			// not match, the three fields are left unset.
			if (match != null && match.Success && match.Groups is { Count: 4 })
			{
				tracker.PrintApiVersion = match.Groups["PrintAPIVersion"].Value;
				tracker.DeviceType = match.Groups["DeviceType"].Value;
				tracker.DeviceVersion = match.Groups["DeviceVersion"].Value;
			}

			return tracker;
		}

		protected override void FinalizePerformanceTracker(PerformanceTrackerBase tracker)
		{
			// Only a tracker whose Device is still empty is refilled, using Ticket as it stands
			// after OnBeforeAction.
			if (tracker is PrintApiPerformanceTracker printApiTracker && string.IsNullOrEmpty(printApiTracker.Device))
            {
                //In the case that the action is missing completly the bearer token (for example, verboseInfo action)
                //We often want to capture the device id and user id to know more about the driver and terminal/user having trouble
                //To do that, we need to check if the request contains a bearer token and try to validate it. If the token is succesfully validatd
                //We can use the device id/user id itself instead of the empty string that would be set as currently default.
                printApiTracker.Device = this.Ticket?.DeviceId;
                printApiTracker.User = this.Ticket?.UserId;
            }

			base.FinalizePerformanceTracker(tracker);
		}

		/// <summary>Returns a JSON result whose body is signed in an Authorization header</summary>
		protected DspResult SignedJson(object data, CrystalJsonSettings settings = null, ICrystalJsonTypeResolver customResolver = null, string contentType = null, HttpStatusCode? statusCode = null, string statusDescription = null)
		{
			// The response's current content type, status code and description serve as defaults
			// for any argument left null.
			var r = this.Response;

			var headers = new List<HttpHeader>();

            // The Version property is read by reflection. A SuccessResult whose Version property
            // is "1.1" adds X-PRINTAPI-AUTH-VERSION: 1.1, while a data type without a string
            // Version property adds no header.
            string version = data.GetType().GetProperty("Version")?.GetValue(data) as string;
			if (!string.IsNullOrEmpty(version))
            {
				headers.Add(new HttpHeader("X-PRINTAPI-AUTH-VERSION", version));
            }

			// The callback receives the serialized body and returns the Authorization header
			// holding the MessageSigner signature under HASH_ALGO and KEY_ID. When an explicit
			// status code is given, the old status description is dropped rather than reused.
			return new DspSignedJsonResult(
				data,
				(body) => new HttpHeader("Authorization", this.Watchdoc.Server.MessageSigner.GetSignature(body, HASH_ALGO, KEY_ID)),
				headers,
				settings ?? this.JsonSettings,
				customResolver,
				contentType ?? r.ContentType,
				statusCode ?? r.StatusCode,
				statusDescription ?? (statusCode != null ? null : r.StatusDescription)
			);
		}

		protected override DspResult OnUnhandledError(Exception error, bool actionHasExecuted, out bool handled)
		{
			// Logs the failure with the action name and caller address before building the error
			// body.
			Sioux.Error($"Failed to execute action {this.Action.FullName} from {this.HttpContext.Request.RemoteAddress}", error);

			var data = new JsonObject
			{
				["error"] = new JsonObject
				{
					["type"] = error.GetType().Name,
					["message"] = error.Message
				},
			};

			handled = false;
			// The 500 error always uses the 1.0 layout, whatever version the request asked for,
			// and it carries the exception type and message in its details.
			return MakeError("1.0", code: "server_error", reason: "Server failed to execute the request", details: data, statusCode: HttpStatusCode.InternalServerError);
		}

        #region Request Validation

		/// <summary>
		/// Echoed as "cid" by every success and error envelope. It stays null until TryParseRequest
		/// has accepted a cid.
		/// </summary>
		private string CorrelationId { get; set; }

		/// <summary>
		/// Expects a body shaped like {"version":"1.1","cid":"abc","drivers":{...}}. It returns
		/// false with a ready error for a bad JSON body, a missing or unsupported version, an
		/// undeserializable or absent payload, or a missing body. A cid over 128 characters is
		/// thrown as DspRequestAbortException instead of being returned.
		/// </summary>
		private bool TryParseRequest<TRequest>(string serviceName, [MaybeNullWhen(false)] out TRequest request, [NotNullWhen(false)] out DspResult error, out string cid, out string protocolVersion) where TRequest : class
		{
			request = default;
			cid = null;
			protocolVersion = null;

			JsonValue data;
			try
			{
				data = this.Request.GetBodyAsJson();
			}
			catch (Exception e)
			{
				// Exceptions judged likely to be bugs are logged as errors with the stack, and
				// ordinary parse failures only as warnings with their type and message.
				if (e.IsLikelyBug())
				{
					if (Sioux.IsError) Sioux.Error($"Failed to parse JSON request body from {this.Request.RemoteAddress} to {this.Request.Uri}", e);
				}
				else if (Sioux.IsWarning)
				{
					Sioux.Warning($"Failed to parse JSON request body from {this.Request.RemoteAddress} to {this.Request.Uri}: [{e.GetType().Name}] {e.Message}");
				}
				var errorData = new JsonObject
				{
					["error"] = e.Message
				};
				// No version is known yet, so this error uses the 1.0 layout.
				error = MakeError("1.0", code: "invalid_request", reason: "Failed to parse JSON request", details: errorData, statusCode: HttpStatusCode.BadRequest);
				return false;
			}

            // A body that is null, missing, or not a JSON object, such as an array, falls through
            // to MissingBody.
            if (!data.IsNullOrMissing() && data is JsonObject obj)
			{
				protocolVersion = obj.Get<string>("version");
				if (string.IsNullOrEmpty(protocolVersion))
				{
					// The X-PRINTAPI-PROTOCOL-VERSION header is used only when the body has no
					// non-empty "version".
					protocolVersion = this.Request.Headers["X-PRINTAPI-PROTOCOL-VERSION"];
				}
				// An empty version and an unlisted version both go to UnsupportedProtocolVersion,
				// which reports them differently.
				if (string.IsNullOrEmpty(protocolVersion) || !SupportedProtocolVersions.Contains(protocolVersion))
				{
					error = this.UnsupportedProtocolVersion(protocolVersion, obj);
					return false;
				}

				cid = obj.Get<string>("cid");
				// An empty cid becomes null, so a request with "cid":"" gets a null cid back.
				if (string.IsNullOrEmpty(cid)) cid = null;
				// CorrelationId is assigned only after this check, so the error for a
				// 129-character cid does not echo the rejected value; it is formatted for the
				// request's own version.
				if (cid?.Length > 128)
				{
					throw new DspRequestAbortException(MakeError(protocolVersion, code: "invalid_request", reason: "Correlation ID cannot exceed 128 characters", details: JsonObject.Create("paramName", "cid", "reason", "invalid"), statusCode: HttpStatusCode.BadRequest));
				}
				this.CorrelationId = cid;

				try
				{
					// The payload is read from the property named after the service, such as
					// "drivers" for Drivers.
					request = obj.Get<TRequest>(serviceName);
				}
				catch (Exception e)
				{
					if (e.IsLikelyBug())
					{
						if (Sioux.IsError) Sioux.Error($"Failed to deserialize '{serviceName}' request from {this.Request.RemoteAddress} to {this.Request.Uri}", e);
					}
					else if (Sioux.IsWarning)
					{
						Sioux.Warning($"Failed to deserialize '{serviceName}' request from {this.Request.RemoteAddress} to {this.Request.Uri}: [{e.GetType().Name}] {e.Message}");
					}
					var errorData = new JsonObject
					{
						["error"] = e.Message
					};
					// Deserialization failures are reported in the 1.0 layout even when the
					// request named 1.1.
					error = MakeError("1.0", code: "invalid_request", reason: "Failed to parse JSON request", details: errorData, statusCode: HttpStatusCode.BadRequest);
					return false;
				}

				// A body without the service property yields a missing-parameter error named after
				// the service.
				if (request == null)
				{
					error = this.MissingParameter(serviceName);
					return false;
				}

				error = null;
				return true;
			}

			error = this.MissingBody();
			return false;
		}
        #endregion

        #region Error handling
		/// <summary>
		/// Chooses the error layout from the version: "1.0" gives the inline-signed form, and
		/// "1.1", null or any other value gives the header-signed form.
		/// </summary>
		private DspResult MakeError(string protocolVersion, string code, string reason, JsonObject details = null, HttpStatusCode? statusCode = null)
        {
			switch(protocolVersion)
            {
				case "1.1":
					return MakeError11(code, reason, details, statusCode);
				case "1.0":
					return MakeError10(code, reason, details, statusCode);
				default:
					return MakeError11(code, reason, details, statusCode);
            }
        }

		private DspResult MakeError10(string code, string reason, JsonObject details = null, HttpStatusCode? statusCode = null)
		{
			// After the caller's details, serverId and serverVersion are written; a caller key
			// with either name is overwritten.
			var errorDetails = (details?.Count > 0) ? new JsonObject(details) : new JsonObject();
			errorDetails["serverId"] = this.Watchdoc.ServerId;
			errorDetails["serverVersion"] = this.Watchdoc.Server?.Version;

			var error = new JsonObject
			{
				["code"] = code,
				["reason"] = reason,
				["details"] = errorDetails
			};

			// The 1.0 layout signs only the error object and places the signature in the body as
			// "challenge" beside hashAlgo and keyId. When Server is null, challenge is null.
			string challenge = this.Watchdoc.Server?.MessageSigner.GetSignature(error, HASH_ALGO, KEY_ID);

			return Json(new JsonObject
			{
				["version"] = "1.0",
				["error"] = error,
				["cid"] = this.CorrelationId,
				["hashAlgo"] = HASH_ALGO,
				["keyId"] = KEY_ID,
				["challenge"] = challenge
			}, settings: JsonSettings, statusCode: statusCode, statusDescription: null);
		}

		/// <summary>
		/// The same error object as in 1.0, but with no signing fields in the body; SignedJson
		/// signs the whole body into the Authorization header instead.
		/// </summary>
		private DspResult MakeError11(string code, string reason, JsonObject details = null, HttpStatusCode? statusCode = null)
		{
			var errorDetails = (details?.Count > 0) ? new JsonObject(details) : new JsonObject();
			errorDetails["serverId"] = this.Watchdoc.ServerId;
			errorDetails["serverVersion"] = this.Watchdoc.Server?.Version;

			var error = new JsonObject
			{
				["code"] = code,
				["reason"] = reason,
				["details"] = errorDetails
			};

			return this.SignedJson(new JsonObject
			{
				["version"] = "1.1",
				["error"] = error,
				["cid"] = this.CorrelationId
			}, JsonSettings, statusCode: statusCode);
		}

		/// <summary>
		/// Both branches use the 1.0 layout. A blank or whitespace-only version reads as a missing
		/// 'version' parameter, and any other value lists "1.0" and "1.1" and echoes what was
		/// received.
		/// </summary>
		private DspResult UnsupportedProtocolVersion(string protocolVersion, JsonObject request)
		{
			if (string.IsNullOrWhiteSpace(protocolVersion))
			{
				return MakeError("1.0", code: "invalid_request", reason: $"The required parameter 'version' is missing.", details: JsonObject.Create("paramName", "version", "reason", "required"), statusCode: HttpStatusCode.BadRequest);
			}
			else
			{
				return MakeError("1.0", code: "unsupported_protocol_version", reason: $"The specified protocol version is not supported by this server.", details: JsonObject.Create("supported", JsonArray.Create("1.0", "1.1"), "received", protocolVersion), statusCode: HttpStatusCode.BadRequest);
			}
		}

		protected DspResult MissingParameter(string version, string paramName)
		{
			// The version argument selects the error layout through MakeError.
			return MakeError(version, code: "invalid_request", reason: $"The required parameter '{paramName}' is missing.", details: JsonObject.Create("paramName", paramName, "reason", "required"), statusCode: HttpStatusCode.BadRequest);
		}

		protected DspResult InvalidParameter(string version, string paramName, string description)
		{
			// The description is passed back to the client under "details" in the error details.
			return MakeError(version, code: "invalid_request", reason: $"The parameter '{paramName}' is invalid.", details: JsonObject.Create("paramName", paramName, "reason", "invalid", "details", description), statusCode: HttpStatusCode.BadRequest);
		}
        #endregion

        #region Success handling
		
		/// <summary>
		/// Follows the same routing as MakeError: "1.0" gives the inline-signed form, and every
		/// other version gives the header-signed form.
		/// </summary>
		private DspResult Success<TResult>(string name, TResult result, string version)
        {
			switch (version)
			{
				case "1.1":
					return Success11(name, result);
				case "1.0":
					return Success10(name, result);
				default:
					return Success11(name, result);
			}
		}

		private DspResult Success10<TResult>(string name, TResult result)
        {
			// SignRequest10 is handed to SuccessResult as its writer callback, so the 1.0 signing
			// fields land in the body.
			return this.Json(new SuccessResult<TResult>(this.SignRequest10<TResult>)
			{
				Version = "1.0",
				FieldName = name,
				FieldValue = result,
				CorrelationId = this.CorrelationId
			});
        }

		private DspResult Success11<TResult>(string name, TResult result)
		{
			// No writer callback is given; SignedJson signs the body into the Authorization header
			// and, through the Version property, adds X-PRINTAPI-AUTH-VERSION.
			return this.SignedJson(new SuccessResult<TResult>(null)
			{
				Version = "1.1",
				FieldName = name,
				FieldValue = result,
				CorrelationId = this.CorrelationId
			});
		}
        #endregion

        /// <summary>Computes the signature of a payload and writes the signing fields (hashAlgo, keyId, challenge)</summary>
        private void SignRequest10<T>(CrystalJsonWriter writer, T payload)
		{
			// The signature covers the payload passed in and is written as "challenge", next to
			// the algorithm and key id it was made with.
			var sig = this.Watchdoc.Server.MessageSigner.GetSignature(payload, HASH_ALGO, KEY_ID);

			writer.WriteField("hashAlgo", HASH_ALGO);
			writer.WriteField("keyId", KEY_ID);
			writer.WriteField("challenge", sig);
		}

		/// <summary>
		/// Lowercases the client type and version, then requires each to be non-empty and at most
		/// 32 characters. Checks run in order: client, type missing, type too long, version
		/// missing, version too long. With prefix "drivers", a missing type is reported as
		/// "drivers.client.type".
		/// </summary>
		private bool ValidateClientInfos(ClientInfo client, string prefix, [MaybeNullWhen(false)] out string actorType, [MaybeNullWhen(false)] out string actorVersion, [NotNullWhen(false)] out DspResult error)
		{
			actorType = null;
			actorVersion = null;
			error = null;

			if (client == null)
			{
				error = this.MissingParameter($"{prefix}.client");
				return false;
			}

			// Lowercasing happens before the checks, so "Win_Client" is accepted and returned as
			// "win_client".
			actorType = client.Type?.ToLowerInvariant();
			actorVersion = client.ClientVersion?.ToLowerInvariant();

			if (string.IsNullOrEmpty(actorType))
			{
				error = this.MissingParameter($"{prefix}.client.type");
				return false;
			}
			if (actorType.Length > 32)
			{
				error = this.InvalidParameter($"{prefix}.client.type", "Parameter length must be less or equal to 32 characters");
				return false;
			}
			if (string.IsNullOrEmpty(actorVersion))
			{
				error = this.MissingParameter($"{prefix}.client.clientVersion");
				return false;
			}
			if (actorVersion.Length > 32)
			{
				error = this.InvalidParameter($"{prefix}.client.clientVersion", "Parameter length must be less or equal to 32 characters");
				return false;
			}

			return true;
		}

		#region Wizzards...

		/// <summary>
		/// A non-OK status or a non-JSON content type is only logged, and parsing is still
		/// attempted. Null is returned only when parsing throws.
		/// </summary>
		private JsonObject HandleTokenValidationResponseResult(DspQuery q, string account)
		{
			if (q.Response.StatusCode != HttpStatusCode.OK)
			{
				if (Sioux.IsError) Sioux.Error($"Failed to validate access token for '{account}' with Azure OAuth endpoint: {(int)q.Response.StatusCode} {q.Response.ReasonPhrase}");
			}
			if (!q.Response.IsJsonBody)
			{
				if (Sioux.IsError) Sioux.Error($"Failed to validate access token for '{account}' with Azure OAuth endpoint: server returned '{q.Response.ContentType}' instead of expected JSON payload.");
			}

			try
			{
				return q.ResultAsJsonObject(true);
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error($"Failed to validate access token for '{account}' with Azure OAuth endpoint: could not parse the returned JSON payload. [{e.GetType().Name}] {e.Message}");
			}

			return null;
		}

		/// <summary>
		/// Builds an absolute https URL for actionUrl from the DNS name, or the public IP when the
		/// DNS name is empty. The port comes from the endpoint found for DspEndPointRoles.All, or
		/// 5753 when none is found.
		/// </summary>
		private string GetCurrentServerEndpoint(string actionUrl) 
		{
			string publicServerAddress = this.Watchdoc.ServerDns;
			if (string.IsNullOrEmpty(publicServerAddress))
			{
				publicServerAddress = this.Watchdoc.ServerPublicIp;
			}

			int serverPort = this.Watchdoc.HttpServer.FindEndPoint(DspEndPointRoles.All)?.PublicPort ?? 5753;
			return KTL.FormatUri(Uri.UriSchemeHttps, publicServerAddress, serverPort, actionUrl);
		}

		/// <summary>
		/// Looks up the tracker stored under "PerformanceTracker" in HttpContext.Items and returns
		/// false when it is absent or of another type.
		/// </summary>
		private bool TryGetPrintApiPerformanceTracker([NotNullWhen(true)] out PrintApiPerformanceTracker? tracker)
		{
			if (HttpContext.Items.TryGetValue("PerformanceTracker", out var maybeTracker))
			{
				if (maybeTracker is PrintApiPerformanceTracker printApiTracker)
				{
					tracker = printApiTracker;
					return true;
				}
			}

			tracker = default;
			return false;
		}
		#endregion

        /// <summary>
        /// Returns the platform configuration for a Windows client after checking the refresh token
        /// carried in the request.
        /// </summary>
        [HttpPost("~/print/1.0/clientConfiguration")]
        public DspResult ClientConfiguration()
        {
            this.AddCorsHeaders();

            if (Sioux.IsDebug)
            {
                Sioux.Debug($@"PrintAPI['clientConfiguration'] called from client at {this.Request.RemoteAddress}");
            }

            if (!this.TryParseRequest<ClientConfigurationRequest>("clientConfiguration", out var request, out var error, out string cid, out string protocolVersion)) return error;

            // The token comes from the parsed request, not from the access token already checked
            // in OnBeforeAction.
            string bearerToken = GetBearerToken(request.Token);

            if (string.IsNullOrEmpty(bearerToken))
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning($"Missing required Bearer Token from client at {this.Request.RemoteAddress}");
                }
                // The refusal is a plain Unauthorized, not an error envelope.
                return Unauthorized();
            }

            Instant now = this.Clock.GetCurrentInstant();

            // The refresh token is decoded at the clock's current instant. tokenException is set
            // only when decoding threw, which decides how detailed the warning is.
            if (!this.TryDecodeRefreshToken(bearerToken, now, out var ticket, out var tokenException))
            {
                if (tokenException != null)
                {
                    if (Sioux.IsWarning)
                    {
                        Sioux.Warning($"Failed to decode Bearer Token from client at {this.Request.RemoteAddress}: [{tokenException.GetType().Name}] {tokenException.Message}");
                    }
                }
                else if (Sioux.IsWarning)
                {
                    Sioux.Warning($"Failed to decode Bearer Token from client at {this.Request.RemoteAddress}");
                }
                return Unauthorized();
            }

            // A ticket whose DeviceId is empty or whitespace-only is refused.
            if (string.IsNullOrWhiteSpace(ticket.DeviceId))
            {
                if (Sioux.IsWarning)
                {
                    Sioux.Warning($"Decoded Refresh Token '{ticket.Serial}' from client at {this.Request.RemoteAddress} is missing required DeviceId");
                }
                return Unauthorized();
            }

            if (request.Client == null)
            {
                return this.MissingParameter($"clientConfiguration.client");
            }

            // user stays null, so the Windows configuration below is fetched without a user.
            Token user = null;
            ConfigurationPlatformInfo platformInfo = new ConfigurationPlatformInfo();

            // The match is exact and case-sensitive, so a type of "Win_Client" goes to the default
            // branch.
            switch (request.Client.Type)
            {
                case "win_client":

                    platformInfo.Type = "WIN32";
                    var winConfig = this.Watchdoc.ClientsConfigurationManager.GetWindowsClientConfiguration(user);

                    if(winConfig == null)
                    {
                        // A missing configuration answers 204 No Content with a message, not an
                        // error envelope.
                        return this.Failed(HttpStatusCode.NoContent, "Windows Client configuration not found");
                    }

                    platformInfo.Win32 = winConfig.ToWin32PlatformConfiguration();

                    break;

                default:
                    return this.InvalidParameter("clientConfiguration.client.type", "Specified client type is not supported. Currently supported types are 'win_client'");
            }

            // customImages holds one absolute URL to ClientResource, with the placeholder
            // "#IMAGE_ID#" standing where the image id goes in the route.
            platformInfo.Services = new System.Collections.Generic.Dictionary<string, string[]>
            {
                { "customImages", new[] { GetCurrentServerEndpoint(this.ActionUrl(nameof(this.ClientResource), new ClientResourcePathParameters("#IMAGE_ID#"))) } }
            };

            if (Sioux.IsVerbose)
            {
                Sioux.Verbose($"Performing configuration for Refresh Token '{ticket.Serial}' from device {ticket.DeviceId} at {this.Request.RemoteAddress}");
            }

            var result = new ClientConfigurationResponse
            {
                PlatformInfo = platformInfo
            };

            // The response uses the version layout chosen during parsing.
            return this.Success("clientConfiguration", result, protocolVersion);
        }

        /// <summary>Route values of <see cref="ClientResource"/></summary>
        public sealed record ClientResourcePathParameters(string Id);

        /// <summary>Returns a custom image of the Windows client (the "customImages" service of its configuration), read from the client's custom images folder</summary>
        [HttpPost("~/print/1.0/clientResource/{id}")]
        public DspResult ClientResource(string id)
        {
            // Returns one file of the configured custom images folder as base64 after checking the
            // request's refresh token.
            this.AddCorsHeaders();

            if (!this.TryParseRequest<ClientResourceRequest>("clientResource", out var request, out var error, out _, out string protocolVersion)) return error;

            string bearerToken = GetBearerToken(request.Token);
            // The decoded ticket is discarded; only a successful decode at the current instant is
            // required.
            if (string.IsNullOrEmpty(bearerToken) || !this.TryDecodeRefreshToken(bearerToken, this.Clock.GetCurrentInstant(), out _, out _))
            {
                return Unauthorized();
            }

            // A null Client fails here too, because null differs from "win_client".
            if (request.Client?.Type != "win_client")
            {
                return this.InvalidParameter("clientResource.client.type", "Specified client type is not supported. Currently supported types are 'win_client'");
            }

            // the id names a file of the folder, never a path
            string folder = this.Watchdoc.ClientsConfigurationManager.GetWindowsClientConfiguration(null)?.UiCustomImagesPath;
            // An id that is not its own file name, such as "sub/x" or "..\x", is refused, as are
            // an empty folder setting and a file that does not exist. All three answer 404.
            if (string.IsNullOrEmpty(folder) || id != Path.GetFileName(id) || !File.Exists(Path.Combine(folder, id)))
            {
                return this.Failed(HttpStatusCode.NotFound, "Resource not found");
            }

            // The whole file is read and sent as base64 under ResourceAsBase64 in the request's
            // version layout.
            return this.Success("clientResource", new ClientResourceResponse
            {
                ResourceAsBase64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, id)))
            }, protocolVersion);
        }
	}
}
