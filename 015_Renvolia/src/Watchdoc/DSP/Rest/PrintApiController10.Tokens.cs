/*
 * Implements part of the print API's version 1.0 REST endpoints and the token helpers they share.
 * Map validates a print-job request and asks the client's HAL spool lane to inspect the target
 * device. It then returns quota tokens, redirection URLs, an access token and the printer's
 * capabilities. Discover reports which APIs, endpoint URLs and login modes this server offers, and
 * ClientAuthorize issues a device refresh token plus the URLs of the device services. Access
 * tickets last 90 minutes and refresh tickets 90 days, and each kind is encoded and decoded by the
 * server's auth-ticket manager under its own label, "PrintAPI:Access" or "PrintAPI:Refresh".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;

using Renvolia;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Tools;

using Renvolia.Authentication;
using Renvolia.Crypto.AuthTickets;
using Renvolia.Diagnostics;
using Renvolia.Spooling;
using Renvolia.Web;
using Renvolia.Web.Mvc;
using Renvolia.Web.Hosting;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Renvolia.Watchdoc.HAL.Messages;

using Renvolia.Threading.Tasks;
using NodaTime;
using NodaTime.Text;
using System.Security;
using Renvolia.Diagnostics.Contracts;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.DSP.Rest
{

	public partial class PrintApiController10 : SpoolMonitor.API.MvcPerformance.MvcPerformanceController
	{

		/// <summary>HAL server that the print clients' spool lanes connect to</summary>
		private Renvolia.Spooler.HalServer HalServer => Renvolia.Spooler.HalServer.Instance;

		#region Public Methods...

		/// <summary>
		/// Turns a requested list of field names into DeviceFields flags. Null or a single "*"
		/// yields defaultValue and an empty array yields None. Otherwise each known name, matched
		/// case-sensitively, adds its flag, and unknown names are ignored. The final AND with
		/// defaultValue means no flag the default excludes can be returned: for example
		/// ["status","ranking"] with a default lacking Ranking gives only Status.
		/// </summary>
		private static DeviceFields DecodeDeviceFields(string[] values, DeviceFields defaultValue)
		{
			if (values == null || (values.Length == 1 && values[0] == "*"))
			{ // means all
				return defaultValue;
			}

			if (values.Length == 0)
			{ // the client did not request any field
				return DeviceFields.None;
			}

			var requested = DeviceFields.None;

			if (values.Contains("metadata", StringComparer.Ordinal))
			{ // must include all the metadata fields
				requested |= DeviceFields.Metadata;
			}
			if (values.Contains("servers", StringComparer.Ordinal))
			{ // must include 'servers' section
				requested |= DeviceFields.Servers;
			}
			if (values.Contains("capabilities", StringComparer.Ordinal))
			{ // must include 'capabilities' section
				requested |= DeviceFields.Capabilities;
			}
			if (values.Contains("platform", StringComparer.Ordinal))
			{ // must include all platform%related information
				requested |= DeviceFields.Platform;
			}
			if (values.Contains("ranking", StringComparer.Ordinal))
			{ // must include 'ranking' section
				requested |= DeviceFields.Ranking;
			}
			if (values.Contains("redirections", StringComparer.Ordinal))
			{  // must include redirections section
				requested |= DeviceFields.Redirections;
			}
			if (values.Contains("status", StringComparer.Ordinal))
			{  // must include 'status%related information
				requested |= DeviceFields.Status;
			}

			return requested & defaultValue;
		}

		/// <summary>
		/// A non-blank explicit culture wins and is returned without checking it against
		/// SupportedLanguageTags. Otherwise the Accept-Language value is matched against the
		/// supported tags, and the server's default culture code is the last resort when nothing
		/// matches.
		/// </summary>
		private string FindBestCulture(string acceptLanguage, string explicitCulture)
		{
			if (!String.IsNullOrWhiteSpace(explicitCulture))
			{
				return explicitCulture;
			}

			// find best match from supported language
			// => use server default if none was found...
			return HttpLanguageTag.FindBestMatch(acceptLanguage, SupportedLanguageTags).Value ?? Watchdoc.DefaultCultureCode;
		}

		/// <summary>
		/// Answers a client's 'map' request for one print job. Validation failures return
		/// MissingParameter or UnsupportedProtocolVersion results, while an unknown lane or a
		/// failed device inspection throw InvalidOperationException instead of returning an error
		/// result.
		/// </summary>
		[HttpPost("~/print/1.0/map")]
		public async Task<DspResult> Map()
		{
			if (Sioux.IsDebug) Sioux.Debug($"API call 'map' from client {base.Request.RemoteAddress}");

			// A single instant is read up front, so the print-job token, the quota token timestamp
			// and the access ticket's creation time all agree.
			var now = Clock.GetCurrentInstant();

			// process the result	
			var payload = base.Request.GetBodyAsJson();
			// The body's 'version' is preferred; the X-PRINTAPI-PROTOCOL-VERSION header is
			// consulted only when the body has none, and the body itself may be null here.
			var version = payload?.Get<string>("version");
			if (string.IsNullOrEmpty(version))
			{
				version = HttpContext.Request.Headers["X-PRINTAPI-PROTOCOL-VERSION"];
			}
			if (string.IsNullOrEmpty(version))
			{
				return MissingParameter("version");
			}
			if (!SupportedProtocolVersions.Contains(version))
			{
				return UnsupportedProtocolVersion(version, payload as JsonObject);
			}

			// The job description lives under the 'map' key of the body, next to 'version' and the
			// optional 'terminal'.
			var request = payload.Get<MapRequest>("map");
			if (request == null)
			{
				return MissingParameter("map");
			}

			// An optional 'terminal' value becomes the HTTP context's correlation id, with kind
			// "terminal".
			if (payload.TryGet<string>("terminal", out var terminalCorrelationId))
			{
				this.HttpContext.SetCorrelationId(terminalCorrelationId);
				this.HttpContext.SetCorrelationKind("terminal");
			}

			// early validation of required fields to exit early (instead of relying on Model Binder)
			if (request.ClientId == null) return MissingParameter("map.clientId");
			// A sequence id of -1 counts as absent, but it is reported missing only when
			// LocalDocumentId is also null, so either one satisfies this check.
			if (request.SequenceId == -1 && request.LocalDocumentId == null) return MissingParameter("map.sequenceId");
			if (request.DeviceId == null) return MissingParameter("map.deviceId");
			// A print job id of 0 is treated as unset.
			if (request.PrintJobId == 0) return MissingParameter("map.printJobId");
			if (request.USR == null) return MissingParameter("map.USR");
			if (request.TOD == null) return MissingParameter("map.TOD");
			if (request.DOC == null) return MissingParameter("map.DOC");
			if (request.Asset == null) return MissingParameter("map.asset");
			if (request.Asset.Lane == null) return MissingParameter("map.asset.lane");
			if (request.Asset.Lane.Id == null) return MissingParameter("map.asset.lane.id");
			if (request.Asset.Lane.Path == null) return MissingParameter("map.asset.lane.path");
			if (request.Asset.Lane.DeviceId == null) return MissingParameter("map.asset.lane.deviceId");

			// override locale settings
			string culture = this.FindBestCulture(request.AcceptLanguage, request.Locale);

			// discover a default printer

			static async Task<Renvolia.Watchdoc.HAL.Messages.IHalMessageResult> Execute(Renvolia.Spooler.ISpoolLane Source, Renvolia.Watchdoc.HAL.Messages.IHalMessage msg) => await Source.Execute(msg);

			// ClientId names the HAL spool lane; a null lookup result throws rather than returning
			// an error result.
			var lane = this.HalServer.GetLaneById(request.ClientId) ?? throw new InvalidOperationException($"Unknown lane `{request.ClientId}`");
			// The lane inspects the requested device in the negotiated culture; only an
			// InspectSuccess reply carries the device and configuration used below.
			var spool = await Execute(lane, new InspectRequest
			{
				DeviceID = request.DeviceId,
				Culture = culture
			});

			if (!(spool is Renvolia.Watchdoc.HAL.Messages.InspectSuccess payload1))
			{
				throw new InvalidOperationException("Failed to inspect default printer");
			}

			// Device info supplies the printer name and feature support modes, and the
			// configuration supplies the color policy used in the response.
			var printerInfo = payload1.Device.GetInfo(null)!;
			var printerConfig = payload1.Configuration;

			// required by business to have this field filled with all 0s ATM
			var jobHash = new string('0', 32);

			// from the script, they don't seem to check robustness of 'jobRequestId'
			var printJobToken = $"filename::[{request.DOC.OriginalFileName}]::job_id::[{request.PrintJobId}]::upload_id::[0]::job_request_id::[{request.Asset.JobRequestId}]::device_id::[{request.DeviceId}]::job_hash::[{jobHash}]::timestamp::[{now.ToUnixTimeSeconds()}]";

			var rootDomain = NetworkConstants.GetCurrentRootDomain(HttpContext);
			// ext may be null when the content type has no known extension; the document name is
			// then used unchanged.
			var ext = MimeType.GuessExtensionFromContentType(request.DOC.ContentType);
			var printQuotaCode = "0";

			#region Encode Print-Quota Token and generate redirection urls...

			// redirectionId:::serverGuid:::ownerCode:::docListId:::jobId:::[DOC list of: file name::[...]::filetype::[...]::timestamp::[...]]:::userId:::usrvalue:::pw:::tod:::printQuota:::timestamp
			var docList = request.DOC.LocalName;
			// Appends the guessed extension only when the local name does not already end with it,
			// compared ordinally: "report" with ".pdf" becomes "report.pdf", while "report.pdf"
			// stays as it is.
			if (ext != null && !docList.EndsWith(ext, StringComparison.Ordinal))
			{
				docList = docList + ext;
			}

			// Same seconds value as the print-job token's timestamp, since both come from 'now'.
			var stampedAt = now.ToUnixTimeSeconds();

			// Fields are joined with ":::" in this fixed order, and string.Join writes a null
			// serial number as an empty field. This prefix is kept separate so the primary and
			// fallback tokens can share it and differ only in what comes before the timestamp.
			var quotaToken40 = string.Join(":::",
				"redir00",
				Slice.FromString(Watchdoc.ServerId).ToHexaString(),
				Watchdoc.License?.SerialNumber,
				docList,
				request.PrintJobId,
				"[ dummy js to bypass printQuotaV4 js ]",
				request.USR,
				"",
				request.TOD,
				printQuotaCode
			);

			// The primary token is the shared prefix, then ":::", then the Unix timestamp in
			// seconds.
			var quotaToken = string.Join(":::",
				quotaToken40,
				$"{stampedAt}"
			);

			if (Sioux.IsVerbose) Sioux.Verbose($"Created Quota Token => {quotaToken}");
			// The token is URL-escaped before it replaces each "{token}" placeholder in the lane
			// path, so its colons, brackets and spaces reach the URL encoded.
			var quotaPrimaryUrl = request.Asset.Lane.Path.Replace("{token}", Uri.EscapeDataString(quotaToken));

			string quotaFallbackUrl = null;
			// A fallback URL is built only when the lane path contains the client-hostname
			// parameter; otherwise CustomFallbackUrl stays null in the response.
			if (request.Asset.Lane.Path.IndexOf(NetworkConstants.CLIENT_HOSTNAME_PARAMETER, StringComparison.Ordinal) >= 0)
			{
				if (Sioux.IsVerbose) Sioux.Verbose("Lane path contains client-hostname parameter, we must check if they requested the fallback...");
				// The fallback token inserts "<Spoolmon port>.<client-hostname parameter>" between
				// the shared prefix and the timestamp, giving it one field more than the primary
				// token.
				var clientQuotaToken = string.Join(":::",
					quotaToken40,
					$"{(int)NetworkConstants.WatchdocRestApiPorts.Spoolmon}.{NetworkConstants.CLIENT_HOSTNAME_PARAMETER}",
					$"{stampedAt}"
				);
				if (Sioux.IsVerbose) Sioux.Verbose($"Created Client Quota Token for fallback => {clientQuotaToken}");

				quotaFallbackUrl = request.Asset.Lane.Path.Replace("{token}", Uri.EscapeDataString(clientQuotaToken));
			}
			else
			{
				if (Sioux.IsVerbose) Sioux.Verbose("Lane path does not contain any client-hostname, no need to encode a specific fallback");
			}
			#endregion

			var hintCopies = printerConfig.GetPrintCopiesCountHint(request.Quotas);
			if (Sioux.IsVerbose) Sioux.Verbose($"Copies count is going to be {hintCopies}");

			// The response has three groups. The quota group holds the root domain, token and
			// URLs. Main options carry the escaped file name, content URL and a fresh 90-minute
			// access token for USR on TOD. The local group holds printer capabilities. Color is
			// accepted only when the configuration allows color copying and the device supports
			// color; every other capability depends on the device feature mode alone.
			var response = new MapResponse
			{
				Deferred = request.Asset.Deferred,

				// Print Quotas
				RootDomain = rootDomain.Value,
				CustomParameters = $"hlpProto={quotaToken}",
				CustomPrimaryUrl = quotaPrimaryUrl,
				CustomFallbackUrl = quotaFallbackUrl,
				MainOptions = [
					$"x_file={Uri.EscapeDataString(request.DOC.OriginalFileName)}",
					$"y_file={Uri.EscapeDataString(request.DOC.ContentUrl)}",
					$"authKey={Uri.EscapeDataString(this.EncodeAccessToken(this.CreateAccessTicket(now, request.USR, request.TOD)))}",
				],

				// Local
				DisplayOptions = new List<string> {
					"status=on"
				},

				// Local
				PrinterName = printerInfo.Name,
				PrinterAcceptColor = printerConfig.ColorCopyingMode > 0 && printerInfo.Features.ColorSupportMode > 0,
				PrinterAcceptDuplex = printerInfo.Features.DuplexSupportMode > 0,
				JobAcceptStaple = printerInfo.Features.StapleSupportMode > 0,
				JobAcceptPunch = printerInfo.Features.PunchSupportMode > 0,
				JobAcceptFolding = printerInfo.Features.FoldingSupportMode > 0,

				ForceRelease = Watchdoc.ForceRelease,
			};

			if (Sioux.IsVerbose) Sioux.Verbose($"Returning 'Redirection' response for Job #${request.PrintJobId}");
			// The response is wrapped under the 'map' key with the negotiated protocol version.
			return Success("map", response, version);
		}

		#endregion

		/// <summary>
		/// Returns the explicit token when it has non-whitespace text, else the text after "Bearer
		/// " in the Authorization header, else null. The 7-character prefix is matched
		/// case-sensitively with exactly one space, so "bearer x" or "Basic x" yield null.
		/// </summary>
		[CanBeNull, MustUseReturnValue]
		private string GetBearerToken([CanBeNull] string token)
		{
			// if there is a non-empty token string in the data, we should use this one
			if (!string.IsNullOrWhiteSpace(token))
			{
				return token;
			}

			// see if there is an Authorization header
			var authorization = base.Request.Headers["Authorization"];
			if (!String.IsNullOrWhiteSpace(authorization))
			{
				// if the header exist, we only accept "Bearer <value>"
				if (authorization.StartsWith("Bearer ", StringComparison.Ordinal))
				{ // accept only "Bearer <value>"
					return authorization[7..];
				}
			}

			return null;
		}

		/// <summary>
		/// Refresh tokens are written under the "PrintAPI:Refresh" label, the same label
		/// DecodeRefreshToken and TryDecodeRefreshToken read them back with.
		/// </summary>
		[NotNull, MustUseReturnValue]
		private string EncodeRefreshToken(AuthTicket ticket)
		{
			// note: we can't use EncodeString because it would be prepended with a single "byte" for the compression algo, which is not supported by the PrintAPI clients
			return this.Watchdoc.Server.AuthTicketManager.EncodeAuthenticationToken("PrintAPI:Refresh", ticket);
		}

		/// <summary>
		/// Unlike TryDecodeRefreshToken, it compares no expiry itself and has no catch, so decoding
		/// exceptions reach the caller.
		/// </summary>
		[CanBeNull, MustUseReturnValue]
		private AuthTicket DecodeRefreshToken([NotNull] string token, Instant now)
		{
			// Must match the format that we use when generating them, hopefully :x
			return Watchdoc.Server.AuthTicketManager.DecodeAuthenticationToken("PrintAPI:Refresh", token);
		}

		/// <summary>
		/// Access tokens use their own "PrintAPI:Access" label, which TryValidateAccessToken
		/// decodes with.
		/// </summary>
		[NotNull, MustUseReturnValue]
		private string EncodeAccessToken(AuthTicket ticket)
		{
			return this.Watchdoc.Server.AuthTicketManager.EncodeAuthenticationToken("PrintAPI:Access", ticket);
		}

		/// <summary>
		/// Access tickets expire 90 minutes after 'now' and carry this server's id in the "srv"
		/// attribute; Map passes USR as userId and TOD as deviceId.
		/// </summary>
		[NotNull, MustUseReturnValue]
		private AuthTicket CreateAccessTicket(Instant now, string userId, string deviceId)
		{
			var duration = Duration.FromMinutes(90);
			var ticket = Watchdoc.Server.AuthTicketManager.CreateTicket(userId, deviceId, duration, now);
			ticket.Attributes["srv"] = Watchdoc.ServerId;
			return ticket;
		}

		/// <summary>
		/// There are three outcomes. A missing header gives true with a null ticket. A non-Bearer
		/// header, or a token that fails decoding, has expired or was created in the future, gives
		/// false. A good token gives true with the ticket. On expiry or future creation the out
		/// ticket still holds the decoded ticket, so callers must check the return value first.
		/// Tickets without ExpiresAt pass the expiry test.
		/// </summary>
		[MustUseReturnValue]
		private bool TryValidateAccessToken(Instant now, [CanBeNull] out AuthTicket ticket)
		{
			// note: if there is no Authorization header, the token will be null: (returning true) ...
			var authorization = base.Request.Headers["Authorization"];
			if (String.IsNullOrWhiteSpace(authorization))
			{ // there is no token
				ticket = null;
				return true;
			}

			// must be 'Bearer <token>' !
			if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal))
			{ // not supported !
				ticket = null;
				return false;
			}

			try
			{
				// Only the text after the 7-character "Bearer " prefix is decoded; any non-fatal
				// decoding failure lands in the catch below.
				ticket = Watchdoc.Server.AuthTicketManager.DecodeAuthenticationToken("PrintAPI:Access", authorization[7..]);

				if (ticket.ExpiresAt != null)
				{
					// Expiry is inclusive: a ticket whose ExpiresAt equals now is already
					// rejected.
					if (ticket.ExpiresAt <= now)
					{
						Sioux.Warning($"Rejecting Bearer Access Token '{ticket.Serial}' from {base.Request.RemoteAddress} because it has expired ({ticket.ExpiresAt})");

						// Access token has expired!
						return false;
					}
				}

				if (ticket.CreatedAt > now)
				{ // from the future !?
					Sioux.Warning($"Rejecting Bearer Access Token '{ticket.Serial}' from {base.Request.RemoteAddress} because it is from the future !? ({ticket.CreatedAt})");

					return false;
				}

				return true;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				// Exceptions flagged as likely bugs are logged together with the exception object.
				// Other failures, such as malformed tokens, log only the exception type name and
				// message. Fatal errors are excluded by the catch filter and propagate.
				if (Sioux.IsWarning && e.IsLikelyBug())
				{ // maybe something is wrong?
					Sioux.Warning("Failed to decode Bearer Access Token from " + base.Request.RemoteAddress, e);
				}
				else
				{
					Sioux.Warning("Failed to decode Bearer Access Token from " + base.Request.RemoteAddress + ": [" + e.GetType().Name + "] " + e.Message);
				}
				ticket = null;
				return false;
			}
		}

		/// <summary>
		/// Refresh tickets live 90 days, against 90 minutes for access tickets, and also record the
		/// server id under "srv". ClientAuthorize passes a null userId, so its tickets identify
		/// only a device.
		/// </summary>
		[NotNull, MustUseReturnValue]
		private AuthTicket CreateRefreshTicket(Instant now, string userId, string deviceId)
		{
			var duration = Duration.FromDays(90);
			var ticket = Watchdoc.Server.AuthTicketManager.CreateTicket(userId, deviceId, duration, now);
			ticket.Attributes["srv"] = Watchdoc.ServerId;
			return ticket;
		}

		/// <summary>
		/// Any exception from decoding is reported through 'error', and the method returns false. A
		/// token that decodes but has ExpiresAt at or before now also returns false, with error
		/// left null. Callers use that split to tell malformed tokens from invalid or expired ones.
		/// </summary>
		[MustUseReturnValue]
		private bool TryDecodeRefreshToken([NotNull] string packed, Instant now, [MaybeNullWhen(false)] out AuthTicket ticket, out Exception error)
		{
			error = null;

			try
			{
				ticket = Watchdoc.Server.AuthTicketManager.DecodeAndValidateAuthenticationToken("PrintAPI:Refresh", packed, now);

				if (ticket.ExpiresAt != null)
				{
					// On this path the out ticket keeps the decoded ticket even though false is
					// returned.
					if (ticket.ExpiresAt.Value <= now)
					{
						return false;
					}
				}

				Ticket = ticket;
				return true;
			}
			catch (Exception e)
			{
				error = e;
				ticket = null;
				return false;
			}
		}

		/// <summary>
		/// Wraps TryDecodeRefreshToken for a client token, logging the reason at error level and
		/// setting result to Unauthorized on failure. Unlike the overload with internalCode, it
		/// neither rejects blank input up front nor requires a DeviceId.
		/// </summary>
		[MustUseReturnValue]
		private bool TryVerifyClientRefreshToken([NotNull] string userRefreshToken, Instant now, [MaybeNullWhen(false)] out AuthTicket ticket, [NotNullWhen(false)] out DspResult result)
		{
			result = null;

			if (!this.TryDecodeRefreshToken(userRefreshToken, now, out ticket, out var err))
			{
				if (err != null)
				{
					if (Sioux.IsError) Sioux.Error("Failed to decode refresh token from " + base.Request.RemoteAddress + ": [" + err.GetType().Name + "] " + err.Message);
				}
				else
				{
					if (Sioux.IsError) Sioux.Error("Failed to decode refresh token from " + base.Request.RemoteAddress + ": either invalid or expired");
				}

				result = base.Unauthorized();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Validates a user's refresh token and logs that user in; each step can stop with
		/// Unauthorized and an internalCode. The codes are: blank input "missing_token", decode
		/// exception "malformed_token", expired or invalid "invalid_token", no UserId
		/// "invalid_token", login exception "login_failed", login refused "login_denied". On
		/// success it returns "success" with both the ticket and a logged-in Token.
		/// </summary>
		[MustUseReturnValue]
		private bool TryVerifyUserRefreshToken([NotNull] string userRefreshToken, Instant now, [MaybeNullWhen(false)] out AuthTicket authTicket, [MaybeNullWhen(false)] out Token token, [MaybeNullWhen(true)] out DspResult result, out string internalCode)
		{
			token = null;
			authTicket = null;
			result = null;

			if (string.IsNullOrWhiteSpace(userRefreshToken))
			{ // user did not provide a refresh token, so he needs to login with username & password
				result = base.Unauthorized();
				internalCode = "missing_token";
				return false;
			}

			if (!this.TryDecodeRefreshToken(userRefreshToken, now, out authTicket, out var err))
			{
				if (err != null)
				{
					if (Sioux.IsError) Sioux.Error("Failed to decode refresh token from " + base.Request.RemoteAddress + ": [" + err.GetType().Name + "] " + err.Message);
					internalCode = "malformed_token";
				}
				else
				{
					if (Sioux.IsError) Sioux.Error("Failed to decode refresh token from " + base.Request.RemoteAddress + ": either invalid or expired");
					internalCode = "invalid_token";
				}
				result = base.Unauthorized();
				return false;
			}

			if (string.IsNullOrWhiteSpace(authTicket.UserId))
			{
				if (Sioux.IsError) Sioux.Error("Failed to decode refresh token from " + base.Request.RemoteAddress + ": missing required 'UserId' field");
				internalCode = "invalid_token";
				result = base.Unauthorized();
				return false;
			}

			// UserId is split into account name and authority. These are passed to Login with
			// LoginOptions.None and null as the last argument, on a freshly created Token.
			Token.ParseAccount(authTicket.UserId, out var userName, out var authority);
			token = Token.Create();

			bool connected;
			try
			{
				connected = Watchdoc.Authentication.Login(token, LoginOptions.None, authority, userName, null);
			}
			catch (Exception e)
			{
				if (Sioux.IsWarning) Sioux.Warning("Could not login " + authTicket.UserId, e);
				result = base.Unauthorized();
				internalCode = "login_failed";
				return false;
			}

			if (!connected)
			{
				if (Sioux.IsWarning) Sioux.Warning("Login denied for " + authTicket.UserId + "...");
				result = base.Unauthorized();
				internalCode = "login_denied";
				return false;
			}

			internalCode = "success";
			return true;
		}

		/// <summary>
		/// Client-side counterpart of the user check, with the same blank, malformed and invalid
		/// codes. Instead of logging in, it requires the ticket to carry a DeviceId, the only
		/// identity ClientAuthorize puts in its refresh tickets.
		/// </summary>
		[MustUseReturnValue]
		private bool TryVerifyClientRefreshToken([NotNull] string clientRefreshToken, Instant now, [MaybeNullWhen(false)] out AuthTicket authTicket, [MaybeNullWhen(true)] out DspResult result, out string internalCode)
		{
			authTicket = null;
			result = null;

			if (string.IsNullOrWhiteSpace(clientRefreshToken))
			{
				result = base.Unauthorized();
				internalCode = "missing_token";
				return false;
			}

			if (!this.TryDecodeRefreshToken(clientRefreshToken, now, out authTicket, out var err))
			{
				if (err != null)
				{
					if (Sioux.IsError) Sioux.Error("Failed to decode refresh token from " + base.Request.RemoteAddress + ": [" + err.GetType().Name + "] " + err.Message);
					internalCode = "malformed_token";
				}
				else
				{
					if (Sioux.IsError) Sioux.Error("Failed to decode refresh token from " + base.Request.RemoteAddress + ": either invalid or expired");
					internalCode = "invalid_token";
				}
				result = base.Unauthorized();
				return false;
			}

			if (string.IsNullOrWhiteSpace(authTicket.DeviceId))
			{ // the device id is mandatory!
				if (Sioux.IsError) Sioux.Warning("Failed to decode refresh token from " + base.Request.RemoteAddress + ": missing required 'DeviceId' field");
				result = base.Unauthorized();
				internalCode = "invalid_token";
				return false;
			}

			internalCode = "success";
			return true;
		}

		#region DiscoverAction

		/// <summary>
		/// Answers 'discover' with three things: a version or "not_supported" for each API name the
		/// client asked about, the endpoint URLs to call, and a configuration block holding the
		/// login modes allowed by the default directory. CORS headers are added before anything
		/// else, so even error replies carry them.
		/// </summary>
		[HttpGetOrPost("~/print/1.0/discover")]
		public async Task<DspResult> Discover()
		{
			AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['discover'] called from client at " + base.Request.RemoteAddress);

			var conn = HttpContext.Connection;

			var discover = base.Request.GetBodyAsJson().AsObject();

			if (base.Request.HttpVerb == HttpVerb.GET)
			{ // probably manual tests from a web browser, ignore body and hardcode a test payload

				// Only user agents containing "Mozilla/" are logged, and any exception while
				// building the log line is swallowed so it cannot fail the request.
				if (base.Request.UserAgent.IndexOf("Mozilla/", StringComparison.OrdinalIgnoreCase) >= 0)
				{ // log the request by default
					try
					{
						if (Sioux.IsInfo) Sioux.Info($"Received manual {"discover"} request from {base.Request.RemoteEndPoint} to {base.Request.LocalEndPoint} via endpoint {conn.EndPoint.Address}:{conn.EndPoint.ListeningPort} using the following properties: User-Agent='{base.Request.UserAgent}', Via='{base.Request.Via}', CertSerial={conn.EndPoint.SslCertificate?.SerialNumber ?? "<none>"}");
					}
					catch (Exception) { }
				}

				discover = new JsonObject()
				{
					["version"] = "1.0",
					["discover"] = JsonValue.FromValue(new DiscoverRequest()
					{
						ApiVersions = new() { ["auth"] = new[] { "1.0" } },
						Client = new() { }
					}),
				};
			}

			// Rejects a missing or JSON-null body before any field is read.
			if (discover is not { IsNull: false }) return MissingParameter("request");

			//note: if the router or client ever strip, the body, we could check for a X-PRINTAPI-PROTOCOL-VERSION header?
			string version = discover.Get<string>("version");
			if (string.IsNullOrEmpty(version))
			{
				version = base.Request.Headers["X-PRINTAPI-PROTOCOL-VERSION"];
			}
			// Unlike Map, a missing version and an unsupported one both go through
			// UnsupportedProtocolVersion here.
			if (string.IsNullOrEmpty(version) || !SupportedProtocolVersions.Contains(version))
			{
				return UnsupportedProtocolVersion(version, discover);
			}

			// get the list of protocols that the client supports and it is interested in
			var req = discover.Get<DiscoverRequest>("discover");

			if (req == null) return MissingParameter("request");
			if (req.ApiVersions == null) return MissingParameter("discover.apiVersions");
			if (req.Client == null) return MissingParameter("discover.client");

			if (Sioux.IsInfo) Sioux.Info($"Discover called from {req.Client.Type} client '{req.Client.Id}' ({req.Client.ClientRuntimeId} v{req.Client.ClientVersion}) at {Request.RemoteAddress} for API versions: {string.Join(", ", req.ApiVersions.Select(x => x.Key + "=" + string.Join(",", x.Value)))}");

			var server = new
			{
				Id = this.Watchdoc.ServerId,
				Name = this.Watchdoc.Server.Name,
				Version = this.Watchdoc.Server.Version
			};

			Dictionary<string, string> apiVersions = new(StringComparer.Ordinal);

			// Discover's own URL is listed whatever APIs were requested.
			Dictionary<string, string[]> discoveryTargets = new(StringComparer.Ordinal)
			{
				// Discover is always available at the same server
				["discover"] = [GetCurrentServerEndpoint(base.ActionUrl("Discover"))],
			};

			// Check API versions to see if they are known and supported by this version of WatchDoc

			foreach (var kv in req.ApiVersions)
			{
				var apiName = kv.Key;

				// Only "auth" is recognized, and it is reported as "1.0" whatever versions the
				// client listed; it adds the clientAuthorize, userAuthorize and drivers URLs. Any
				// other name is reported as "not_supported" and adds no URL.
				switch (apiName)
				{
					case "auth":
					{
						apiVersions[apiName] = "1.0";
						discoveryTargets["clientAuthorize"] = [GetCurrentServerEndpoint(base.ActionUrl("ClientAuthorize"))];
						discoveryTargets["userAuthorize"] = [GetCurrentServerEndpoint(base.ActionUrl("UserAuthorize"))];
						discoveryTargets["drivers"] = [GetCurrentServerEndpoint(base.ActionUrl("Drivers"))];
						break;
					}
					default:
					{ // unknown/unsupported
						apiVersions[apiName] = "not_supported";
						continue;
					}
				}
			}

			// Config options

			TimeSpan timeToLive = TimeSpan.FromDays(7);

			TimeSpan pollingDelay = TimeSpan.FromMinutes(15);

			// Login options

			var supportedAuthModes = new List<string>();
			var supportedSsoTypes = new List<string>();
			var azureAdDirectories = new List<LoginModeAzureConfiguration>();
			var oidcDirectories = new List<LoginModeOIDCConfiguration>();

			// The default directory is fetched with required set to true. When its authority is a
			// MetaAuthority, each non-null sub-directory is checked; otherwise only the directory
			// itself is checked.
			var dir = Watchdoc.Authentication.GetDirectory(Watchdoc.Authentication.DefaultDirectory, required: true);

			// These flags add each auth mode to supportedAuthModes once, even when several
			// directories share it, while each qualifying Azure or OIDC directory still gets its
			// own entry.
			bool azureAdded = false;
			bool oidcAdded = false;
			bool loginPassAdded = false;

			Action<UserDirectory> CheckDir = (UserDirectory dir) =>
			{
				if (dir.DisabledPrintApi)
				{ // ignore all auth modes, since login to this domain is disabled for Mobile/Web clients!
					return;
				}

				switch (dir.AuthorityId)
				{
					case "AZUREADAUTH":
					{ // All login through Azure AD
						// An Azure directory without a client id adds neither the "AZURE" mode nor
						// a directory entry.
						if (string.IsNullOrEmpty(dir.AzureWindowsClientId))
						{ // don't know why... but let's ignore this directory!
							break;
						}

						if (!azureAdded)
						{
							supportedAuthModes.Add("AZURE");
							azureAdded = true;
						}

						azureAdDirectories.Add(new()
						{
							Identifier = dir.Id,
							Label = dir.AzureWindowsClientLabel,
							TenantId = dir.AzureTenantId,
							ClientId = dir.AzureWindowsClientId,
						});
						break;
					}
					case "OIDCADAUTH":
					{ // All login through OIDC
						if (!oidcAdded)
						{
							supportedAuthModes.Add("OIDC");
							oidcAdded = true;
						}

						oidcDirectories.Add(new()
						{
							Identifier = dir.Id,
							Label = dir.OidcWinClientLabel,
							DiscoveryUrl = dir.OidcDiscoveryUrl,
							RedirectUrl = dir.OidcWinClientRedirectUrl,
							ClientId = dir.OidcWinClientId,
							AdditionalAuthParams = dir.OidcWinClientAdditionalParams,
						});
						break;
					}
					// SQLPUKAUTH directories contribute no login mode.
					case "SQLPUKAUTH":
					{
						break;
					}
					default:
					{ // login/password only !

						// Any other authority enables "PASSWORD", added once however many such
						// directories exist.
						if (!loginPassAdded)
						{
							supportedAuthModes.Add("PASSWORD");
							loginPassAdded = true;
						}

						break;
					}
				}
			};

			if (dir.Authority is MetaAuthority)
			{
				foreach (var subDir in MetaAuthority.GetSubDirectories(dir))
				{
					if (subDir == null) continue;

					CheckDir(subDir);
				}
			}
			else
			{
				CheckDir(dir);
			}

			var authConfig = new LoginModeConfiguration();

			// Azure and OIDC lists are attached only when non-empty, so the corresponding
			// properties stay unset when no directory qualifies.
			if (azureAdDirectories.Count > 0)
			{
				authConfig.Azure = azureAdDirectories;
			}
			if (oidcDirectories.Count > 0)
			{
				authConfig.OIDC = oidcDirectories;
			}

			// A new GUID etag and the current time are generated on every call. The reply carries
			// a 7-day time to live and a 15-minute polling delay, with the device batch size
			// capped by MAX_DEVICE_BATCH_SIZE.
			var configuration = new DiscoveryServerConfiguration()
			{
				Etag = String.Concat(Guid.NewGuid()),
				Updated = Clock.GetCurrentInstant(),

				Origin = server.Id,
				TimeToLive = timeToLive,
				PollingDelay = pollingDelay,

				PushNotifications = "Off",

				Authentication = new()
				{
					Device = ["UUID"],
					Supported = [.. supportedAuthModes],
					Sso = [.. supportedSsoTypes],
					LoginModeConfig = authConfig
				},
				DeviceBatchMaxSize = MAX_DEVICE_BATCH_SIZE,
			};

			var res = new DiscoverResponse()
			{
				ServerId = server.Id,
				ServerName = server.Name,
				ServerVersion = server.Version,
				ServerRole = Watchdoc.Server.Type.ToString(),
				Tags = ["Type:Disovery", "Type:Auth", "Type:Topology"],
				ApiVersions = apiVersions,
				Services = discoveryTargets,
				Configuration = configuration,
				ObservedIpAddress = base.Request.RemoteAddress?.ToString(),
				Disable = null,
				DisableCooldown = null,
			};

			return Success("discover", res, version);
		}
		#endregion

		/// <summary>
		/// Returns how much of a ticket's life has passed, from 0 at creation up to 1.0 once
		/// expired. A ticket created after now, or one whose expiry is not after its creation,
		/// gives double.MaxValue; a ticket without expiry gives 0 unless it is future-dated.
		/// Example: created 10:00, expiring 12:00, now 11:30 gives 5400 / 7200 = 0.75.
		/// </summary>
		private static double ElapsedLifetimeRatio(AuthTicket ticket, Instant now)
		{
			// Elapsed ratio is used for timing when to refresh and check if the token has been revoked. It ranges from 0 (fully valid) to 1+ (fully expired!)

			if (ticket.ExpiresAt == null)
			{ // not expired?

				// -INF < T.CreatedAt < Now < INF
				// * if CreatedAt is in the future, we have a problem...
				// * if CreatedAt is in the past, then it is still valid!

				if (now < ticket.CreatedAt)
				{
					// => the current time is BEFORE the creation time?? (something wrong has happened!)
					return double.MaxValue;
				}

				// => we can always use it!
				return 0.0;
			}

			var ticketLifetime = now.Minus(ticket.CreatedAt);
			var ticketDuration = ticket.ExpiresAt.Value.Minus(ticket.CreatedAt);

			if (ticketLifetime < Duration.Zero || ticketDuration <= Duration.Zero)
			{
				return double.MaxValue;
			}
			// Checked before dividing, so an expired ticket reports exactly 1.0 rather than a
			// larger ratio.
			if (ticketLifetime >= ticketDuration)
			{
				return 1.0;
			}
			return ticketLifetime.TotalSeconds / ticketDuration.TotalSeconds;
		}

		#region ClientAuthorizeAction

		/// <summary>
		/// Issues a device refresh token. The request must name a source and a client with an id.
		/// For source "UUID", the client id becomes the device identity and a 90-day refresh ticket
		/// without a user is created for it. The encoded token is returned together with the URLs
		/// of the device services.
		/// </summary>
		[HttpPost("~/print/1.0/clientAuthorize")]
		public DspResult ClientAuthorize()
		{
			AddCorsHeaders();

			if (Sioux.IsDebug) Sioux.Debug("PrintAPI['clientAuthorize'] called from client at " + base.Request.RemoteAddress);

			// TryParseRequest supplies the parsed body and a tag that is echoed back through
			// Success; on failure its ready-made error result is returned as is.
			if (!this.TryParseRequest<ClientAuthorizeRequest>("clientAuthorize", out var auth, out var error, out _, out var tag))
			{
				return error;
			}

			// get the from parameter
			//note: either UUID, or a refresh token

			var source = auth.Source;

			if (String.IsNullOrWhiteSpace(source))
			{
				return MissingParameter("clientAuthorize.source");
			}

			if (auth.Client == null)
			{
				return MissingParameter("clientAuthorize.client");
			}

			// This null check lets whitespace ids through; the per-source checks below reject
			// blank ones.
			if (auth.Client.Id == null)
			{
				return MissingParameter("clientAuthorize.client.id");
			}

			// The client UUID must exist and NOT be empty. It is defined by the RestQuotas printer driver (during its install) and must be unique!
			// If empty the whole authorization process will FAIL

			if (Sioux.IsDebug) Sioux.Debug("Processing Authorization request from client '" + auth.Client.Id + "'...");

			var now = Clock.GetCurrentInstant();

			DeviceIdentity device;

			switch (source)
			{
				case "UUID":
				{
					if (String.IsNullOrWhiteSpace(auth.Client.Id))
					{
						return MissingParameter("clientAuthorize.client.id");
					}

					//HACKHACK: Generate a MOCK device id while we wait for the LDAP Request to find the device
					device = new DeviceIdentity() { Id = auth.Client.Id };
					break;
				}
				// For this source the method returns straight away with just the client id in the
				// response; nothing after the switch runs for it.
				case "REFRESH_TOKEN":
				{
					if (String.IsNullOrWhiteSpace(auth.Client.Id))
					{
						return MissingParameter("clientAuthorize.client.id");
					}

					if (String.IsNullOrWhiteSpace(auth.Client.Token))
					{
						return MissingParameter("clientAuthorize.client.token");
					}

					return Success("clientAuthorize", new ClientAuthorizeResponse()
					{
						Id = auth.Client.Id
					}, tag);
				}

				default:
				{
					return InvalidParameter("clientAuthorize.source", $"Specified source is not supported. Currently supported sources are 'UUID'.");
				}
			}

			if (Sioux.IsInfo) Sioux.Info($"Confirmed device identity: {device.Id}");

			// The userId is null, so this refresh token binds only the device id, which satisfies
			// the DeviceId requirement of the client token check.
			var ticket = CreateRefreshTicket(now, null, device.Id);
			if (Sioux.IsVerbose) Sioux.Verbose($"Created new Refresh Token '{ticket.Serial}' for device {ticket.DeviceId} (exp={ticket.ExpiresAt})");

			var token = this.EncodeRefreshToken(ticket);

			// These four service URLs are handed out only after a successful UUID authorization,
			// unlike the endpoints listed by Discover.
			var services = new Dictionary<string, string[]>
			{
				["locationList"] = [GetCurrentServerEndpoint(base.ActionUrl("LocationList"))],
				["devicesInfo"] = [GetCurrentServerEndpoint(base.ActionUrl("DevicesInfo"))],
				["jobRecord"] = [GetCurrentServerEndpoint(base.ActionUrl("JobRecord"))],
				["clientConfiguration"] = [GetCurrentServerEndpoint(base.ActionUrl("ClientConfiguration"))],
			};

			var res = new ClientAuthorizeResponse()
			{
				Id = device.Id,
				Token = token,
				Services = services
			};

			return Success("clientAuthorize", res, tag);
		}
		#endregion

	}

}
