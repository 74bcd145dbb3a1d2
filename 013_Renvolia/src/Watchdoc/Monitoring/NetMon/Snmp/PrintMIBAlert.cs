/*
 * Reads one alert row from a device over SNMP and keeps it as a PrintMIBAlert, and turns its code
 * into localized text. ReadFromDevice builds seven OIDs that end in the alert id, fetches them
 * with a single Get, and copies the packet's data blocks onto the properties by position. GetCode
 * later looks up the code's enum name in a language pack.
 */
using System;
using System.Globalization;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Globalization.Wml;
using Renvolia.Networking.Snmp;
using Renvolia.Networking.Snmp.MIB;
using Renvolia.Watchdoc.NetMon.Helpers;
using NodaTime;

namespace Renvolia.Watchdoc.Monitoring.NetMon.Snmp
{
	public sealed class PrintMIBAlert
	{
		public int Id { get; set; }

		public PrtAlertSeverityLevelTC SeverityLevel { get; set; }

		public PrtAlertTrainingLevelTC TrainingLevel { get; set; }

		public PrtAlertGroupTC Group { get; set; }

		public int GroupIndex { get; set; }

		public int Location { get; set; }

		public PrtAlertCodeTC Code { get; set; }

		public string Description { get; set; }

		public DateTimeOffset StartDate { get; set; }

		public NodaTime.Instant FirstSeen { get; set; }

		/// <summary>
		/// A negative code returns "INVALID" without touching wmlPack. Otherwise the enum's text is
		/// both the key suffix and the fallback, so a code with no enum name falls back to its
		/// number as text.
		/// </summary>
		public string GetCode(WmlLanguagePack wmlPack)
		{
			if ((int)this.Code < 0)
			{
				return "INVALID";
			}
			string text = this.Code.ToString();
			return wmlPack.GetMessage("netmon/alerts/code/" + text, text);
		}

		public static PrintMIBAlert ReadFromDevice(ISnmpConnection cnx, int id, EncodingTable encodings, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			if (cnx == null)
			{
				throw new ArgumentNullException("cnx");
			}
			// Each OID ends with the id as its last sub-identifier, so id 5 gives the suffix ".5".
			// Invariant culture keeps the digits culture-neutral.
			string arg = "." + id.ToString(CultureInfo.InvariantCulture);
			Oid[] array = Oid.ToArray(new string[]
			{
				"1.3.6.1.2.1.43.18.1.1.2.1" + arg,
				"1.3.6.1.2.1.43.18.1.1.3.1" + arg,
				"1.3.6.1.2.1.43.18.1.1.4.1" + arg,
				"1.3.6.1.2.1.43.18.1.1.5.1" + arg,
				"1.3.6.1.2.1.43.18.1.1.6.1" + arg,
				"1.3.6.1.2.1.43.18.1.1.7.1" + arg,
				"1.3.6.1.2.1.43.18.1.1.8.1" + arg
			});
			ct.ThrowIfCancellationRequested();
			// Blocks are read by index, so packet order must match array order. An invalid packet
			// or a short block count yields null, not an exception. StartDate is the local read
			// time and FirstSeen stays at its default.
			ISnmpPacket snmpPacket = cnx.Get(array);
			if (snmpPacket.IsValid && snmpPacket.DataBlocks.Length == array.Length)
			{
				return new PrintMIBAlert
				{
					Id = id,
					SeverityLevel = (PrtAlertSeverityLevelTC)snmpPacket[0].IntData,
					TrainingLevel = (PrtAlertTrainingLevelTC)snmpPacket[1].IntData,
					Group = (PrtAlertGroupTC)snmpPacket[2].IntData,
					GroupIndex = snmpPacket[3].IntData,
					Location = snmpPacket[4].IntData,
					Code = (PrtAlertCodeTC)snmpPacket[5].IntData,
					Description = SnmpHelpers.GetStringValue(snmpPacket[6], encodings.Default, null),
					StartDate = DateTimeOffset.Now
				};
			}
			return null;
		}
	}
}
