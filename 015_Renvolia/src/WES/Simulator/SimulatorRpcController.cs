/*
 * Handles login and self-registration JSON calls for a simulated device. Each request is tied to a
 * device queue through GetSessionHandler, which takes the queueId from the request parameters or
 * headers. Login and SelfReg read a dynamic JSON body and check its fields in a fixed order,
 * returning a JSON error on the first failure. On success, both call WesSession.Login and return a
 * JSON object with the URL of the Jobs action on SimuWeb20 for the same queue. SelfReg first
 * registers the card using the configured SelfReg mode, then logs in the resulting user.
 */
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.SpoolMonitor;
using System;
using System.Threading.Tasks;
using Renvolia.WES.Models;

namespace Renvolia.WES.Simulator
{
	using Renvolia.Serialization;
	using Renvolia.WES.Web;

	[MvcController(ControllerName = "SimuRpc20", VirtualPath = "~/2.0/Rpc")]
	public class SimulatorRpcController : WesWebRpcController
	{

		/// <summary>
		/// Static, so it is shared by every controller instance; each call is guarded by IsWarning
		/// or IsInfo, so an interpolated message is only built when that level is enabled.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "SimulatorRpcController");

		public SimulatorRpcController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		/// <summary>
		/// Request parameters take precedence over the header. An empty parameter falls back to the
		/// header, and if both are missing or empty an ArgumentNullException is thrown.
		/// </summary>
		protected override ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string queueId = Request.Params.AsString("queueId");
			if (string.IsNullOrEmpty(queueId))
			{ //try get from the header
				queueId = Request.Headers["queueId"];
			}
			if (string.IsNullOrEmpty(queueId))
			{
				throw new ArgumentNullException(nameof(queueId));
			}
			return SimulatorHelper.GetSessionHandler(this.Watchdoc, queueId, Cancellation);
		}

		[HttpPost]
		public async Task<DspResult> Login()
		{
			// Fields are bound at runtime from the dynamic body, so Mode, Login, Password and
			// Domain are read as whatever the JSON holds.
			dynamic body = this.BodyAsDynamic();
			//1] check the mode
			if (!Enum.TryParse<LoginMode>(body.Mode, out LoginMode mode))
			{
				// Checks run in this order: mode, then login, then password, and the first failing
				// check sets 400 and returns its error. Mode is parsed case-sensitively here.
				Response.StatusCode = System.Net.HttpStatusCode.BadRequest;
				if (Sioux.IsWarning)
					Sioux.Warning($"Invalid login mode '{body.Mode}' on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}");
				return WesJson(WesError.InvalidArgument("Mode", "Invalid login mode").AsSmartError(), null, JsonSettings);
			}
			string login = body.Login;
			string password = body.Password;
			string domain = body.Domain;
			if (string.IsNullOrEmpty(login))
			{
				Response.StatusCode = System.Net.HttpStatusCode.BadRequest;
				if (Sioux.IsWarning)
					Sioux.Warning($"Required 'Login' field is missing from Simulated Device '{this.QueueId}' from {Request.RemoteAddress}");
				return WesJson(WesError.MissingArgument("login", "Login cannot be empty").AsSmartError(), null, JsonSettings);
			}
			// The password is only required in loginpwd mode, and only null is rejected, so an
			// empty string passes this check.
			if (mode == LoginMode.loginpwd && password == null)
			{
				Response.StatusCode = System.Net.HttpStatusCode.BadRequest;
				if (Sioux.IsWarning)
					Sioux.Warning($"Required 'Password' field is missing from Simulated Device '{this.QueueId}' from {Request.RemoteAddress}");
				return WesJson(WesError.MissingArgument("password", "Password cannot be empty").AsSmartError(), null, JsonSettings);
			}

			(WesLoginResult login_result, WesError error) = await WesSession.Login(mode, login, password, domain, this.Request.RemoteAddress, this.Cancellation, true, false);

			// An authentication error is returned as JSON without setting a status code here.
			if (error != null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Could not authenticate user '{login}' on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}: [{error.Code}] {error.Reason}");
				return Json(error.AsSmartError(), JsonSettings);
			}

			if (login_result == null)
			{ //should not happen
				if (Sioux.IsWarning)
					Sioux.Warning($"Unknown error while performing login following SelfReg for user '{login}' on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}");
				return Json(WesError.ServerError("unknown").AsSmartError(), JsonSettings);
			}

			// The redirect keeps the same queueId, so the client continues on the Jobs action for
			// this simulated device.
			string redirectURL = this.ActionUrl("Jobs", "SimuWeb20", new { queueId = this.QueueId });
			return WesJson(new { Success = "Success", Url = redirectURL });
		}

		[HttpPost]
		public async Task<DspResult> SelfReg()
		{
			// The configuration is checked before the body is read. An empty mode or "NONE"
			// rejects the call with 400.
			if (string.IsNullOrEmpty(this.Instance.SelfRegMode) || this.Instance.SelfRegMode == "NONE")
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"SefRef is disabled on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}");
				this.Response.StatusCode = System.Net.HttpStatusCode.BadRequest;
				return Json(WesError.ConfigError("SelfReg", "SelfReg is disabled in the configuration.").AsSmartError(), JsonSettings);
			}

			// Unlike Login, the mode is parsed case-insensitively (the true argument), and the
			// body also carries a CardId.
			dynamic body = this.BodyAsDynamic();
			//1] check the mode
			if (!Enum.TryParse<LoginMode>(body.Mode, true, out LoginMode mode))
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.BadRequest;
				return Json(WesError.InvalidArgument(nameof(mode)).AsSmartError(), JsonSettings);
			}
			string login = body.Login;
			string pwd = body.Password;
			string domain = body.Domain;
			string cardId = body.CardId;

			if (string.IsNullOrEmpty(login))
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.BadRequest;
				return Json(WesError.InvalidArgument(nameof(login)).AsSmartError(), JsonSettings);
			}
			// A card id is required in every SelfReg mode, since it is passed to both SelfReg
			// overloads.
			if (string.IsNullOrEmpty(cardId))
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.BadRequest;
				return Json(WesError.InvalidArgument(nameof(cardId)).AsSmartError(), JsonSettings);
			}
			// Here an empty password is rejected, not only a null one, but only in loginpwd mode.
			if (string.IsNullOrEmpty(pwd) && mode == LoginMode.loginpwd)
			{
				this.Response.StatusCode = System.Net.HttpStatusCode.BadRequest;
				return Json(WesError.InvalidArgument("password").AsSmartError(), JsonSettings);
			}

			string login_on_success;
			string domain_on_success = null;
			string error_message;
			// The string comparison is exact, so a configured value such as "puk" matches neither
			// case and falls to default, which returns 500.
			switch (this.Instance.SelfRegMode)
			{
				case "PUK":
					// In PUK mode, SelfReg supplies the login and domain to use for the following
					// login, and the failure text is read from LastErrorMessage.
					if (!this.WesSession.SelfReg(cardId, login, out login_on_success, out domain_on_success))
					{
						error_message = WesSession.LastErrorMessage;
						if (Sioux.IsWarning)
							Sioux.Warning($"Error while performing PUK SelfReg on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}: {error_message}");
						this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;
						return Json(WesError.AccessDenied(error_message).AsSmartError(), JsonSettings);
					}
					break;
				case "LOGINPWD":
					// In LOGINPWD mode, this overload reports its own error message. The request
					// login is then reused, and domain_on_success stays null.
					if (!this.WesSession.SelfReg(cardId, login, pwd, out error_message))
					{
						if (Sioux.IsWarning)
							Sioux.Warning($"Error while performing Login+Password SelfReg on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}: {error_message}");
						this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;
						return Json(WesError.AccessDenied(error_message).AsSmartError(), JsonSettings);
					}
					login_on_success = login;
					break;
				default:
					if (Sioux.IsWarning)
						Sioux.Warning($"Error while performing SelfReg on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}: Invalid mode '{this.Instance.SelfRegMode}'");
					this.Response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
					return Json(WesError.ConfigError("SelfReg", "Unknown SelfReg Mode.").AsSmartError(), JsonSettings);
			}
			if (Sioux.IsInfo) Sioux.Info($"selfreg successfully performed, user is {login_on_success}");

			//login
			(WesLoginResult login_result, WesError error) = await this.WesSession.Login(LoginMode.login, login_on_success, null, domain_on_success, this.Request.RemoteAddress, this.Cancellation, true, false);
			// The follow-up login uses LoginMode.login with a null password and the login and
			// domain produced by the switch. Unlike the Login action, failures here set 401.
			if (error != null)
			{
				if (Sioux.IsWarning)
					Sioux.Warning($"Could not authenticate user '{login}' on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}: [{error.Code}] {error.Reason}");
				this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;
				return Json(error.AsSmartError(), JsonSettings);
			}
			if (login_result == null)
			{ //should not happen
				if (Sioux.IsWarning)
					Sioux.Warning($"Unknown error while performing login following SelfReg for user '{login}' on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}");
				this.Response.StatusCode = System.Net.HttpStatusCode.Unauthorized;
				return Json(WesError.ServerError("unknown").AsSmartError(), JsonSettings);
			}

			if (Sioux.IsInfo) Sioux.Info($"Login successful for '{login}' on Simulated Device '{this.QueueId}' from {Request.RemoteAddress}");
			// The same redirect as in Login is returned once registration and login both succeed.
			string redirectURL = this.ActionUrl("Jobs", "SimuWeb20", new { queueId = this.QueueId });
			return WesJson(new { Success = "Success", Url = redirectURL });
		}
	}
}
