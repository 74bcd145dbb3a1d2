/*
 * Holds print engine counters and status strings read over SNMP, with a static decoder that turns
 * one PDU into the value for a named property. Page, jam, mispick, supply-state and calibration
 * values are read as 32-bit integers. Status and revision fields are decoded as strings with the
 * table's default encoding and trimmed with RulesHelpers.TrimChars. Unlike the accounting and scan
 * counters, no value here is a double, so nothing passes through HpHelpers.GetValueOrNull.
 */
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters
{
	public class HpPrtEngine
	{
		/// <summary>
		/// Many properties are flagged Ignore = true in their OidIndex attribute.
		/// GetPropertyFromPdu still has a case for each of them, so the flag makes no difference to
		/// decoding in this class.
		/// </summary>
		[OidIndex(1, false, Ignore = true)]
		public string NotReadyDestinationPrintEngine { get; set; }

		[OidIndex(3, false, Ignore = true)]
		public string NotReadyLaserPrintEngine { get; set; }

		[OidIndex(5, false)]
		public int? TotalEnginePageCount { get; set; }

		[OidIndex(6, false)]
		public int? TotalMonoPageCount { get; set; }

		[OidIndex(7, false)]
		public int? TotalColorPageCount { get; set; }

		[OidIndex(22, false)]
		public int? DuplexPageCount { get; set; }

		[OidIndex(26, false)]
		public string Revision { get; set; }

		[OidIndex(34, false, Ignore = true)]
		public int? JamCount { get; set; }

		[OidIndex(35, false, Ignore = true)]
		public int? MispickCount { get; set; }

		[OidIndex(42, false, Ignore = true)]
		public int? SimplexOneToOneMonoPageCount { get; set; }

		[OidIndex(43, false, Ignore = true)]
		public int? SimplexTwoToOneMonoPageCount { get; set; }

		[OidIndex(44, false, Ignore = true)]
		public int? DuplexOneToOneMonoPageCount { get; set; }

		[OidIndex(45, false, Ignore = true)]
		public int? DuplexTwoToOneMonoPageCount { get; set; }

		[OidIndex(48, false, Ignore = true)]
		public string SupplyOutActionSupport { get; set; }

		[OidIndex(49, false, Ignore = true)]
		public int? SupplyOutDeviceState { get; set; }

		[OidIndex(50, false, Ignore = true)]
		public string SupplyAfterOutState { get; set; }

		[OidIndex(51, false, Ignore = true)]
		public int? PrinterCalDlsrPresent { get; set; }

		[OidIndex(52, false, Ignore = true)]
		public int? PrinterCalCustomIqFactoryDefault { get; set; }

		/// <summary>
		/// Returns a boxed int or a string, chosen by the exact, case-sensitive property name. An
		/// unknown name, or a value that does not convert, yields null.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// The encoding checks run first, so a table without a Default encoding is rejected
			// even when only integer properties are requested.
			Contract.NotNull(encodings, "encodings");
			ISnmpEncoding encoding = encodings.Default;
			Contract.NotNull(encoding, "encoding");

			switch (property)
			{
			case "NotReadyDestinationPrintEngine":
				// Every string field uses the one default encoding; no encoding is chosen per
				// field.
				return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

			case "NotReadyLaserPrintEngine":
				return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

			case "TotalEnginePageCount":
				{
					int? result;
					// Boxing an int? with no value produces null, so a failed conversion and a
					// successful read with no value both reach the caller as null.
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "TotalMonoPageCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "TotalColorPageCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "DuplexPageCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			// Revision is kept as trimmed text and is not parsed into a number.
			case "Revision":
				return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

			case "JamCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "MispickCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "SimplexOneToOneMonoPageCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "SimplexTwoToOneMonoPageCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "DuplexOneToOneMonoPageCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "DuplexTwoToOneMonoPageCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "SupplyOutActionSupport":
				return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

			case "SupplyOutDeviceState":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "SupplyAfterOutState":
				return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);

			case "PrinterCalDlsrPresent":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			case "PrinterCalCustomIqFactoryDefault":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					return null;
				}

			// Names not listed above, including any added as properties without a case here,
			// decode to null.
			default:
				return null;
			}
		}
	}
}
