/*
 * Handles the JSON RPC calls that an OpenPlatform device's web UI posts to WES: login, card
 * self-registration, cancelling self-registration, and going back to the home screen. Each action
 * first records the request, checks its arguments and answers with a JSON error object on the
 * first failure. On success it signs the user in on the server side, sets quota prices and logs
 * the user in on the device through its SOAP handle. It then either returns a NextStep URL for the
 * page script or schedules a native-screen redirect. That redirect runs only after the success
 * response has been built, so the response gets out before the device switches screens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Threading.Tasks;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Hosting;
using Renvolia.WES.Models;
using Renvolia.WES.Web;
using Renvolia.Web.Soap;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	using System.Net;
	using Renvolia.WES.OpenPlatform;

	/// <summary>Controller for the RPC API for version 2.0 of Watchdoc WES for an OpenPlatform device</summary>
	[MvcController(ControllerName = "OpenPlatformRpc20", VirtualPath = "~/2.0/Rpc")]
	public class OpenPlatformRpcController : WesWebRpcV2Controller
	{

		/// <summary>
		/// Static logger shared by every controller instance; each call first checks the matching
		/// level flag so the message is only formatted when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "OpenPlatformRpcController");

		public OpenPlatformRpcController(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		/// <summary>
		/// Resolves the device session for this request from the caller's address, whether the call
		/// is local, and the "queueId" request parameter; OpenPlatformHelper does the actual
		/// lookup.
		/// </summary>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string remoteAddress = this.Request.RemoteAddress;
			bool isLocal = this.Request.IsLocal;
			string queueId = this.Request.Params.AsString("queueId");
			return await OpenPlatformHelper.GetSessionHandler(this.Watchdoc, remoteAddress, isLocal, queueId, this.Cancellation);
		}

		#region post actions

		/// <summary>
		/// Validates Mode, Login and Password, signs the user in on the server, then logs the same
		/// user in on the device. Each failure returns a JSON object with an Error member.
		/// </summary>
		[HttpPost]
		public async Task<DspResult> Login()
		{
			DumpJsonRequest();
			// A null body means nothing could be read, and the shared MissingBody response is
			// returned before any field is touched.
			dynamic res = this.BodyAsDynamic();

			if (res == null)
			{
				return MissingBody();
			}

			//get args
			if (!Enum.TryParse<LoginMode>(res.Mode, out LoginMode mode))
			{
				// Mode is parsed case-sensitively against LoginMode names here, unlike SelfReg,
				// which ignores case; an unknown value is answered with 400 and an InvalidArgument
				// error naming it.
				this.Response.StatusCode = HttpStatusCode.BadRequest;
				var jsonRes = WesJson(
					new
					{
						Error = WesError.InvalidArgument("Mode", "Invalid login mode " + res.Mode),
					},
					null, JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes, this.Response);
				return jsonRes;
			}
			string login = res.Login;
			string password = res.Password;
			// The request's Domain field is passed to the session login in the domain position.
			string whiteCode = res.Domain;

			//check/adjust args
			if (string.IsNullOrEmpty(login))
			{
				// An empty or missing login is rejected with 400 before any session work is done.
				this.Response.StatusCode = HttpStatusCode.BadRequest;
				var jsonRes = WesJson(
					new
					{
						Error = WesError.MissingArgument("login", "Login cannot be empty")
					},
					null, JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes, this.Response);
				return jsonRes;
			}

			// A password is required only in loginpwd mode, and only null counts as missing, so an
			// empty string passes on to the session login.
			if (mode == LoginMode.loginpwd && password == null)
			{
				this.Response.StatusCode = HttpStatusCode.BadRequest;
				var jsonRes = WesJson(
					new
					{
						Error = WesError.MissingArgument("password", "Password cannot be empty")
					},
					null, JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes, this.Response);
				return jsonRes;
			}

			//do the login
			(var result, var err) = await this.WesSession.Login(mode, login, password, whiteCode, this.Request.RemoteAddress, this.Cancellation);	//no live cancel
			// The session login reports failure either as an error object, which is returned to
			// the page as is, or as a null result, which becomes a generic "unknown" server error
			// below.
			if (err != null)
			{
				if(Sioux.IsWarning) Sioux.Warning($"Error [{err.Code}|{err.Reason}] while performing login on OpenPlatform Device '{this.QueueId}' at {this.Request.RemoteAddress}");

				var jsonErrorRes = Json(
					new
					{
						Error = err
					},
					JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonErrorRes, this.Response);
				return jsonErrorRes;
			}

			if (result == null)
			{
				if(Sioux.IsWarning) Sioux.Warning($"unknown error while performing login on queue {this.QueueId}");
				var errorRes = Json(
					new
					{
						Error = WesError.ServerError("unknown")
					},
					JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, errorRes, this.Response);
				return errorRes;
			}

			if(Sioux.IsDebug) Sioux.Debug($"Queue[{this.QueueId}] user[{result.User.Login}] successfully authenticated, performing soap login");

			// The session handler is assumed to be an OpenPlatformSessionHandler; its device
			// object carries all the SOAP calls to the printer that follow.
			var soap = ((OpenPlatformSessionHandler)this.WesSession).OpenPlatformDevice;

			//Setup quota for this user (if enabled), else nothing will be printed. Just do this first and don't normally check for errors or anything.
			if (this.WesSession.QuotaEnabled)
			{
				//setup prices
				WesPrice printPrice = null;
				// If the user's price list has several Copy or Print entries, the last one of each
				// type wins.
				WesPrice copyPrice = null;
				foreach (var price in result.User.Prices)
				{
					if (price.Type == WesJobType.Copy) // enum the other way
						copyPrice = price;
					else if (price.Type == WesJobType.Print) // enum the other way
						printPrice = price;
				}
				// When the user has no copy price, the session's own copy price info is used; the
				// print price has no such fallback and may stay null.
				if(copyPrice == null)
					copyPrice = this.WesSession.GetPriceInfo(WesJobType.Copy);

				// A failure here is only logged, and login goes on with whatever quota settings
				// the device already holds.
				var setQuotaSettings = await soap.SetQuotaManagementSettings(this.WesSession.Logger, copyPrice, printPrice, this.Cancellation);
				if (setQuotaSettings.HasFailed)
				{
					if(Sioux.IsWarning) Sioux.Warning(String.Format("Queue[{0}], user[{1}] setQuotaSettings failed {2}, will use settings that were previously set.", this.QueueId, result.User.Login, setQuotaSettings.Error?.Message));
				}
			}
			// The device login culture is the user's own culture when set, otherwise the session
			// culture.
			var soapLogin = await soap.LoginAsync( result.User, //userinfo extracted from queryjobs
																			this.WesSession.UserRights, //user rights extracted from soaplogin
																			result.User.Culture ?? this.WesSession.Culture, //culture specified in user or queue's default
																			this.WesSession.Logger, this.Cancellation);	//login the users in the printer and set its language according to its preferences

			// If the device login fails, its message is wrapped in a ServerError and no redirect
			// is attempted.
			if (soapLogin.HasFailed)
			{
				if(Sioux.IsWarning) Sioux.Warning("error while performing MFP login : " + soapLogin.Error?.Message);
				var errorRes = Json(
					new
					{
						Error = WesError.ServerError(soapLogin.Error?.Message)
					},
					JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, errorRes, this.Response);
				return errorRes;
			}

			if(Sioux.IsDebug) Sioux.Debug("Queue[" + this.QueueId + "] user[" + result.User.Login + "] sucessfully logged in, performing redirection");

			//Redirection of MFP
			bool redirecting = false;
			// ALWAYSHOME is the default target; redirecting stays false unless a case below sets
			// it, so a redirect mode that no case handles just returns a plain Success.
			RedirectionMode redirectTo = RedirectionMode.ALWAYSHOME;
			switch (this.Instance.RedirectMode)
			{
				case RedirectionMode.ALWAYSJOBS:
					// The device browser is sent to an absolute URL. The "device/ssl/web-ui"
					// setting (default true) picks an endpoint of the matching security, and the
					// first endpoint is used if none matches.
					var secure = this.WesSession.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", true);
					var endpoint = this.Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure == secure) ?? this.Watchdoc.HttpServer.EndPoints.First();
					var openModeRelativeUrl = ActionUrl("Jobs", "OpenPlatformWeb20", new { queueId = this.WesSession.Queue.Id });
					var openModeFullUrl = $"{(endpoint.Secure ? "https://" : "http://")}{this.WesSession.WesInstance.ServerAddress}:{endpoint.PublicPort.ToString()}{openModeRelativeUrl}";
					await soap.ChangeBrowserUrl(openModeFullUrl, this.WesSession.Logger, this.Cancellation);
					// The page also gets the relative Jobs URL as NextStep, so its script can
					// navigate even though the browser URL was already changed.
					var jsonOkRes = WesJson(
						new
						{
							Success = "Success",
							NextStep = ActionUrl("Jobs", "OpenPlatformWeb20", new { queueId = this.WesSession.Queue.Id })
						});
					this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonOkRes, this.Response);
					if(Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] user[" + result.User.Login + "] sucessfully logged in, js will redirect to jobs");
					return jsonOkRes;

				// Both modes become a native-screen redirect; RedirectToNativeScreen maps
				// ALWAYSCOPY to the Copy screen and anything else to Menu.
				case RedirectionMode.ALWAYSHOME:
				case RedirectionMode.ALWAYSCOPY:
					redirecting = true;
					redirectTo = this.Instance.RedirectMode;
					break;

				case RedirectionMode.AUTOJOBS:
					// With no pending jobs (JobsCount zero or below) the user goes to the home
					// screen; otherwise it goes to the jobs page exactly as in ALWAYSJOBS.
					if (result.JobsCount <= 0)
					{
						redirecting = true;
						redirectTo = RedirectionMode.ALWAYSHOME;
						break;
					}
					var secureAutoJobs = this.WesSession.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", true);
					var endpointAutoJobs = this.Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure == secureAutoJobs) ?? this.Watchdoc.HttpServer.EndPoints.First();
					var openModeRelativeUrlAutoJobs = ActionUrl("Jobs", "OpenPlatformWeb20", new { queueId = this.WesSession.Queue.Id });
					var openModeFullUrlAutoJobs = $"{(endpointAutoJobs.Secure ? "https://" : "http://")}{this.WesSession.WesInstance.ServerAddress}:{endpointAutoJobs.PublicPort.ToString()}{openModeRelativeUrlAutoJobs}";
					await soap.ChangeBrowserUrl(openModeFullUrlAutoJobs, this.WesSession.Logger, this.Cancellation);
					var jsonOkResAutoJobs = WesJson(
						new
						{
							Success = "Success",
							NextStep = ActionUrl("Jobs", "OpenPlatformWeb20", new { queueId = this.WesSession.Queue.Id })
						});
					this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonOkResAutoJobs, this.Response);
					if(Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] user[" + result.User.Login + "] sucessfully logged in, js will redirect to jobs");
					return jsonOkResAutoJobs;
			}

			//NATIVE SCREEN REDIRECT
			//we want to return the success response before executing the redirect, otherwise we could have cancelled our own request...
			//and as the redirection might take a second, we just wait 600ms...
			var okRes = WesJson(
				new
				{
					Success = "Success"
				}
			);
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, okRes, Response);
			// The redirect is scheduled rather than awaited, so this method returns okRes right
			// away.
			if (redirecting)
			{
				if(Sioux.IsInfo) Sioux.Info($"Queue[{this.QueueId}] user[{result.User.Login}] sucessfully logged in, will perform redirection to {redirectTo} in 600ms");
				// Adds a spread of 0 to 252 ms based on the current clock milliseconds; for
				// example, 500 ms gives 500 % 7 = 3, so 42 × 3 = 126 and a delay of 726 ms.
				int variation = 42 * (DateTime.Now.Millisecond % 7);
				// The continuation runs whether the delay finishes or is cancelled by the request
				// token, and the redirect itself gets CancellationToken.None, so it is not tied to
				// the request's lifetime.
				var sleep = Task.Delay(TimeSpan.FromMilliseconds(600 + variation), this.Cancellation)
					.ContinueWith(t => RedirectToNativeScreen(redirectTo, (OpenPlatformSessionHandler)this.WesSession, CancellationToken.None));
			}
			return okRes;
		}

		/// <summary>
		/// Binds a card to a user account using the instance's configured self-registration mode,
		/// signs that user in, and on MDS-mode devices logs them in on the device and redirects as
		/// Login does.
		/// </summary>
		[HttpPost]
		public async Task<DspResult> SelfReg()
		{
			DumpJsonRequest();
			// The feature switch is checked before the body is read, so a disabled instance
			// answers with a ConfigError and 400 whatever was posted.
			if (!Instance.SelfRegEnabled)
			{
				if(Sioux.IsWarning) Sioux.Warning($"Config Error : Trying to perform selfreg while it is disabled on OpenPlatform Device '{this.QueueId}' at {this.Request.RemoteAddress}");
				this.Response.StatusCode = HttpStatusCode.BadRequest;
				var disabled = Json(new
				{
					Error = WesError.ConfigError("SelfReg", "SelfReg is disabled")
				},
				JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, disabled, this.Response);
				return disabled;
			}
			dynamic re = this.BodyAsDynamic();
			if (re == null)
			{
				if(Sioux.IsWarning) Sioux.Warning($"[{this.QueueId}] Empty body in Selfreg request");
				return MissingBody();
			}
			string login = re.Login;
			string password = re.Password;
			string cardId = re.CardId;
			// The body's Mode field is parsed ignoring case; a missing or unknown value gives an
			// InvalidArgument error.
			string module = re.Mode;
			LoginMode mode;
			if (string.IsNullOrEmpty(module) || !Enum.TryParse(module, true, out mode))
			{
				var jsonRes = Json(new
					{
						Error = WesError.InvalidArgument("mode")
					},
					JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes, this.Response);
				return jsonRes;
			}
			// The card id and login are both required whatever the mode; these validation errors
			// do not set the status code.
			if (string.IsNullOrEmpty(cardId))
			{
				var jsonRes = Json(new
					{
						Error = WesError.MissingArgument("cardId")
					},
					JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes, this.Response);
				return jsonRes;
			}
			if (string.IsNullOrEmpty(login))
			{
				var jsonRes = Json(new
					{
						Error = WesError.MissingArgument("login")
					},
					JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes, this.Response);
				return jsonRes;
			}
			// A password is required for both loginpwd and loginpin modes; as in Login, only null
			// counts as missing.
			if(mode == LoginMode.loginpwd || mode == LoginMode.loginpin)
			{
				if(password == null)
				{
					var jsonRes = Json(new
						{
							Error = WesError.MissingArgument("password")
						},
						JsonSettings
					);
					this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes, this.Response);
					return jsonRes;
				}
			}

			// aliasDir stays null except in PUK mode, which yields the directory of the mapped
			// account. It is later passed as the login domain.
			string mapErr = null;
			string aliasDir = null;
			//aliases
			string selfRegMode = Instance.SelfRegMode;
			// The account that is finally signed in: PUK mode maps the card to an aliased user,
			// while LOGINPWD and LOGINPIN use the posted login.
			string aliasedUser;
			// The mode is matched as an exact, case-sensitive string; any other value is reported
			// as a configuration error.
			if (selfRegMode == "PUK")
			{
				if (!WesSession.SelfReg(cardId, login, out aliasedUser, out aliasDir))
				{
					string errMessage = WesSession.LastErrorMessage;
					if(Sioux.IsWarning) Sioux.Warning($"error [{errMessage}] while performing selfreg on queue {QueueId}");
					var jsonErrRes = Json(new { Error = new WesError { Code = WesErrorCode.AuthenticationError, Reason = "InvalidUserCredentials", Message = errMessage } });
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonErrRes, this.Response);
					return jsonErrRes;
				}
			}
			else if (selfRegMode == "LOGINPWD")
			{
				// Every self-registration failure is returned as AuthenticationError with reason
				// InvalidUserCredentials, carrying the session's message.
				if (!WesSession.SelfReg(cardId, login, password, out mapErr))
				{
					if(Sioux.IsWarning) Sioux.Warning($"error [{mapErr}] while performing selfreg on queue {this.QueueId}");
					var jsonErrRes = Json(new { Error = new WesError { Code = WesErrorCode.AuthenticationError, Reason = "InvalidUserCredentials", Message = mapErr } });
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonErrRes, this.Response);
					return jsonErrRes;
				}
				aliasedUser = login;
			}
			else if (selfRegMode == "LOGINPIN")
			{
				// Unlike the two other modes, LOGINPIN registration is awaited and returns a
				// success flag together with an error message.
				var selfReg = await this.WesSession.SelfRegLoginPIN(cardId, login, password, this.Cancellation);
				bool opVal;
				(opVal, mapErr) = selfReg;
				if (!opVal)
				{
					if(Sioux.IsWarning) Sioux.Warning($"error [{mapErr}] while performing selfreg on queue {this.QueueId}");

					var jsonErrRes = Json(new
					{
						Error = new WesError
						{
							Code = WesErrorCode.AuthenticationError,
							Reason = "InvalidUserCredentials",
							Message = mapErr
						}
					}
					);
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonErrRes, this.Response);
					return jsonErrRes;
				}
				aliasedUser = login;
			}
			else
			{
				if(Sioux.IsWarning) Sioux.Warning($"Config Error : Unknown Selfreg mode [{selfRegMode}] for queue {this.QueueId}");
				var jsonErrRes = Json(new
				{
					Error = WesError.ConfigError("SelfReg", $"unknown selfreg mode {selfRegMode}")
				}
				);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonErrRes, this.Response);
				return jsonErrRes;
			}
			if(Sioux.IsDebug) Sioux.Debug("Queue[" + this.QueueId + "] successfully registered card[" + cardId + "] to user[" + aliasedUser + "], processing login");

			//Authenticate the mapped user
			(var result, var err) = await this.WesSession.Login(LoginMode.login, aliasedUser, null, aliasDir, this.Request.RemoteAddress, this.Cancellation);	//no live cancel

			// The mapped user is signed in with LoginMode.login and no password, since the card
			// registration above has already validated the credentials.
			if (err != null)
			{
				if(Sioux.IsWarning) Sioux.Warning($"could not perform login with login [{aliasedUser}] after selfreg on queue {this.QueueId}");
				var jsonErrRes = Json(
					new
					{
						Error = err
					}
				);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonErrRes, this.Response);
				return jsonErrRes;
			}

			if (result == null)
			{
				if(Sioux.IsWarning) Sioux.Warning($"unknown error while performing login after selfreg [login={aliasedUser}] on queue {this.QueueId}");
				var errorRes = Json(
					new
					{
						Error = WesError.ServerError("unknown")
					}
				);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, errorRes, this.Response);
				return errorRes;
			}

			if(Sioux.IsDebug) Sioux.Debug("Queue[" + this.QueueId + "] sucessfully authenticated user [" + aliasedUser + "] performing soap login");

			var soap = ((OpenPlatformSessionHandler)this.WesSession).OpenPlatformDevice;

			// Outside MDS mode, no device login, quota setup or redirect is done; the page is only
			// sent to the SelfRegDone page.
			if (!((OpenPlatformSessionHandler)this.WesSession).IsMDSMode)
			{
				var res = WesJson(new
				{
					Success = "Success",
					NextStep = ActionUrl("SelfRegDone", "OpenPlatformWeb20", new { queueId = this.QueueId })
				}
				);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
				if(Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] selfreg successful for user[" + aliasedUser + "], redirecting to SelfRegDone page...");
				return res;
			}

			// Setup quota for this user (if enabled), else nothing will be printed.
			if (WesSession.QuotaEnabled)
			{
				//setup prices
				WesPrice printPrice = null;
				// The price selection and quota setup are the same as in Login: the last entry of
				// each type wins, copy falls back to session info, and a failure is only logged.
				WesPrice copyPrice = null;
				foreach (var price in result.User.Prices)
				{
					if (price.Type == WesJobType.Copy) // enum the other way
						copyPrice = price;
					else if (price.Type == WesJobType.Print) // enum the other way
						printPrice = price;
				}
				if (copyPrice == null)
					copyPrice = WesSession.GetPriceInfo(WesJobType.Copy);

				var setQuotaSettings = await soap.SetQuotaManagementSettings(this.WesSession.Logger, copyPrice, printPrice, this.Cancellation);
				if (setQuotaSettings.HasFailed)
				{
					if(Sioux.IsWarning) Sioux.Warning($"queue[{this.QueueId}], user[{result.User.Login}] setQuotaSettings failed {setQuotaSettings.Error?.Message}, will use settings that were previously set.");
				}
			}
			var soapLogin = await soap.LoginAsync(result.User, //userinfo extracted from queryjobs
																			WesSession.UserRights, //user rights extracted from soaplogin
																			result.User.Culture ?? WesSession.Culture, //culture specified in user or queue's default
																			this.WesSession.Logger, this.Cancellation);
			if (soapLogin.HasFailed)
			{
				if(Sioux.IsWarning) Sioux.Warning("error while performing MFP login : " + soapLogin.Error?.Message);
				var errorRes = Json(
					new
					{
						Error = WesError.ServerError(soapLogin.Error?.Message)
					},
					JsonSettings
				);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, errorRes, this.Response);
				return errorRes;
			}

			if(Sioux.IsDebug) Sioux.Debug("Queue[" + this.QueueId + "] sucessfully logged in user[" + aliasedUser + "], performing redirect");

			//Redirection of MFP
			bool redirecting = false;
			RedirectionMode redirectTo = RedirectionMode.ALWAYSHOME;
			// The redirect choice matches Login, except that the jobs cases here only return the
			// relative NextStep URL and do not change the device browser URL.
			switch (this.Instance.RedirectMode)
			{
				case RedirectionMode.ALWAYSJOBS:
					var jsonRes = WesJson(
						new
						{
							Success = "Success",
							NextStep = ActionUrl("Jobs", "OpenPlatformWeb20", new { queueId = this.QueueId })
						});
					this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes, this.Response);
					if(Sioux.IsInfo) Sioux.Info("Queue[" + this.QueueId + "] user[" + aliasedUser + "] sucessfully logged in, js will redirect to jobs");
					return jsonRes;

				case RedirectionMode.ALWAYSHOME:
				case RedirectionMode.ALWAYSCOPY:
					redirecting = true;
					redirectTo = this.Instance.RedirectMode;
					break;

				case RedirectionMode.AUTOJOBS:
					// When jobs are pending the page is sent to Jobs; otherwise it falls through
					// to a home-screen redirect.
					if (result.JobsCount > 0)
					{
						var jsonRes2 = WesJson(
							new
							{
								Success = "Success",
								NextStep = ActionUrl("Jobs", "OpenPlatformWeb20", new { queueId = this.QueueId })
							});
						this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes2, this.Response);
						return jsonRes2;
					}
					redirecting = true;
					redirectTo = RedirectionMode.ALWAYSHOME;
					break;
			}

			//NATIVE SCREEN REDIRECT
			//we want to return the success response before executing the redirect, otherwise we could have cancelled our own request...
			//and as the redirection might take a second, we just wait 300ms...
			var okRes = WesJson(
				new { Success = "Success" }
			);
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, okRes, Response);
			if (redirecting)
			{
				if(Sioux.IsInfo) Sioux.Info($"Queue[{this.QueueId}] user[{aliasedUser}] sucessfully logged in, will perform redirection to {redirectTo} in 600ms");
				int variation = 42 * (DateTime.Now.Millisecond % 7);
				// The base delay here is 300 ms plus the same clock-based spread of 0 to 252 ms.
				var sleep = Task.Delay(TimeSpan.FromMilliseconds(300 + variation), this.Cancellation)
					.ContinueWith(t => RedirectToNativeScreen(redirectTo, (OpenPlatformSessionHandler)this.WesSession, CancellationToken.None));
			}
			return okRes;
		}

		/// <summary>
		/// Tells the device session that self-registration was abandoned, then answers Success with
		/// a null Error.
		/// </summary>
		[HttpPost]
		public async Task<DspResult> SelfRegCanceled()
		{
			DumpJsonRequest();
			// A session of any other handler type cannot cancel self-registration, and it gets a
			// "sessioninvalid" server error.
			var session = this.WesSession as OpenPlatformSessionHandler;
			if (session == null)
			{
				var jsonRes = WesJson(new { Error = WesError.ServerError("sessioninvalid") });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonRes, this.Response);
				return jsonRes;
			}
			await session.SelfRegCancel(this.Cancellation);
			var jsonOkRes = WesJson(new { Success = "Success", Error = (WesError)null });
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonOkRes, this.Response);
			return jsonOkRes;
		}

		/// <summary>
		/// redirect the user currently logged to the home screen
		/// </summary>
		[HttpPost]
		public async Task<DspResult> Home()
		{
			DumpJsonRequest();

			// A non-null UserToken counts as a logged-in user; the redirect is awaited here with
			// the request token, unlike the delayed ones after login.
			if (this.UserToken != null)
			{
				//if user is logged, then force redirection to home
				await RedirectToNativeScreen(RedirectionMode.ALWAYSHOME, (OpenPlatformSessionHandler)this.WesSession, this.Cancellation);
			}
			else
			{
				//if no user logged, then redirect to login ui
				var openModeRelativeUrl = OpenPlatformHelper.MvcApp.GenerateActionUrl("Login", "OpenPlatformWeb20", new { queueId = this.QueueId });
				// With no user logged in, the device browser is sent back to the Login page at an
				// absolute URL built the same way as the Jobs URL in Login.
				var secure = this.WesSession.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", true);
				var endpoint = this.Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure == secure) ?? this.Watchdoc.HttpServer.EndPoints.First();
				var openModeFullUrl = $"{(endpoint.Secure ? "https://" : "http://")}{Instance.ServerAddress}:{endpoint.PublicPort}{openModeRelativeUrl}";
				await ((OpenPlatformSessionHandler) this.WesSession).OpenPlatformDevice.ChangeBrowserUrl(openModeFullUrl, this.WesSession.Logger, this.Cancellation);
			}

			// Both branches reach this plain Success; the result of the device call is not
			// checked.
			return Success();
		}


		/// <summary>
		/// Switches the device to a native screen and retries while it reports ERR_EBS_DEVICE_BUSY.
		/// It is called both on a timer after login and directly from Home.
		/// </summary>
		private async Task RedirectToNativeScreen(RedirectionMode redirection, OpenPlatformSessionHandler session, CancellationToken ct)
		{
			// Only ALWAYSCOPY picks the Copy screen; every other mode, ALWAYSHOME included, goes
			// to Menu.
			string screenName = redirection == RedirectionMode.ALWAYSCOPY ? "Copy" : "Menu";
			if(Sioux.IsProfile) Sioux.Debug($"Redirecting OpenPlatform device '{this.QueueId}' at {session.IpAddress} to native screen '{screenName}'...");

			var redirect = await session.OpenPlatformDevice.RedirectToNativeScreen(screenName, session.Logger, ct);

			// At most four device calls are made: the first, plus up to three retries of 300 ms
			// each (6 × 50).
			int retries = 0;
			while (retries < 3)
			{
				// A failure without a SOAP fault, or a success, ends the loop; only faults with a
				// known type can be retried.
				if (redirect.HasFailed && redirect.ResultFault != null)
				{
					// The fault type is read from the eBridge service exception in the fault
					// detail.
					string faultDetailEbs = redirect.ResultFault.Detail.eBridgeServiceException.FaultType;
					switch (faultDetailEbs)
					{
						// For example, if the first call and the first retry both report busy and
						// the second retry succeeds, retries is 2 when the loop sees success and
						// logs it.
						case "ERR_EBS_DEVICE_BUSY":
							//resend after a short delay
							retries++;
							if(Sioux.IsDebug) Sioux.Debug($"Attempt to redirect OpenPlatform device '{this.QueueId}' at {session.IpAddress} to screen '{screenName}' failed because the device is busy (#{retries}). Will retry shortly...");
							await Task.Delay(TimeSpan.FromMilliseconds(6 * 50), ct);
							redirect = await session.OpenPlatformDevice.RedirectToNativeScreen(screenName, session.Logger, ct);
							break;
						// Any other fault type is logged with its reason text and ends the
						// redirect without retrying.
						default:
							if(Sioux.IsWarning) Sioux.Warning($"Attempt to redirect OpenPlatform device '{this.QueueId}' at {this.WesSession.IpAddress} to Menu native screen failed: [{faultDetailEbs}] {redirect.ResultFault.ReasonText}");
							return;
					}
				}
				else
				{
					// The success message is only logged when at least one retry was needed.
					if (retries > 0)
					{
						if(Sioux.IsInfo) Sioux.Debug($"Redirected OpenPlatform device '{this.QueueId}' at {this.WesSession.IpAddress} to Menu native screen after {retries} attempts!");
					}
					break;
				}
			}
		}
		#endregion

	}
}
