/*
 * Holds one Kyocera counter keyed by function and color mode, both taken from the OID instead of
 * the value.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmMFP
{
	public class KyoceraMFPColorModeCounter
	{
		[OidIndex(1, false, Primary = true)]
		public int? CounterItem { get; set; }

		[OidIndex]
		public kmColorMode ColorMode { get; set; }

		[OidIndex(-2, false)]
		public KyoceraFunction FunctionMode { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			switch (property)
			{
				case nameof(KyoceraMFPColorModeCounter.CounterItem):
					if (pdu.TryGetValueAsInt32(out int? value))
						return value;
					break;

				case nameof(KyoceraMFPColorModeCounter.ColorMode):
					// For an OID ending in .2.3, ColorMode is (kmColorMode)3, and FunctionMode,
					// read from the next-to-last part, is (KyoceraFunction)2; neither cast checks
					// that the number is a defined member.
					return (kmColorMode)pdu.Oid.Last;

				case nameof(KyoceraMFPColorModeCounter.FunctionMode):
					return (KyoceraFunction)pdu.Oid.NextToLast;
			}

			return null;
		}

		public override string ToString()
		{
			return $"{this.FunctionMode}-{this.ColorMode} : {this.CounterItem,7:N0}";
		}
	}
}
