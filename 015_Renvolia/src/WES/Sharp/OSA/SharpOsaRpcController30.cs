/*
 * Serves the version 3.0 RPC calls made by Sharp OSA devices. It resolves the device session from
 * the request's deviceId, checks local admin passwords and logged-in users, and moves the device
 * panel between native screens, the OSA application and web pages. GetSessionHandler is the only
 * place that sets m_osaSession, and every action and helper reads it without a null check, so it
 * must have run first. Most actions load the OSA preferences from the session's JSON store and
 * throw when they are missing. Before switching screens, the navigation helpers usually enable the
 * device with the current session id.
 */
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Threading.Tasks;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.Web.Hosting.Profiling;
using Renvolia.Web.Mvc;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Web.V30.Controllers;
using Renvolia.WES.Models;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.WES.Sharp.OSA
{

	[MvcController(ControllerName = "OsaRpc30", VirtualPath = "~/3.0/Rpc")]
	public class SharpOsaRpcController30 : Wes30RpcControllerBase
	{

		#region Logging ...

		/// <summary>
		/// The sink is static and shared by every controller instance. Each call checks the level
		/// first so that no message is formatted when that level is off.
		/// </summary>
		private static readonly SiouxSink SIOUX = new SiouxSink("WES", nameof(SharpOsaRpcController30));

		#endregion

		#region Constructors...

		public SharpOsaRpcController30(WatchdocContext watchdoc)
			: base(watchdoc)
		{ }

		#endregion

		/// <summary>
		/// Assigned once per request in GetSessionHandler and dereferenced directly by all the
		/// members below.
		/// </summary>
		[NotNull]
		protected SharpOsaSessionHandler m_osaSession;

		/// <summary>
		/// Takes the resolution from the session first, then the X-BC-Resolution header, then the
		/// ScreenSize parameter. Only "480x272", in any case, counts as a non-touch panel; a
		/// missing or different value yields true.
		/// </summary>
		public bool HasTouchScreen
		{
			get
			{

				var screenRes = this.WesSession.ScreenResolution;
				if (string.IsNullOrEmpty(screenRes)) screenRes = this.Request.Headers["X-BC-Resolution"];
				if (string.IsNullOrEmpty(screenRes)) screenRes = this.Request.Params["ScreenSize"];
				if (string.Equals("480x272", screenRes, StringComparison.InvariantCultureIgnoreCase)) return false;
				return true;
			}
		}

		/// <summary>
		/// Computed per request in OnBeforeActionAsync and read only by RedirectToOsaAppAsync to
		/// choose the delayed redirect path.
		/// </summary>
		public bool DelayBeforeShowScreen { get; private set; }

		protected override ValueTask<DspResult> OnBeforeActionAsync([NotNull] object[] args)
		{
			// The flag is cleared before the base hook runs, so the base logic already sees the
			// new value.
			m_useHttpStatusCode = false;

			var userAgent = this.Request.UserAgent;
			// IndexOf must return more than 0, so the token cannot start the string. "Mozilla/4.0
			// (NetFront/3.4)" gives true, while an agent that begins with "NetFront/3.4" returns 0
			// and gives false.
			this.DelayBeforeShowScreen = !string.IsNullOrEmpty(userAgent) && userAgent.IndexOf("netfront/3.4", StringComparison.OrdinalIgnoreCase) > 0;

			return base.OnBeforeActionAsync(args);
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var req = this.Request;

			string deviceIp = req.RemoteAddress;
			var deviceId = req.Params["deviceId"];
			// A missing or empty deviceId fails the request. Trailing CR and LF characters are
			// then stripped, so "A1\r\n" becomes "A1".
			if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("Missing Parameter", nameof(deviceId));
			deviceId = deviceId.TrimEnd('\r', '\n');

			// Get the session
			var session = await SharpOsaHelper.GetSessionHandler(this.Watchdoc, deviceId, deviceIp, this.Cancellation);
			// Activity is recorded before the device record is ensured; both steps happen before
			// the handler is stored and returned.
			session.NotifyDeviceActivity(req.VirtualUri, deviceIp, req.UserAgent);
			await session.CreateDeviceIfMissingAsync(this.Cancellation);

			m_osaSession = session;

			return session;
		}

		protected override object GetRoutingParams()
		{
			// Null-conditional access yields a null deviceId when there is no session or queue,
			// instead of throwing.
			return new { deviceId = this.WesSession?.Queue?.NetPodBoxId };
		}

		internal override async Task<bool> CheckLogin(DspWebRequest req, Token token)
		{
			// When OsaJsonDb is null, the ?? operator supplies a completed null task, so the await
			// gives null and the method returns false instead of throwing.
			var osaPrefs = await (this.m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if (osaPrefs == null)
			{
				if (SIOUX.IsWarning) SIOUX.Warning($"Queue[{this.QueueId}] Cannot check connected user, impossible to retreive osaPreferences...");
				return false;
			}
			var connectedUser = await this.m_osaSession.OsaDevice.GetLoggedUser(osaPrefs, this.Cancellation);
			// The device's logged user must equal the token name exactly; the comparison is
			// ordinal and case-sensitive.
			return connectedUser == token.Name;
		}

		[HttpPost]
		public override async Task<DspResult> AdminLogin()
		{

			this.WesSession.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			if (SIOUX.IsInfo) SIOUX.Info($"{nameof(this.AdminLogin)}() from Sharp OSA Device at {this.Request.RemoteAddress} ({this.Request.UserAgent})");

			// retrieve json body
			var json = BodyAsJsonObject();
			// Null when the body is absent or has no "Login" field; a null value never matches the
			// password below.
			var pwd = json?.Get<string>("Login");

			var qci = this.Queue.ConfigNode;
			var ici = this.Instance.ConfigNode;
			// When the queue sets the override flag, the queue's encrypted password is used;
			// otherwise the instance's password applies. Both default to "admin".
			var devicePwd = qci.GetBoolean("netpod/wes/overrides/@device-password", false)
				? qci.GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/wes/device-password", defaultValue: "admin") // Per queue password override
				: ici.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", defaultValue: "admin");           // Apply for all
			// The session id and preferences are read before the password is compared, so a
			// missing value throws even when the password is wrong.
			var sessionId = await (this.m_osaSession.OsaJsonDb?.GetCurrentSessionId(this.Cancellation) ?? Task.FromResult<int?>(null));
			if (!sessionId.HasValue)
			{
				throw new InvalidOperationException("Could not retrieve sessionID...");
			}

			OsaPreferences osaPrefs = await (this.m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if (osaPrefs == null)
			{
				throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");
			}

			if (pwd == devicePwd)
			{
				var token = this.WesSession.CreateLocalAdminToken();
				var userRights = this.WesSession.ComputeAdminRights(token);
				// The order matters: the new WES session is opened with the admin token, the
				// device is enabled with that same token and its rights, and only then is the home
				// screen shown.
				await m_osaSession.BeginNewSessionAsync(token.Account, token, userRights, false, this.Cancellation);
				await m_osaSession.OsaDevice.EnableDeviceAsync(token, userRights, sessionId.Value, osaPrefs, this.Cancellation);
				await NavigateToScreen("home", osaPrefs, this.Cancellation);


				var response = this.Success();
				this.WesSession.Logger.DumpDspResponse(WesTraceLevel.RPC, response, this.Response);
				return response;
			}
			else
			{
				// A wrong password returns Unauthorized without touching the device or the
				// session.
				var response = this.Failed(HttpStatusCode.Unauthorized);
				this.WesSession.Logger.DumpDspResponse(WesTraceLevel.RPC, response, this.Response);
				return response;
			}


		}

		[HttpPost]
		public async Task<DspResult> RedirectToLoginScreen()
		{
			this.WesSession.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			OsaPreferences osaPrefs = await (this.m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if (osaPrefs == null)
			{
				throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");
			}
			// In NOAUTH instances the device is not driven; the client receives the login page URL
			// and navigates there itself.
			if (this.WesSession.WesInstance.ConfigNode.GetString("instance-type", "AUTH") == "NOAUTH")
			{ // in NOAUTH mode, we want to redirect to login screen, instead of automatic login ...
				var jsonResult = WesJson(new { Success = "Success", Url = this.ActionUrl(nameof(this.Login), "OsaWeb30") }, null);
				this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, jsonResult, this.Response);
				return jsonResult;
			}

			// HID mode goes back to the device's top-level screen. Otherwise the login page is
			// shown inside the app screen, using an external URL built from the instance server
			// address.
			if (this.m_osaSession.HIDModeEnabled)
			{
				await this.NavigateToTopLevelScreenAsync(osaPrefs);
			}
			else
			{
				var loginActionAddress = this.HttpContext.GetExternalUrl(this.m_osaSession.WesInstance.ServerAddress, this.ControllerContext.GenerateActionUrl(nameof(this.Login), "OsaWeb30"), null);
				await this.m_osaSession.OsaDevice.ShowAppScreenAsync(loginActionAddress, osaPrefs, this.Cancellation);
			}

			var result = WesJson(new { Success = "Success" }, null, JsonSettings);
			this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, this.Response);
			return result;
		}

		/// <summary>
		/// Unlike the overload that takes a token, this one uses the request's Cancellation and
		/// calls Profiler without a null check.
		/// </summary>
		protected virtual async Task NavigateToTopLevelScreenAsync([NotNull] OsaPreferences osaPrefs)
		{
			using (this.Profiler.Step("Osa.ShowDefaultScreen:TopLevelScreen:", ProfiledAction.Create))
			{
				await this.m_osaSession.OsaDevice.ShowMfpScreenAsync(nameof(OsaScreenOption.TOP_LEVEL_SCREEN), osaPrefs, this.Cancellation);
			}
		}

		protected override async Task<RpcCallResponse> OnAfterLogin(bool hasJobs)
		{
			// we want to redirect to a temporary page that will redirect our user after watchdoc's session has ended...
			string redirect = this.ActionUrl(nameof(this.Jobs), "OsaWeb30", new { deviceId = this.Queue.NetPodBoxId }); // Note: delegate popup page of MFP have no session, need to give DeviceId
			bool nativeRedirection = false;

			OsaPreferences osaPrefs = await (this.m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if (osaPrefs == null)
			{
				throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");
			}

			var ci = this.Instance.ConfigNode;
			// in NO_AUTH MODE, always use the default web redirection
			if (ci.GetString("instance-type", "AUTH") == "NOAUTH")
			{
				return new RpcCallResponse
				{
					Success = true,
					Action = RpcAction.Redirect,
					ActionParam = redirect
				};
			}

			// where do we redirect now?
			var redirectMode = this.Instance.RedirectMode;
			try
			{
				// AUTOJOBS is resolved per login: with jobs it becomes ALWAYSJOBS, without jobs it
				// becomes ALWAYSHOME.
				if (redirectMode == RedirectionMode.AUTOJOBS)
				{
					redirectMode = hasJobs ? RedirectionMode.ALWAYSJOBS : RedirectionMode.ALWAYSHOME;
				}

				switch (redirectMode)
				{
					case RedirectionMode.ALWAYSJOBS:
						{
							// With OsaApp set, the panel is switched to the OSA application;
							// otherwise the client is sent to the Jobs web page.
							if (this.m_osaSession.WesInstance.OsaApp)
							{
								await this.RedirectToOsaAppAsync(this.Cancellation);
								nativeRedirection = true;
							}
							else
							{
								// make a redirect
								return new RpcCallResponse
								{
									Success = true,
									Action = RpcAction.Redirect,
									ActionParam = this.ActionUrl(nameof(this.Jobs), "OsaWeb30", new { deviceId = this.Queue.NetPodBoxId })
								};
							}
							break;
						}
					case RedirectionMode.ALWAYSHOME:
						{
							await this.EnableDeviceAsync(osaPrefs, this.Cancellation);
							// On a non-touch panel, such as one at 480x272, the copy screen
							// replaces the home screen.
							string v = this.HasTouchScreen ? nameof(OsaScreenOption.HOME) : nameof(OsaScreenOption.COPY);
							await this.NavigateToScreen(v, osaPrefs, this.Cancellation);
							nativeRedirection = true;
							break;
						}
					case RedirectionMode.ALWAYSCOPY:
						{
							await this.RedirectToNativeInterface(nameof(OsaScreenOption.COPY), osaPrefs, this.Cancellation);
							nativeRedirection = true;
							break;
						}
					case RedirectionMode.ALWAYSSCAN:
						{
							// The scan and fax modes both open IMAGE_SEND, and the extra argument
							// picks "SCAN" or "FAX".
							await this.m_osaSession.OsaDevice.ShowDefaultScreenAsync(nameof(OsaScreenOption.IMAGE_SEND), osaPrefs, this.Cancellation, "SCAN");
							nativeRedirection = true;
							break;
						}
					case RedirectionMode.ALWAYSFAX:
						{
							await this.m_osaSession.OsaDevice.ShowDefaultScreenAsync(nameof(OsaScreenOption.IMAGE_SEND), osaPrefs, this.Cancellation, "FAX");
							nativeRedirection = true;
							break;
						}
				}
			}
			catch (Exception ex) when (!ex.IsFatalError())
			{
				if (SIOUX.IsError) SIOUX.Error($@"SOAP Request to SHARP OSA device at {this.Request.RemoteAddress} failed for redirect mode {redirectMode}: [{ex.GetType().Name}] {ex.Message}");

				return new RpcCallResponse
				{
					Success = false,
					Error = WesErrorCode.NetworkError.ToString(),
					Message = ex.Message,
				};
			}

			// Native switches answer with a waiting display. A redirect mode that matched no case
			// above falls through to the web redirect.
			if (nativeRedirection)
			{ // after a native interface redirection, we want a waiting screen because Osa App is not active...
				return new RpcCallResponse
				{
					Success = true,
					Action = RpcAction.DisplayWaiting
				};
			} // default web app redirection...
			return new RpcCallResponse
			{
				Success = true,
				Action = RpcAction.Redirect,
				ActionParam = redirect
			};
		}

		#region navigation helpers... 
		protected async Task RedirectToOsaAppAsync(CancellationToken ct)
		{
			OsaPreferences osaPrefs = await (this.m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if (osaPrefs == null)
			{
				throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");
			}
			// The application number comes from queue configuration and defaults to 1, which gives
			// "OSA_APPLICATION_1".
			var osaAppId = $"OSA_APPLICATION_{this.m_osaSession.Queue.ConfigNode.GetInt("netpod/sharp/osa/osa-application-number", 1)}";

			//BOX KONICA 501/421/361 : Redirection to osa app does not seem to work without first going to home screen/top level screen, and only if a somewhat longer delay is present ...
			if ((this.DelayBeforeShowScreen && this.m_osaSession.WesInstance.ForceOsaRedirect))
			{
				// The session is captured in a local so that the background lambda keeps using
				// this request's handler.
				var session = this.m_osaSession;
				await EnableDeviceAsync(osaPrefs, ct);
				if (SIOUX.IsWarning) SIOUX.Warning($"Queue[{this.m_osaSession.QueueId}] redirect to osa app is forced on device that does not supports it, using unstable method...");
				// The task is started but not awaited, so the method returns before the app screen
				// appears. After a 500 ms delay the screen switch runs, and its errors are only
				// logged.
				var t = TaskHelpers.Run(async () =>
				{
					try
					{
						await Task.Delay(500, ct);
						await session.OsaDevice.ShowAppScreenAsync(osaAppId, osaPrefs, this.Cancellation);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						if (SIOUX.IsWarning) SIOUX.Warning($"Queue[{this.m_osaSession.QueueId}] exception caught during execution of unstable redirect method : {e.Message}");
					}
				}, this.Cancellation);
			}
			else
			{
				// The normal path enables the device and then waits for the switch to the OSA
				// application.
				await EnableDeviceAsync(osaPrefs, ct);
				await NavigateToSharpApplication(osaAppId, osaPrefs, ct);
			}
		}

		/// <summary>
		/// Enables the device with the current user's token and session rights. AdminLogin instead
		/// passes the freshly created admin token.
		/// </summary>
		protected virtual async Task EnableDeviceAsync(OsaPreferences osaPrefs, CancellationToken ct)
		{
			using(this.Profiler?.Step("Osa.EnableDevice", ProfiledAction.Create))
			{
				var sessionId = await (this.m_osaSession.OsaJsonDb?.GetCurrentSessionId(this.Cancellation) ?? Task.FromResult<int?>(null));
				if (!sessionId.HasValue)
				{
					// The device session id is required; without it nothing is sent to the device.
					throw new InvalidOperationException("Could not retreive sessionID...");
				}
				await m_osaSession.OsaDevice.EnableDeviceAsync(this.UserToken, this.WesSession.UserRights, sessionId.Value, osaPrefs, ct);
			}
		}

		protected virtual async Task NavigateToSharpApplication([NotNull] string osaAppId, [NotNull] OsaPreferences osaPrefs, CancellationToken ct)
		{
			using(this.Profiler?.Step("ShowDefaultScreen:SHARP_OSA", ProfiledAction.Create))
			{
				await this.m_osaSession.OsaDevice.ShowDefaultScreenAsync(nameof(OsaScreenOption.SHARP_OSA), osaPrefs, ct, osaAppId);
			}
		}

		protected virtual async Task NavigateToScreen([NotNull] string screen, [NotNull] OsaPreferences osaPrefs, CancellationToken ct)
		{
			using(this.Profiler?.Step($"Osa.ShowDefaultScreen:{screen}", ProfiledAction.Create))
			{
				await this.m_osaSession.OsaDevice.ShowDefaultScreenAsync(screen, osaPrefs, ct);
			}
		}

		/// <summary>
		/// Enables the device and then shows the named screen. OnAfterLogin ignores the returned
		/// JSON and builds its own response.
		/// </summary>
		public async Task<DspResult> RedirectToNativeInterface([NotNull] string screenName, [NotNull] OsaPreferences osaPrefs, CancellationToken ct)
		{
			await EnableDeviceAsync(osaPrefs, ct);
			await NavigateToScreen(screenName, osaPrefs, ct);
			return WesJson(new { Success = "Success" }, null, JsonSettings);
		}

		protected virtual async Task NavigateToTopLevelScreenAsync([NotNull] OsaPreferences osaPrefs, CancellationToken ct)
		{
			using(this.Profiler?.Step("Osa.ShowDefaultScreen:TopLevelScreen:", ProfiledAction.Create))
			{
				await this.m_osaSession.OsaDevice.ShowMfpScreenAsync(nameof(OsaScreenOption.TOP_LEVEL_SCREEN), osaPrefs, ct);
			}
		}

		#endregion

		[HttpPost]
		public async Task<DspResult> Home()
		{
			this.WesSession.Logger.DumpJsonRequest(WesTraceLevel.RPC, this.Request);

			OsaPreferences osaPrefs = await (this.m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if (osaPrefs == null)
			{
				throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");
			}
			// Unlike the redirect paths, the device is not re-enabled before the home screen is
			// shown.
			await NavigateToScreen(nameof(OsaScreenOption.HOME), osaPrefs, this.Cancellation);
			var result = WesJson(new { Success = "Success" }, null, JsonSettings);
			this.WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, result, this.Response);
			return result;
		}

		/// <summary>This is the version usable by RPC 3.0</summary>
		protected override JsonObject GetBodyAsJsonObject(bool required = false)
		{
			// Several content types are all parsed as JSON; any other type throws.
			var req = this.ControllerContext.Request;

			// A missing body returns null unless the caller requires one.
			if (!req.HasBody)
			{ // no json body, that's OK
				if (required) throw new InvalidOperationException("Request has no body");
				return null;
			}

			using (this.ControllerContext.Profiler.Step("MVC.BodyAsJson", ProfiledAction.Deserialize))
			{
				// The text/plain check is an ordinal prefix match, so "text/plain; charset=utf-8"
				// passes. The form-urlencoded check is an exact, case-sensitive match.
				if (string.Equals(req.ContentType, "application/json", StringComparison.OrdinalIgnoreCase)
				 || req.ContentType.StartsWith("text/plain", StringComparison.Ordinal)
				 || string.Equals(req.ContentType, "text/xml", StringComparison.OrdinalIgnoreCase)
				 || string.Equals(req.ContentType, "application/xml", StringComparison.OrdinalIgnoreCase)
				 || string.Equals(req.ContentType, "application/x-www-form-urlencoded"))
				{
					JsonValue o = req.GetBodyAsJson();
					// A null or empty JSON document is treated like a missing body.
					if (o.IsNull)
					{
						if (required) throw new InvalidOperationException("The body contains a null or empty JSON document");
						return null;
					}

					// A JSON array or scalar throws even when a body is not required.
					if (!o.IsMap) throw new JsonSyntaxException("The body contains a JSON value, but it is not an Object");

					return (JsonObject)o;
				}

				throw new JsonSyntaxException("The body does not seem to be a JSON document");
			}

		}

	} // class SharpOsaRpcController30

} // Renvolia.WES.Sharp.OSA
