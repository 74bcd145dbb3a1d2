/*
 * Describes one row of an Epson marker-supplies SNMP table, where each property's OidIndex gives
 * its column number. GetPropertyFromPdu turns a single PDU into the typed value for the named
 * property: Int32 for counters, trimmed text for strings and a nullable enum for coded columns.
 */
using System;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Custom;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Epson.Supplies
{
	public sealed class EpsonMarkerSupplies
	{
		[OidIndex(1)]
		public int Index { get; set; }

		[OidIndex(2, Primary = true)]
		public int? Level { get; set; }

		[OidIndex(3)]
		public int? Changed { get; set; }

		[OidIndex(4)]
		public int? UsedChanged { get; set; }

		[OidIndex(5)]
		public string Description { get; set; }

		[OidIndex(6)]
		public EpPrtGenuineTC? Genuine { get; set; }

		[OidIndex(7)]
		public string Manufacturer { get; set; }

		[OidIndex(9)]
		public string SuppliesId { get; set; }

		[OidIndex(10)]
		public EpPrtDestinationTC? Destination { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// The default encoding is required on every call, even for numeric properties, so a
			// null Default fails before the switch runs.
			Contract.NotNull(encodings, "encodings");
			var encoding = encodings.Default;
			Contract.NotNull(encoding, "encoding");

			switch (property)
			{
				case "Index":
					// When the value is not an Int32, Index falls back to the last OID
					// sub-identifier, e.g. 3 for an OID ending in .3.
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;
				case "Level":
					// A value that cannot be read as Int32 becomes null rather than throwing.
					return pdu.TryGetValueAsInt32(out int? val) ? val : null;
				case "Changed":
					return pdu.TryGetValueAsInt32(out int? val2) ? val2 : null;
				case "UsedChanged":
					return pdu.TryGetValueAsInt32(out int? val3) ? val3 : null;
				case "Description":
					// Text columns are decoded with the default encoding and trimmed of
					// RulesHelpers.TrimChars.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				case "Genuine":
					// The nullable Int32 is cast straight to the enum, so a null value stays null.
					return (EpPrtGenuineTC?)pdu.GetValueAsInt32();
				case "Manufacturer":
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				case "SuppliesId":
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				case "Destination":
					return (EpPrtDestinationTC?)pdu.GetValueAsInt32();
			}
			// Any property name not matched above yields null.
			return null;
		}
	}
}
