/*
 * Serves version 3.0 of the Java device configuration. Config builds a WesDeviceConfigV3 from the
 * instance node, the queue's contact and trace settings and the pricing manager. It tags the
 * result with the ETag from ComputeConfigEtag, so a client whose copy is unchanged gets the
 * cache-validation response instead. Certificate returns the web certificate, either from a
 * per-instance file path or from the global certificates store referenced by the dsp
 * configuration. Ping, LangPacks and LangPack are inherited unchanged from
 * WesJavaConfigController.
 */
using System;
using Renvolia;
using Renvolia.Diagnostics;
using Renvolia.Web.Mvc;
using Renvolia.WES.Models;
using Renvolia.Web.Hosting;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Renvolia.Tools;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Renvolia.Configuration;
using Renvolia.Watchdoc.Pricings;
using Renvolia.Watchdoc.HAL;
using Renvolia.Serialization;
using Renvolia.Text;

namespace Renvolia.WES.Java.Controllers
{
	/// <summary>
	/// Registered under the 3.0 virtual path with its own controller name, so it is routed apart
	/// from the 1.0 controller it extends.
	/// </summary>
	[MvcController(ControllerName = "WesJavaConfig30", VirtualPath = "~/3.0")]
	public class WesJavaConfigControllerV3 : WesJavaConfigController
	{
		private static readonly SiouxSink Sioux = new SiouxSink("WES", typeof(WesJavaConfigControllerV3).Name);
		/// <summary>
		/// Currency symbols that go in front of the amount. Lookup uses the default string
		/// comparer, so matches are exact and case-sensitive.
		/// </summary>
		private static readonly HashSet<string> s_beforeCurrencies = new HashSet<string> { "$", "£", "¥", "Ұ" };

		/// <summary>Create a new controller instance</summary>
		/// <param name="watchdoc">Watchdoc context of the current request</param>
		public WesJavaConfigControllerV3(Watchdoc.SpoolMonitor.WatchdocContext watchdoc) : base(watchdoc)
		{
			this.DefaultWmlApp = "wes_v3";
		}

		#region Device Config...

		[HttpGet]
		public override DspResult Config()
		{
			var session = this.WesSession;

			//NOTE: the ETag should change each time the list of languages changes
			string etag = ComputeConfigEtag(session);

			DspResult response;
			// The tag is wrapped in quotes because HTTP entity tags are quoted strings, and it
			// must match the value later stored by SetCacheParameters. The returned response is
			// used only when validation succeeds and actually produced one.
			if (this.HttpContext.PerformClientCacheValidation(default(DateTimeOffset?), "\"" + etag + "\"", out response) && response != null)
			{ // optimisatino: cache hit! the client should continue to use it's own in-memory config
				return response;
			}

			// Reads the instance from this.Instance rather than session.WesInstance. The ETag
			// above is still computed from the session's instance.
			var instance = this.Instance;
			var nodeCfg = instance.ConfigNode;
			var nodePODCfg = nodeCfg.GetConfigNode("pod");
			var nodeDeviceCfg = nodeCfg.GetConfigNode("device");
			var nodeMiscCfg = nodeCfg.GetConfigNode("misc");

			var queue = this.Queue;
			// Missing contact details become empty strings, so the client never receives null for
			// these three fields.
			string adminemail = queue.ContactInfos.AdminEmail ?? String.Empty;
			string adminname = queue.ContactInfos.AdminName ?? String.Empty;
			string adminphone = queue.ContactInfos.AdminPhone ?? String.Empty;

			//HACK: pour pouvoir forcer les traces à ALL sur les bornes JDK6...
			// => on prends comme défaut la valeur configurée globalement (profile)
			// => mais, si unrécipiendaire netpod à cette clé de config, on prèferera cette valeur par rapport a la config global!
			ConfigNode globalCfg = this.Queue.ConfigNode;
			// When the queue-level override flag is set, for example by SetDebugLogs on the
			// session handler, the queue's java-traces values win. Otherwise the instance's misc
			// node is used. With the override on and no tracemode key, the result is "ALL".
			string tracemode = globalCfg.GetBoolean("netpod/wes/java-traces/override", false) ? globalCfg.GetString("netpod/wes/java-traces/tracemode", "ALL") : nodeMiscCfg.GetString("tracemode", "ALL");
			// Uses the same override switch as tracemode, so both values always come from the same
			// source. Default level is 1 either way, while SetDebugLogs writes 0.
			int tracelevel = globalCfg.GetBoolean("netpod/wes/java-traces/override", false) ? globalCfg.GetInt("netpod/wes/java-traces/tracelevel", 1) : nodeMiscCfg.GetInt("tracelevel", 1);

			// Pricing
			var pm = this.Watchdoc.Pricings;

			// workflow parameter
			string buttonColor = "#FF9015";

			// Currency
			string currency = this.WesSession.WesInstance.OverrideCurrencyUnit 
				? (this.WesSession.WesInstance.CurrencyUnit)
				: null;

			// Scan2Folder
			bool s2fenable = nodeCfg.GetBoolean("device/scan2folder/@enabled", false);
			// Scan-to-folder credentials are sent only over a secure connection. Clearing the flag
			// here makes the domain, username and password fields below null.
			if (s2fenable && !this.Request.IsSecureConnection)
			{
				if (Sioux.IsWarning) Sioux.Warning("Queue[" + this.QueueId + "] Scan to folder credentials set in profile but connection not secure, not returning credentials...");
				s2fenable = false;
			}

			// IsCurrencyDisplayBefore tests the pricing manager's price or cost unit chosen by
			// MonetaryDisplay. Any other display mode passes "", which is not in the set, so it
			// yields false. SelfRegTimeoutMs converts seconds to milliseconds: the default 30
			// becomes 30000. Each keyboard or card sub-option is false whenever its parent
			// authentication mode is off, whatever its own key says.
			var config = new WesDeviceConfigV3
			{
				// Misc
				ETag = etag,
				ServerId = this.Watchdoc.ServerId,
				ServerName = this.Watchdoc.ServerName,
				ServerVersion = Renvolia.Watchdoc.SpoolMonitor.AWDSpoolMonitor.ServerVersion,

				// Queue
				QueueId = this.QueueId,
				LicenseValid = this.WesSession.CheckLicenseValidity(),
				ButtonColor = instance.ConfigNode.GetString("button-color", buttonColor),
				PricePrecision = pm.PricePrecision,
				PriceFactor = pm.PriceFactor,
				PriceUnit = currency ?? pm.PriceUnit,
				CostPrecision = pm.CostPrecision,
				CostUnit = currency ?? pm.CostUnit,
				IsCurrencyDisplayBefore = IsCurrencyDisplayedBefore(instance.MonetaryDisplay.Equals("PRICE") ? this.Watchdoc.Pricings.PriceUnit :
																		instance.MonetaryDisplay.Equals("COST") ? this.Watchdoc.Pricings.CostUnit : ""),
				IsQuotaEnabled = instance.QuotaEnabled,

				// Authentication
				AuthCEnabled              = instance.AuthCardEnabled,
				SelfRegTimeoutMs          = nodeCfg.GetInt("auth/card/selfreg-timeout", 30) * 1000,
				AuthKEnabled              = instance.AuthKeybEnabled,
				IsAuthPUKEnabled          = instance.AuthKeybEnabled && nodeCfg.GetBoolean("auth/keyb/puk_enabled", true),
				IsAuthLoginPINEnabled     = instance.AuthKeybEnabled && nodeCfg.GetBoolean("auth/keyb/loginpin_enabled", true),
				IsAuthLoginPwdEnabled     = instance.AuthKeybEnabled && nodeCfg.GetBoolean("auth/keyb/loginpwd_enabled", false),
				IsSelfregPUKEnabled       = instance.AuthCardEnabled && nodeCfg.GetBoolean("auth/card/selfreg/puk_enabled", true),
				IsSelfregLoginPINEnabled  = instance.AuthCardEnabled && nodeCfg.GetBoolean("auth/card/selfreg/loginpin_enabled", true),
				IsSelfregLoginPwdEnabled  = instance.AuthCardEnabled && nodeCfg.GetBoolean("auth/card/selfreg/loginpwd_enabled", false),
				IsAuthAnonymousEnabled    = instance.AllowAnonymousLogin,
				AnonymousButtonText       = instance.AnonymousButtonLabel,
				Culture                   = nodeCfg.GetString("lang-code", "AUTO"), // la langue php SSL (code ISO 639-1)
				RedirectMode              = instance.RedirectMode.ToString(),
				SessionTimeout            = nodeCfg.GetInt("auth/sessiontimeout", 300),

				// Job management
				EditPageEnabled           = nodePODCfg.GetBoolean("edit-page", true),
				ZoomPageEnabled           = nodePODCfg.GetBoolean("zoom-page", true),
				EnablePreview             = nodePODCfg.GetBoolean("job-preview", true),
				DebugPageEnabled          = nodePODCfg.GetBoolean("debug-page", false),
				OverridePrecision         = nodePODCfg.GetBoolean("override-precision", true),
				PriceDisplayMode          = instance.MonetaryDisplay,

				// POD management
				PullPrintTimeout          = nodeCfg.GetInt("pod/pullprint-timeout", 30),

				// Miscellaneous
				LogoutPolicy              = nodeCfg.GetString("auth/logoutpolicy", "WaitForActiveWorkflow"),
				DisplayPolicyMsgs         = nodeCfg.GetBoolean("pod/policy-msgs-enabled", true),
				ScanToFolderDomain        = s2fenable ? nodeCfg.GetString("device/scan2folder/domain", null) : null,
				ScanToFolderUsername      = s2fenable ? nodeCfg.GetString("device/scan2folder/login", null) : null,
				ScanToFolderPassword      = s2fenable ? nodeCfg.GetString("device/scan2folder/password", null) : null,
				WaterPerSheet             = 1.25,
				CO2PerSheet               = 10.0841,
				EnergyPerSheet            = 23.75,
				TraceMode                 = tracemode,
				TraceLevel                = tracelevel,
				ConnectionTimeout         = nodeDeviceCfg.GetInt("connectiontimeout", 60),
				SocketTimeout             = nodeDeviceCfg.GetInt("sockettimeout", 60),
				AdminName                 = adminname,
				AdminPhone                = adminphone,
				AdminMail                 = adminemail,
				ScanToMode                = nodeMiscCfg.GetString("scanToMode", "FREE"),
			};
			string cacheTag = "\"" + etag + "\"";

			// Stores the same quoted ETag on the response so the client's next request can be
			// validated against it.
			this.SetCacheParameters(default(TimeSpan?), default(DateTime?), cacheTag);

			return this.Result(config);
		}

		[HttpGet]
		public DspResult Certificate()
		{
			// Tools method to set the certificate on the fly
			string path = this.Instance.ConfigNode.GetString("misc/cert-path", null);

			// A configured instance path takes precedence. If that file is missing the call
			// returns an error rather than falling back to the global certificate.
			if (!string.IsNullOrEmpty(path))
			{
				if (!File.Exists(path))
				{
					if (Sioux.IsWarning) Sioux.Warning("WESProfile[" + this.Instance.Id + "] refers to certificate at " + path + " but file does not exists...");
					return Error(new InvalidOperationException("No instance cert file found..."));
				}
				// The file bytes are returned exactly as stored, without parsing or export.
				return DspResult.AsBinary(File.ReadAllBytes(path), null);
			}

			// Comes from the global certificates configuration
			ConfigNode globalCfg = this.Watchdoc.GetConfigNode("dsp", true);
			// The global fallback needs a certificate id under the dsp web settings. Without one
			// there is nothing to look up.
			string certId = globalCfg.GetString("web/ssl-certificate", null);
			if (string.IsNullOrEmpty(certId))
			{
				return Error(new InvalidOperationException("No web cert id found..."));
			}

			// Finds the certificate element whose id attribute equals certId inside the
			// certificates configuration node.
			XmlNode nodeCert = this.Watchdoc.GetConfigNode("certificates", true)
				.SelectSingleNode(@"certificate[@id=""" + certId + @"""]");
			if (nodeCert == null)
			{
				return Error(new InvalidOperationException("No web cert found..."));
			}

			// The key attribute is used as the password to open the stored certificate. An empty
			// value ends the request with an error.
			string password = KTL.GetAttribute(nodeCert, "key");
			if (string.IsNullOrEmpty(password))
			{
				return Error(new InvalidOperationException("No password for web cert found..."));
			}

			// Decryption
			try
			{
				string encryptedCertificate = nodeCert.InnerText;
				// The element text is expected to be Base64. Malformed text throws and is handled
				// by the catch below.
				byte[] certificateBytes = Convert.FromBase64String(encryptedCertificate);

				var cert = new X509Certificate2(certificateBytes, password);
				// Exporting as X509ContentType.Cert yields only the public certificate in DER
				// form, without the private key.
				return DspResult.AsBinary(cert.Export(X509ContentType.Cert), null);
			}
			catch (Exception e)
			{
				// quelqu'stuff s'est mal passé
				if (Sioux.IsWarning) Sioux.Warning("error while exporting web certificate...", e);
			}
			// Reached only when decoding, loading or exporting failed. The client then gets an
			// empty response instead of an error.
			return DspResult.NoContent;
		}

		#endregion

		#region Utils IsCurrencyDisplayedBefore

		/// <summary>
		/// Returns true only for a symbol in s_beforeCurrencies. For example "$" gives true, "€"
		/// gives false, and null or "" gives false.
		/// </summary>
		public static bool IsCurrencyDisplayedBefore(string currency)
		{
			return s_beforeCurrencies.Contains(currency);
		}
		#endregion

	}
}
