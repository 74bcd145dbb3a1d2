/*
 * HP flavour of a WES instance. It creates an HPSessionHandler for each queue and builds the XML
 * definition for a new HP instance. It also loads default scan values and scan profiles from JSON
 * files in the ScanProfilesData folder under the data directory.
 */
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Security.Cryptography;
using Renvolia.Serialization.Json;
using Renvolia.Serialization.Xml;
using System.Collections.Generic;
using System.IO;
using Renvolia.Tools;
using Renvolia.WES.HP.SoapManagement;
using Renvolia.WES.Scan;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.Web.Soap;

namespace Renvolia.WES.HP
{
	/// <summary>Defines a HP WES instance</summary>
	public class HPWesInstance : WesInstance
	{
		public static readonly string DoxDefaultScanProfilesFile = "HpDoxScanProfiles.json";
		public static readonly string DoxDefaultScanValuesFile = "HpDoxDefaultValues.json";

		public HPWesInstance(WatchdocContext context, string id)
			: base(context, id)
		{ }

		public override WesDeviceSessionHandler CreateSessionHandler(JobQueue queue)
		{
			return HPSessionHandler.CreateFromQueue(queue, this);
		}

		/// <summary>
		/// The version argument picks the authentication layout. Above 3, the keyb and selfreg
		/// settings are written as separate puk, loginpin and loginpwd flags. At 3 or below, the
		/// default, each is a single "PUK" value. isUiV3 adds the colour and image-path fields and
		/// drives loginpin_enabled in the newer layout.
		/// </summary>
		public static string GetInstanceDefinition(string wesType, string id, string name, bool isUiV3, string keybDomain, string oem, int version = 3)
		{
			var xmlBuilder = new CrystalXmlBuilder();
			xmlBuilder.BeginElementWithAttributes("instance", new { id, type = wesType, runtime = true, version });
			xmlBuilder.WriteField("instance-name", name, 2);
			xmlBuilder.WriteField("lang-code", "AUTO", 2);
			xmlBuilder.WriteField("instance-ui-version", isUiV3 ? "V3" : "V2", 2);
			xmlBuilder.WriteField("from-wizard", true, 2);
			if (isUiV3)
			{
				xmlBuilder.WriteField("button-color", "#FF9015", 2);
				xmlBuilder.WriteField("customimagespath", string.Empty, 2);
			}

			xmlBuilder.BeginElement("auth", 2);

			// Keyboard login is always written as enabled, in the domain given by the caller.
			xmlBuilder.BeginElementWithAttribute("keyb", "enabled", "true", 4);
			xmlBuilder.WriteField("domain", keybDomain, 6);
			if (version > 3) {
				xmlBuilder.WriteField("puk_enabled", true, 6);
				xmlBuilder.WriteField("loginpin_enabled", isUiV3, 6);
				xmlBuilder.WriteField("loginpwd_enabled", false, 6);
			}
			else
				xmlBuilder.WriteField("mode", "PUK", 6);
			xmlBuilder.EndElement("keyb", 4);

			// Card login is always enabled, in the fixed "CARDS" domain.
			xmlBuilder.BeginElementWithAttribute("card", "enabled", "true", 4);
			xmlBuilder.WriteField("domain", "CARDS", 6);

			if (version > 3) {
				xmlBuilder.BeginElement("selfreg", 6);
				xmlBuilder.WriteField("puk_enabled", true, 8);
				xmlBuilder.WriteField("loginpin_enabled", isUiV3, 8);
				xmlBuilder.WriteField("loginpwd_enabled", false, 8);
				xmlBuilder.EndElement("selfreg", 6);
			}
			else
				xmlBuilder.WriteField("selfreg", "PUK", 6);
			xmlBuilder.EndElement("card", 4);

			xmlBuilder.EndElement("auth", 2);

			// Every generated definition includes the same AUTOJOBS pod entry with runtime set to
			// false.
			xmlBuilder.WriteElementWithFields("pod", new { id = "date", name = "AUTOJOBS", runtime = false }, 2);

			xmlBuilder.BeginElement("device", 2).WriteField("address-type", "server-ip", 4).EndElement("device", 2);

			xmlBuilder.EndElement("instance");
			return xmlBuilder.ToString();
		}

		public override JsonObject DefaultScanValues
		{
			get
			{
				// The file is read and parsed again on every property access; nothing is cached.
				var jsonFilepath = Path.Combine(PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanValuesFile);
				return CrystalJson.ParseObjectFrom(jsonFilepath);
			}
		}

		/// <summary>Retrieves renvolia default scan profiles</summary>
		/// <param name="overridePath">(Debug) optional override path for profiles. If the value is null, use default location</param>
		public static List<ScanProfile> GetRenvoliaScanProfiles(string overridePath)
		{
			// A non-null overridePath is used as-is, without any directory being prepended. A
			// missing file raises FileNotFoundException naming the path, and the profiles are read
			// from the "Profiles" key.
			var jsonFilepath = overridePath ?? Path.Combine(PathEnv.MapPath("%data%"), "ScanProfilesData", DoxDefaultScanProfilesFile);
			if (!File.Exists(jsonFilepath))
				throw new FileNotFoundException("The file " + jsonFilepath + " does not exist.");
			var jsonFile = CrystalJson.ParseObjectFrom(jsonFilepath);
			return jsonFile.Get<List<ScanProfile>>("Profiles");
		}

	}
}
