/*
 * Writes the scan profiles of an instance type into an XML response buffer, and passes geosite and
 * Windows client admin calls on to helper objects. OutputScanProfiles loads the profiles for the
 * instance type and resolves each label through a language pack. It then writes one profile
 * element per profile, each holding its required and excluded settings. If loading fails, it logs
 * a warning and writes an error-carrying scanProfiles element instead of throwing. The admin
 * methods pass the session id and their arguments on unchanged and return whatever the helper
 * returns.
 */
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using System;
using System.Collections.Generic;
using System.Text;
using Renvolia.Configuration;
using Renvolia.Globalization.Wml;
using Renvolia.Tools.Crystal;
using Renvolia.Watchdoc.Instances;
using Renvolia.WES.Scan;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	/// <summary>CrystalAWD exposes all interfaces of the SpoolMonitor into an MBR class that only works with types that can be serialized in XML-RPC.</summary>
	/// <remarks>Because of this Crystal passes all values in and out the MBR through string values, that just mark what is in these strings.</remarks>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{

		/// <summary>
		/// Static, so one logger and one XML writer are shared by every CrystalAWD instance and
		/// every call.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("WEB", "CrystalAWD");
		private static readonly CrystalXmlWriter s_builder = new CrystalXmlWriter("crystal", "awd", XMLNSURL, true);

		private static readonly char[] SectionSplitChar = { '|' };

		public void OutputScanProfiles(StringBuilder sb, string instanceType, string culture, ConfigNode configGeneral)
		{
			// Only sb and instanceType are checked here; culture and configGeneral go on to the
			// callees unchecked.
			Contract.NotNull(sb, nameof(sb));
			Contract.NotNull(instanceType, nameof(instanceType));

			List<ScanProfile> profiles;
			try
			{
				profiles = WesInstance.GetRenvoliaProfiles(instanceType, configGeneral);
			}
			catch (Exception x)
			{
				// The failure is reported inside the XML as an error attribute on a self-closing
				// scanProfiles element, so the caller still gets a well-formed fragment rather
				// than an exception.
				if (Sioux.IsWarning) Sioux.Warning($"Failed to list scan profiles for instance of type '{instanceType}': [{x.GetType().Name}] {x.Message}");
				s_builder.Write(sb, "<awd:scanProfiles");
				s_builder.WriteAttribute(sb, "error", $"[{x.GetType().Name}] {x.Message}");
				s_builder.CloseTag(sb);
				return;
			}

			// A null or empty result writes nothing at all, not even an empty scanProfiles
			// element.
			if (profiles == null || profiles.Count == 0) return;

			var wml = WmlMessages.GetResolver("webclient").GetLanguagePack(culture, false);
			// Labels starting with "$WML" are localisation references. Substring(5) drops that
			// four-character prefix plus the one separator after it, so "$WML/scan/title" becomes
			// the key "scan/title". Any other label, including null or empty, is returned as is.
			Func<WmlLanguagePack, string, string> toLabel = (pack, wmlPath) =>
			{
				if (!string.IsNullOrEmpty(wmlPath) && wmlPath.StartsWith("$WML", StringComparison.Ordinal))
				{
					var wmlKey = wmlPath.Substring(5);
					var label = pack.GetMessage(wmlKey);
					// A lookup that gives back the key itself counts as unresolved, so the
					// original "$WML…" text is shown instead of a bare key.
					if (string.Equals(label, wmlKey)) return wmlPath;
					return label;
				}
				else
				{
					return wmlPath;
				}
			};

			s_builder.WriteLine(sb, "<awd:scanProfiles>");
			foreach (var profile in profiles)
			{
				var label = toLabel(wml, profile.Label);
				// True as soon as either dictionary exists, even if it is empty.
				bool isFiltered = profile.MustBeSupportedSettings != null || profile.MustNotBeSupportedSettings != null;
				s_builder
					.BeginNodeAttribute(sb, "awd:profile", "id", profile.Id)
					.WriteAttribute(sb, "label", label)
					.WriteAttribute(sb, "version", profile.ProfileVersion)
					.WriteAttribute(sb, "is-filtered", isFiltered)
					.WriteAttribute(sb, "disabled-by-default", profile.DisabledByDefault)
					.Write(sb, ">");
				// Both settings containers are always written, even when empty, so every profile
				// element has the same shape.
				s_builder.WriteLine(sb, "<awd:mustbesupportedsettings>");
				if (profile.MustBeSupportedSettings != null)
				{
					foreach (var pair in profile.MustBeSupportedSettings)
					{
						// Each setting becomes one element whose values attribute is the
						// comma-joined list, e.g. setting duplex with values on and off gives
						// values="on,off".
						s_builder.WriteLine(sb, $"<awd:mustbesupportedsetting setting=\"{pair.Key}\" values=\"{string.Join(",", pair.Value)}\"/>");
					}
				}
				s_builder.WriteLine(sb, "</awd:mustbesupportedsettings>");
				s_builder.WriteLine(sb, "<awd:mustnotbesupportedsettings>");
				if (profile.MustNotBeSupportedSettings != null)
				{
					foreach (var pair in profile.MustNotBeSupportedSettings)
					{
						s_builder.WriteLine(sb, $"<awd:mustnotbesupportedsetting setting=\"{pair.Key}\" values=\"{string.Join(",", pair.Value)}\"/>");
					}
				}
				s_builder.WriteLine(sb, "</awd:mustnotbesupportedsettings>");
				s_builder.WriteLine(sb, "</awd:profile>");
			}
			s_builder.WriteLine(sb, "</awd:scanProfiles>");
		}

		#region GeoSites

		/// <summary>
		/// Each GeoSites method forwards its arguments unchanged to the matching GeoSites member
		/// and returns that member's result, if it has one.
		/// </summary>
		public string AdminGeoSitesList(string session_id)
		{
			return GeoSites.List(session_id);
		}

		public string AdminGeoSitesSearch(string session_id, string query)
		{
			return GeoSites.Search(session_id, query);
		}

		public string AdminGeoSitesGetInfo(string session_id, string geositeId)
		{
			return GeoSites.GetInfo(session_id, geositeId);
		}

		public string AdminGeoSitesGetCreateInfo(string session_id, string parentId)
		{
			return GeoSites.GetCreateInfo(session_id, parentId);
		}

		public string AdminGeoSitesCreate(string session_id, string xml)
		{
			return GeoSites.Create(session_id, xml);
		}

		public void AdminGeoSitesUpdateInfo(string session_id, string geositeId, string xml)
		{
			GeoSites.UpdateInfo(session_id, geositeId, xml);
		}

		public void AdminGeoSitesDelete(string session_id, string geositeId)
		{
			GeoSites.Delete(session_id, geositeId);
		}

		public void AdminGeoSitesMove(string session_id, string source, string target)
		{
			GeoSites.Move(session_id, source, target);
		}

		#endregion GeoSites

		#region Windows Clients

		/// <summary>
		/// Forwards to WindowsClients in the same way as the GeoSites methods.
		/// </summary>
		public string AdminWindowsClientsGetInfo(string session_id, string windowClient)
		{
			return WindowsClients.GetInfo(session_id, windowClient);
		}

		public void AdminWindowsClientsUpdateInfo(string session_id, string windowClient, string xml)
		{
			WindowsClients.UpdateInfo(session_id, windowClient, xml);
		}

		#endregion Windows Clients
	}
}
