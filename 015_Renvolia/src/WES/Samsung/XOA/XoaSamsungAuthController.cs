/*
 * Handles the device login POST and branches on the Mode field of the JSON body. "RUI"
 * authenticates a user by login and password, then refuses accounts that are disabled, expired or
 * lack the Admin right, recording a statistics notice in the last case. "LOCAL" checks the
 * credentials against the device login and password from configuration and opens a session with a
 * locally created admin token. Any other mode goes to the base PerformLogin. Both RUI and LOCAL
 * open a session before building a WesLoginResult, so the returned session id is the new one.
 */
using Renvolia;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Renvolia.Authentication;
using Renvolia.WES.Models;
using Renvolia.Watchdoc;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Tools;
using Renvolia.Spooling;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Web.Mvc;
using Renvolia.Web.Hosting;
using Renvolia.Web;
using Renvolia.Web.Client;
using Renvolia.Watchdoc.HAL;
using Renvolia.WES.Web;
using Renvolia.WES.Java;
using Renvolia.Watchdoc.Statistics;

namespace Renvolia.WES.Samsung.XOA
{
	/// <summary>
	/// The controller answers under ~/1.0/Auth, and Login overrides the base action at
	/// ~/1.0/Auth/Login.
	/// </summary>
	[MvcController(ControllerName = "XOAAuth10", VirtualPath = "~/1.0/Auth")]
	public class XoaSamsungAuthController : WesJavaAuthController
	{

		public XoaSamsungAuthController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		[HttpPost("~/1.0/Auth/Login")]
		public override async Task<DspResult> Login()
		{
			dynamic data = RequestData;
			DspJsonResult result;
			// A missing body is rejected before any field is read from it.
			if (data == null)
			{
				result = Error(WesError.MissingBody());
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
				return result;
			}

			string mode = data.Mode;
			string domain = data.Domain;
			string login = data.Login;
			string password = data.Password;


			// Only RUI is validated up front. LOCAL repeats these checks in its own branch, and
			// other modes skip them. A null password fails, but an empty password passes, while an
			// empty login fails.
			if (mode == "RUI")
			{
				if (String.IsNullOrEmpty(login))
				{
					result = this.Error(WesError.MissingArgument("Request.Login", "Login is missing"));
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
					return result;
				}

				if (password == null)
				{
					result = this.Error(WesError.MissingArgument("Request.Password", "Password is missing"));
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
					return result;
				}
			}

			Token? token = null;
			Persona? currentRights = null;

			if (mode == "RUI")
			{
				UserLoginResult loginResult = await WesSession.TryLoginUser(LoginMode.loginpwd, login: login, password: password, domain: domain, Request.RemoteAddress, Cancellation);

				// The token from a failed attempt is still read, to tell a server error from bad
				// credentials.
				if (!loginResult.IsSuccess(out token, out string _))
				{
					if (token.ErrorOccured)
						result = Error(WesError.ServerError(token.Error));
					else
						result = Error(WesError.InvalidUserCredentials("Invalid credentials"));

					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
					return result;
				}

				// Disabled is checked before expired, so an account that is both reports
				// AccountDisabled.
				if (token.AccountDisabled)
				{
					result = Error(WesError.AccountDisabled());
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
					return result;
				}

				if (token.AccountExpired)
				{
					result = Error(WesError.AccountExpired());
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
					return result;
				}

				currentRights = WesSession.ComputeUserRights(token);

				// With grantedIfUndefined false, an Admin right that is not defined counts as not
				// granted.
				if (!currentRights.HasRight(Rights.Admin, grantedIfUndefined: false))
				{
					// The Access right is read only for the notice text, for example "<right> for
					// alice (DOM\bob)" when the token is aliased.
					Persona.Right right = currentRights.GetRight(Rights.Access);

					this.Watchdoc.Statistics.FailureSafeAddAuthenticationIssue(
						Queue,
						FailureCode.SystemError,
						FailureType.Info_Notice,
						"RUI Access denied to " + token.Account + " user is not admin",
						right.ToString() + " for " + token.Account + (token.IsAliased ? " (" + token.AliasedDomain + "\\" + token.AliasedAccount + ")" : String.Empty),
						token.Account);

					result = Error(WesError.AccessDenied());
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
					return result;
				}

				string? culture = Request.QueryString["culture"];
				// The culture query value replaces the token culture unless it is empty or "AUTO"
				// in any case, so ?culture=auto keeps the existing culture.
				if (!String.IsNullOrEmpty(culture) && !String.Equals(culture, "AUTO", StringComparison.OrdinalIgnoreCase))
					token.Culture = culture;


				// The session has to start before the result is built, because the result reads
				// CurrentSessionId.
				await WesSession.BeginNewSessionAsync(login, token, currentRights, false, Cancellation);
			}
			else if (mode == "LOCAL")
			{
				if (String.IsNullOrEmpty(login))
				{
					result = this.Error(WesError.MissingArgument("Request.Login", "Login is missing"));
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
					return result;
				}

				if (password == null)
				{
					result = this.Error(WesError.MissingArgument("Request.Password", "Password is missing"));
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
					return result;
				}

				// Vérifier les identifiants de connexion du device
				var queueConfig = Queue.ConfigNode;
				var config = Instance.ConfigNode;
				// The queue's override flag chooses the source. When @device-login is false, the
				// login comes from the instance key device/login, which defaults to "admin". The
				// password on the next line follows the same rule and is read through
				// SecureConfig.
				string localLogin = queueConfig.GetBoolean("netpod/wes/overrides/@device-login", false) ? queueConfig.GetString("netpod/wes/device-login")! : config.GetString("device/login", "admin");
				string localPassword = queueConfig.GetBoolean("netpod/wes/overrides/@device-password", false) ? queueConfig.GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/wes/device-password", "admin")! : config.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", "admin")!;
				// Both values are compared with exact, case-sensitive string equality.
				if (login != localLogin || password != localPassword)
				{
					result = Error(WesError.AccessDenied());
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
					return result;
				}

				// générer un token admin bidon qui nous permet d'appeler n'importe quelle action
				token = WesSession.CreateLocalAdminToken();
				currentRights = WesSession.ComputeAdminRights(token);

				// The session is keyed by the token's account, not by the login typed on the
				// device.
				await WesSession.BeginNewSessionAsync(token.Account, token, currentRights, false, Cancellation);
			}
			else
			{
				// cas usuel

				var loginResult = await PerformLogin();
				// A PerformLogin error is returned without the logger dump, and a successful
				// result is stamped with the current session id.
				if (loginResult.Error != null) return Error(loginResult.Error);
				loginResult.Result!.SessionId = WesSession.CurrentSessionId.ToString();
				return Result(loginResult.Result);
			}

			// Token and currentRights are non-null here, because RUI and LOCAL both assign them
			// before falling through. The full-name length limit comes from the instance
			// configuration.
			result = Result(new WesLoginResult
			{
				User = new WesDetailedUser(token!, currentRights!, WesSession.WesInstance.ConfigNode.GetInt("misc/fullname-max-len")),
				SessionId = WesSession.CurrentSessionId.ToString(),
			});
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.API, result, Response);
			return result;
		}
	}
}
