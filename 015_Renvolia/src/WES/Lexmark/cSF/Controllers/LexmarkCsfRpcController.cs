/*
 * Serves the JSON RPC login call for a device. Each request first resolves a device session: the
 * device id comes from the X-WES-DeviceID header or a DeviceID parameter, and the session found
 * for it is accepted only if the caller's session id matches its current one. Login then checks
 * the body, signs in through the session and returns a Jobs URL for the queue.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Java;
using Renvolia.WES.Models;
using Renvolia.WES.Web;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;

namespace Renvolia.WES.Lexmark.cSF.Controllers
{
	[MvcController(ControllerName = "LexRpc20", VirtualPath = "~/2.0/Rpc")]
	public class LexmarkCsfRpcController : WesWebRpcV2Controller
	{

		private static readonly SiouxSink Sioux = new SiouxSink("WES", "LexmarkCsfRpcController");

		public LexmarkCsfRpcController(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		public const string DEVICE_ID_HEADER = "X-WES-DeviceID";
		public const string SESSION_ID_HEADER = "X-WES-SessionID";

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string headerValue = Request.Headers.GetAsString(DEVICE_ID_HEADER);

			string deviceId;

			// The header is used when present; the DeviceID parameter is read only when the header
			// is missing or empty, and with neither the call throws.
			if (string.IsNullOrEmpty(headerValue))
			{ // try alternative URL param
				deviceId = Request.Params["DeviceID"];
				if (string.IsNullOrEmpty(deviceId))
				{
					throw new ArgumentException("Missing header", DEVICE_ID_HEADER);
				}
			}
			else
			{ // fetch attribute from header
				// When the header is present, the id is its ID attribute rather than the raw
				// header text.
				deviceId = HttpHeader.GetTokenAttribute(headerValue, "ID", headerValue);
			}

			var session = await WesJavaHelper.GetSessionHandler(Watchdoc, deviceId, Request.RemoteAddress, Cancellation);

			if (!CheckSession(session))
			{
				throw new InvalidOperationException("No user currently connected on this device");
			}

			// Device activity is recorded only after the session id check has passed.
			session.NotifyDeviceActivity(Request.VirtualUri, Request.RemoteAddress, Request.UserAgent, null, null);

			return session;
		}

		protected override DspResult OnBeforeAction(object[] args)
		{
			// Set on each request before the base pre-action step runs.
			base.m_useHttpStatusCode = true;
			return base.OnBeforeAction(args);
		}

		#region Simple POST Calls (with JSON in body)

		[HttpPost]
		public async Task<DspResult> Login()
		{
			var props = base.BodyAsDynamic();

			if (props == null) return base.MissingBody();

			// Mode must spell a LoginMode member exactly, since this TryParse overload is
			// case-sensitive; a missing Mode gives null, which fails the parse and answers 400.
			if (!Enum.TryParse((string)props.Mode, out LoginMode loginMode))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				return WesJson(
					new
					{
						Error = WesError.InvalidArgument("Mode", "Invalid login mode " + (string)props.Mode),
					},
					null,
					JsonSettings
				);
			}
			string login = props.Login;
			string pwd = props.Password;
			string domain = props.Domain;

			if (String.IsNullOrEmpty(login))
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				return WesJson(new
				{
					Error = WesError.MissingArgument("login", "Login cannot be empty")
				}, null, JsonSettings);
			}
			// Only loginpwd needs a password, and only null is rejected, so an empty string goes
			// on to the session login.
			if (loginMode == LoginMode.loginpwd && pwd == null)
			{
				Response.StatusCode = HttpStatusCode.BadRequest;
				return WesJson(new
				{
					Error = WesError.MissingArgument("password", "Password cannot be empty")
				}, null, JsonSettings);
			}

			var (_, error) = await WesSession.Login(loginMode, login, pwd, domain, Request.RemoteAddress, Cancellation);

			// A failed sign-in is logged as a warning and the error object is sent back as the
			// body.
			if (error != null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error [{error.Code}|{error.Reason}] while performing login on Lexmark CSF Device '{QueueId}'");
				return Json(
					new { Error = error },
					JsonSettings
				);
			}

			return WesJson(
				new
				{
					Status = "Success",
					JobsUrl = ActionUrl(nameof(LexmarkCsfWebController.Jobs), "LexWeb20", new { deviceId = QueueId }),
				}
			);
		}
		#endregion

		#region Private methods...

		/// <summary>
		/// Reads the caller's session id from the X-WES-SessionID header, or else the UISessionID
		/// parameter, and accepts only if it equals CurrentSessionId as text, ignoring case; a
		/// missing id or mismatch is logged and returns false.
		/// </summary>
		private bool CheckSession(WesJavaSessionHandler session)
		{

			string currentSessionId = Request.Headers.GetAsString(SESSION_ID_HEADER);
			if (string.IsNullOrEmpty(currentSessionId))
			{
				// Try value from UISessionID query parameter fallback
				currentSessionId = Request.Params["UISessionID"];
				if (string.IsNullOrEmpty(currentSessionId))
				{
					if (Sioux.IsError) Sioux.Error("Missing X-DSP-Session-Id header.");
					return false;
				}
			}
			if (!string.Equals(session.CurrentSessionId.ToString(), currentSessionId, StringComparison.OrdinalIgnoreCase))
			{
				if (Sioux.IsError) Sioux.Error("X-DSP-Session-Id differs from current session id.");
				return false;
			}

			return true;
		}

		#endregion

	}
}
