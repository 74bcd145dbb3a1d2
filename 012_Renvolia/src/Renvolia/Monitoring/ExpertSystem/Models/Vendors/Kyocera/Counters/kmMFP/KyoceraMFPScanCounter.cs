/*
 * Same shape as KyoceraMFPCounter, but for scan counts: the integer value becomes CounterItem, the
 * last OID sub-identifier becomes FunctionMode, and any other property gives null.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmMFP
{
	public class KyoceraMFPScanCounter
	{
		[OidIndex(1, false, Primary = true)]
		public int? CounterItem { get; set; }

		[OidIndex]
		public KyoceraFunction FunctionMode { get; set; }

		public static object?  GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			switch (property)
			{
				case nameof(KyoceraMFPScanCounter.CounterItem):
					if (pdu.TryGetValueAsInt32(out int? value))
						return value;
					break;

				case nameof(KyoceraMFPScanCounter.FunctionMode):
					// The cast accepts any integer, so an OID ending in an unlisted function code
					// still produces a FunctionMode.
					return (KyoceraFunction)pdu.Oid.Last;
			}

			return null;
		}

		public override string ToString()
		{
			return $"{this.FunctionMode} : {this.CounterItem,7:N0}";
		}
	}
}
