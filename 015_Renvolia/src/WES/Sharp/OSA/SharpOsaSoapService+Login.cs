/*
 * Handles the device's Hello request by reading credentials, the service path and address from the
 * dynamic SOAP request, then choosing SSL and port from either the WES instance or the queue
 * configuration. It builds a SharpOsaDevice and rewrites copies of the device's ACL and limits
 * documents. These copies are saved in the preferences, which then drive four event subscriptions
 * and pending accounting. Active sessions for the queue are cleared before a set-extensions
 * response is written, and the device is stored on the session only after that response ends.
 */
using System;
using System.Threading.Tasks;
using System.Xml;

using Renvolia.Diagnostics;
using Renvolia.Serialization.Xml;
using Renvolia.Web.Mvc.Soap;
using Renvolia.Web.Soap;
using Renvolia.Web.Hosting;

namespace Renvolia.WES.Sharp.OSA
{

	public partial class SharpOsaSoapService : SoapWebService
	{

		/// <summary>
		/// This method is called when the MFP device has re-booted
		/// ACK.
		/// </summary>
		[WebMethod(RequestName = "Hello")]
		public async Task<DspResult> Hello()
		{
			dynamic hello = this.SoapRequest.Method;
			string user = hello.Credentials.AccountId;
			string pass = hello.Credentials.Metadata.Password;
			string path = hello.MfpWebServices.WebService ?? SharpOsaHelper.DefaultMfpServicePath;

			string ip = hello.DeviceInfo.NetworkAddress ?? OsaSession.Queue.IpAddress;

			// The WES instance's device setting (default false) wins only when an instance exists
			// and the queue override flag is unset; otherwise the queue's netpod/wes/use-ssl
			// applies, defaulting to true, so with no instance SSL is on unless configured off.
			bool useSSL = this.OsaSession.WesInstance != null && !OsaSession.Queue.ConfigNode.GetBoolean("netpod/wes/overrides/@use-ssl", false)
				? this.OsaSession.WesInstance.ConfigNode.GetBoolean("device/ssl/use-ssl", false)
				: OsaSession.Queue.ConfigNode.GetBoolean("netpod/wes/use-ssl", true);

			// Same precedence as SSL, and the default port depends on useSSL, so SSL must be
			// resolved first.
			int port = this.OsaSession.WesInstance != null && !OsaSession.Queue.ConfigNode.GetBoolean("netpod/wes/overrides/@soap-port", false)
				? this.OsaSession.WesInstance.ConfigNode.GetInt("device/mfpport", useSSL ? SharpDeviceAddress.DEFAULT_OSA_SSL_PORT : SharpDeviceAddress.DEFAULT_OSA_PORT)
				: OsaSession.Queue.ConfigNode.GetInt("netpod/wes/soap-port", useSSL ? SharpDeviceAddress.DEFAULT_OSA_SSL_PORT : SharpDeviceAddress.DEFAULT_OSA_PORT);

			var osaDevice = new SharpOsaDevice(this.Watchdoc, ip, port, useSSL, path, this.OsaSession)
			{
				ProtocolVersion = hello._generic
			};

			if (Sioux.IsDebug) Sioux.Debug("Receiving Hello from " + ip + " => " + osaDevice.DeviceUrl + ". Protocol version = " + osaDevice.ProtocolVersion);
			
			XmlNode allowedCommands = hello.xmldocacl;
			
			XmlNodeList children;
			// A deep clone is edited, so the request's own nodes keep their values; in the copy
			// every allow attribute, setting and detail becomes "true".
			XmlNode newAllowedCommandsNode = allowedCommands.CloneNode(true);
			children = newAllowedCommandsNode.SelectNodes("//@allow", NS);
			if (children != null) {
				foreach (XmlNode child in children) {
					child.Value = "true";
				}
			}
			children = newAllowedCommandsNode.SelectNodes("//osa:setting", NS);
			if (children != null) {
				foreach (XmlNode child in children) {
					child.InnerText = "true";
				}
			}
			children = newAllowedCommandsNode.SelectNodes("//osa:detail", NS);
			if (children != null) {
				foreach (XmlNode child in children) {
					child.InnerText = "true";
				}
			}

			XmlNode supportedLimits = hello.xmldoclimits;
			XmlNode newSupportedLimits = supportedLimits.CloneNode(true);
			children = newSupportedLimits.SelectNodes("//osa:limit", NS);
			if (children != null) {
				foreach (XmlNode child in children) {
					child.InnerText = "9999";
				}
			}

			// Looked up directly under the limits root; when absent it is created in the osa-1-1
			// namespace, and a missing owner document aborts before any preferences are saved or
			// subscriptions made.
			XmlNode actionForSuspendedJob = newSupportedLimits.SelectSingleNode("osa:action-for-suspended-job", NS);
			if (actionForSuspendedJob == null) {
				if (newSupportedLimits.OwnerDocument == null) return Error(new InvalidOperationException("no owner document..."));
				actionForSuspendedJob = newSupportedLimits.OwnerDocument.CreateElement("action-for-suspended-job","urn:schemas-sc-jp:mfp:osa-1-1");
				newSupportedLimits.AppendChild(actionForSuspendedJob);
			}
			actionForSuspendedJob.InnerText = "DELETE";

			// IP here is the HTTP peer address, not the ip taken from device info or the queue
			// above.
			OsaPreferences osaPrefs = new OsaPreferences
			{
				Date = this.Clock.GetCurrentInstant(),
				IP = this.HttpContext.Connection.RemoteAddress.ToString(),
				Login = user,
				Password = pass,
				Port = port,
				Path = path,
				ProtocolVersion = osaDevice.ProtocolVersion,
				HIDModeEnabled = OsaSession.HIDModeEnabled,
				ACLNodeStr = newAllowedCommandsNode.OuterXml,
				LimitsNodeStr = newSupportedLimits.OuterXml,
			};
			if (OsaSession.OsaJsonDb != null)
				await OsaSession.OsaJsonDb.SaveOsaPrefs(osaPrefs, this.Cancellation).ConfigureAwait(false);

			// Subscriptions run one after another; an exception in any of them stops the remaining
			// calls and the response.
			await osaDevice.SubscribeAsync(SharpOsaEventType.ON_JOB_STARTED, this.HttpContext, osaPrefs, this.Cancellation).ConfigureAwait(false);
			await osaDevice.SubscribeAsync(SharpOsaEventType.ON_JOB_COMPLETED, this.HttpContext, osaPrefs, this.Cancellation).ConfigureAwait(false);
			await osaDevice.SubscribeAsync(SharpOsaEventType.ON_SCAN_COMPLETED, this.HttpContext, osaPrefs, this.Cancellation).ConfigureAwait(false);
			await osaDevice.SubscribeAsync(SharpOsaEventType.ON_USER_LOGOUT, this.HttpContext, osaPrefs, this.Cancellation).ConfigureAwait(false);

			await osaDevice.DoPendingAccountingAsync(osaPrefs, this.Cancellation).ConfigureAwait(false);
			await OsaSession.Context.WesActiveSessionManager.RemoveAllSessions(OsaSession.QueueId, this.Cancellation);
			// Opens the response that the set-extensions writes fill; EndResponse closes it.
			BeginResponse(null);

			string dataType = hello.extensions.authextension.datatype;
			this.SoapResponse.Body.BeginElement("set-extensions");
			// HID mode is switched on only after osaPrefs captured the previous flag.
			if (dataType != null) {
				OsaSession.HIDModeEnabled = true;
				this.SoapResponse.Body.BeginElement("auth-extension", 1)
						 .WriteFieldRequired("data-type", dataType, 2)
						 .EndElement("auth-extension", 1);
			}

			string osaVersionText = hello.deviceinfo._osaversion;
			Version oSAVersion;
			// Unparsable or null text falls back to 3.5, below 4.0, so no AuthorizeEx extension;
			// "4.1" adds it, and both extensions can appear together.
			try {
				oSAVersion = new Version(osaVersionText);
			} catch (Exception) {
				if (Sioux.IsDebug) Sioux.Debug("Can't determine OSA version : " + osaVersionText);
				oSAVersion = new Version(3, 5);
			}
			if (oSAVersion >= new Version(4, 0)) {
				this.SoapResponse.Body.BeginElement("auth-extension", 1)
									   .WriteFieldRequired("data-type", "AuthorizeEx", 2)
									   .EndElement("auth-extension", 1);
			}
			this.SoapResponse.Body.EndElement("set-extensions");
			EndResponse();
 
			// Assigned after the response is complete, followed by clearing the enable-device flag
			// when a JSON store exists.
			OsaSession.OsaDevice = osaDevice;
			if (OsaSession.OsaJsonDb!=null)
				await OsaSession.OsaJsonDb.SetEnableDeviceDone(false, this.Cancellation);
			return Soap();
		}
	}
}
