/*
 * Handles the REST calls an Epson device makes to the ~/1.0/Rest endpoint. It resolves a device
 * session from the queueId, the remote address and a device id taken from the User-Agent header.
 * Event asks the device which sections changed and handles each named section in turn. A card
 * swipe logs the user in (or switches users), a stopped printer sends the panel to an error page,
 * a logged-out authorization state ends the session, and new job log entries are stored as
 * accounting. Card login chooses the next panel page from the login result. That page can be
 * self-registration, a login error, the job list or the home screen. Panel URLs point to the
 * EpsonWeb30 or EpsonWeb10 web controller, depending on the UI version.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Tools;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Models;
using Renvolia.WES.Web;
using Renvolia.Web;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc;
using Renvolia.Web.Templating.Henri;

namespace Renvolia.WES.Epson.Hello
{

	[MvcController(ControllerName = "EpsonRest10", VirtualPath = "~/1.0/Rest")]
	public class EpsonRestController : WesWebRpcController
	{

		/// <summary>
		/// Shared logger for every instance; each call checks the level flag before building its
		/// message string.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WES", "EpsonRestController");
		
		/// <summary>
		/// Keeps the concrete Epson session returned by GetSessionHandler, so device calls don't
		/// need a cast from the base session type.
		/// </summary>
		private EpsonSessionHandler m_session;

		public EpsonRestController(WatchdocContext watchdoc) : base(watchdoc) { }

		/// <summary>
		/// Picks the web controller name used in ActionUrl calls for panel redirects.
		/// </summary>
		public string WebCtrl
		{
			get
			{
				if (this.WesSession == null)
				{
					// Default web is 1.0
					return "EpsonWeb10";
				}
				// Only the exact value "V3" selects the 3.0 UI; a missing key defaults to "V2" and
				// any other value falls back to EpsonWeb10.
				return this.Instance.ConfigNode.GetString("instance-ui-version", "V2") == "V3" ? "EpsonWeb30" : "EpsonWeb10";
			}
		}

		protected override async ValueTask<WesDeviceSessionHandler> GetSessionHandler()
		{
			var remoteIp = this.Request.RemoteAddress;
			var queueId = this.Request.Params.AsString("queueId");
			var userAgent = this.Request.Headers["User-Agent"];
			// The device id is parsed from the User-Agent header and passed along so the helper
			// can tie the session to the physical device.
			var deviceId = EpsonHelloHelper.ExtractDeviceId(userAgent);
			
			var info = await EpsonHelloHelper.GetSessionHandler(this.Watchdoc, queueId, this.Cancellation, remoteIp, deviceId);
			// Cached before returning so Event and the private methods can use m_session.Device
			// for the rest of the request.
			this.m_session = info;
			return info;
		}

		/// <summary>Verify controller wakeup status</summary>
		/// <returns></returns>
		[HttpPost("~/1.0/Rest")]
		public DspResult Default()
		{
			// Empty POST to the root path; a success answer tells the device the service is
			// reachable.
			return DspResult.Success;
		}
		
		/// <summary>Handle device notification</summary>
		[HttpPost]
		public async Task<DspResult> Event()
		{
			DumpJsonRequest();
			
			// Récupération des maj apportées par la notification
			var updatedElements = await this.m_session.Device.CheckForUpdate(this.Cancellation);
			
			// A null list means the device query failed; the method still answers success, so the
			// device gets a normal reply.
			if (updatedElements == null)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Error while retrieving changed sections on queue {m_session.QueueId}");
				return DspResult.Success;
			}

			if (Sioux.IsDebug) Sioux.Debug($"Device {QueueId} sections changed: {string.Join("/", updatedElements)}");
			// Sections are handled in the order the device lists them; names that match no case
			// are ignored.
			foreach (var element in updatedElements)
			{
				switch (element)
				{
					case "idcard_state":
					{
						// this is mostly used so we invalidate the decache each time and read the it from the device
						var ic = await this.m_session.Device.GetIdCardState(this.Cancellation);
						var cardValue = ic.card_value;
						
						if (Sioux.IsProfile) Sioux.Profile($"Card swiped on device {QueueId}");
						
						// An empty value means the card was removed, so only this section is
						// skipped and the loop goes on.
						if (string.IsNullOrEmpty(cardValue))
						{
							// "Card left" triggered "Idcard_state" notification.
							continue;
						}
						
						// The card value arrives Base64-encoded; the decoded bytes become the
						// string used as the card number for login.
						var send = Convert.FromBase64String(cardValue);
						var cardString = EncodingHelper.RawToString(send);

						// if the device has a connected user, it will either request a login or a swicth between 2 users on this device
						if (this.WesSession.IsUserConnected)
						{
							// Card authentication while a user is already connected
							if (Sioux.IsDebug) Sioux.Debug($"Card authentication while a user ({this.UserToken.Account}) already connected.");

							// Logout comes first so the current session is closed before the new
							// card starts its own, which lets the same swipe switch users.
							await this.CardLogout(cardString, this.Cancellation);
							await this.CardLogin(cardString, this.Cancellation);
						}
						else
						{
							// Card authentication
							if (Sioux.IsDebug) Sioux.Debug("Card authentication." );

							await this.CardLogin(cardString, this.Cancellation);
						}
						break;
					}
					case "device_capabilities":
					{
						await this.m_session.Device.GetCapabilities(this.Cancellation);
						break;
					}
					case "device_state":
					{
						var state = await this.m_session.Device.GetState(this.Cancellation);
						// A stopped printer, or one whose state cannot be read, sends the panel to
						// the error screen. The first update after a stop sends it back to the
						// normal screen.
						var printerState = state == null ? "stopped" : state.printer;
						// With LastPrtStatus holding the previous value, the sequence stopped,
						// stopped, idle sends the error page twice and then the normal page once.
						if (printerState == "stopped")
						{
							// Connected users get the Jobs page and others the Login page; the
							// extra p parameter asks that page to show the printer error.
							var errorScreenUrl = this.WesSession.IsUserConnected
								? this.ActionUrl("Jobs", this.WebCtrl, new
								{
									queueId = this.QueueId,
									q = this.QueueId,
									p = "PrinterError"
								})
								: this.ActionUrl("Login", this.WebCtrl, new
								{
									queueId = this.QueueId,
									q = this.QueueId,
									p = "PrinterError"
								});
							await this.m_session.Device.GoToUrl(this.WesSession.GenerateFullUrl4Web(errorScreenUrl), this.Cancellation);
						}
						else if (this.m_session.LastPrtStatus == "stopped")
						{
							var normalScreenUrl = this.WesSession.IsUserConnected
								? this.ActionUrl("Jobs", this.WebCtrl, new
								{
									queueId = this.QueueId,
									q = this.QueueId
								})
								: this.ActionUrl("Login", this.WebCtrl, new
								{
									queueId = this.QueueId,
									q = this.QueueId
								});

							await this.m_session.Device.GoToUrl(this.WesSession.GenerateFullUrl4Web(normalScreenUrl), this.Cancellation);
						}
						// Saved on every update, so the return to the normal screen happens only
						// on the first update after a stop.
						this.m_session.LastPrtStatus = printerState;
						break;
					}
					case "printing_info":
					{
						await this.m_session.Device.GetPrintingInfo(this.Cancellation);
						break;
					}
					case "authorization":
					{
						var authState = await this.m_session.Device.GetAutorizationState(this.Cancellation);
						// A logged_out state only ends the session when a user is connected;
						// otherwise it is ignored.
						if (authState.state == "logged_out" && this.WesSession.IsUserConnected)
						{
							// this is how we detect that a user wants to disconnect.

							await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
						}

						break;
					}
					case "job_log":
					{
						// this notification is sent every time a job is printed
						var queue = this.m_session.Queue;
						var configNode = queue.ConfigNode;
						// The id of the last log entry already processed, kept per queue; 0 means
						// none has been read yet.
						var lastId = configNode.GetInt("netpod/wes/last-id-logs", 0);

						// Only entries after the stored id are requested; for example, a stored id
						// of 12 asks for entries from 13 on.
						var logs = await this.m_session.Device.GetJobLog(lastId + 1, this.Cancellation);
						if (logs.Length == 0)
						{
							// Nothing new, so the stored id is left as it is and the next section
							// is handled.
							continue;
						}
						int newLastId;
						var accEntries = EpsonHelloHelper.ReadAccounting(logs, out newLastId);
						// On the first read (stored id 0), entries only set the starting id and
						// are not stored as accounting; the length check is always true at this
						// point.
						if (lastId != 0 && logs.Length > 0)
						{
							//storing the accounting
							await this.WesSession.AddExternalLogAsync(accEntries, this.Cancellation);
						}
						// The config node is read again after the await before the new id is
						// written to it; SaveLater then writes the config to storage later rather
						// than at once.
						configNode = queue.ConfigNode;
						configNode.SetInt("netpod/wes/last-id-logs", newLastId);
						Config.SaveLater();

						break;
					}
					case "job_state":
					{
						//Not Used yet
						await this.m_session.Device.GetJobState(this.Cancellation);
						break;
					}
					case "query_operation":
					{
						//Not Used yet
						await this.m_session.Device.GetQueryOperation(this.Cancellation);
						break;
					}
				}
			}
			return DspResult.Success;
		}

		#region Private Methods...

		/// <summary>
		/// Routes the panel according to the login outcome; each failure path navigates and returns
		/// before any session setup.
		/// </summary>
		private async Task CardLogin(string cardNumber, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Trying card login on queue {QueueId}");

			// login
			(var result, var error) = await this.WesSession.Login(LoginMode.card, cardNumber, null, null, this.Request.RemoteAddress, this.Cancellation);
			if (error != null)
			{
				// Unknown cards are sent to the self-registration page with the card number, so
				// the user can register it there.
				if (error.Code == WesErrorCode.AuthenticationError && error.Reason == "SelfRegistrationRequired")
				{
					if (Sioux.IsDebug) Sioux.Debug($"Queue[{QueueId}] received unknown card number, redirecting to selfreg.");
					// This branch uses this.Instance.IsUiV3, while the later redirects read
					// WesInstance.IsUiV3 through the session.
					var redirectUrl = this.Instance.IsUiV3
						? this.WesSession.GenerateFullUrl4Web(
							this.ActionUrl("Selfreg", "EpsonWeb30", new
							{
								cardno = cardNumber,
								q = this.QueueId
							})
						)
						: this.WesSession.GenerateFullUrl4Web(
							this.ActionUrl("SelfReg", "EpsonWeb10", new
							{
								cardno = cardNumber,
								q = this.QueueId
							})
						);
					var redirected = await this.m_session.Device.GoToUrl(redirectUrl, ct);

					if (!redirected && Sioux.IsWarning)
					{
						Sioux.Warning($"Error while redirecting to selfreg screen on queue : {QueueId}");
					}
					return;
				}


				if (Sioux.IsWarning)
				{
					Sioux.Warning($"Error [{error.Code}|{error.Reason}] while performing card login on queue {QueueId}");
				}
				var loginErrorUrl = this.WesSession.WesInstance.IsUiV3
					? this.ActionUrl("ReturnLoginError", "EpsonWeb30",
						new
						{
							queueId = this.WesSession.QueueId
						})
					: this.ActionUrl("ReturnLoginError", "EpsonWeb10",
						new
						{
							queueId = this.WesSession.QueueId
						});
				await this.m_session.Device.GoToUrl(this.WesSession.GenerateFullUrl4Web(loginErrorUrl), ct);
				return;
			}
			// No error and no result is handled like a login failure.
			if (result == null)
			{
				// error
				if (Sioux.IsWarning)
				{
					Sioux.Warning($"unknown error while performing login on queue {QueueId}");
				}
				var loginErrorUrl = this.WesSession.WesInstance.IsUiV3
					? this.ActionUrl("ReturnLoginError", "EpsonWeb30",
						new
						{
							queueId = this.WesSession.QueueId
						})
					: this.ActionUrl("ReturnLoginError", "EpsonWeb10",
						new
						{
							queueId = this.WesSession.QueueId
						});
				await this.m_session.Device.GoToUrl(this.WesSession.GenerateFullUrl4Web(loginErrorUrl), ct);
				return;
			}

			var wesSession = (EpsonSessionHandler)this.WesSession;

			// Scan-to-me contacts are created unless the setting is explicitly false; failures are
			// logged and do not stop the login.
			if (this.WesSession.WesInstance.ConfigNode.GetBoolean("scan2me/enabled", true))
			{
				// add scan2me contacts
				try
				{
					await wesSession.ContactsManager.CreateScanToMeContacts(this.WesSession.UserToken, this.Cancellation);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{QueueId}] Error caught while adding scan2Me contacts to the device, {e.Message}");
				}
			}

			// set the user as connected to the printer adding its profile and configuration
			var resultLog = await this.m_session.Device.LogUser(this.m_session, ct);
			// Any result other than Ok stops here without navigating the panel.
			if (resultLog != EpsonHelloDevice.LogResult.Ok)
			{
				// error caught when sending queue into temporary quota queue.
				return;
			}

			//Home_Offline
			var userHasJobs = await this.WesSession.UserHasJobs(this.WesSession.UserToken, ct, 1, 1);
			// Users with jobs go straight to the job list; others go to the device home screen.
			if (userHasJobs)
			{
				var jobsListingUrl = this.WesSession.WesInstance.IsUiV3
					? this.ActionUrl("Jobs", "EpsonWeb30", new
					{
						queueId = this.WesSession.QueueId
					})
					: this.ActionUrl("Jobs", "EpsonWeb10", new
					{
						queueId = this.WesSession.QueueId
					});
				await this.m_session.Device.GoToUrl(this.WesSession.GenerateFullUrl4Web(jobsListingUrl), ct);
				return;
			}
			// Go on home page
			var success = await this.m_session.Device.GoToHomeScreen(ct);
			if (!success)
			{
				// more random delay than what could be set in watchdoc
				// random, slowly increasing between 250ms and 1750ms
				var extra = 42 * (DateTime.Now.Millisecond % 7);
				await Task.Delay(250 + extra, ct);
				// Retried once; the outcome of this second attempt is not checked.
				await this.m_session.Device.GoToHomeScreen(ct);
			}
		}

		/// <summary>
		/// The card number is not used here; it ends whichever user is currently logged in.
		/// </summary>
		private async Task CardLogout(string cardNumber, CancellationToken ct)
		{
			if (Sioux.IsDebug) Sioux.Debug($"Trying card logout on queue {QueueId}, logged user {(this.WesSession.IsUserConnected ? this.UserToken?.Account : "none")}");

			// end WeS session
			await this.m_session.Device.LogOut(ct);
			await this.m_session.EndCurrentSessionAsync(ct);
		}
		#endregion
	}
}
