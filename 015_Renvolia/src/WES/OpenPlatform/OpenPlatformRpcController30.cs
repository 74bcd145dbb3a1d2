/*
 * Handles the version 3.0 RPC calls made from an OpenPlatform device session. It logs an
 * administrator or a user into the device and then sends the device either to a native screen or
 * to a web page. It overrides base-class hooks for finding the session, checking a login and the
 * steps after login or billing-code selection. Logins are tied to a WESAuth cookie that holds a
 * nonce token from WesSession and expires two hours after it is issued. SetCookie renews that
 * cookie and points the browser to PostLoginRedirect, which checks it again through CheckLogin
 * before redirecting. Background redirects start 600 ms after a successful login, and the private
 * helpers retry while the device reports ERR_EBS_DEVICE_BUSY.
 */
namespace Renvolia.WES.OpenPlatform
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Authentication;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc;
	using Renvolia.Web.Soap;
	using Renvolia.Watchdoc;
	using Renvolia.Watchdoc.Instances;
	using Renvolia.WES.Web.V30.Controllers;
	using Renvolia.WES.Models;
	using NodaTime;
	using WesCtx = Renvolia.Watchdoc.SpoolMonitor.WatchdocContext;

	#region Controller

	[MvcController(ControllerName = "OpenPlatformRpc30", VirtualPath = "~/3.0/Rpc")]
	public class OpenPlatformRpcController30 : Wes30RpcControllerBase
	{
		#region Private Members...

		/// <summary>
		/// Static logger shared by every controller instance. Each call first checks IsInfo,
		/// IsWarning and similar flags, so messages are only built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WESOPENPLATFORM", "OpenPlatformRpcCtrl30");

		#endregion

		#region Constructors...

		public OpenPlatformRpcController30(WesCtx watchdoc)
			: base(watchdoc)
		{
		}

		/// <summary>
		/// Finds the session handler from the caller's remote address, whether the request is
		/// local, and the deviceId request parameter. A null result from the helper becomes an
		/// InvalidOperationException instead of a null session.
		/// </summary>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			string origin = this.Request.RemoteAddress;
			bool localhost = this.Request.IsLocal;
			string deviceId = this.Request.Params.AsString("deviceId");

			return (
				await OpenPlatformHelper.GetSessionHandler(this.Watchdoc, origin, localhost, deviceId, this.Cancellation)
			) ?? throw new InvalidOperationException("could not map sessionHandler");
		}

		/// <summary>
		/// Decides whether the request belongs to a logged-in user. When user checking is disabled,
		/// or history is off, or the session is not in MDS mode, the answer is simply whether a
		/// token exists. Otherwise the WESAuth cookie must be present and decrypt to a domain and
		/// account that match the token, or that can log in again when there is no token.
		/// </summary>
		internal override async Task<bool> CheckLogin(DspWebRequest req, Token token)
		{

			var device = WesSession as OpenPlatformSessionHandler;

			// if the device checkUser service is explicitly disabled, we continue
			if (WesSession.WesInstance.ConfigNode.GetBoolean("device/disable-usercheck", false))
			{
				// The instance-wide switch comes first, so it overrides the queue-level history
				// setting that is checked below.
				return token != null;
			}

			// if user history is not enabled, or we are not in mds, we continue
			if (!WesSession.Queue.ConfigNode.GetBoolean("netpod/wes/ewb-history-enabled", false) || !device.IsMDSMode)
			{
				return token != null;
			}

			//first thing we do is try to decipher the cookie
			var auth = req.Cookies[AUTH_COOKIE_NAME];
			// A missing or empty cookie fails the check even when a token exists.
			if (string.IsNullOrEmpty(auth)) return false;

			(string domain, string account, var timestamp, var identified) = WesSession.DecryptNonceToken(auth);

			// if the MFP has already a session?

			if (token != null)
			{ // in case we have a valid session on the mfp
				// Uses C# string equality, which is exact and case-sensitive: a cookie for account
				// "Bob" does not match a token named "bob".
				return token.Domain == domain && token.Name == account;
			}
			else
			{ // in case we need to gather from the ldap

				// Logs in again using only the account and domain taken from the cookie; the
				// password argument is null. Success requires no error and a non-null result.
				var (res, err) = await WesSession.Login(LoginMode.login, account, null, domain, this.Request.RemoteAddress, this.Cancellation, true, false);
				return err == null && res != null;

			}
		}

		/// <summary>
		/// Route values for URLs built by this controller. With no session, deviceId becomes null.
		/// </summary>
		protected override object GetRoutingParams()
		{
			return new { deviceId = WesSession?.QueueId };
		}

		#endregion

		/// <summary>
		/// Checks the JSON body's Password against the configured device password. On a match, it
		/// logs a local admin token into the device and schedules a return to the home screen. A
		/// wrong password gives 401 Unauthorized.
		/// </summary>
		public override async Task<DspResult> AdminLogin()
		{
			this.WesSession.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			if (Sioux.IsInfo)
			{
				Sioux.Info("Queue[" + QueueId + "] adminLogin called from toshiba mfp at " + this.Request.RemoteAddress);
			}

			// A missing body or Password gives null, which only matches if the configured password
			// is also null; both lookups default to "admin".
			string adminPassword = this.Request.GetBodyAsJson().AsObject()?.Get<string>("Password");
			var configNode = this.WesSession.Queue.ConfigNode;
			var instanceConfigNode = this.WesSession.WesInstance.ConfigNode;
			// Note: pour cas des AB (qui sinon ne pouvaient pas changer le device-password, @device-password prendra le pas sur device-password car il est géré par l'instance...

			string devicePassword = configNode.GetBoolean("netpod/wes/overrides/@device-password", false) ?
				configNode.GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/wes/device-password", "admin")
				: instanceConfigNode.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", "admin");

			DspResult res;
			// Plain ordinal comparison of the plain-text password from the body with the decrypted
			// configured password.
			if (adminPassword == devicePassword)
			{ // the provided password is the same as the queue/device password

				// The rights sent to the device are computed from the local admin token, not from
				// any user session.
				var token = this.WesSession.CreateLocalAdminToken();
				var userRight = this.WesSession.ComputeAdminRights(token);

				var device = ((OpenPlatformSessionHandler)WesSession).OpenPlatformDevice;
				var resp = await device.LoginAsync(
					login: token.Name,
					email: token.EMail,
					quota: WesSession.Quota,
					rights: userRight,
					culture: token.Culture ?? WesSession.Culture,
					logger: WesSession.Logger,
					ct: this.Cancellation);

				// A failed device login returns ServerError right away, so no home redirect is
				// scheduled.
				if (resp.HasFailed)
				{
					if (Sioux.IsWarning)
						Sioux.Warning("error while performing MFP login : " + resp.Error?.Message);
					return ToResponse(new RpcCallResponse { Success = false, Error = "ServerError", Message = resp.Error?.Message }, null);
				}
				if (Sioux.IsInfo)
				{
					Sioux.Info("Queue[" + WesSession.QueueId + "] user[" + token.Name + "] sucessfully logged in, will perform redirection to HOME in 600ms");
				}

				// Fire-and-forget: the response returns first, and the redirect runs 600 ms later.
				// ContinueWith runs even if the request token cancels the delay, and the redirect
				// gets CancellationToken.None, so the end of the request does not cut it short.
				_ = Task.Delay(TimeSpan.FromMilliseconds(600), this.Cancellation)
					.ContinueWith(t => RedirectToNativeScreen(RedirectionMode.ALWAYSHOME, (OpenPlatformSessionHandler)WesSession, CancellationToken.None));
				res = Success();
			}
			else
				res = Failed(HttpStatusCode.Unauthorized, null);
			WesSession.Logger.DumpDspResponse(WesTraceLevel.RPC, res, Response);
			return res;
		}

		/// <summary>Billing code selection is accepted with no further action.</summary>
		protected override Task<RpcCallResponse> OnAfterBillingCodeSelection()
		{
			return Task.FromResult(new RpcCallResponse { Success = true });
		}

		/// <summary>
		/// Runs after a user has logged in. It first pushes copy and scan prices to the device when
		/// quota is enabled. A self-registration session, which is not in MDS mode, is then sent to
		/// SelfregDone. Otherwise the user is logged into the device and a redirect is scheduled
		/// according to the instance's RedirectMode. Both success paths set a fresh two-hour
		/// WESAuth cookie.
		/// </summary>
		protected override async Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
		{
			var soapDevice = ((OpenPlatformSessionHandler)WesSession).OpenPlatformDevice;
			if (WesSession.QuotaEnabled)
			{
				WesPrice cp = WesSession.GetPriceInfo(WesJobType.Copy);
				WesPrice sp = WesSession.GetPriceInfo(WesJobType.Scan);
				var quotaResp = await soapDevice.SetQuotaManagementSettings(WesSession.Logger, cp, sp, this.Cancellation);
				// A failed quota push is only logged; login goes on with whatever settings the
				// device already has.
				if (quotaResp.HasFailed && Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + this.QueueId + "], user[" + this.UserToken.Name + "] setQuotaSettings failed " + quotaResp.Error?.Message + ", will use settings that were previously set.");
				}
			}

			// Self-registration skips the device login entirely and only issues the cookie and the
			// redirect to the SelfregDone page.
			if (!((OpenPlatformSessionHandler)WesSession).IsMDSMode)
			{ // user is in selfregister case..
				if (Sioux.IsInfo)
				{
					Sioux.Info("Queue[" + WesSession.QueueId + "] selfreg successful for user[" + WesSession.UserToken.Name + "], redirecting to SelfRegDone page...");
				}
				return new RpcCallResponse
				{
					Success = true,
					Action = RpcAction.Redirect,
					ActionParam = ActionUrl("SelfregDone", "OpenPlatformWeb30", new { deviceId = this.WesSession.Queue.Id }),
					SetHeaders = new List<HttpHeader> {
						new HttpHeader("Set-Cookie", "WESAuth=" + WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) + "; Expires=" + HttpParser.ToRfc1123Date(DateTimeOffset.UtcNow + TimeSpan.FromHours(2)))
					}
				};
			}

			// Falls back to the session culture when the user token has none.
			var resp = await soapDevice.LoginAsync(this.WesSession.UserToken.Name, this.WesSession.UserToken.EMail, this.WesSession.Quota, this.WesSession.UserRights, this.WesSession.UserToken.Culture ?? this.WesSession.Culture, this.WesSession.Logger, this.Cancellation);
			if (resp.HasFailed)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + this.WesSession.QueueId + "] error while performing MFP login : " + resp.Error?.Message);
				}
				// Uses the error code DeviceError here, while AdminLogin reports a device login
				// failure as ServerError.
				return new RpcCallResponse { Success = false, Error = "DeviceError", Message = resp.Error?.Message };
			}

			if (Sioux.IsDebug)
			{
				Sioux.Debug("Queue[" + this.QueueId + "] user[" + this.UserToken.Name + "] sucessfully logged in, performing redirection");
			}

			var redirectTo = RedirectionMode.ALWAYSHOME;

			// The first switch turns AUTOJOBS into a fixed mode. For example, AUTOJOBS with
			// hasJobs false becomes ALWAYSCOPY, which opens the native Copy screen.
			RedirectionMode redirection = WesSession.WesInstance.RedirectMode;
			switch (redirection)
			{
				case RedirectionMode.AUTOJOBS: redirection = hasJobs ? RedirectionMode.ALWAYSJOBS : RedirectionMode.ALWAYSCOPY; break;
			}
			// Modes not listed here, such as ALWAYSHOME, schedule no redirect; the response still
			// returns DisplayWaiting with the cookie.
			switch (redirection)
			{
				case RedirectionMode.ALWAYSJOBS:
					{
						if (Sioux.IsInfo)
						{
							Sioux.Info("Queue[" + WesSession.QueueId + "] user[" + WesSession.UserToken.Name + "] sucessfully logged in, will redirect to jobs in 600ms");
						}
						// Prefers an HTTP endpoint whose Secure flag matches device/ssl/web-ui
						// (default true) and otherwise takes the first one. First() throws if the
						// server has no endpoints.
						var secure = WesSession.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", true);

						// First try to find the good end point, otherwise just take the first that comes.
						var endPoint = this.Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure == secure)
							?? this.Watchdoc.HttpServer.EndPoints.First();

						var action = ActionUrl("Jobs", "OpenPlatformWeb30", new { deviceId = WesSession.Queue.Id });
						var url = $@"{(endPoint.Secure ? "https://" : "http://")}{WesSession.WesInstance.ServerAddress}:{endPoint.PublicPort}{action}";
						_ = Task.Delay(TimeSpan.FromMilliseconds(600), this.Cancellation)
							.ContinueWith(t => ChangeBrowserUrl(url, (OpenPlatformSessionHandler)WesSession, CancellationToken.None));
						break;
					}
				// ALWAYSSCAN reaches RedirectToNativeScreen, which maps every mode except
				// ALWAYSCOPY to the "Menu" screen.
				case RedirectionMode.ALWAYSCOPY:
				case RedirectionMode.ALWAYSSCAN:
					redirectTo = redirection;
					if (Sioux.IsInfo)
					{
						Sioux.Info($"Queue[{WesSession.QueueId}] user[{WesSession.UserToken?.Name}] sucessfully logged in, will perform redirection to {redirectTo} in 600ms");
					}

					_ = Task.Delay(TimeSpan.FromMilliseconds(600), this.Cancellation)
						.ContinueWith(t => RedirectToNativeScreen(redirectTo, (OpenPlatformSessionHandler)WesSession, CancellationToken.None));
					break;
			}

			//Note: original cookie timeout value is 2 hour
			//we use the [ActionUrl] approach instead of the modern [Url] method because we need to use the WES_ file path
			return new RpcCallResponse
			{
				Success = true, Action = RpcAction.DisplayWaiting,
				ActionParam = "NoCancel",
				SetHeaders = new List<HttpHeader>
				{
					new HttpHeader("Set-Cookie", "WESAuth=" + WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) + "; Expires=" + HttpParser.ToRfc1123Date(DateTimeOffset.UtcNow + TimeSpan.FromHours(2)))
				}
			};

		}

		/// <summary>
		/// Sends the device home. With a user token it opens the native Menu screen. Without one it
		/// points the device browser at the Login page. It returns Success whether or not the
		/// device call worked.
		/// </summary>
		[HttpPost]
		public async Task<DspResult> Home()
		{
			this.WesSession.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			if (this.WesSession.UserToken != null)
				await RedirectToNativeScreen(RedirectionMode.ALWAYSHOME, (OpenPlatformSessionHandler) WesSession, this.Cancellation);
			else
			{// untoken home request, need to redirect.
				// The URL is built through OpenPlatformHelper.MvcApp instead of this controller's
				// ActionUrl.
				var uri = OpenPlatformHelper.MvcApp.GenerateActionUrl("Login", "OpenPlatformWeb30", new { deviceId = QueueId });

				var secure = WesSession.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", true);

				// First try to find the good end point, otherwise just take the first that comes.
				var endPoint = this.Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure == secure)
							   ?? this.Watchdoc.HttpServer.EndPoints.First();

				var url = $@"{(endPoint.Secure ? "https://" : "http://")}{this.Instance.ServerAddress}:{endPoint.PublicPort}{uri}";

				// Calls the device directly, so the busy-device retry in the private
				// ChangeBrowserUrl helper does not apply.
				await ((OpenPlatformSessionHandler) WesSession).OpenPlatformDevice.ChangeBrowserUrl(url, WesSession.Logger, this.Cancellation);
			}
			return Success();
		}

		/// <summary>
		/// Ends the server-side session only when a user token exists, but always asks the device
		/// to log out of MDS.
		/// </summary>
		[HttpPost]
		public async Task<DspResult> Logout()
		{
			this.WesSession.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			if (this.WesSession.UserToken != null)
				await WesSession.EndCurrentSessionAsync(this.Cancellation);

			await ((OpenPlatformSessionHandler)WesSession).OpenPlatformDevice.LogoutMds(WesSession.Logger, this.Cancellation);
			return Success();
		}

		/// <summary>
		/// Renews the WESAuth cookie when the body's SessionId equals the current token key. It
		/// then returns a redirect to PostLoginRedirect as JSON.
		/// </summary>
		[HttpPost]
		public DspResult SetCookie()
		{
			this.WesSession.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);
			var body = this.Request.GetBodyAsJson().AsObject();

			// Both rejection paths answer {ok = true} without a cookie or a redirect, so the
			// caller gets no error status.
			if (body == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + this.QueueId + "] cannot retrieve session cookie, request body is null...");
				}
				return Json(new { ok = true });
			}

			string querySessionId = body.Get<string>("SessionId");
			// The token's Key acts as the proof that the caller owns the current session.
			if (querySessionId != this.UserToken?.Key)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + this.QueueId + "] cannot retrieve session cookie, nonce is invalid");
				}
				return Json(new { ok = true });
			}

			// replaces the previous cookie with a renewed one
			this.Response.Headers.Add(new HttpHeader("Set-Cookie", "WESAuth=" + WesSession.GenerateNonceToken(this.UserToken.Domain, this.UserToken.Name) + "; Expires=" + HttpParser.ToRfc1123Date(DateTimeOffset.UtcNow + TimeSpan.FromHours(2))));

			return Json(new { redirect = this.ActionUrl("PostLoginRedirect", new { deviceId = this.QueueId }) });
		}

		/// <summary>
		/// Runs after SetCookie's redirect. It re-checks the cookie with CheckLogin and logs the
		/// device out with 403 when that fails. It then sends the user to the jobs page, the copy
		/// screen or the home screen, based on RedirectMode.
		/// </summary>
		[HttpGet]
		public async Task<DspResult> PostLoginRedirect()
		{
			if (!(WesSession is OpenPlatformSessionHandler session))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + this.QueueId + "] could not retrieve SessionHandler...");
				}
				throw new InvalidOperationException("Could not retrieve SessionHandler...");
			}

			// Passes the current token, so in MDS history mode the cookie's account must match the
			// logged-in user.
			bool connected = await CheckLogin(this.Request, this.UserToken);
			if (!connected)
			{
				if(Sioux.IsWarning)
				{
					Sioux.Warning("Could not validate user session, performing logout...");
				}
				await session.OpenPlatformDevice.LogoutMds(session.Logger, this.Cancellation);
				return DspResult.Forbidden;
			}

			if (Sioux.IsInfo)
			{
				Sioux.Info("Queue[" + this.QueueId + "] cookie is valid, performing post login redirect.");
			}

			// Unlike OnAfterLogin, AUTOJOBS without jobs ends on the home screen here instead of
			// the copy screen.
			switch (this.Instance.RedirectMode)
			{
				case RedirectionMode.AUTOJOBS:
				case RedirectionMode.ALWAYSJOBS:
					// HasJobs is nullable; an unknown value counts as no jobs.
					if (this.Instance.RedirectMode == RedirectionMode.ALWAYSJOBS || (WesSession.HasJobs ?? false))
					{
						//we need to redirect the user to ewb5 "my jobs", as OpenPlatform has no jobs list.
						if (Sioux.IsDebug)
						{
							Sioux.Debug("Queue[" + this.QueueId + "] card login successfull, redirecting to jobs");
						}
						var secure = WesSession.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", true);

						// First try to find the good end point, otherwise just take the first that comes.
						var endPoint = this.Watchdoc.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure == secure)
							?? this.Watchdoc.HttpServer.EndPoints.First();

						// build the option url
						var renderUrl = string.Format("http{0}://{1}:{2}", endPoint.Secure ? "s" : "", this.Instance.ServerAddress, endPoint.PublicPort);
						// MDS mode uses the OpenPlatformWeb30 Jobs action keyed by deviceId. Otherwise
						// it uses OpenPlatformWeb20 with a QueueId route value.
						var action = session.IsMDSMode ? this.ActionUrl("Jobs", "OpenPlatformWeb30", new { deviceId = QueueId }) : this.ActionUrl("Jobs", "OpenPlatformWeb20", new { QueueId });

						// renderUrl has no trailing slash, so the action path from ActionUrl is
						// appended directly. A failure falls through to the home redirect below.
						var resp = await session.OpenPlatformDevice.ChangeBrowserUrl(renderUrl + action, WesSession.Logger, this.Cancellation);
						if (!resp.HasFailed)
						{
							if (Sioux.IsInfo)
							{
								Sioux.Info("Queue[" + this.QueueId + "] user[" + this.UserToken.Name + "] sucessfully logged in and redirected to jobs");
							}
							return DspResult.Success;
						}
						else
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Queue[" + this.QueueId + "] failed to redirect to jobs... redirecting to home.");
							}
						}
					}
					break;

				case RedirectionMode.ALWAYSCOPY:
					if (Sioux.IsDebug)
					{
						Sioux.Debug("Queue[" + this.QueueId + "] card login successfull, redirecting to native copy screen");
					}
					// Calls the device directly, without the busy retry; on failure execution
					// falls through to the home redirect.
					var copyResp = await session.OpenPlatformDevice.RedirectToNativeScreen("Copy", WesSession.Logger, this.Cancellation);
					if (!copyResp.HasFailed)
					{
						if (Sioux.IsInfo)
						{
							Sioux.Info("Queue[" + this.QueueId + "] user[" + this.UserToken.Name + "] sucessfully logged in and redirected to copy screen");
						}
						return DspResult.Success;
					}
					else
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("queue[" + this.QueueId + "] failed to redirect user[" + this.UserToken.Name + "] to copy screen... redirecting to home.");
						}
					}
					break;

				default:
					break;
			}

			if (Sioux.IsDebug)
			{
				Sioux.Debug("Queue[" + this.QueueId + "] card login successful, redirecting to native home screen");
			}

			// Reached by ALWAYSHOME, ALWAYSSCAN, any mode with no case, and every failed jobs or
			// copy redirect.
			await RedirectToNativeScreen(RedirectionMode.ALWAYSHOME, session, this.Cancellation);
			return DspResult.Success;

		}

		#region Internals...

		/// <summary>
		/// Opens a native screen on the device and retries while the device reports busy.
		/// </summary>
		private async Task RedirectToNativeScreen(RedirectionMode redirection, OpenPlatformSessionHandler session, CancellationToken ct)
		{
			// Only ALWAYSCOPY selects "Copy"; every other mode opens "Menu".
			string screenName = redirection == RedirectionMode.ALWAYSCOPY ? "Copy" : "Menu";

			// HACKHACK: when a device is locked (somat is opening up the static help when the user presses the question mark..) 
			// Manager/ RedirectToNativeScreen('Home') will return an error, but the device is conceptually unlocking itself.

			// What we do is looking for the error thrown and examine it's exception. We can recognize if it is the fault we want to avoid. 
			// In this case, we will relaunch the initial call after a delay.

			if (Sioux.IsProfile)
			{
				Sioux.Debug("Redirecting OpenPlatform device '" + this.QueueId + "' at " + session.IpAddress + " to screen '" + screenName + "'...");
			}

			// At most 20 retries after the first call, so up to 21 device calls and 20 waits of
			// 500 ms, about 10 seconds in total.
			int workaroundHackAttempts = 0;
			const int WORKAROUND_MAX_ATTEMPTS = 20;
			const int WORKAROUND_ATTEMPT_DELAY_MS = 500;
			var request = await session.OpenPlatformDevice.RedirectToNativeScreen(screenName, session.Logger, ct);
			// Each pass either retries on a busy fault and continues, or logs the outcome and
			// leaves through the break at the end.
			while (workaroundHackAttempts < WORKAROUND_MAX_ATTEMPTS) // attempts
			{
				if (request.HasFailed && request.ResultFault != null)
				{
					// Any other fault type is logged as a warning and not retried.
					string error = request.ResultFault.Detail.eBridgeServiceException.FaultType;
					if (error == "ERR_EBS_DEVICE_BUSY")
					{

						workaroundHackAttempts++;
						if (Sioux.IsDebug)
						{
							Sioux.Debug($"Attempt to redirect OpenPlatform device '{this.QueueId}' at {session.IpAddress} to screen '{screenName}' failed because the device is busy (#{workaroundHackAttempts}). Will retry shortly...");
						}

						await Task.Delay(TimeSpan.FromMilliseconds(WORKAROUND_ATTEMPT_DELAY_MS), ct);
						var redirectRetry = await session.OpenPlatformDevice.RedirectToNativeScreen(screenName, session.Logger, ct);
						request = redirectRetry;
						continue;
					}

					if (Sioux.IsWarning)
					{
						Sioux.Warning("Attempt to redirect OpenPlatform device '" + this.QueueId + "' at " + session.IpAddress + " to screen '" + screenName + "' failed: [" + error + "] " + request.ResultFault.ReasonText);
					}
				}
				else if (workaroundHackAttempts > 0 && Sioux.IsInfo)
				{
					Sioux.Debug($"Redirected OpenPlatform device '{this.QueueId}' at {session.IpAddress} to screen '{screenName}' after {workaroundHackAttempts} attempts!");
				}
				break;
			}
		}

		/// <summary>
		/// Same busy-retry loop as RedirectToNativeScreen, but it changes the browser URL, checks
		/// its arguments first, and waits 300 ms between attempts.
		/// </summary>
		private async Task ChangeBrowserUrl(string url, OpenPlatformSessionHandler session, CancellationToken ct)
		{
			// An empty URL or a null session throws before any device call is made.
			Contract.NotNullOrEmpty(url);
			Contract.NotNull(session);

			if (Sioux.IsProfile)
			{
				Sioux.Debug("Redirecting OpenPlatform device '" + this.QueueId + "' at " + session.IpAddress + " to URL '" + url + "'...");
			}

			// Up to 21 calls in total, with 20 waits of 300 ms, about 6 seconds.
			int workaroundHackAttempts = 0;
			const int WORKAROUND_MAX_ATTEMPTS = 20;
			const int WORKAROUND_ATTEMPT_DELAY_MS = 300;
			// The first result is checked at the top of the loop, just like each retry result
			// stored below.
			SoapRequest redirect = await session.OpenPlatformDevice.ChangeBrowserUrl(url, session.Logger, ct);
			while (workaroundHackAttempts < WORKAROUND_MAX_ATTEMPTS) // attempts
			{
				if (redirect.HasFailed && redirect.ResultFault != null)
				{
					string error = redirect.ResultFault.Detail.eBridgeServiceException.FaultType;
					if (error == "ERR_EBS_DEVICE_BUSY")
					{

						workaroundHackAttempts++;
						await Task.Delay(TimeSpan.FromMilliseconds(WORKAROUND_ATTEMPT_DELAY_MS), ct);

						var redirectRetry = await session.OpenPlatformDevice.ChangeBrowserUrl(url, session.Logger, ct);
						redirect = redirectRetry;
						continue;
					}

					if (Sioux.IsWarning)
					{
						Sioux.Warning("Attempt to redirect OpenPlatform device '" + this.QueueId + "' at " + session.IpAddress + " to URL '" + url + "' failed: [" + error + "] " + redirect.ResultFault.ReasonText);
					}
				}
				else if (workaroundHackAttempts > 0 && Sioux.IsInfo)
				{
					Sioux.Debug($"Redirected OpenPlatform device '{this.QueueId}' at {session.IpAddress} to URL '{url}' after {workaroundHackAttempts} attempts!");
				}
				break;
			}
		}

		#endregion
	}

	#endregion
}
