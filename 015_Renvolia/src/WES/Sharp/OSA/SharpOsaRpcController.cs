/*
 * Serves the JSON RPC actions that a device's embedded browser calls to log a user in (by card,
 * credentials, anonymously or as local admin), to register a card, and then to steer the device to
 * a native screen, a web page or an on-device application. Each request first resolves a
 * per-device session from its DeviceId in GetSessionHandler, which caches it in m_osaSession for
 * the action that follows. The login actions end any previous user session and start a new one.
 * They then fetch the device's current session id and preferences from OsaJsonDb, and pass both to
 * EnableDeviceAsync before any screen navigation, because enabling uses the new user's token and
 * rights. Most results go back as JSON bodies dumped to the session logger, telling the device
 * either to keep its screen (nativeRedirection) or to load a redirect URL.
 */
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Web.Hosting;
using System.Web;
using System.Net;
using System.Xml.XPath;
using System.Threading.Tasks;
using Renvolia.Threading.Tasks;
using Renvolia.Serialization.Json;
using Renvolia.Web.Mvc;
using Renvolia.WES.Models;
using Renvolia.WES.Web;
using System.Threading;
using System;
using System.Collections.Generic;
using Renvolia.Authentication;
using Renvolia.Watchdoc.Profiles;
using Renvolia.Watchdoc.Instances;
using Renvolia.Tools;
using Renvolia.Configuration;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Sharp.OSA
{
	/// <summary>
	/// Exposes the actions below under the ~/2.0/Rpc virtual path as controller OsaRpc20; the page
	/// URLs built with ActionUrl point at the OsaWeb20 controller instead.
	/// </summary>
	[MvcControllerAttribute(ControllerName = "OsaRpc20", VirtualPath = "~/2.0/Rpc")]
	public class SharpOsaRpcController : WesWebRpcV2Controller
	{
		/// <summary>
		/// Static and shared by every instance; each log call below is guarded by an IsInfo,
		/// IsWarning, IsError or IsProfile check, so the interpolated message is only built when
		/// that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "SharpOsaRpcController");

		/// <summary>Cached osa session</summary>
		protected SharpOsaSessionHandler m_osaSession;

		#region Constructors...

		/// <summary>
		/// Only forwards the context to the base controller; the device session is resolved per
		/// request in GetSessionHandler.
		/// </summary>
		public SharpOsaRpcController(WatchdocContext watchdoc)
			: base(watchdoc)
		{
		}

		#endregion

		#region Public Properties...

		/// <summary>
		/// Takes the first non-empty resolution from the session, then the X-BC-Resolution header,
		/// then the ScreenSize request parameter. Only an exact 480x272, compared ignoring case,
		/// reports a panel without touchscreen. 480x640, any other value or no value at all gives
		/// true. Callers use the result to pick the HOME screen (true) or the COPY screen (false).
		/// </summary>
		public bool HasTouchScreen
		{
			get
			{
				string res = WesSession.ScreenResolution;
				if (string.IsNullOrEmpty(res))
				{
					res = Request.Headers["X-BC-Resolution"];
					if (string.IsNullOrEmpty(res))
					{
						res = Request.Params["ScreenSize"];
					}
				}

				if ("480x272".Equals(res, StringComparison.InvariantCultureIgnoreCase))
				{ // know it's not a panel screen
					return false;
				}

				// by default consider osa device with panels and touchscreens
				return true;
			}
		}

		/// <summary>
		/// Set once per request in OnBeforeAction from the user agent, and read by
		/// RedirectToOsaAppAsync to choose its delayed redirect path.
		/// </summary>
		public bool DelayBeforeShowScreen
		{
			get;
			private set;
		}

		#endregion

		#region Overidden Methods...

		/// <summary>
		/// Rejects a request without DeviceId with ArgumentException before any lookup. The handler
		/// is found from the device id and the caller's address. Its activity is then stamped with
		/// the request URI, address and user agent, and the device record is created if absent. The
		/// handler is stored in m_osaSession, which the actions read without a null check, so they
		/// depend on this having run first for the same request.
		/// </summary>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var deviceId = Request.Params["DeviceId"];
			var deviceIp = Request.RemoteAddress;
			if (string.IsNullOrEmpty(deviceId))
			{
				throw new ArgumentException("Missing Parameter", "DeviceId");
			}

			var session = await SharpOsaHelper.GetSessionHandler(this.Watchdoc, deviceId, deviceIp, this.Cancellation);
			session.NotifyDeviceActivity(this.Request.VirtualUri, deviceIp, this.Request.UserAgent);

			await session.CreateDeviceIfMissingAsync(this.Cancellation);

			m_osaSession = session; // keep track the the last osa session if check for custom implementation in methods
			return session;
		}

		/// <summary>
		/// Runs before each action: it makes the controller report errors in the response body,
		/// computes DelayBeforeShowScreen, and then leaves everything else to the base
		/// implementation.
		/// </summary>
		protected override DspResult OnBeforeAction(object[] args)
		{
			// all responses from the API WEB must be in the HTTP BODY, not as a specific HTTP error code
			m_useHttpStatusCode = false;

			// A null or empty user agent leaves DelayBeforeShowScreen false; otherwise a
			// case-insensitive search for the user-agent token decides it.
			var userAgent = this.Request.UserAgent;
			// Delay before show screen for models like the 3555, 1800
			this.DelayBeforeShowScreen = !string.IsNullOrEmpty(userAgent) && userAgent.IndexOf("netfront/3.4", StringComparison.OrdinalIgnoreCase) > 0;

			return base.OnBeforeAction(args);
		}

		#endregion

		#region WebMethod (Login)...

		[HttpPostAttribute]
		public async Task<DspResult> Login()
		{
			// Expects a JSON body with Mode, Login, Password and Domain. Every failure response
			// carries the error plus the queue's NetPodBoxId as invoiceref, and is dumped to the
			// session logger at RPC level. After authentication, the instance's redirect mode
			// decides whether the device keeps a native screen (nativeRedirection true) or loads
			// the jobs or choice page.
			DumpJsonRequest();

			if (Sioux.IsInfo) Sioux.Info($"Call to Login on Sharp OSA Device '{this.QueueId}'");

			// Ending the connected user first keeps the new login from running inside a previous
			// user's session on this device.
			if (this.WesSession.IsUserConnected)
			{
				// Securing login (in some profiles the user is already connected)
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			// The license is checked before the body is parsed, so an unlicensed device gets the
			// license error whatever it sent.
			if (!m_osaSession.CheckLicenseValidity())
			{
				var error = WesError.WesLicenseError(WesSession.WMLMessage("license/noweslicensedesc"));
				var failed = WesJson(new { Error = error, invoiceref = Queue.NetPodBoxId }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			// The null-conditional reads make a missing body or a missing property give null
			// strings instead of throwing; a null Mode then fails the TryParse below.
			var o = BodyAsDynamic();
			string strloginMode = o?.Mode;
			string login = o?.Login;
			string password = o?.Password;
			string domain = o?.Domain;

			LoginMode loginMode;
			// ignoreCase is true, so CARD, Card and card all give LoginMode.card; Enum.TryParse
			// also accepts numeric text as the underlying enum value.
			if (!Enum.TryParse(strloginMode, true, out loginMode))
			{
				var error = WesError.InvalidArgument("loginMode");
				var failed = WesJson(new { Error = error, invoiceref = Queue.NetPodBoxId }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}
			if (string.IsNullOrEmpty(login))
			{
				var error = WesError.MissingArgument("login");
				var failed = WesJson(new { Error = error, invoiceref = Queue.NetPodBoxId }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			// The card number is rewritten by CorrectsCardNumber only when the instance is an
			// OsaWesInstance with TryFixKeybCardBug set; other modes and instance types pass the
			// login through unchanged.
			if (loginMode == LoginMode.card)
			{
				if (this.Instance is OsaWesInstance oInstance &&
					oInstance.TryFixKeybCardBug)
				{
					login = SharpOsaHelper.CorrectsCardNumber(login);
				}
			}

			// Authenticate the user with the current profile
			(WesLoginResult res, WesError err) = await WesSession.Login(loginMode, login, password, domain, this.Request.RemoteAddress, this.Cancellation, true, false);
			// A card login that fails with AuthenticationError and reason
			// SelfRegistrationRequired, on an instance with self-registration enabled, becomes a
			// success that sends the device to the SelfReg page, carrying the card login and the
			// device id. Any other error is logged and returned unchanged.
			if (err != null)
			{
				// Code 'wes-authentication-selfreg-required' whith this configuration ?
				if (loginMode == LoginMode.card &&
					base.Instance.SelfRegEnabled &&
					err.Code == WesErrorCode.AuthenticationError &&
					err.Reason == "SelfRegistrationRequired")
				{
					if (Sioux.IsInfo) Sioux.Info($"login mode is card and selfreg is activated, asking for code on queue : {QueueId}");
					return WesJson(new
					{
						Success = "Success",
						nativeRedirection = false,
						redirect = this.ActionUrl("SelfReg", "OsaWeb20", new { login, DeviceId = Queue.NetPodBoxId }),
					});
				}
				if (Sioux.IsWarning) Sioux.Warning($"error [{err.Code}|{err.Reason}] while performing login on queue {QueueId}");
				var failed = WesJson(new { Error = err, invoiceref = Queue.NetPodBoxId }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			// A null result with no error still counts as a failure and is reported as ServerError
			// "unknown".
			if (res is null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"unknwon error while performing login on queue {QueueId}");
				err = WesError.ServerError("unknown");
				var failed = WesJson(new { Error = err, invoiceref = Queue.NetPodBoxId }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			// user is authenticated and session is started
			if (Sioux.IsInfo) Sioux.Info($"Login successfull, user is : {this.UserToken.FullName}  on SHARP OSA Device '{this.QueueId}'");

			#region Switch Device mode (redirect device to appropriate panel)...
			
			// This is the default target for the non-native case: the jobs page for this device.
			// The final response sends it when no switch branch sets nativeRedirection, for
			// example when a mode lands in the default case.
			string redirect = this.ActionUrl("Jobs", "OsaWeb20", new { DeviceId = Queue.NetPodBoxId });
			bool nativeRedirection = false;

			// instance-type defaults to AUTH when unset; only NOAUTH ends the action here, before
			// any device call.
			if (this.Instance.ConfigNode.GetString("instance-type", "AUTH") == "NOAUTH")
			{
				// this is the only case where we won't redirect to panel
				var succeded = WesJson(new { Success = "Success", nativeRedirection = false, redirect });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, succeded, this.Response);
				return succeded;
			}

			// Everything from fetching the session id to the last device call sits in one try. Any
			// failure, including a null OsaJsonDb (which makes the session id null), is returned
			// as ServerError NetworkError with the exception message.
			try
			{
				// retrieve sessionId used to enable device in PANEL or MPE servant mode
				int? sessionId = await (m_osaSession.OsaJsonDb?.GetCurrentSessionId(this.Cancellation) ?? Task.FromResult<int?>(null));
				// When OsaJsonDb is null, the ?? supplies an already completed null task, so this
				// check throws InvalidOperationException instead of failing on a null reference.
				if (sessionId is null) throw new InvalidOperationException("Could not retrieve sessionID...");

				// retrieve preferences
				OsaPreferences osaPrefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
				if (osaPrefs is null) throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");

				// perform redirection
				var mode = this.Instance.RedirectMode;
				// AUTOJOBS goes to the jobs only when the user has some, otherwise it enables the
				// device and shows HOME or COPY. ALWAYSASK returns the choice page. ALWAYSJOBS
				// opens the on-device application when OsaApp is set, otherwise the jobs page.
				// ALWAYSHOME, ALWAYSCOPY, ALWAYSSCAN and ALWAYSFAX show native screens. Any other
				// value leaves nativeRedirection false.
				switch(mode)
				{
					case RedirectionMode.AUTOJOBS:
					{
						// The job lookup here is keyed on m_osaSession.UserToken.
						bool hasJobs = await this.WesSession.UserHasJobs(m_osaSession.UserToken, this.Cancellation);

						if (hasJobs)
						{	/* redirect to jobs */
							// OsaApp chooses between the on-device application, which keeps the
							// native screen, and the jobs web page, which is returned at once.
							if (m_osaSession.WesInstance.OsaApp)
							{
								// redirect to wes application
								await this.RedirectToOsaAppAsync(sessionId.Value, osaPrefs, this.Cancellation);
								nativeRedirection = true;
							}
							else
							{
								// this is done by the panel
								var succeded = WesJson(new { Success = "Success", nativeRedirection = false, redirect = redirect });
								WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, succeded, this.Response);
								return succeded;
							}
						}
						else
						{	/* stay in native mode */

							// Enabling comes before navigation, so the screen is shown under the
							// new user's token and rights.
							await this.EnableDeviceAsync(sessionId.Value, osaPrefs, this.Cancellation);

							// Example: a 480x272 resolution gives COPY; 480x640 or no known
							// resolution gives HOME.
							string screenName = (this.HasTouchScreen ? /* has touchscreen: screen is 480x640 */ "HOME" : /* is panel: screen is 480x272 */ "COPY");
							await this.NavigateToScreen(screenName, osaPrefs, this.Cancellation);
							nativeRedirection = true;
						}
						break;
					}

					case RedirectionMode.ALWAYSASK:
					{
						// ALWAYSASK leaves the choice to the user on the choice page, so the
						// device is neither enabled nor navigated here.
						var succeded = WesJson(new { Success = "Success", nativeRedirection = false, redirect = this.ActionUrl("Choice", "OsaWeb20", new { DeviceId = Queue.NetPodBoxId }) });
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, succeded, this.Response);
						return succeded;
					}

					case RedirectionMode.ALWAYSJOBS:
					{
						// redirect to wes app
						if (m_osaSession.WesInstance.OsaApp)
						{
							await RedirectToOsaAppAsync(sessionId.Value, osaPrefs, this.Cancellation);
							nativeRedirection = true;
						}
						else
						{
							var succeded = WesJson(new { Success = "Success", nativeRedirection = false, redirect = this.ActionUrl("Jobs", "OsaWeb20", new { DeviceId = Queue.NetPodBoxId }) });
							WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, succeded, this.Response);
							return succeded;
						}
						break;
					}

					case RedirectionMode.ALWAYSHOME:
					{
						await this.EnableDeviceAsync(sessionId.Value, osaPrefs, this.Cancellation);

						string screenName = (this.HasTouchScreen ? /* has touchscreen: screen is 480x640 */ "HOME" : /* is panel: screen is 480x272 */ "COPY");
						await this.NavigateToScreen(screenName, osaPrefs, this.Cancellation);
						nativeRedirection = true;
						break;
					}

					case RedirectionMode.ALWAYSCOPY:
					{
						// Goes through the helper overload, which enables the device and then
						// navigates; its JSON result is discarded here.
						await this.RedirectToNativeInterface("COPY", sessionId.Value, osaPrefs);
						nativeRedirection = true;
						break;
					}

					case RedirectionMode.ALWAYSSCAN:
					{
						// IMAGE_SEND with SCAN or FAX as the extra argument picks which send
						// screen is shown.
						await m_osaSession.OsaDevice.ShowDefaultScreenAsync("IMAGE_SEND", osaPrefs, this.Cancellation, "SCAN");
						nativeRedirection = true;
						break;
					}

					case RedirectionMode.ALWAYSFAX:
					{
						await m_osaSession.OsaDevice.ShowDefaultScreenAsync("IMAGE_SEND", osaPrefs, this.Cancellation, "FAX");
						nativeRedirection = true;
						break;
					}

					default:
					{
						// do not redirect
						break;
					}
				}
			}
			catch (Exception e)
			{
				// The same NetworkError shape is returned whatever the exception type; the type
				// and message only reach the log.
				if (Sioux.IsError) Sioux.Error($"error of type {e.GetType()} while processing soap request to sharp device at {this.Request.RemoteAddress} [{e.Message}]");
				err = WesError.ServerError("NetworkError", e.Message);
				var failed = WesJson(new { Error = err, invoiceref = Queue.NetPodBoxId }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

 			#endregion

			// nativeRedirection true tells the device to stay on the screen just set; otherwise it
			// is sent to redirect, which at this point is still the jobs page.
			if (nativeRedirection)
			{
				// inform the device to keep the screen, if the configuration is correct, native redirection will happen
				var success = WesJson(new { Success = "Success", nativeRedirection = true });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, success, this.Response);
				return success;
			}
			else
			{
				var success = WesJson(new { Success = "Success", redirect = redirect });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, success, this.Response);
				return success;
			}
		}

		#endregion

		#region AnonymousLogin

		[HttpPostAttribute]
		public async Task<DspResult> AnonymousLogin()
		{
			// Logs in the queue's anonymous account without reading the body: it ends any
			// connected session, checks the license, builds a token and rights for the anonymous
			// user, and begins a session with them. The device is then enabled and sent to a
			// native screen chosen by the instance's AnonymousRedirection, so a successful
			// response always carries nativeRedirection true.
			DumpJsonRequest();
			
			if (Sioux.IsInfo) Sioux.Info($"call to AnonymousLogin on queue : {QueueId}");

			if (this.WesSession.IsUserConnected)
			{
				// All sessions are created with guest user before displaying login screen, securing login
				await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
			}

			if (!m_osaSession.CheckLicenseValidity())
			{
				var err = WesError.WesLicenseError(WesSession.WMLMessage("license/noweslicensedesc"));
				var res = WesJson(new { Error = err, invoiceref = Queue.NetPodBoxId }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
				return res;
			}

			try
			{
				// Token retrieval, rights computation and session start share one try. Any failure
				// there returns a fixed AuthenticationError message, and the exception only goes
				// to the log.
				var anonymousToken = await WesSession.GetAnonymousTokenForThisQueue(null, this.Cancellation);
				Token token = anonymousToken;
				// Rights are computed from the anonymous token before BeginNewSessionAsync, which
				// also names the session after the token's Name.
				Persona rights = WesSession.ComputeUserRights(token);
				await this.WesSession.BeginNewSessionAsync(token.Name, token, rights, false, this.Cancellation);
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning) Sioux.Warning($"error while performing login of anonymous user on queue {QueueId}", ex);
				var failed = WesJson(new { Error = new WesError { Code = WesErrorCode.AuthenticationError, Message = "Can't connect anonymous user on this queue." }, invoiceref = Queue.NetPodBoxId }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			if (Sioux.IsInfo) Sioux.Info($"Anonymous login successfull, on queue : {QueueId}");

			#region Switch Device mode (redirect device to appropriate panel)...


			try
			{
				// retrieve sessionId used to enable device in PANEL or MPE servant mode
				int? sessionId = await (m_osaSession.OsaJsonDb?.GetCurrentSessionId(this.Cancellation) ?? Task.FromResult<int?>(null));
				if (sessionId is null) throw new InvalidOperationException("Could not retrieve sessionID...");

				// retrieve preferences
				OsaPreferences osaPrefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
				if (osaPrefs is null) throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");

				// Enabling happens before the switch, so every anonymous branch navigates on an
				// enabled device.
				await this.EnableDeviceAsync(sessionId.Value, osaPrefs, this.Cancellation);

				// Computed up front for the default branch; ALWAYSCOPY shows COPY whatever the
				// screen type.
				string screenName = (this.HasTouchScreen ? /* has touchscreen: screen is 480x640 */ "HOME" : /* is panel: screen is 480x272 */ "COPY");

				// Only ALWAYSCOPY, ALWAYSSCAN and ALWAYSFAX have cases of their own; every other
				// mode, AUTOJOBS and ALWAYSJOBS included, shows HOME or COPY by screen type.
				switch (Instance.AnonymousRedirection)
				{
					case RedirectionMode.ALWAYSCOPY:
					{
						await this.NavigateToScreen("COPY", osaPrefs, this.Cancellation);
						break;
					}

					case RedirectionMode.ALWAYSSCAN:
					{
						await m_osaSession.OsaDevice.ShowDefaultScreenAsync("IMAGE_SEND", osaPrefs, this.Cancellation, "SCAN");
						break;
					}

					case RedirectionMode.ALWAYSFAX:
					{
						await m_osaSession.OsaDevice.ShowDefaultScreenAsync("IMAGE_SEND", osaPrefs, this.Cancellation, "FAX");
						break;
					}

					default:
					{
						await this.NavigateToScreen(screenName, osaPrefs, this.Cancellation);
						break;
					}
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error($"error of type {e.GetType()} while processing soap request to sharp device at {this.Request.RemoteAddress} [{e.Message}]");
				var err = WesError.ServerError("NetworkError", e.Message);
				var failed = WesJson(new { Error = err, invoiceref = Queue.NetPodBoxId }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}


			#endregion

			// inform the device to keep the screen, if the configuration is correct, native redirection will happen
			var success = WesJson(new { Success = "Success", nativeRedirection = true });
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, success, this.Response);
			return success;
		}

		#endregion

		#region WebMethod(SelfReg)...

		/// <summary>
		/// SoftwareBox Panel method for self registration
		/// </summary>
		[HttpPostAttribute]
		public async Task<DspResult> SelfReg()
		{
			// Registers a card against an account and then logs that account in. The body needs
			// Mode, CardId and Login, plus Password when Mode is loginpwd; the checks run in that
			// order and return on the first failure. The instance's SelfRegMode picks the
			// registration call. The resulting login is then authenticated, and redirect logic
			// close to Login's decides the device screen.
			DumpJsonRequest();

			// Disabled self-registration is the one case here that also sets HTTP 400 on the
			// response, in addition to the JSON error.
			if (!this.Instance.SelfRegEnabled)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Config Error : Trying to perform selfreg while it is disabled on queue {QueueId}");
				this.Response.StatusCode = HttpStatusCode.BadRequest;
				var failed = Json(new { Error = WesError.ConfigError("SelfReg", "SelfReg is disabled") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			var o = BodyAsDynamic();
			string login = o?.Login;
			string password = o?.Password;
			string cardId = o?.CardId;
			string strloginMode = o?.Mode;

			LoginMode loginMode;
			string newlogin;
			string error;

			// The explicit empty check gives the same InvalidArgument "mode" error as a name that
			// doesn't parse.
			if (string.IsNullOrEmpty(strloginMode) || !Enum.TryParse(strloginMode, true, out loginMode))
			{
				var failed = Json(new { Error = WesError.InvalidArgument("mode") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}
			if (string.IsNullOrEmpty(cardId))
			{
				var failed = Json(new { Error = WesError.MissingArgument("cardId") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}
			if (string.IsNullOrEmpty(login))
			{
				var failed = Json(new { Error = WesError.MissingArgument("login") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}
			// Only a null password is refused for loginpwd, and an empty string passes; the other
			// modes need no password here.
			if (loginMode == LoginMode.loginpwd && password == null)
			{
				var failed = Json(new { Error = WesError.MissingArgument("password") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			// SelfRegMode is matched as an exact, case-sensitive string. PUK gets both the new
			// login and a password from the call, overwriting the body's password. LOGINPWD and
			// LOGINPIN keep the submitted login as newlogin. Any other value is reported as a
			// configuration error.
			switch (this.Instance.SelfRegMode)
			{
				case "PUK":
				{
					if (!WesSession.SelfReg(cardId, login, out newlogin, out password))
					{
						// This overload reports failure through LastErrorMessage, so the message
						// is read right after the call.
						error = WesSession.LastErrorMessage;
						if (Sioux.IsWarning) Sioux.Warning($"error [{error}] while performing selfreg on queue {QueueId}");
						var failed = Json(new { Error = WesError.AccessDenied(error) });
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
						return failed;
					}
					break;
				}

				case "LOGINPWD":
				{
					if (!WesSession.SelfReg(cardId, login, password, out error))
					{
						if (Sioux.IsWarning) Sioux.Warning($"error [{error}] while performing selfreg on queue {QueueId}");
						var failed = Json(new { Error = WesError.ServerError(error) });
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
						return failed;
					}
					newlogin = login;
					break;
				}

				case "LOGINPIN":
				{
					var (ok, selfRegError) = await WesSession.SelfRegLoginPIN(cardId, login, password, this.Cancellation);
					error = selfRegError;
					if (!ok)
					{
						if (Sioux.IsWarning) Sioux.Warning($"error [{error}] while performing selfreg on queue {QueueId}");
						var failed = Json(new { Error = WesError.ServerError(error) });
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
						return failed;
					}
					newlogin = login;
					break;
				}

				default:
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning($"Config Error : Unknown Selfreg mode [{this.Instance.SelfRegMode}] for queue {QueueId}");
					}
					var failed = Json(new { Error = WesError.ConfigError("SelfReg", "unknown selfreg mode " + this.Instance.SelfRegMode) });
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
					return failed;
				}
			}

			(WesLoginResult res, WesError err) = await WesSession.Login(LoginMode.login, newlogin, null, null, this.Request.RemoteAddress, this.Cancellation, true, false);
			// The login after registration uses LoginMode.login with a null password and domain,
			// so only the account name is passed to authentication.
			if (err != null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Could not perform login with login [{newlogin}] after selfreg on Queue {QueueId} because [{err.Code}] {err.Reason}");
				var failed = Json(new { Error = err });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			if (res is null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"unknown error while performing login after selfreg [login={newlogin}] on queue {QueueId}");
				err = WesError.ServerError("unknown");
				var failed = Json(new { Error = err });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			if (Sioux.IsInfo) Sioux.Info($"login successfull, user is : {this.UserToken.FullName}  on queue : {QueueId}");

			#region perform switch (redirect to panel if model is panel, else stay in native mode)...

			// redirect stays null unless a case sets it. Modes without a case here, such as
			// ALWAYSSCAN or ALWAYSFAX, answer with a null redirect and no native redirection.
			string redirect = null;
			bool nativeRedirect = false;

			// Same NOAUTH rule as in Login: the jobs page is returned before any device call.
			if (this.Instance.ConfigNode.GetString("instance-type", "AUTH") == "NOAUTH")
			{
				// this is the only case where we won't redirect to panel
				var succeded = WesJson(new { Success = "Success", nativeRedirection = false, redirect = this.ActionUrl("Jobs", "OsaWeb20", new { DeviceId = Queue.NetPodBoxId }) });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, succeded, this.Response);
				return succeded;
			}

			try
			{
				// retrieve sessionId used to enable device in MPE servant mode
				int? sessionId = await (m_osaSession.OsaJsonDb?.GetCurrentSessionId(this.Cancellation) ?? Task.FromResult<int?>(null));
				if (sessionId is null) throw new InvalidOperationException("Could not retrieve sessionID...");

				// retrieve preferences
				OsaPreferences osaPrefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
				if (osaPrefs is null) throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");

				// set redirect url
				// perform redirection

				var mode = this.Instance.RedirectMode;
				// Unlike Login, these branches record a redirect URL instead of returning early.
				// ALWAYSJOBS with OsaApp both opens the application and sets the jobs URL.
				// AUTOJOBS with jobs but without OsaApp ends in the final redirect response.
				switch (mode)
				{
					case RedirectionMode.AUTOJOBS:
					{
						redirect = this.ActionUrl("Jobs", "OsaWeb20", new { DeviceId = Queue.NetPodBoxId });
						// This check is keyed on WesSession.UserToken.
						bool hasJobs = await this.WesSession.UserHasJobs(this.WesSession.UserToken, this.Cancellation);
						if (hasJobs)
						{	/* redirect to jobs */
							if (m_osaSession.WesInstance.OsaApp)
							{
								// redirect to wes application
								await this.RedirectToOsaAppAsync(sessionId.Value, osaPrefs, this.Cancellation);
								nativeRedirect = true;
							}
							// else: this is done by the panel
						}
						else
						{	// stay in native mode
							string screenName = (this.HasTouchScreen ? /* has touchscreen: screen is 480x640 */ "HOME" : /* is panel: screen is 480x272 */ "COPY");

							await this.RedirectToNativeInterface(screenName, sessionId.Value, osaPrefs);
							nativeRedirect = true;
						}
						break;
					}

					case RedirectionMode.ALWAYSASK:
					{
						redirect = this.ActionUrl("Choice", "OsaWeb20", new { DeviceId = Queue.NetPodBoxId });
						break;
					}

					case RedirectionMode.ALWAYSJOBS:
					{
						// redirect to wes applicstion
						if (m_osaSession.WesInstance.OsaApp)
						{
							await this.RedirectToOsaAppAsync(sessionId.Value, osaPrefs, this.Cancellation);
							nativeRedirect = true;
						}
						redirect = this.ActionUrl("Jobs", "OsaWeb20", new { DeviceId = Queue.NetPodBoxId });
						break;
					}

					case RedirectionMode.ALWAYSHOME:
					{
						redirect = this.ActionUrl("Jobs", "OsaWeb20", new { DeviceId = Queue.NetPodBoxId });

						// navigate to home (touch) or copy (panel)
						string screenName = (this.HasTouchScreen ? /* has touchscreen: screen is 480x640 */ "HOME" : /* is panel: screen is 480x272 */ "COPY");
						await this.RedirectToNativeInterface(screenName, sessionId.Value, osaPrefs);
						nativeRedirect = true;
						break;
					}

					case RedirectionMode.ALWAYSCOPY:
					{
						redirect = this.ActionUrl("Jobs", "OsaWeb20", new { DeviceId = Queue.NetPodBoxId });
						await this.RedirectToNativeInterface("COPY", sessionId.Value, osaPrefs);
						nativeRedirect = true;
						break;
					}

					default:
					{
						// do not redirect
						break;
					}
				}
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error($"error of type {e.GetType()} while processing soap request to sharp device at {this.Request.RemoteAddress} [{e.Message}]");
				// Besides returning the error, the catch stores it on the device session and sets
				// HasError, so the error stays on the cached session after this request.
				m_osaSession.Error = WesError.ServerError("NetworkError", e.Message);
				m_osaSession.HasError = true;
				var failed = WesJson(new { Error = m_osaSession.Error }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}

			#endregion

			if (nativeRedirect)
			{
				// inform the device to keep the screen, if the configuration is correct, native redirection will happen
				var success = WesJson(new { Success = "Success", nativeRedirection = true }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, success, this.Response);
				return success;
			}
			else
			{
				var success = WesJson(new { Success = "Success", redirect = redirect }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, success, this.Response);
				return success;
			}
		}

		#endregion

		#region WebMethod (RedirectToTouchScreen)...

		/// <summary>
		/// Redirect device to native osa interface
		/// </summary>
		[HttpPostAttribute]
		public async Task<DspResult> RedirectToNativeInterface(
			bool enabled, int? sessionId)
		{
			// enabled says whether the device is already enabled. Only when it is false is a
			// session id needed, taken from the argument or fetched from OsaJsonDb, before
			// EnableDeviceAsync. Navigation to HOME or COPY happens in both cases. Preferences are
			// read before the try, so a failure there is thrown out of the action instead of
			// becoming a NetworkError response.
			DumpJsonRequest();

			// retrieve preferences
			OsaPreferences osaPrefs = await m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation);
			if (osaPrefs is null) throw new InvalidOperationException("cannot redirect to native, unable to retrieve ACL and Limits...");

			try
			{
				if (!enabled)
				{
					if (sessionId is null)
					{
						// get it (mote expensive)
						sessionId = await (m_osaSession.OsaJsonDb?.GetCurrentSessionId(this.Cancellation) ?? Task.FromResult<int?>(null));
						if (sessionId is null) throw new InvalidOperationException("cannot enable device, no sessionId provided...");
					}

					await this.EnableDeviceAsync(sessionId.Value, osaPrefs, this.Cancellation);
				}

				// navigate to home (touch) or copy (panel)
				string screenName = (this.HasTouchScreen ? /* has touchscreen: screen is 480x640 */ "HOME" : /* is panel: screen is 480x272 */ "COPY");
				await this.NavigateToScreen(screenName, osaPrefs, this.Cancellation);

				var succeded = WesJson(new { Success = "Success" }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, succeded, this.Response);
				return succeded;
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error($"error of type {e.GetType()} while processing soap request to sharp device at {this.Request.RemoteAddress} [{e.Message}]");
				m_osaSession.Error = WesError.ServerError("NetworkError", e.Message);
				m_osaSession.HasError = true;
				var failed = WesJson(new { Error = m_osaSession.Error }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}
		}

		#endregion

		#region WebMethod (RedirectToWesOsaApp)...

		/// <summary>
		/// Redirect device to WES OSA Application
		/// </summary>
		[HttpPostAttribute]
		public async Task<DspResult> RedirectToWesOsaApp(int? sessionId)
		{
			// Opens the on-device application. It answers AccessDenied when the instance's OsaApp
			// flag is off; otherwise it enables the device with the given or fetched session id
			// and shows the application. As in RedirectToNativeInterface, preference loading sits
			// outside the try.
			DumpJsonRequest();

			// retrieve preferences
			OsaPreferences osaPrefs = await m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation);
			if (osaPrefs is null) throw new InvalidOperationException("cannot redirect to osa app, unable to retrieve ACL and Limits...");

			try
			{
				var instance = m_osaSession.WesInstance;

				if (!instance.OsaApp)
				{
					var failed = WesJson(new { Error = WesError.AccessDenied("AMX2 option is not enabled") }, null, JsonSettings);
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
					return failed;
				}

				// The id is OSA_APPLICATION_ followed by the queue's osa-application-number
				// setting; when the setting is unset, the default 1 gives OSA_APPLICATION_1.
				string osaAppId = "OSA_APPLICATION_" + this.m_osaSession.Queue.ConfigNode.GetInt("netpod/sharp/osa/osa-application-number", 1);
				if (sessionId is null)
				{
					// retrieve sessionId used to enable device in PANEL or MPE servant mode
					sessionId = await (m_osaSession.OsaJsonDb?.GetCurrentSessionId(this.Cancellation) ?? Task.FromResult<int?>(null));
					if (sessionId is null) throw new InvalidOperationException("cannot enable device, no sessionId provided...");
				}

				await this.EnableDeviceAsync(sessionId.Value, osaPrefs, this.Cancellation);

				// navigate to Wes Osa Application
				await this.NavigateToSharpApplication(osaAppId, osaPrefs, this.Cancellation);

				// This Success() result is dumped with DumpDspResponse, while the JSON results in
				// this action go through DumpDspJsonResult.
				var res = this.Success();
				DumpDspResponse(res);
				return res;
			}
			catch (Exception e)
			{
				if (Sioux.IsError) Sioux.Error($"error of type {e.GetType()} while processing soap request to sharp device at {this.Request.RemoteAddress} [{e.Message}]");
				m_osaSession.Error = WesError.ServerError("NetworkError", e.Message);
				m_osaSession.HasError = true;
				var failed = WesJson(new { Error = m_osaSession.Error }, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, failed, this.Response);
				return failed;
			}
		}

		#endregion
		#region Helpers...

		/// <summary>
		/// Overload used from Login and SelfReg when the session id is known: it enables the
		/// device, then shows screenName. It returns a plain success JSON without logging it and
		/// has no catch, so exceptions reach the caller's try.
		/// </summary>
		public async Task<DspResult> RedirectToNativeInterface(string screenName, int sessionId, OsaPreferences osaPrefs)
		{
			await this.EnableDeviceAsync(sessionId, osaPrefs, this.Cancellation);
			await this.NavigateToScreen(screenName, osaPrefs, this.Cancellation);

			return WesJson(new { Success = "Success" }, null, JsonSettings);
		}

		#endregion

		#region WebMethod (RedirectToLoginScreen)...

		/// <summary>
		/// Redirect device to login screen
		/// </summary>
		[HttpPostAttribute]
		public async Task<DspResult> RedirectToLoginScreen()
		{
			// Sends the device back to login. NOAUTH instances only get a redirect to the Login
			// page. With HID mode on, the device is shown its top-level screen. Otherwise an
			// absolute login URL is opened as an app screen; a null OsaDevice skips that call, and
			// the action still reports success.
			DumpJsonRequest();

			// retrieve preferences
			OsaPreferences osaPrefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if (osaPrefs is null) throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");

			if (this.Instance.ConfigNode.GetString("instance-type", "AUTH") == "NOAUTH")
			{
				// this is the only case where we won't redirect to panel
				var succeded = WesJson(new { Success = "Success", redirect = this.ActionUrl("Login", "OsaWeb20") });
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, succeded, this.Response);
				return succeded;
			}
			if (m_osaSession.HIDModeEnabled)
			{
				// device aims to return to service, device will receive a ticket that enable MPE TopLevelScreen
				await this.NavigateToTopLevelScreenAsync(osaPrefs, this.Cancellation);
			}
			else
			{
				// GetExternalUrl combines the instance's ServerAddress with the relative Login
				// action URL, giving the device a full address to load.
				string loginUrl = this.HttpContext.GetExternalUrl(m_osaSession.WesInstance.ServerAddress, this.ControllerContext.GenerateActionUrl("Login", "OsaWeb20", null));

				// Show App screen method will enable model dependent functions 
				await (m_osaSession.OsaDevice?.ShowAppScreenAsync(loginUrl, osaPrefs, this.Cancellation) ?? Task.CompletedTask);
			}

			var res = WesJson(new { Success = "Success" }, null, JsonSettings);
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, res, this.Response);
			return res;
		}

		#endregion

		#region WebMethod (Ping)...

		/// <summary>
		/// SoftwareBox Panel ping method
		/// </summary>
		[HttpPostAttribute]
		public DspResult Ping()
		{
			// Only logs at profile level and returns the plain success result; it makes no device
			// or session call of its own.
			DumpJsonRequest();

			if (Sioux.IsProfile)
			{
				Sioux.Profile($"ping received from queue at {this.Request.RemoteAddress}");
			}
			var res = this.Success();
			DumpDspResponse(res);
			return res;
		}
		#endregion

		#region WebMethod (AdminLogin)...

		[HttpPostAttribute]
		public async Task<DspResult> AdminLogin()
		{
			// Compares AdminPwd from the body with a configured device password. When the queue's
			// override flag is true, the queue-level device password is used, otherwise the
			// instance's device/password; both are read with GetEncryptedString against
			// SecureConfig and fall back to a built-in default when unset. A match creates a local
			// admin token, its rights and a session, then enables the device and shows home. A
			// mismatch returns Unauthorized.
			DumpJsonRequest();

			if (Sioux.IsInfo) Sioux.Info($"AdminLogin called from Sharp OSA Device at {this.Request.RemoteAddress}");

			// Get the post data
			var o = BodyAsDynamic();
			string pwd = o.AdminPwd;

			ConfigNode config = this.Queue.ConfigNode;
			ConfigNode configInstance = this.Instance.ConfigNode;
			string pwdCheck = config.GetBoolean("netpod/wes/overrides/@device-password", false)
				? config.GetEncryptedString(this.Watchdoc.SecureConfig, "netpod/wes/device-password", "admin")
				: configInstance.GetEncryptedString(this.Watchdoc.SecureConfig, "device/password", "admin");

			// Exact, case-sensitive string comparison.
			if (pwd == pwdCheck)
			{
				// authenticate User
				var token = this.WesSession.CreateLocalAdminToken();
				var rights = this.WesSession.ComputeAdminRights(token);
				// Create UserSession
				await m_osaSession.BeginNewSessionAsync(token.Account, token, rights, false, this.Cancellation);

				// retrieve sessionId used to enable device
				int? sessionId = await (m_osaSession.OsaJsonDb?.GetCurrentSessionId(this.Cancellation) ?? Task.FromResult<int?>(null));
				if (sessionId is null) throw new InvalidOperationException("Error while opening session, could not retrieve sessionId");

				// retrieve preferences
				OsaPreferences osaPrefs = await (m_osaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
				if (osaPrefs is null) throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");

				// The admin token and rights are passed straight to OsaDevice instead of going
				// through EnableDeviceAsync, which takes them from the controller's user token and
				// session rights.
				await m_osaSession.OsaDevice.EnableDeviceAsync(token, rights, sessionId.Value, osaPrefs, this.Cancellation);

				await this.NavigateToScreen("home", osaPrefs, this.Cancellation);

				var res = this.Success();
				DumpDspResponse(res);
				return res;
			}
			else
			{
				var res = this.Failed(HttpStatusCode.Unauthorized);
				DumpDspResponse(res);
				return res;
			}
		}

		#endregion

		#region Protected Methods...

		/// <summary>
		/// Enables the device, then opens the configured on-device application. When
		/// DelayBeforeShowScreen is set and the instance forces the redirect, the enable call is
		/// awaited. The screen call then runs in a background task after a 500 ms pause, and the
		/// method returns without waiting for it. Otherwise both steps are awaited in order.
		/// </summary>
		protected async Task RedirectToOsaAppAsync(int sessionId, OsaPreferences osaPrefs, CancellationToken ct)
		{
			string osaAppId = "OSA_APPLICATION_" + this.m_osaSession.Queue.ConfigNode.GetInt("netpod/sharp/osa/osa-application-number", 1);
			if (DelayBeforeShowScreen && this.m_osaSession.WesInstance.ForceOsaRedirect)
			{
				// Special treatment
				// For models like the 3555 and 1800, it's recommended we enable the device first, and wait a bit before calling ShowAppScreen
				var session = this.m_osaSession;

				await this.EnableDeviceAsync(sessionId, osaPrefs, ct);

				if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.m_osaSession.QueueId}] redirect to osa app is forced on device that does not supports it, using unstable method...");
				// The background task uses the session captured in the local and
				// CancellationToken.None, so it is not tied to the request's token. It logs any
				// non-fatal exception instead of letting it escape, while fatal ones are not
				// caught. Its outcome never reaches the response, which the caller already reports
				// as a native redirection.
				Task.Run(async () =>
				{
					try
					{
						await Task.Delay(TimeSpan.FromMilliseconds(500));
						await session.OsaDevice.ShowAppScreenAsync(osaAppId, osaPrefs, CancellationToken.None);
					}
					catch (Exception e) when (!e.IsFatalError())
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning($"Queue[{this.m_osaSession.QueueId}] exception caught during execution of unstable redirect method : {e.Message}");
						}
					}
				}).Observed();

				// no need to wait here
				return;
			}
			else {
				await this.EnableDeviceAsync(sessionId, osaPrefs, ct);

				await this.NavigateToSharpApplication(osaAppId, osaPrefs, ct);
			}
		}

		/// <summary>
		/// Enables the device for the controller's current UserToken and session rights, so it must
		/// run after the session for the intended user has begun. It is virtual like the navigation
		/// helpers below, and each of them wraps its single device call in a named profiler step.
		/// </summary>
		protected virtual async Task EnableDeviceAsync(int sessionId, OsaPreferences osaPrefs, CancellationToken ct)
		{
			using (Profiler.Step("Osa.EnableDevice"))
			{
				await m_osaSession.OsaDevice.EnableDeviceAsync(this.UserToken, this.WesSession.UserRights, sessionId, osaPrefs, ct);
			}
		}

		/// <summary>
		/// The profiler step name includes the screen, for example Osa.ShowDefaultScreen:COPY.
		/// </summary>
		protected virtual async Task NavigateToScreen(string screen, OsaPreferences osaPrefs, CancellationToken ct)
		{
			using (Profiler.Step("Osa.ShowDefaultScreen:" + screen))
			{
				await m_osaSession.OsaDevice.ShowDefaultScreenAsync(screen, osaPrefs, ct);
			}
		}

		/// <summary>
		/// Shows TOP_LEVEL_SCREEN through ShowMfpScreenAsync, not through the default-screen call
		/// that the other helpers use.
		/// </summary>
		protected virtual async Task NavigateToTopLevelScreenAsync(OsaPreferences osaPrefs, CancellationToken ct)
		{
			using (Profiler.Step("Osa.ShowDefaultScreen:TopLevelScreen:"))
			{
				await m_osaSession.OsaDevice.ShowMfpScreenAsync("TOP_LEVEL_SCREEN", osaPrefs, ct);
			}
		}

		/// <summary>
		/// Shows the application default screen, with the application id as the extra argument, for
		/// example OSA_APPLICATION_1.
		/// </summary>
		protected virtual async Task NavigateToSharpApplication(string osaAppId, OsaPreferences osaPrefs, CancellationToken ct)
		{
			using (Profiler.Step("ShowDefaultScreen:SHARP_OSA"))
			{
				await m_osaSession.OsaDevice.ShowDefaultScreenAsync("SHARP_OSA", osaPrefs, ct, osaAppId);
			}
		}

		/// <summary>
		/// Reads and trims the body text, and a null body gives null. Text starting with { or [ is
		/// parsed as dynamic JSON. The resolver is passed only when it implements
		/// ICrystalJsonTypeResolver, otherwise null is passed. Anything else goes to the base
		/// implementation.
		/// </summary>
		protected override dynamic BodyAsDynamic(ICrystalTypeResolver resolver)
		{
			string body = this.Request.GetBodyAsText()?.Trim();
			if (body is null) return null;

			//WORKAROUND for the Sharp 3555 "kyocera/netfront 3.4", that adds extra "&UISessionId=xxx&DeviceId=xxxx" on json requests...
			var pos = body.IndexOf("&UISessionId=", StringComparison.Ordinal);
			// Both markers must be present, so a body with only &UISessionId= is left intact. The
			// cut is made at the first &UISessionId=, even when &DeviceId= comes before it.
			// Example: {"Mode":"card"}&UISessionId=5&DeviceId=7 becomes {"Mode":"card"}.
			if (pos >= 0 && body.IndexOf("&DeviceId=", StringComparison.Ordinal) >= 0)
			{
				body = body.Substring(0, pos);
			}

			// Is it JSON ?
			if (!body.StartsWith("{", StringComparison.Ordinal) && !body.StartsWith("[", StringComparison.Ordinal))
			{ // Not JSON
				return base.BodyAsDynamic(resolver);
			}

			// This is probably JSON ...
			return CrystalJson.ParseDynamic(body, resolver: resolver as ICrystalJsonTypeResolver);
		}

		#endregion
	}
}
