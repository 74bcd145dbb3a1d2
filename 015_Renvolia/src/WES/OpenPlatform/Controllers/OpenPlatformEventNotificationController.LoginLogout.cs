using Renvolia.Diagnostics;
using Renvolia.Logging;
using Renvolia.Web.Hosting;
using Renvolia.Web.Mvc.Soap;
using Renvolia.WES.OpenPlatform.SoapManagement;
using System;
using System.Threading.Tasks;
using System.Threading;
using Task = System.Threading.Tasks.Task;
using Renvolia.Authentication;
using Renvolia.Threading.Tasks;

namespace Renvolia.WES.OpenPlatform.Controllers
{
	public partial class OpenPlatformEventNotificationController : SoapWebService
	{

		#region Private Methods
		/// <summary>Login to a Hardware Interface Server</summary>
		/// <returns>HTTP status code 307 (TEMPORARY REDIRECT) with a redirect to the URL of the client to log on successfully to the hardware server</returns>
		private DspResult LogIn()
		{
			dynamic soapMessage = this.SoapRequest.Method.UserEvent;
			string accessType = soapMessage.AccessType;
			string deviceID = soapMessage.DeviceID;
			string userName = soapMessage.UserName;
			string userPin = soapMessage.PIN;
			string domain = soapMessage.Domain;
			string serverType = soapMessage.ServerType;
			if (Sioux.IsVerbose)
			{
				// Only "***" or an empty value reaches the log, so the PIN itself is never written
				// out.
				Sioux.Verbose("LogIn occured with parameters: DeviceID='" + deviceID + "' / UserName='" + userName + "' / PIN='" + (string.IsNullOrEmpty(userPin) ? string.Empty : "***") + "' / Domain='" + domain + "' / AccessType='" + accessType + "' / ServerType='" + serverType + "'");
			}

			AccessTypes accessTypeValue;
			// An unparseable access type still answers Success here, while LogOut answers
			// MethodNotAllowed for the same input.
			if (!OpenPlatformSoapMessageBuilder.TryParse(accessType, out accessTypeValue)) // Sorry you're not welcome...
			{
				return DspResult.Success;
			}
			switch (accessTypeValue)
			{
				case AccessTypes.Panel: // HTML Sessions
					string currentUserLoginOnSession = UserToken != null ? UserToken.Name : string.Empty;
					string currentUserLoginOnNotification = userName;
					if (Sioux.IsVerbose)
					{
						Sioux.Verbose("Current user login on session is " + currentUserLoginOnSession + " / Current user login on notification is " + currentUserLoginOnNotification);
					}
					// The comparison ignores case under the invariant culture. A mismatch is only
					// logged and the login still succeeds. With no UserToken the session name is
					// empty, so any non-empty notification user counts as a mismatch.
					if (!string.Equals(currentUserLoginOnSession, currentUserLoginOnNotification, StringComparison.InvariantCultureIgnoreCase) && Sioux.IsWarning)
					{
						Sioux.Warning("Mismatch between current user login on session and user login on notification: On Session=" + currentUserLoginOnSession + " - On notification is " + currentUserLoginOnNotification);
					}
					return DspResult.Success;
				case AccessTypes.SOAPXML: // SOAP Sessions
					return DspResult.Success; // Not used for now
				default: // Sorry you're not welcome...
					return DspResult.Success;
			}
		}

		/// <summary>Logout of a Hardware Interface Server</summary>
		/// <returns>HTTP status code 204 (NO CONTENT)</returns>
		private async Task<DspResult> LogOut(CancellationToken ct)
		{
			// Each field is bound at run time, so a missing member fails only when a logout
			// arrives.
			string accessType = this.SoapRequest.Method.UserEvent.AccessType;
			string deviceID = this.SoapRequest.Method.UserEvent.DeviceID;
			string userName = this.SoapRequest.Method.UserEvent.UserName;
			string domain = this.SoapRequest.Method.UserEvent.Domain;
			string serverType = this.SoapRequest.Method.UserEvent.ServerType;
			if (Sioux.IsInfo)
			{
				Sioux.Info("LogOut occured on queue " + this.QueueId + " with parameters: DeviceID='" + deviceID + "' / UserName='" + userName + "' / Domain='" + domain + "' / AccessType='" + accessType + "' / ServerType='" + serverType + "'");
			}

			AccessTypes accessTypeValue;
			if (!OpenPlatformSoapMessageBuilder.TryParse(accessType, out accessTypeValue)) return DspResult.MethodNotAllowed;
			switch (accessTypeValue)
			{
				case AccessTypes.Panel: // Launched by a REST command on latest Toshiba / Canon Firmwares
					// The address is read while the request is active and captured by the log
					// task. ParseLog gets CancellationToken.None, so cancelling ct does not stop
					// it, and the session is ended without waiting for it.
					string IP = this.Request.RemoteAddress;

					// Async call, no waiting...
					#pragma warning disable CS4014
					Task.Run(() => this.WesSession.ParseLog(IP, CancellationToken.None)).Observed();

					// Destroy the session
					await this.WesSession.EndCurrentSessionAsync(ct);

					return DspResult.Success;
				case AccessTypes.SOAPXML: // Not used for now
					return DspResult.Success;
				default: // Sorry you're not welcome...
					return DspResult.Success;
			}
		}
		#endregion
	}
}
