/*
 * Describes how a Konica Minolta device should register a browser-based scan application, and
 * writes that registration as XML. The constructor derives the panel URL from the Scan action of
 * KMWeb30 for one queue. The SOAP address, port, timeout, SSL flag and app node are set afterwards
 * through properties. SerializeToXml then appends a Scan section that points both the OpenAPI
 * protocol and job notifications at that SOAP endpoint. Browser, proxy, hard-key, sign-on and
 * authentication-device settings follow, mostly as fixed values.
 */
namespace Renvolia.WES.KonicaMinolta
{
	using System;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.WES.KonicaMinolta.OpenAPI;
	using Renvolia.Tools;
	using Renvolia.Web.Mvc;
	using Watchdoc;

	#region Conf structure

	public class KmScanWebDetailSettings : IKmDetailSettings
	{
		#region Static Fields

		public const string DefaultPullPrintPath = "/dsp/KonicaMinolta/2.0/{0}/Web/Jobs";

		#endregion

		#region Enum List

		/// <summary>
		/// Follows the device convention of 1 for off and 2 for on, which the serialized Enable
		/// values also use.
		/// </summary>
		public enum DisplayType
		{
			DoNotDisplay = 1,
			Display = 2
		}

		public enum AuthenticationType
		{
			Invalid = 0,
			Silent = 1,
			None = 2,
			Custom = 3
		}

		#endregion

		#region Public Properties

		public KmApplicationType Type => KmApplicationType.BrowserScan;

		/// <summary>Used by the device to enroll</summary>
		public string AppId { get; set; }

		/// <summary>Device URL that will used to refer</summary>
		public string URL { get; set; }

		/// <summary>Open Window time</summary>
		public int WebTimeout { get; set; }

		public DisplayType StatusBarDisplayType { get; set; }

		public DisplayType ToolBarDisplayType { get; set; }

		public string SoapPrimaryAddress { get; set; }

		public int SoapPrimaryPortNo { get; set; }

		public int SoapPrimaryTimeout { get; set; }

		public bool SoapSslEnabled { get; set; }

		public string SoapAppNode { get; set; }

		#endregion

		/// <summary>
		/// Only AppId and URL are set here. The SOAP properties keep their defaults until the
		/// caller fills them, and SerializeToXml rejects an empty SoapAppNode.
		/// </summary>
		public KmScanWebDetailSettings(string srvHost, int srvPort, bool isSecure, string queueId, string instanceVersion, string appId)
		{
			// builts an action url.
			MvcApplication application = KMHelper.App;
			// The queue id travels as the id route value, so each queue gets its own panel
			// address. srvHost, isSecure and srvPort then turn that path into an absolute URL.
			string actionUrl = application.GenerateActionUrl("Scan", "KMWeb30", new { id = queueId });

			AppId = appId;
			URL = KTL.FormatHttpUrl(srvHost, isSecure, srvPort, actionUrl);
		}

		/// <summary>
		/// Appends sibling elements with no common root, so the caller must supply the enclosing
		/// element.
		/// </summary>
		public void SerializeToXml(StringBuilder sb)
		{
			Contract.NotNull(sb, nameof(sb));

			// Both checks run before anything is appended, so a failed call leaves sb unchanged.
			// SoapAppNode must be one to six characters.
			if (string.IsNullOrEmpty(URL))
			{
				throw new ArgumentNullException("url");
			}

			if (string.IsNullOrEmpty(SoapAppNode) || SoapAppNode.Length > 6)
			{
				throw new ArgumentException("SoapAppNode is null or more than 6 chars");
			}

			sb.Append("<Scan><TypeD><OpenAPIProtocolSetting><PrimarySetting>");
			sb.Append("<Address>").Append(SoapPrimaryAddress).Append("</Address>");
			sb.Append("<PortNo>").Append(SoapPrimaryPortNo).Append("</PortNo>");
			// SSL is written as 2 when enabled and 1 when disabled.
			sb.Append("<SslSetting>").Append("<Enable>").Append(SoapSslEnabled ? 2 : 1).Append("</Enable>").Append("</SslSetting>");
			sb.Append("<TimeOut>").Append(SoapPrimaryTimeout).Append("</TimeOut>");
			// The secondary setting is a fixed literal and does not follow any property.
			sb.Append("</PrimarySetting><SecondarySetting><Address>10.10.23.155</Address><PortNo>50666</PortNo><SslSetting><Enable>1</Enable></SslSetting><TimeOut>120</TimeOut></SecondarySetting></OpenAPIProtocolSetting>");

			// Job notifications reuse the same primary SOAP endpoint as the protocol setting
			// above.
			sb.Append("<ScanTypeDFunction><JobNotifySetting><Entry>1</Entry>");
			sb.Append("<OpenAPIProtocolSetting><PrimarySetting>");
			sb.Append("<Address>").Append(SoapPrimaryAddress).Append("</Address>");
			sb.Append("<PortNo>").Append(SoapPrimaryPortNo).Append("</PortNo>");
			sb.Append("<SslSetting>").Append("<Enable>").Append(SoapSslEnabled ? 2 : 1).Append("</Enable>").Append("</SslSetting>");
			sb.Append("<TimeOut>").Append(SoapPrimaryTimeout).Append("</TimeOut>");
			sb.Append("</PrimarySetting></OpenAPIProtocolSetting></JobNotifySetting>");
			sb.Append("<AuthenticationType>1</AuthenticationType><JobTicketSkip><Enable>2</Enable></JobTicketSkip></ScanTypeDFunction><SearchablePdfAdditionalFileName><Enable>1</Enable></SearchablePdfAdditionalFileName>");
			sb.Append("</TypeD></Scan>");

			// FolderID carries AppId and TimeOut carries WebTimeout. The status bar type is
			// written as the literal 1 rather than taken from StatusBarDisplayType.
			sb.Append("<BrowserInfo>");
			sb.Append("<FolderID>").Append(AppId).Append("</FolderID>");
			sb.Append("<TimeOut>").Append(WebTimeout).Append("</TimeOut>");
			sb.Append("<Cookie>2</Cookie>");
			sb.Append("<PrimaryURL>").Append(URL).Append("</PrimaryURL>");
			sb.Append("<StatusBarSetting><Type>1</Type></StatusBarSetting>");
			sb.Append("</BrowserInfo>");
			sb.Append("<ApplicationProxySetting><Enable>1</Enable><Bypass/></ApplicationProxySetting>");
			sb.Append("<BrowserHardKeySetting><Start>1</Start><Stop>1</Stop><Copy>1</Copy><FaxScan>1</FaxScan><Box>1</Box><Program>1</Program><Registration1>1</Registration1><Registration2>1</Registration2>");
			sb.Append("<Registration3>1</Registration3><Registration4>1</Registration4><Guide>1</Guide><VoiceGuide>1</VoiceGuide><Universal>1</Universal><EnlargeDisplay>1</EnlargeDisplay><Preview>1</Preview><Interrupt>1</Interrupt></BrowserHardKeySetting>");
			sb.Append("<SingleSignOnSetting><Enable>1</Enable></SingleSignOnSetting>");
			sb.Append("<AuthenticationDeviceLoginInfo><LoginFromAuthDevice>1</LoginFromAuthDevice><AutoLogoutLoginControl>1</AutoLogoutLoginControl>");
			// Installed 1 with empty fields is what the KmAuthenticationDevice XML constructor
			// reads as a device that is not installed.
			sb.Append("<AuthenticationDevice><Installed>1</Installed><Product /><Manufacturer /><SerialNum /><FwVersion /></AuthenticationDevice></AuthenticationDeviceLoginInfo>");
		}

	}

	#endregion
}
