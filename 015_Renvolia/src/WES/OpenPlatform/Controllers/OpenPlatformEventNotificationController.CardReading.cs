/*
 * Handles user events sent by OpenPlatform devices: an authentication-error event that is only
 * logged, and a card-read event that logs the card holder into the server session and then into
 * the device. CardReading admits one card event at a time through a shared counter. A card read
 * while a user is connected in MDS mode logs that user out instead of logging in again. Unknown
 * cards are sent to a self-registration page. A successful login redirects the device browser,
 * retrying while the device reports it is busy. Two SOAP entry points with different SOAP actions
 * both forward to DeviceEventDispatch.
 */
using Renvolia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Renvolia.Diagnostics;
using System.Threading.Tasks;
using Renvolia.Web.Soap;
using Renvolia.Web.Mvc.Soap;
using Renvolia.Web.Hosting;
using System.Threading;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.Models;
using Renvolia.Authentication;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	public partial class OpenPlatformEventNotificationController : SoapWebService
	{
		#region Authentication Error Handling

		/// <summary>
		/// Logs the event's fields at warning level and returns Success so the device sees the
		/// event acknowledged. No session state is changed.
		/// </summary>
		private DspResult AuthenticationError()
		{
			string accessType = this.SoapRequest.Method.UserEvent.AccessType;
			string deviceId = this.SoapRequest.Method.UserEvent.DeviceID, userName = this.SoapRequest.Method.UserEvent.UserName, domain = this.SoapRequest.Method.UserEvent.Domain, serverType = this.SoapRequest.Method.UserEvent.ServerType;

			if (Sioux.IsWarning) Sioux.Warning($"AuthenticationError occurred with parameters: DeviceID='{deviceId}' / UserName='{userName}' / Domain='{domain}' / AccessType='{accessType}' / ServerType='{serverType}'");

			return DspResult.Success;
		}

		#endregion

		#region Card Reading Handling

		private async Task<DspResult> CardReading()
		{
			try
			{
				// Only the call that raises the counter from 0 to 1 continues; a card event
				// arriving while another is in flight returns Success at once. Every increment,
				// rejected ones included, is undone in the finally block, so the counter falls
				// back to zero.
				if (Interlocked.Increment(ref m_isProcessingCard) != 1) return DspResult.Success;

				string cardNumber = this.SoapRequest.Method.UserEvent.CardInformation;
				if (string.IsNullOrEmpty(cardNumber))
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] received cardRead event with empty card number...");
					return DspResult.Success;
				}

				if (!this.Instance.AuthCardEnabled)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] received cardRead event but card login is disabled, doing nothing");
					return DspResult.Success;
				}

				// A card read while an MDS user is connected acts as a logout: the device logout
				// comes first, then the session ends, and no new login is tried for this event.
				if (this.WesSession.IsUserConnected && this.WesSession.IsMDSMode)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.WesSession.QueueId}] user is already connected. logging out");
					await this.WesSession.OpenPlatformDevice.LogoutMds(this.WesSession.Logger, this.Cancellation);
					await this.WesSession.EndCurrentSessionAsync(this.Cancellation);
					return DspResult.Success;
				}

				// The tuple is checked error first, then for a null result, before the user is
				// used.
				var (wesLoginResult, wesError) = await this.WesSession.Login(LoginMode.card, cardNumber, null, null, this.Request.RemoteAddress, this.Cancellation, true);
				
				// Picks the first endpoint whose Secure flag matches the setting (default true),
				// else the primary endpoint. The URL scheme follows the chosen endpoint, so with
				// the setting true but no secure endpoint the address may still be http.
				var secure = this.WesSession.WesInstance.ConfigNode.GetBoolean("device/ssl/web-ui", true);
				var ep = this.Watchdoc.HttpServer.EndPoints.FirstOrDefault(x => x.Secure == secure) ?? this.Watchdoc.HttpServer.PrimaryEndPoint;
				string serverAddress = $"http{(ep.Secure ? "s" : "")}://{this.Instance.ServerAddress}:{ep.PublicPort}";
				if (wesError != null)
				{
					// Only this code and reason pair leads to self-registration; any other login
					// error is just logged.
					if (wesError.Code == WesErrorCode.AuthenticationError && wesError.Reason == "SelfRegistrationRequired")
					{
						if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.QueueId}] received unknown card number, redirecting to selfreg.");
						await Task.Delay(1000);
						// UI v3 and the 2.0 UI use different controllers and parameter names
						// (deviceId versus QueueId), both carrying the queue id.
						string path = this.WesSession.WesInstance.IsUiV3
							? ActionUrl("Selfreg", "OpenPlatformWeb30", new { CardId = cardNumber, deviceId = this.WesSession.QueueId })
							: ActionUrl("SelfReg", "OpenPlatformWeb20", new { CardId = cardNumber, QueueId = this.WesSession.QueueId });

						// A failed redirect is only logged; the event still answers Success.
						var result = await this.WesSession.OpenPlatformDevice.ChangeBrowserUrl(serverAddress+path, this.WesSession.Logger, this.Cancellation);
						if (result.HasFailed)
						{
							if (Sioux.IsWarning) Sioux.Warning("error while redirecting to selfreg : " + result.Error?.Message);
						}
						return DspResult.Success;
					}

					if (Sioux.IsWarning) Sioux.Warning($"Error [{wesError.Code}|{wesError.Reason}] while performing card login on queue {this.QueueId}");
					return DspResult.Success;
				}

				if (wesLoginResult == null)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Unknown error while performing login on queue {this.QueueId}");
					return DspResult.Success;
				}

				if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.QueueId}] successfully authenticated user[{wesLoginResult.User.Login}] by card, processing SOAP login");
				// The device login uses the user's culture, falling back to the session culture
				// when the user has none.
				var connectionResult = await this.WesSession.OpenPlatformDevice.LoginAsync(wesLoginResult.User, this.WesSession.UserRights, wesLoginResult.User.Culture ?? this.WesSession.Culture, this.WesSession.Logger, this.Cancellation);
				if (connectionResult.HasFailed)
				{
					if (Sioux.IsWarning) Sioux.Warning($"Queue[{this.QueueId}] Error while performing MFP login : " + connectionResult.Error?.Message);
					return DspResult.Success;
				}
				if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.QueueId}] successfully logged in user [{wesLoginResult.User.Login}], processing redirection to the SetCookie page");

				string userAuthToken = this.WesSession.UserToken.Key;
				if (Sioux.IsDebug) Sioux.Debug($"Queue[{this.QueueId}] card login successfull, redirecting to the cookie page");
				// MDS mode goes to SetCookie with the session token; otherwise the Jobs page gets
				// only the queue id.
				string redirectUrl = this.WesSession.IsMDSMode
					? ActionUrl(nameof(OpenPlatformWebController30.SetCookie), "OpenPlatformWeb30", new { deviceId = QueueId, sessionId = userAuthToken })
					: ActionUrl(nameof(OpenPlatformWebController.Jobs), "OpenPlatformWeb20", new { QueueId });

				// Only an ERR_EBS_DEVICE_BUSY fault increments i and retries after 500 ms.
				// Success, any other fault, or a failure with no fault breaks out. If the third
				// attempt succeeds, i is 2.
				int i = 0;
				while (i < 20)
				{
					var result = await this.WesSession.OpenPlatformDevice.ChangeBrowserUrl(serverAddress + redirectUrl, this.WesSession.Logger, this.Cancellation);
					if (!result.HasFailed)
					{
						if (Sioux.IsInfo) Sioux.Debug($"Redirected OpenPlatform device '{this.QueueId}' at {this.WesSession.IpAddress} to GetCookie after {i + 1} attempts!");
						break;
					}

					if (result.HasFailed && result.ResultFault != null)
					{
						string errorCode = result.ResultFault.Detail.eBridgeServiceException.FaultType;
						if (errorCode == "ERR_EBS_DEVICE_BUSY")
						{
							++i;
							if (Sioux.IsDebug) Sioux.Debug($"Attempt to redirect OpenPlatform device '{this.QueueId}' at {this.WesSession.IpAddress} to GetCookie failed because the device is busy (#{i + 1}). Will retry shortly...");
							await Task.Delay(500, base.Cancellation);
							continue;
						}
						else
						{
							if (Sioux.IsWarning)  Sioux.Warning($"Attempt to redirect OpenPlatform device '{this.QueueId}' at {this.WesSession.IpAddress} to Menu native screen failed: [{errorCode}] {result.ResultFault.ReasonText}");
						}
					}
					break;
				}
				// i reaches 20 only when all twenty attempts came back busy, and only then is the
				// device logged out. Any other exit leaves i lower.
				if (i == 20)
					await this.WesSession.OpenPlatformDevice.LogoutMds(this.WesSession.Logger, this.Cancellation);
				return DspResult.Success;
			}
			finally
			{
				Interlocked.Decrement(ref m_isProcessingCard);
			}
		}

		#endregion

		#region WS Methods - We will just have ONE method, which will handle all return values

		#region Handlers
		/// <summary>
		/// Both handlers share a request name and differ only in SOAP action. With
		/// RouteOnSoapAction false, both reach the same dispatcher.
		/// </summary>
		[WebMethod(RequestName = "event:deviceEventNotification",
			SoapAction = "http://www.okiprintingsolutions.com/type_tt/schemas/v1/EventService/deviceEventNotification",
			RouteOnSoapAction = false)]
		public virtual DspResult OkiV1DeviceEventDispatch()
		{
			return DeviceEventDispatch();
		}

		[WebMethod(RequestName = "event:deviceEventNotification",
			SoapAction = "http://www.toshibatec.co.jp/e-STUDIO/EventService/deviceEventNotification",
			RouteOnSoapAction = false)]
		public virtual DspResult ToshibaV1DeviceEventDispatch()
		{
			return DeviceEventDispatch();
		}
		#endregion
		#endregion
	}
}
