/*
 * Handles the synchronous JSON calls that sXP2 devices make for login and self-registration.
 * GetSessionHandler resolves the per-queue Oki session from the QueueId request parameter and
 * caches it in m_okiSession. Login, SelfReg and LoginEnd all dereference that field, so it must
 * have been set for the request before they run. Login and SelfReg only validate input and write
 * JSON error replies; both finish in LoginEnd. LoginEnd authenticates through WesSession, pushes
 * the user and the user's mapped rights to the device, unlocks the panel and answers with the jobs
 * URL.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;

using NodaTime;

using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;

using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.WES.Models;
using Renvolia.WES.Web;

namespace Renvolia.WES.Oki.sXP2
{
	/// <summary>
	/// Oki Controller for synchronous calls from the devices in real time to WES
	/// Inherits <see cref="WesWebRpcController" />.
	/// </summary>
	[MvcController(ControllerName = "OkiRpc20", VirtualPath = "~/2.0/Rpc")]
	public class OkisXp2RpcController : WesWebRpcController
	{
		#region Private/Protected

		/// <summary>Sioux category for this class</summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES","OkisXp2RpcController");

		/// <summary>
		/// Oki session for the current request, assigned in GetSessionHandler; it stays null until
		/// that method has run.
		/// </summary>
		private OkisXP2SessionHandler m_okiSession;


		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="watchdoc">Main watchdoc object</param>
		/// <exception cref="System.ArgumentNullException"> Thrown when the watchdoc object is null</exception>
		public OkisXp2RpcController(WatchdocContext watchdoc) : base(watchdoc)
		{
		}

		/// <summary>
		/// Reads QueueId from the request parameters and the caller's remote address, then asks
		/// OkisXP2Helper for the matching session handler. It stores the handler in m_okiSession as
		/// well as returning it, because the actions use the Oki-specific type directly.
		/// </summary>
		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var queueId = this.Request.Params["QueueId"];
			var ip = Request.RemoteAddress;

			// A missing or empty QueueId throws before any session lookup is attempted.
			if (string.IsNullOrEmpty(queueId))
			{
				throw new ArgumentException("Missing QueueId Parameter");
			}

			var okiSession = await OkisXP2Helper.GetSessionHandler(this.Watchdoc, ip, queueId, null, Cancellation);
			m_okiSession = okiSession;
			return okiSession;
		}

		#region Public Actions

		/// <summary>
		/// Login to WES using the specified login mode via the LCD keypad or using a card and a server keypad.
		/// JSON REQUEST:
		/// {
		///     "Login":"username",
		///     "Password":"password",
		///     "Mode":"loginpwd"
		/// }
		/// JSON RESPONSES:
		/// {"Success": "Success", "Result":location_url} : login success, use the given url to source user's jobs...
		/// {
		///     "Error":{
		///               "Code":"error_code",
		///         "Reason":"reason",
		///               "Message":"user_message"
		///         }
		/// } : login failure and the reason why ...
		/// </summary>
		/// <returns>JSON Success or Failure with the related Location where to source user jobs</returns>
		[HttpPost]
		public Task<DspResult> Login()
		{
			DumpJsonRequest();

			// Check the Watchdoc license
			if (!m_okiSession.CheckLicenseValidity())
			{
				var err = WesError.WesLicenseError(WesSession.WMLMessage("license/noweslicensedesc"));

				if (Sioux.IsWarning)
				{
					Sioux.Warning(err.Message);
				}
				
				var r = WesJson(new {
					Error = err,
					Location = Queue.NetPodBoxId
				}, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, r, Response);

				return Task.FromResult<DspResult>(r);
			}

			// A body that does not parse as a JSON object comes back as null and gets an
			// InvalidBody reply, again with the NetPodBoxId location.
			var json = BodyAsJsonObject(false);

			if (json == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning(WesError.InvalidBody().Message);
				}
				var r = WesJson(new
				{
					Error = WesError.InvalidBody(),
					Location = Queue.NetPodBoxId
				}, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, r, Response);

				return Task.FromResult<DspResult>(r);
			}

			LoginMode loginMode;

			// Supporting legacy "card" parameter
			if (Request.Params.AsBoolean("card",false))
			{
				loginMode = LoginMode.card;
			}
			else
			{
				// When Get yields no value, the ?? turns it into LoginMode.invalid, so a missing
				// Mode is rejected with 400 just like an explicit invalid one.
				loginMode = json.Get<LoginMode?>("Mode") ?? LoginMode.invalid;

				if (loginMode == LoginMode.invalid)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Invalid login mode argument");
					}

					Response.StatusCode =  HttpStatusCode.BadRequest;

					var r = WesJson(new
					{
						Error = WesError.InvalidArgument("Mode", "Invalid login mode " + json["Mode"])
					}, null, JsonSettings);
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, r, Response);

					return Task.FromResult<DspResult>(r);
				}
			}

			var login = json.Get<string>("Login");
			var password = json.Get<string>("Password");
			var domain = json.Get<string>("Domain");

			// A login is required in every mode, including card, where it presumably carries the
			// card value.
			if (string.IsNullOrEmpty(login))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Login missing");
				}

				Response.StatusCode = HttpStatusCode.BadRequest;
				var r = WesJson(new
				{
					Error = WesError.MissingArgument("login", "Login cannot be empty")
				}, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, r, Response);

				return Task.FromResult<DspResult>(r);
			}

			// The password is only required for loginpwd, and only null is rejected, so an empty
			// string passes. A card login with no Password reaches LoginEnd with password null.
			if (loginMode == LoginMode.loginpwd && password == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("password missing");
				}

				Response.StatusCode = HttpStatusCode.BadRequest;
				var r = WesJson(new
				{
					Error = WesError.MissingArgument("password", "Password cannot be empty"),
				}, null, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, r, Response);

				return Task.FromResult<DspResult>(r);
			}

			// Login is not async, so the early exits above wrap their results in Task.FromResult,
			// while this path returns LoginEnd's task directly.
			return LoginEnd(loginMode, login, password, domain);
		}

		/// <summary>
		/// Perform a self registration using the requested selfregmode configured in Watchdoc (either using the card code+a PUK or using login+password with option to register the card card id to this user).
		/// JSON REQUEST:
		///{
		///	"Login":"username",
		///	"Password":"password",
		///	"CardId":"card_id",
		///	"Mode":"loginpwd"
		///}
		///JSON RESPONSES:
		///{"Success": Location_url} :  registration success, use the given url to source user's jobs...
		///{
		/// "Error":{
		///           "Code":"error_code",
		///     "Reason":"reason",
		///           "Message":"user_message"
		///     }
		///} :  registration failure and the reason why ...
		/// </summary>
		/// <returns>JSON Success or Failure</returns>
		[HttpPost]
		public async Task<DspResult> SelfReg()
		{
			DumpJsonRequest();

			// Self-registration refused by queue configuration answers 400 with a ConfigError
			// before the body is read.
			if (!Instance.SelfRegEnabled)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Config Error : Trying to perform selfreg while it is disabled on queue " + QueueId);
				}
				Response.StatusCode = HttpStatusCode.BadRequest;
				var json = Json(new
							{
								Error = WesError.ConfigError("SelfReg", "SelfReg is disabled"),
							}, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);
				return json;
			}


			var request = BodyAsJsonObject(false);

			if (request.IsNullOrMissing())
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + m_okiSession.QueueId + "] Selfreg called with empty request...");
				}

				Response.StatusCode = HttpStatusCode.BadRequest;
				var json = Json(new
				{
					Error = WesError.InvalidBody("Body is empty")
				}, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);

				return json;
			}

			var login = request.Get<string>("Login");
			var password = request.Get<string>("Password");
			var cardId = request.Get<string>("CardId");
			var mode = request.Get<LoginMode?>("Mode") ?? LoginMode.invalid;

			// Unlike the checks before it, the mode, cardId and login failures below return their
			// error without setting a status code.
			if (mode == LoginMode.invalid)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Queue[" + m_okiSession.QueueId + "] invalid argument mode: " + request.Get<string>("Mode"));
				}
				var json = Json(new
				{
					Error = WesError.InvalidArgument("mode")
				}, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);

				return json;
			}

			// Checks run in a fixed order: cardId, then login, then password. A request missing
			// both cardId and login reports only cardId.
			if (string.IsNullOrEmpty(cardId))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Missing argument card id from Oki XP2 Device '" + QueueId + "' at " + Request.RemoteAddress);
				}
				var json = Json(new
							{
								Error = WesError.MissingArgument("cardId")
							}, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);

				return json;
			}

			if (string.IsNullOrEmpty(login))
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Missing 'login' from Oki XP2 Device '" + QueueId + "' at " + Request.RemoteAddress);
				}
				var json = Json(new
							{
								Error = WesError.MissingArgument("login")
							}, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);

				return json;
			}

			// A password is needed for loginpwd and loginpin but not for other modes; as in Login,
			// only null is rejected.
			if ((mode == LoginMode.loginpwd || mode == LoginMode.loginpin) && password == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Missing 'password' from Oki XP2 Device '" + QueueId + "' at " + Request.RemoteAddress);
				}
				var json = Json(new
							{
								Error = WesError.MissingArgument("password")
							}, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);

				return json;
			}

			string userID = null;
			string aliasDir = null;

			// The configured SelfRegMode string picks the branch by exact, case-sensitive match. A
			// value such as "puk" falls into the default branch and is reported as an unknown
			// mode.
			var selfRegMode = Instance.SelfRegMode;

			switch (selfRegMode)
			{
				case "PUK":
				{
					// The PUK branch takes userID and aliasDir from the out parameters, and both
					// feed the final LoginEnd call. On failure, the message comes from
					// WesSession.LastErrorMessage rather than from an out value.
					if (!(WesSession.SelfReg(cardId, login, out userID, out aliasDir)))
					{
						var message = WesSession.LastErrorMessage;

						if (Sioux.IsWarning)
						{
							Sioux.Warning("Error [" + message + "] while performing selfreg on Oki XP2  Device '" + QueueId + "' at " + Request.RemoteAddress);
						}

						var json = Json(new
						{
							Error = new WesError
							{
								Code = WesErrorCode.AuthenticationError,
								Reason = "InvalidUserCredentials",
								Message = message,
							}
						});
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);
						return json;
					}
					break;
				}
				case "LOGINPWD":
				{
					// The LOGINPWD branch gets its failure message from the out parameter. On
					// success, userID is the submitted login and aliasDir stays null.
					if (!WesSession.SelfReg(cardId, login, password, out var message))
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Error [" + message + "] while performing selfreg on Oki XP2 Device '" + QueueId + "' at " + Request.RemoteAddress);
						}

						var json = Json(new
						{
							Error = new WesError
							{
								Code = WesErrorCode.AuthenticationError,
								Reason = "InvalidUserCredentials",
								Message = message,
							}
						});
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);
						return json;
					}

					userID = login;
					break;
				}
				case "LOGINPIN":
				{
					// LOGINPIN is the only awaited registration branch; it returns a success flag
					// and a message as a tuple.
					var (ok, message) = await WesSession.SelfRegLoginPIN(cardId, login, password, Cancellation);
					if (!ok)
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Error [" + message + "] while performing selfreg on Oki XP2 Device '" + QueueId + "' at " + Request.RemoteAddress);
						}

						var json = Json(new
						{
							Error = new WesError
							{
								Code = WesErrorCode.AuthenticationError,
								Reason = "InvalidUserCredentials",
								Message = message,
							}
						});
						WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);
						return json;
					}

					userID = login;
					break;
				}
				default:
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Config Error: Unknown Selfreg mode [" + selfRegMode + "] for Oki XP2 Device '" + QueueId + "' at " + Request.RemoteAddress);
					}

					// Here and in the three branches above, the replies use Json without
					// JsonSettings, unlike the validation errors.
					var json = Json(new
					{
						Error = WesError.ConfigError("SelfReg", "Unknown selfreg mode " + selfRegMode)
					});
					WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);
					return json;
				}
			}

			// After registration the user is logged in with LoginMode.login and no password. The
			// domain is aliasDir, which only the PUK branch can set.
			return await LoginEnd(LoginMode.login,
								   userID,
								   domain: aliasDir);

		}

		/// <summary>
		/// End of the login workflow
		/// </summary>
		/// <param name="loginMode"></param>
		/// <param name="login"></param>
		/// <param name="password"></param>
		/// <param name="domain"></param>
		/// <returns></returns>
		public async Task<DspResult> LoginEnd(LoginMode loginMode, string login, string password = null, string domain = null)
		{
			// WesSession.Login returns a result/error pair. An error takes precedence, and a null
			// result without an error is treated as an unknown server failure below.
			var (result, error) = await WesSession.Login(loginMode, login, password, domain, Request.RemoteAddress, Cancellation);

			if (error != null)
			{
				// For a card login on a queue with self-registration enabled, an
				// AuthenticationError with reason "SelfRegistrationRequired" is not treated as a
				// failure. The reply reports Success with Registered = false and the URL of
				// OkiWeb20's SelfReg action, carrying the login and QueueId. This reply is not
				// dumped to the session logger.
				if (loginMode == LoginMode.card && Instance.SelfRegEnabled)
				{
					if (error.Code == WesErrorCode.AuthenticationError && error.Reason == "SelfRegistrationRequired")
					{
						if (Sioux.IsInfo)
						{
							Sioux.Info("Login Mode is 'card' and selfreg is activated, asking for code on Oki XP2 Device '" + QueueId + "' at " + Request.RemoteAddress);
						}
						return WesJson(new
						{
							Success = "Success",
							Registered = false,
							Result = ActionUrl("SelfReg", "OkiWeb20", new { login = login, QueueId })
						});
					}
				}

				if (Sioux.IsWarning)
				{
					Sioux.Warning(string.Format("Error [{0}|{1}] while performing login on Oki XP2 DEvice '{2}' at {3}",
						error.Code, error.Reason, QueueId, Request.RemoteAddress));
				}

				var err = Json(new { Error = error }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, Response);
				return err;
			}

			if (result == null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning("Unknown error while performing login on Oki XP2 Device '" + QueueId + "' at " + Request.RemoteAddress);
				}
				var err = Json(new { Error = WesError.ServerError("unknown") }, JsonSettings);
				WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, err, Response);
				return err;
			}

			#region Rights

			// Builds an ordinal set of the user's rights that HasRight confirms. Each
			// WatchdocRights key is kept only when every right it lists is in that set. Example: a
			// key mapped to {A, B} is kept for a user with A and B but dropped for a user with
			// only A. A key mapped to an empty list is always kept, because All is true on an
			// empty sequence.
			var userRights = WesSession.UserRights.Rights.Where(r => WesSession.UserRights.HasRight(r)).ToHashSet(StringComparer.Ordinal);

			var filteredNames = OkiSXP2Constants.WatchdocRights
					 .Where(kvp => kvp.Value.All(r => userRights.Contains(r)))
					 .Select(kvp => kvp.Key).ToList();

			// The device user is created with the filtered right names before being marked as
			// logged in. Neither call's reply is checked, so the login still succeeds if they
			// fail.
			await m_okiSession.SoapProcessor.CreateUser(m_okiSession.UserToken, filteredNames, Cancellation);
			await m_okiSession.SoapProcessor.SetLoggedInUser(m_okiSession.UserToken.Name, Cancellation);
			#endregion

			// The panel unlock uses device/session-timeout from the queue configuration, falling
			// back to 3 when the setting is absent.
			var statementTimeout = Instance.ConfigNode.GetInt("device/session-timeout", 3);
			await
					m_okiSession.SoapProcessor.UnlockPanelScreen(statementTimeout, Cancellation);
			// StartSession is stamped only after the device calls complete, just before the
			// success reply.
			m_okiSession.StartSession = SystemClock.Instance.GetCurrentInstant();
			// On success, the Result URL points the device to OkiWeb20's Jobs action for this
			// queue.
			var json = WesJson(new
			{
				Success = "Success",
				Result = ActionUrl("Jobs", "OkiWeb20", new { QueueId })
			});
			WesSession.Logger.DumpDspJsonResult(WesTraceLevel.RPC, json, Response);

			return json;
		}
		#endregion

    }
}
