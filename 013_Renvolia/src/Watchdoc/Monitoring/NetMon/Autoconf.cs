/*
 * Sets up SNMP network monitoring for one device stored under a configuration XPath. DoAutoconf
 * pings the host, rebuilds the device's profiles node from scratch, opens an SNMP connection with
 * a timeout scaled from the ping round trip, and adds profiles for SNMP support and status type.
 * When the Printer-MIB tree answers, it also adds the settings that SnmpAutoconf derives.
 * DetectHostEncoding runs before those settings are written and stores the printer's general and
 * console encodings in the shared EncodingTable. Profile changes and the configuration are then
 * saved.
 */
using System;
using System.Collections.Generic;
using NodaTime;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Networking;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.Monitoring.NetMon;
using Renvolia.Watchdoc.Monitoring.NetMon.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Watchdoc.NetMon.Models.PrintMib;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.Monitoring.NetMon
{
	public class Autoconf
	{
		private static readonly SiouxSink Sioux = new SiouxSink("NETMON", "Autoconf");

		public static string FindSnmpPrinters(string bcastAddress)
		{
			return SnmpAutoconf.FindSnmpPrinters(bcastAddress);
		}

		/// <summary>
		/// Reads the Printer-MIB current and console localization indexes with GetNext, then
		/// fetches each index's localization row to build PrtLocalization entries. It sets
		/// encodings.Default and encodings.Console only at the end, so if a call throws before
		/// that, encodings keeps its previous values.
		/// </summary>
		public static void DetectHostEncoding(ISnmpConnection connection, EncodingTable encodings)
		{
			if (Sioux.IsProfile) Sioux.Profile("Host encoding detection initialized for host: " + connection.Host);
			// OID 1.3.6.1.2.1.43.5.1.1.2 : Printer locale, id not really well defined EG. 1.10.0.49.1.1 is English US
			ISnmpPacket currentLocalizationPacket = connection.GetNext(Oid.FromOid("1.3.6.1.2.1.43.5.1.1.2"));
			// OID 1.3.6.1.2.1.43.5.1.1.10 : Console Localisation, same comment
			ISnmpPacket consoleLocalizationPacket = connection.GetNext(Oid.FromOid("1.3.6.1.2.1.43.5.1.1.10"));

			int? currentIndex = (int?)MiniPrtGeneral.GetPropertyFromPdu(currentLocalizationPacket[0], "CurrentLocalization");
			int? consoleIndex = (int?)MiniPrtGeneral.GetPropertyFromPdu(consoleLocalizationPacket[0], "ConsoleLocalization");

			// With no localization index at all, both general and console text fall back to ASCII
			// wrapped in HpAutoDetectEncoding.
			if (currentIndex == null && consoleIndex == null)
			{
				var result = new HpAutoDetectEncoding(SnmpEncoding.Ascii);
				encodings.Default = result;
				encodings.Console = result;
				return;
			}

			// Index 0 is not a usable table row, so it is replaced by 1; a reported current index
			// of 0 makes the later query use the OID 1.3.6.1.2.1.43.7.1.1.1.1.1.
			if (currentIndex == 0)
			{
				if (Sioux.IsProfile) Sioux.Profile("Host return an invalid value (0) for 'CurrentLocalization'. Will force encoding reference on Index 1");
				currentIndex = 1;
			}
			if (consoleIndex == 0)
			{
				if (Sioux.IsProfile) Sioux.Profile("Host return an invalid value (0) for 'ConsoleLocalization'. Will force encoding reference on Index 1");
				consoleIndex = 1;
			}

			MiniPrtGeneral general = new MiniPrtGeneral
			{
				CurrentLocalization = currentIndex,
				ConsoleLocalization = consoleIndex,
			};
			// Capacity 2: one entry for the current localization, plus a second only when the
			// console uses a different row.
			List<PrtLocalization> localizations = new List<PrtLocalization>(2);

			// Fetch charset for printMIB
			PrtLocalization loc = new PrtLocalization();
			if (general.CurrentLocalization != null)
			{
				// The index is appended to the column OID, so index 3 gives
				// 1.3.6.1.2.1.43.7.1.1.1.1.3; the Index property is unboxed to int, so this reply
				// must carry a value.
				Oid charsetLocalizationIndex = Oid.FromOid("1.3.6.1.2.1.43" + String.Format(".7.1.1.1.1.{0}", currentIndex));
				ISnmpPacket packetLocalization = connection.Get(charsetLocalizationIndex);
				int index = (int)PrtLocalization.GetPropertyFromPdu(packetLocalization[0], "Index", encodings);
				loc.Index = index;

			}
			//Fetch charset for embedded console
			if (general.CurrentLocalization != null)
			{
				// Same row, column 4 of the localization entry, read as a nullable charset.
				Oid charsetLocalizationIndex = Oid.FromOid("1.3.6.1.2.1.43" + String.Format(".7.1.1.4.1.{0}", currentIndex));
				ISnmpPacket packetLocalization = connection.Get(charsetLocalizationIndex);
				int? charSet = (int?)PrtLocalization.GetPropertyFromPdu(packetLocalization[0], "Charset", encodings);
				loc.Charset = charSet;
			}

			// This entry always goes first; when CurrentLocalization is null it is added empty.
			localizations.Add(loc);

			// When both indexes match, only one entry is passed to ComputePrintMibLocale.
			if (consoleIndex != currentIndex)
			{
				// Fetch Charset for the general
				Oid charsetLocalizationIndex = Oid.FromOid("1.3.6.1.2.1.43" + String.Format(".7.1.1.1.1.{0}", consoleIndex));
				ISnmpPacket packetLocalization = connection.Get(charsetLocalizationIndex);
				// Fetch Charset for embedded console
				Oid embeddedCharsetLocalizationIndex = Oid.FromOid("1.3.6.1.2.1.43" + String.Format(".7.1.1.4.1.{0}", consoleIndex));
				ISnmpPacket embeddedPacketLocalization = connection.Get(embeddedCharsetLocalizationIndex);

				PrtLocalization locConsole = new PrtLocalization
				{
					Index = (int)PrtLocalization.GetPropertyFromPdu(packetLocalization[0], "Index", encodings),
					Charset = (int?)PrtLocalization.GetPropertyFromPdu(embeddedPacketLocalization[0], "Charset", encodings),
				};

				localizations.Add(locConsole);
			}

			// Both charsets come from the locale built from general and the collected entries, and
			// each is converted and wrapped the same way.
			PrintMibLocale locale = SnmpHelpers.ComputePrintMibLocale(general, localizations);
			var generalEncEncoding = new HpAutoDetectEncoding(SnmpHelpers.ComputeEncoding(locale.General.CharSet));
			var embeddedEncEncoding = new HpAutoDetectEncoding(SnmpHelpers.ComputeEncoding(locale.Console.CharSet));

			// Forcing detection
			encodings.Default = generalEncEncoding;
			encodings.Console = embeddedEncEncoding;

			if (Sioux.IsDebug) Sioux.Debug($"Host encoding detected for {connection.Address}: GeneralEncoding: {encodings.Default.WebName} ({encodings.Default.Name}). ConsoleEncoding: {encodings.Console.WebName} ({encodings.Console.Name})");
		}



		/// <summary>
		/// Returns Success false only when the host fails the ping and has no earlier profiles, or
		/// when the device node is missing. Otherwise Success is true, and Reason carries any
		/// message from the SNMP test.
		/// </summary>
		public static (bool Success, string Reason) DoAutoconf(string xpath, bool forceAutoconf, SnmpMonitoringParameters deviceParameters, EncodingTable encodings)
		{
			Contract.NotNull(deviceParameters, nameof(deviceParameters));
			if (Sioux.IsVerbose) Sioux.Verbose("Starting NETMON " + (forceAutoconf ? "forced " : String.Empty) + "autoconfiguration for " + xpath);

			bool overridesStatus = false;

			string profilesXPath = xpath + "/profiles";

			#region Ping...

			// An unreachable device keeps the profiles it already has, if any exist, and that
			// counts as success.
			var ping = new Ping(TimeSpan.FromSeconds(2));
			if (!ping.Send(deviceParameters.HostName))
			{
				if (Config.NodeExists(profilesXPath))
				{
					if (Sioux.IsInfo) Sioux.Info("Device at " + deviceParameters.HostName + " is not responding - using previous settings");
					return (true, null); // ASSUME: TRUE
				}

				if (Sioux.IsInfo) Sioux.Info("Device at " + deviceParameters.HostName + " is not responding - unable set up Netmon for this device!");
				return (false, "$ping_error");
			}

			// The SNMP timeout is ten times the ping round trip, clipped to 1–5 s (10,000,000
			// ticks per second). A 30 ms round trip gives 300 ms, which is raised to 1 s; a 200 ms
			// round trip gives 2 s.
			TimeSpan timeout = TimeSpan.FromTicks(KTL.Clip(ping.Roundtrip.Ticks * 10L, 10000000L, 50000000L));

			#endregion

			// Profiles are wiped and recreated before probing, so every profile below goes into a
			// fresh node.
			if (!InitProfiles(xpath))
			{
				Sioux.Error("Failed to initialize profiles for " + profilesXPath);
				return (false, "$init_error");
			}

			string reason;

			using (ISnmpConnection conn = deviceParameters.Snmp.GetNewConnection(timeout, 3))
			{
				// we want to dump all the probe packets
				if (Config.GetBoolean(xpath + "/debug-snmp-requests", "plugins/NETMON/debug-snmp-requests", false))
				{
					conn.IsSnifferEnabled = true;
					conn.SnifferName = "AutoConf";
				}

				// Test assigns reason through out, so it is set at the final return even when this
				// block is skipped.
				if (conn.Test(out reason))
				{ // The device understands snmp

					AddProfile(profilesXPath, "snmp-common");
					// AddProfile returns true only for a non-empty name, so overrides-status is
					// true exactly when a status type was detected.
					if (AddProfile(profilesXPath, SnmpAutoconf.StatusType(conn)))
					{
						overridesStatus = true;
					}

					if (SnmpAutoconf.HasRfcTree(conn))
					{ // the device knows the Printer-MIB (does it make sense to ask a printer for this?)

						// Runs first so the table already holds the detected encodings when
						// RfcToConfig receives it.
						DetectHostEncoding(conn, encodings);
						SnmpAutoconf.RfcToConfig(profilesXPath, conn, forceAutoconf, encodings);

					}
					else if (Sioux.IsWarning)
					{
						Sioux.Warning("The device " + deviceParameters.HostName + " does not have the printer-mib !");
					}

				}
				else if (Sioux.IsVerbose)
				{
					Sioux.Verbose("The device at " + deviceParameters.HostName + " does not seem to support SNMP");
				}
			}

			// InitProfiles succeeded only if this node exists, so it is found here.
			XmlNode result = Config.SelectSingleNode(xpath);
			result.SetAttribute("overrides-status", overridesStatus);

			if (Sioux.IsVerbose) Sioux.Verbose("SNMP autoconf successful for device " + deviceParameters.HostName);
			SnmpNetmonProfiles.Save();

			Config.SaveLater();

			// Every path that reaches here reports success; an empty test reason becomes null.
			return !string.IsNullOrEmpty(reason) ? (true, reason) : (true, null);
		}


		/// <summary>
		/// Returns false only when the device node itself is missing. The first existing profiles
		/// child is removed, and a new empty one is created.
		/// </summary>
		private static bool InitProfiles(string xpath)
		{
			XmlNode scanElement = Config.SelectSingleNode(xpath);
			if (scanElement == null) return false;

			XmlNode profilesNode = Config.SelectSingleNode(xpath + "/profiles");
			if (profilesNode != null)
			{
				scanElement.RemoveChild(profilesNode);
			}

			Config.CreateNode(xpath, "profiles");

			return true;
		}

		/// <summary>
		/// Empty names are skipped and reported as false; a non-empty name becomes a new profile
		/// element under xpath.
		/// </summary>
		private static bool AddProfile(string xpath, string profile)
		{
			if (profile.Length > 0)
			{
				XmlNode profileNode = Config.CreateNode(xpath, "profile");
				profileNode.InnerText = profile;

				if (Sioux.IsVerbose) Sioux.Verbose("    Adding profile " + profile);

				return true;
			}

			return false;
		}

	}

}
