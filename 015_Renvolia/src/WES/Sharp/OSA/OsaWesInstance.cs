/*
 * Configures and builds Sharp OSA device instances. Typed settings read from the instance config
 * come first, then a static builder for the XML instance definition used by the installer. The
 * instance hands each job queue to a Sharp OSA session handler. Scan profiles and default scan
 * values are loaded from JSON files under the data folder's ScanProfilesData directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NodaTime;
using Renvolia.Serialization.Xml;
using Renvolia.Serialization.Json;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Tools;
using Renvolia.WES.Scan;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.SpoolMonitor;

namespace Renvolia.WES.Sharp.OSA
{
	public sealed class OsaWesInstance : WesInstance
	{

		public OsaWesInstance(WatchdocContext context, string id)
			: base(context, id)
		{
		}

		/// <summary>
		/// Each setting queries m_config on every access rather than caching. The second argument
		/// is the fallback value given to the lookup.
		/// </summary>
		public bool UseSSL => m_config.GetBoolean("device/use-ssl", false);

		public bool TryFixKeybCardBug => m_config.GetBoolean("auth/card/tryfixcard", true);

		public bool OsaApp => m_config.GetBoolean("pod/osa-application", false);

		/// <summary>If True, forces the redirect, even if a panel is displayed</summary>
		public bool ForceOsaRedirect => m_config.GetBoolean("pod/force-redirect", false);

		public int OsaTimeout => m_config.GetInt("pod/timeout", 300);

		public bool DebugMode => m_config.GetBoolean("misc/debug-page", false);

		public bool AllowAnonymous => m_config.GetBoolean("accounting/allowanonymous", true);

		public bool CheckPassword => m_config.GetBoolean("accounting/checkpwd", false);

		public bool OverrideAuthentication => m_config.GetBoolean("auth/card/overrideauthentication", true);
		public static readonly string DoxDefaultScanProfilesFile = "SharpDoxScanProfiles.json";
		public static readonly string DoxDefaultScanValuesFile = "SharpDoxDefaultValues.json";

		/// <summary>
		/// The default values file is located and parsed again on every get, so callers that read
		/// this property repeatedly parse the file each time.
		/// </summary>
		public override JsonObject DefaultScanValues
		{
			get
			{
				var file = Path.Combine(PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanValuesFile);
				return CrystalJson.ParseObjectFrom(file);
			}
		}

		/// <summary>Generate the Xml instance definition used in Installer</summary>
		public static string GetInstanceDefinition(string wesType, string id, string name, bool isUiV3, string keybDomain, string oem, int version = 3)
		{
			// Elements are opened and closed in strict nesting order. The trailing number grows by
			// two per nesting level, matching each element's depth.
			var xml = new CrystalXmlBuilder();
			xml.BeginElementWithAttributes("instance", new { id = id, type = wesType, active = true, version = version });
			xml.WriteField("instance-name", name, 2);
			xml.WriteField("lang-code", "AUTO", 2);
			// isUiV3 also decides whether button-color and customimagespath are written, and sets
			// loginpin_enabled and pod/osa-application.
			xml.WriteField("instance-ui-version", isUiV3 ? "V3" : "V2", 2);
			xml.WriteField("from-wizard", true, 2);

			if (isUiV3)
			{
				xml.WriteField("button-color", "#FF9015", 2);
				xml.WriteField("customimagespath", string.Empty, 2);
			}
			xml.BeginElement("auth", 2);
			xml.BeginElementWithAttribute("keyb", "enabled", "true", 4);
			xml.WriteField("domain", keybDomain, 6);
			// The version picks the auth layout. With version 3, keyb gets mode "PUK" and card
			// gets selfreg "PUK". With version 4, each gets puk_enabled true, loginpin_enabled
			// equal to isUiV3 and loginpwd_enabled false, and for card these sit inside a selfreg
			// element.
			if (version > 3)
			{
				xml.WriteField("puk_enabled", true, 6);
				xml.WriteField("loginpin_enabled", isUiV3, 6);
				xml.WriteField("loginpwd_enabled", false, 6);
			}
			else
			{
				xml.WriteField("mode", "PUK", 6);
			}
			xml.EndElement("keyb", 4);
			xml.BeginElementWithAttribute("card", "enabled", "true", 4);
			xml.WriteField("domain", "CARDS", 6);
			if (version > 3)
			{
				xml.BeginElement("selfreg", 6);
				xml.WriteField("puk_enabled", true, 8);
				xml.WriteField("loginpin_enabled", isUiV3, 8);
				xml.WriteField("loginpwd_enabled", false, 8);
				xml.EndElement("selfreg", 6);
			}
			else
			{
				xml.WriteField("selfreg", "PUK", 6);
			}
			xml.WriteField("hidmode", true, 2);
			xml.EndElement("card", 4);
			xml.EndElement("auth", 2);
			xml.BeginElement("pod", 2);
			xml.WriteField("sortkey", "date", 4);
			xml.WriteField("redirect", "AUTOJOBS", 4);
			xml.WriteField("unblockatlogin", false, 4);
			xml.WriteField("osa-application", isUiV3, 4);
			xml.EndElement("pod", 2);
			xml.WriteElementWithAttribute("billingcode", "enabled", false, 2);
			xml.WriteElementWithAttribute("quota", "enabled", false, 2);

			// The device element is written through the builder returned by BeginElement, then
			// closed before the root.
			var ifcg = xml.BeginElement("device", 2);
			ifcg.WriteField("address-type", "server-ip", 4);
			ifcg.EndElement("device", 2);

			// Closes the root instance element opened with the id, type, active and version
			// attributes.
			xml.EndElement("instance");

			return xml.ToString();
		}

		/// <summary>
		/// Each job queue gets its own handler, built from the queue with this instance passed
		/// along.
		/// </summary>
		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			return SharpOsaSessionHandler.CreateFromQueue(queue, this);
		}

		public static List<ScanProfile> GetRenvoliaScanProfiles(string overridePath)
		{
			// Only a null overridePath falls back to the default file. Any other value is used as
			// given, and a missing file raises FileNotFoundException before parsing.
			var scanProfilesPath = overridePath ?? Path.Combine(PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanProfilesFile);
			if (!File.Exists(scanProfilesPath))
				throw new FileNotFoundException("The file " + scanProfilesPath + " does not exist.");

			var obj = CrystalJson.ParseObjectFrom(scanProfilesPath);
			return obj.Get<List<ScanProfile>>("Profiles");
		}

	}

}
