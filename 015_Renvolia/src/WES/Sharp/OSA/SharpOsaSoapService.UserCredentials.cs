/*
 * Handles a device's SOAP notification that a card was presented and turns it into a logged-in
 * session on the device. The card number is base64-decoded, optionally corrected, and optionally
 * converted to a card id using the instance's card format. Next comes any user already on the
 * device, then the login, then a screen chosen from the login error or from the instance's
 * redirect mode. All steps read and change the shared OsaSession, and its enable-device-done flag
 * decides whether a conflict is answered with a server fault or with an error screen.
 * RedirectToErrorPage records the error in the session before showing the error page.
 */
using System;
using System.Threading.Tasks;
using Renvolia.Authentication;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Text;
using Renvolia.Tools;
using Renvolia.Web.Hosting;
using Renvolia.Watchdoc.Instances;
using Renvolia.Web.Mvc.Soap;
using Renvolia.WES.Models;

namespace Renvolia.WES.Sharp.OSA
{
	public partial class SharpOsaSoapService : SoapWebService
	{

		/// <summary>SOAP Method: <c>NotifyUserCredentials</c></summary>
		/// <returns>Empty response. We use a delegate of return type task in order to respond asynchronously.</returns>
		[WebMethod(RequestName= "NotifyUserCredentials")]
		public async Task<DspResult> NotifyUserCredentials()
		{
			#region - local declarations -
			// Holds the exception caught by either try block so the error handling that follows
			// each block can run.
			Exception ex = null;
			// Set only when a previous session was ended because override is allowed. Later
			// branches pair it with the enable-device-done flag to choose between a server fault
			// and a redirect.
			bool userAlreadyConnected = false;
			#endregion
			// The card number arrives base64-encoded in the request metadata. An empty or missing
			// value is rejected as a client fault before any session state is touched.
			string cardNumber = SoapRequest.Method.userinfo.data.metadata;
			if(String.IsNullOrEmpty(cardNumber))
				return ClientFault("Missing Card Number");

			try
			{
				// Invalid base64 throws here and is caught below, which leads to the
				// bad-card-number error screen instead of a login.
				var cardNumberDecoded = Convert.FromBase64String(cardNumber);
				var cardNumberString = EncodingHelper.RawToString(cardNumberDecoded);
				var cardNumberFixed = cardNumberString;
				// Correction runs only when the instance flag is set, and it always uses the "FR"
				// variant of the correction.
				if(OsaSession.WesInstance.TryFixKeybCardBug)
					cardNumberFixed = SharpOsaHelper.CorrectsCardNumber(cardNumberString, "FR");
				// Without a configured format the corrected string is used as the login key as it
				// is.
				var cardFormat = OsaSession.WesInstance.CardFormat;
				if(!String.IsNullOrEmpty(cardFormat))
				{
					// Only the first element of the conversion result is kept; it replaces the
					// card number used for login and for the self-registration link.
					var (cardId, _, _) = AuthManager.ConvertCardNumberToCardId(cardNumberFixed, cardFormat);
					if(Sioux.IsDebug)
						Sioux.Debug("Receiving card notification : BASE64=" + cardNumber + ", before correction=" + cardNumberString + ",before format=" + cardNumberFixed + ",after format=" + cardId);
					cardNumber = cardId;
				}
				else
				{
					cardNumber = cardNumberFixed;
					if(Sioux.IsDebug)
						Sioux.Debug("Receiving card notification : BASE64=" + cardNumber + ", before correction=" + cardNumberString + ", after correction=" + cardNumberFixed + ", no format.");
				}
			}
			catch(Exception exception)
			{
				if(Sioux.IsError)
					Sioux.Error("Error while decoding card number.", exception);
				ex = exception;
			}
			// A decoding failure shows the error screen and answers with an empty SOAP response;
			// no login is attempted.
			if(ex != null)
			{
				await this.RedirectToErrorPage(WesError.InvalidUserCredentials("Bad card number.")).ConfigureAwait(false);
				this.WriteEmptyResponse();
				return this.Soap();
			}

			// analyze user state : if a job is pending for printing, the session may have been already loaded
			if(OsaSession.IsUserConnected)
			{
				// Without override a second card is refused. If the device was already enabled for
				// the current user, the flag is cleared and a server fault is returned; otherwise
				// the error screen is shown.
				if(!OsaSession.WesInstance.OverrideAuthentication)
				{
					if(Sioux.IsError)
						Sioux.Error("A user is already connected on the device, we don't try to log another user.");
					// A null OsaJsonDb is treated as the flag being false.
					var enableDeviceDone = await (OsaSession.OsaJsonDb?.IsEnableDeviceDone(this.Cancellation) ?? Task.FromResult(false));
					if(enableDeviceDone)
					{
						await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
						return this.ServerFault("User already connected.");
					}
					await this.RedirectToErrorPage(WesError.ServerError("User already connected.")).ConfigureAwait(false);
					this.WriteEmptyResponse();
					return this.Soap();
				}
				// The existing session is ended only when override is allowed, so on refusal
				// the current user stays connected.
				await OsaSession.EndCurrentSessionAsync(this.Cancellation).ConfigureAwait(false);
				// Remembers that another user was displaced, so any later failure can report the
				// conflict rather than just an error page.
				userAlreadyConnected = true;
			}

			// Preferences are needed for every screen change below. A null result throws outside
			// any try block, so the exception leaves this method.
			var osaPrefs = await (OsaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if(osaPrefs == null)
				throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");

			// Card-mode login with no password. It returns both a result and an error, and the
			// second-authentication branch uses the result even when an error is present.
			var (result, error) = await OsaSession.Login(LoginMode.card, cardNumber, null, null, Request.RemoteAddress, this.Cancellation, true).ConfigureAwait(false);
			if(error != null)
			{
				// Self-registration applies only when the instance enables it and the error
				// matches both the code and the exact reason string.
				if(OsaSession.WesInstance.SelfRegEnabled
						&& (error.Code == WesErrorCode.AuthenticationError && error.Reason == "SelfRegistrationRequired"))
				{
					if(userAlreadyConnected && await (OsaSession.OsaJsonDb?.IsEnableDeviceDone(this.Cancellation) ?? Task.FromResult(false)))
					{
						if(Sioux.IsWarning)
							Sioux.Warning("A user is already connected on the device, self-reg needed and we can't do it right now.");
						await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
						return this.ServerFault("User already connected.");
					}
					if(Sioux.IsInfo)
						Sioux.Info("Selfreg needed on queue : " + OsaSession.QueueId);

					// The UI version picks both the controller and the spelling of the action name
					// ("Selfreg" for V3, "SelfReg" otherwise).
					string osaWebUiVersion = OsaSession.WesInstance.IsUiV3 ? "OsaWeb30" : "OsaWeb20";
					string osaRedirectUrl = this.HttpContext.GetExternalUrl(OsaSession.WesInstance.ServerAddress, ControllerContext.GenerateActionUrl(OsaSession.WesInstance.IsUiV3 ? "Selfreg" : "SelfReg", osaWebUiVersion, new { cardNumber, boxId = OsaSession.Queue.NetPodBoxId }));
					await OsaSession.OsaDevice.ShowAppScreenAsync(osaRedirectUrl, osaPrefs, this.Cancellation).ConfigureAwait(false);
					this.WriteEmptyResponse();
					return this.Soap();
				}
				// Second authentication needs the user returned by the login, so its full name and
				// login are passed to the SecondAuth page on the OsaWeb30 controller.
				if(OsaSession.WesInstance.SecondAuthenticationEnabled
					&& (error.Code == WesErrorCode.AuthenticationError && error.Reason == "SecondAuthenticationRequired"))
				{
					if(userAlreadyConnected && await (OsaSession.OsaJsonDb?.IsEnableDeviceDone(this.Cancellation) ?? Task.FromResult(false)))
					{
						if(Sioux.IsWarning)
							Sioux.Warning("A user is already connected on the device, second authentication is needed and we can't do it right now.");
						await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
						return this.ServerFault("User already connected.");
					}
					if(Sioux.IsInfo)
						Sioux.Info("Second authentication needed on queue " + OsaSession.QueueId);

					var osaRedirectUrl = this.HttpContext.GetExternalUrl(OsaSession.WesInstance.ServerAddress, ControllerContext.GenerateActionUrl("SecondAuth", "OsaWeb30", new { username = result!.User!.FullName, login = result.User.Login, boxId = OsaSession.Queue.NetPodBoxId }));
					await OsaSession.OsaDevice.ShowAppScreenAsync(osaRedirectUrl, osaPrefs, this.Cancellation).ConfigureAwait(false);
					this.WriteEmptyResponse();
					return this.Soap();
				}
				if(Sioux.IsWarning)
					Sioux.Warning($"error [{error.Code}|{error.Reason}] while performing login on queue {OsaSession.QueueId}");
				// For any other login error the session is ended before the conflict check and the
				// error screen.
				await OsaSession.EndCurrentSessionAsync(this.Cancellation).ConfigureAwait(false);
				if(userAlreadyConnected && await (OsaSession.OsaJsonDb?.IsEnableDeviceDone(this.Cancellation) ?? Task.FromResult(false)))
				{
					if(Sioux.IsError)
						Sioux.Error("A user is already connected on the device, error occurred during login of user B.");
					await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
					return this.ServerFault("User already connected.");
				}
				await this.RedirectToErrorPage(error).ConfigureAwait(false);
				this.WriteEmptyResponse();
				return this.Soap();
			}

			// Reached when login returned neither an error nor a result. It is handled like a
			// login error, but with a generic "unknown" server error.
			if(result == null)
			{
				if(Sioux.IsWarning)
					Sioux.Warning("unknwon error while performing login on queue " + OsaSession.QueueId);
				await OsaSession.EndCurrentSessionAsync(this.Cancellation).ConfigureAwait(false);
				if(userAlreadyConnected && await (OsaSession.OsaJsonDb?.IsEnableDeviceDone(this.Cancellation) ?? Task.FromResult(false)))
				{
					if(Sioux.IsError)
						Sioux.Error("A user is already connected on the device, error occurred during login of user B.");
					await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
					return this.ServerFault("User already connected.");
				}
				await this.RedirectToErrorPage(WesError.ServerError("unknown")).ConfigureAwait(false);
				this.WriteEmptyResponse();
				return this.Soap();
			}

			if(Sioux.IsInfo)
				Sioux.Info("login successful for user " + OsaSession.UserToken!.Account + " ('" + OsaSession.UserToken.FullName + "') on queue " + OsaSession.QueueId);

			try
			{
				// A missing session id throws and is handled by the catch below like any failure
				// in screen selection.
				var sessionId = await OsaSession.OsaJsonDb?.GetCurrentSessionId(this.Cancellation);
				if(sessionId == null)
					throw new InvalidOperationException("No sessionId found...");

				// Modes not listed here select no screen; the method then just returns the empty
				// response.
				switch(OsaSession.WesInstance.RedirectMode)
				{
					case RedirectionMode.AUTOJOBS:
						{
							// A cached job state is used when known. Otherwise the user's jobs are
							// queried. With jobs the user is sent to the job list; without jobs
							// the device is enabled on its home screen.
							if(OsaSession.HasJobs ?? await OsaSession.UserHasJobs(OsaSession.UserToken!, this.Cancellation))
							{
								// In OSA-app mode the device is enabled and opens the application
								// named from configuration. The number defaults to 1, giving
								// "OSA_APPLICATION_1".
								if(OsaSession.WesInstance.OsaApp)
								{
									await OsaSession.OsaDevice.EnableDeviceAsync(OsaSession.UserToken!, OsaSession.UserRights!, sessionId.Value, osaPrefs, this.Cancellation).ConfigureAwait(false);
									await OsaSession.OsaDevice.ShowDefaultScreenAsync("SHARP_OSA", osaPrefs, this.Cancellation, "OSA_APPLICATION_" + OsaSession.Queue!.ConfigNode.GetInt("netpod/sharp/osa/osa-application-number", 1)).ConfigureAwait(false);
								}
								else
								{
									// Redirecting to the web job list cannot proceed when a
									// displaced user's device was already enabled. The new session
									// is ended and the flag cleared before the fault is returned.
									if(userAlreadyConnected && await (OsaSession.OsaJsonDb?.IsEnableDeviceDone(this.Cancellation) ?? Task.FromResult(false)))
									{
										if(Sioux.IsError)
											Sioux.Error("A user is already connected on the device, can't redirect UserB to his jobs list.");
										await OsaSession.EndCurrentSessionAsync(this.Cancellation).ConfigureAwait(false);
										await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
										return this.ServerFault("User already connected.");
									}
									string osaRedirectUrl = this.HttpContext.GetExternalUrl(OsaSession.WesInstance.ServerAddress, ControllerContext.GenerateActionUrl("Jobs", "OsaWeb20", new { boxId = OsaSession.Queue!.NetPodBoxId }));
									await OsaSession.OsaDevice.ShowAppScreenAsync(osaRedirectUrl, osaPrefs, this.Cancellation).ConfigureAwait(false);
								}
							}
							else
							{
								await OsaSession.OsaDevice.EnableDeviceAsync(OsaSession.UserToken!, OsaSession.UserRights!, sessionId.Value, osaPrefs, this.Cancellation).ConfigureAwait(false);
								await OsaSession.OsaDevice.ShowDefaultScreenAsync("HOME", osaPrefs, this.Cancellation).ConfigureAwait(false);
								
							}
						}
						break;
					// Shows the Choice page without enabling the device here, after the same
					// conflict check used for the job list.
					case RedirectionMode.ALWAYSASK:
						{
							if(userAlreadyConnected && await (OsaSession.OsaJsonDb?.IsEnableDeviceDone(this.Cancellation) ?? Task.FromResult(false)))
							{
								if(Sioux.IsError)
									Sioux.Error("A user is already connected on the device, can't redirect UserB to Choice().");
								await OsaSession.EndCurrentSessionAsync(this.Cancellation).ConfigureAwait(false);
								await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
								return this.ServerFault("User already connected.");
							}
							var osaRedirectUrl = this.HttpContext.GetExternalUrl(OsaSession.WesInstance.ServerAddress, ControllerContext.GenerateActionUrl("Choice", "OsaWeb20", new { boxId = OsaSession.Queue!.NetPodBoxId }));
							await OsaSession.OsaDevice.ShowAppScreenAsync(osaRedirectUrl, osaPrefs, this.Cancellation).ConfigureAwait(false);
						}
						break;
					// Same as the jobs branch of AUTOJOBS, but without checking whether the user
					// has jobs.
					case RedirectionMode.ALWAYSJOBS:
						{
							if(OsaSession.WesInstance.OsaApp)
							{
								await OsaSession.OsaDevice.EnableDeviceAsync(OsaSession.UserToken!, OsaSession.UserRights!, sessionId.Value, osaPrefs, this.Cancellation).ConfigureAwait(false);
								await OsaSession.OsaDevice.ShowDefaultScreenAsync("SHARP_OSA", osaPrefs, this.Cancellation, "OSA_APPLICATION_" + OsaSession.Queue!.ConfigNode.GetInt("netpod/sharp/osa/osa-application-number", 1)).ConfigureAwait(false);
							}
							else
							{
								if(userAlreadyConnected && await (OsaSession.OsaJsonDb?.IsEnableDeviceDone(this.Cancellation) ?? Task.FromResult(false)))
								{
									if(Sioux.IsError)
										Sioux.Error("A user is already connected on the device, can't redirect UserB to his jobs list.");
									await OsaSession.EndCurrentSessionAsync(this.Cancellation).ConfigureAwait(false);
									await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
									return this.ServerFault("User already connected.");
								}
								string osaRedirectUrl = this.HttpContext.GetExternalUrl(OsaSession.WesInstance.ServerAddress, ControllerContext.GenerateActionUrl("Jobs", "OsaWeb20", new { boxId = OsaSession.Queue!.NetPodBoxId }));
								await OsaSession.OsaDevice.ShowAppScreenAsync(osaRedirectUrl, osaPrefs, this.Cancellation).ConfigureAwait(false);
							}
						}
						break;
					// Enables the device for the user and opens its home screen directly.
					case RedirectionMode.ALWAYSHOME:
						{
							await OsaSession.OsaDevice.EnableDeviceAsync(OsaSession.UserToken!, OsaSession.UserRights!, sessionId.Value, osaPrefs, this.Cancellation).ConfigureAwait(false);
							await OsaSession.OsaDevice.ShowDefaultScreenAsync("HOME", osaPrefs, this.Cancellation).ConfigureAwait(false);
						}
						break;
					// Enables the device and opens the copy screen directly.
					case RedirectionMode.ALWAYSCOPY:
						{
							await OsaSession.OsaDevice.EnableDeviceAsync(OsaSession.UserToken!, OsaSession.UserRights!, sessionId.Value, osaPrefs, this.Cancellation).ConfigureAwait(false);
							await OsaSession.OsaDevice.ShowDefaultScreenAsync("COPY", osaPrefs, this.Cancellation).ConfigureAwait(false);
						}
						break;
				}
			}
			catch(Exception exception)
			{
				// Failures in session lookup or screen selection are logged with the device's
				// remote address.
				if(Sioux.IsError)
					Sioux.Error($"error of type {exception.GetType()} while processing soap request to sharp device at {Request.RemoteAddress} [{exception.Message}]");
				ex = exception;
			}
			// On failure a displaced-user conflict is reported as a server fault after ending the
			// session. Otherwise the message is shown on the error screen as a NetworkError.
			if(ex != null)
			{
				if(userAlreadyConnected && await (OsaSession.OsaJsonDb?.IsEnableDeviceDone(this.Cancellation) ?? Task.FromResult(false)))
				{
					if(Sioux.IsError)
						Sioux.Error("A user is already connected on the device, error during operation for user B.");
					await OsaSession.EndCurrentSessionAsync(this.Cancellation).ConfigureAwait(false);
					await (OsaSession.OsaJsonDb?.SetEnableDeviceDone(false, this.Cancellation) ?? Task.CompletedTask);
					return this.ServerFault("User already connected.");
				}
				await this.RedirectToErrorPage(WesError.ServerError("NetworkError", ex.Message)).ConfigureAwait(false);
				this.WriteEmptyResponse();
				return this.Soap();
			}
			// Success path: the device has been steered to its screen, and the SOAP reply itself
			// carries no data.
			this.WriteEmptyResponse();
			return this.Soap();
		}

		/// <summary>Set session error message and redirect to error page</summary>
		private async Task RedirectToErrorPage(WesError error)
		{
			// The error is stored in the session first, so the error page can read it, and it
			// stays recorded even if fetching the preferences below throws.
			OsaSession.Error = error;
			OsaSession.HasError = true;
			var osaPrefs = await (OsaSession.OsaJsonDb?.GetOsaPrefs(this.Cancellation) ?? Task.FromResult<OsaPreferences>(null));
			if(osaPrefs == null)
				throw new InvalidOperationException("could not retrieve osa preferences, please reboot device...");

			// The error page is always the Error action of the OsaWeb20 controller, whatever the
			// UI version.
			var osaRedirectUrl = this.HttpContext.GetExternalUrl(OsaSession.WesInstance.ServerAddress, ControllerContext.GenerateActionUrl("Error", "OsaWeb20"));
			// Non-fatal failures while showing the screen are swallowed, so callers still write
			// their empty SOAP response.
			try
			{
				await OsaSession.OsaDevice.ShowAppScreenAsync(osaRedirectUrl, osaPrefs, this.Cancellation).ConfigureAwait(false);
			}
			catch(Exception exception) when (!exception.IsFatalError())
			{ }
		}
	}
}
