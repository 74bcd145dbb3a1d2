/*
 * Holds one device's accounting counters read over SNMP, with a static decoder that turns a single
 * PDU into the value for a named property. The caller passes the PDU together with a property
 * name, and GetPropertyFromPdu picks the conversion from that name. Charges and toner coverage are
 * read as doubles and passed through HpHelpers.GetValueOrNull, counts are read as 32-bit integers,
 * and the four instruction lines are read as strings. Each property carries an OidIndex attribute,
 * but the decoder never reads it and keys only on the property name.
 */
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters
{
	public class HpPrinterAccounting
	{
		[OidIndex(2, false)]
		public double? UsagePrinterTotalCharge { get; set; }

		[OidIndex(3, false)]
		public double? UsageAverageTonerCoverage { get; set; }

		[OidIndex(4, false)]
		public int? UsageStapleCount { get; set; }

		[OidIndex(5, false)]
		public string UsageInstructionsLine1 { get; set; }

		[OidIndex(6, false)]
		public string UsageInstructionsLine2 { get; set; }

		[OidIndex(7, false)]
		public string UsageInstructionsLine3 { get; set; }

		[OidIndex(8, false)]
		public string UsageInstructionsLine4 { get; set; }

		[OidIndex(9, false)]
		public int? PrintedModesUsageTotal { get; set; }

		[OidIndex(10, false)]
		public int? SourceTrayUsageTotal { get; set; }

		[OidIndex(11, false)]
		public int? DestinationBinUsageTotal { get; set; }

		[OidIndex(12, false)]
		public double? UsagePrinterMonoTotalCharge { get; set; }

		[OidIndex(13, false)]
		public double? UsagePrinterColorTotalCharge { get; set; }

		[OidIndex(15, false)]
		public int? UsagePrinterMonoSimplexTotal { get; set; }

		[OidIndex(16, false)]
		public int? UsagePrinterMonoDuplexTotal { get; set; }

		[OidIndex(17, false)]
		public int? UsagePrinterMonoDimplexTotal { get; set; }

		/// <summary>
		/// Returns a boxed int, a boxed double or a string. It returns null when the name is
		/// unknown or the PDU value does not convert to the expected type. Names are matched
		/// exactly and case-sensitively, so renaming a property means renaming its case string too.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// Both the table and its Default encoding are checked before the switch, so a missing
			// encoding is rejected even for numeric properties that never use it.
			Contract.NotNull(encodings, "encodings");
			ISnmpEncoding encoding = encodings.Default;
			Contract.NotNull(encoding, "encoding");

			switch (property)
			{
			case "UsagePrinterTotalCharge":
				{
					double? result;
					// The decoded double is passed through HpHelpers.GetValueOrNull rather than
					// returned as read, unlike the integer cases. A failed conversion still
					// returns null.
					if (pdu.TryGetValueAsDouble(out result))
						return HpHelpers.GetValueOrNull(result);
					return null;
				}

			case "UsageAverageTonerCoverage":
				{
					double? result;
					if (pdu.TryGetValueAsDouble(out result))
						return HpHelpers.GetValueOrNull(result);
					return null;
				}

			case "UsageStapleCount":
				{
					int? result;
					// Boxing an int? that holds no value gives null, so a successful read with no
					// value and a failed read look the same to the caller.
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "UsageInstructionsLine1":
				// All four instruction lines decode the same way, with the default encoding
				// fetched above and trimmed with RulesHelpers.TrimChars. They differ only in
				// OidIndex.
				return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

			case "UsageInstructionsLine2":
				return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

			case "UsageInstructionsLine3":
				return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

			case "UsageInstructionsLine4":
				return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

			case "PrintedModesUsageTotal":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "SourceTrayUsageTotal":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "DestinationBinUsageTotal":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "UsagePrinterMonoTotalCharge":
				{
					double? result;
					if (pdu.TryGetValueAsDouble(out result))
						return HpHelpers.GetValueOrNull(result);
					return null;
				}

			case "UsagePrinterColorTotalCharge":
				{
					double? result;
					if (pdu.TryGetValueAsDouble(out result))
						return HpHelpers.GetValueOrNull(result);
					return null;
				}

			case "UsagePrinterMonoSimplexTotal":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "UsagePrinterMonoDuplexTotal":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "UsagePrinterMonoDimplexTotal":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			// An unknown property name yields null instead of throwing.
			default:
				return null;
			}
		}
	}
}
