/*
 * Holds scanned-media counts and charges for one media size, decoded from SNMP PDUs by property
 * name. Counts are read as 32-bit integers, and charges are read as doubles passed through
 * HpHelpers.GetValueOrNull. The media size is not read from the PDU value at all but from the
 * PDU's OID.
 */
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters
{
	public class HpScanAccounting
	{
		[OidIndex(1, false, Primary = true)]
		public int? ScannedMediaSimplexCount { get; set; }

		[OidIndex(2, false)]
		public double? ScannedMediaSimplexCharge { get; set; }

		[OidIndex(3, false)]
		public int? ScannedMediaDuplexCount { get; set; }

		[OidIndex(4, false)]
		public double? ScannedMediaDuplexCharge { get; set; }

		[OidIndex(5, false)]
		public double? ScannedMediaTotalCharge { get; set; }

		[OidIndex]
		public HpMediaSize MediaSize { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, "encodings");
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
			case "ScannedMediaSimplexCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					// A failed conversion breaks to the shared return null after the switch, which
					// gives the same result as returning directly.
					break;
				}

			case "ScannedMediaSimplexCharge":
				{
					double? result;
					if (pdu.TryGetValueAsDouble(out result))
						return HpHelpers.GetValueOrNull(result);
					break;
				}

			case "ScannedMediaDuplexCount":
				{
					int? result;
					if (pdu.TryGetValueAsInt32(out result))
						return result;
					break;
				}

			case "ScannedMediaDuplexCharge":
				{
					double? result;
					if (pdu.TryGetValueAsDouble(out result))
						return HpHelpers.GetValueOrNull(result);
					break;
				}

			case "ScannedMediaTotalCharge":
				{
					double? result;
					if (pdu.TryGetValueAsDouble(out result))
						return HpHelpers.GetValueOrNull(result);
					break;
				}

			case "MediaSize":
				// The OID's NextToLast component is cast straight to HpMediaSize, and the cast
				// does not check that the number is a defined member.
				return (HpMediaSize) pdu.Oid.NextToLast;
			}

			return null;
		}

		public override string ToString()
		{
			// Null counts and charges print as empty fields. N0 and N2 follow the current culture,
			// so under en-US a simplex count of 1234 becomes "  1,234", padded to width 7.
			return string.Format("Size = {0}; SimplexCount = {1,7:N0}; SimplexCharge = {2,4:N2}; DuplexCount = {3,7:N0}; DuplexCharge = {4,4:N2}; TotalCharge = {5,10:N2}", MediaSize, ScannedMediaSimplexCount, ScannedMediaSimplexCharge, ScannedMediaDuplexCount, ScannedMediaDuplexCharge, ScannedMediaTotalCharge);
		}
	}
}
