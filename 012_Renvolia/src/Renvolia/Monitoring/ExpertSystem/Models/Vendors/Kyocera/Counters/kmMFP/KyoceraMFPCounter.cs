/*
 * Holds a Kyocera counter per function: CounterItem is the PDU's integer value, and FunctionMode
 * is the last OID sub-identifier cast to KyoceraFunction.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmMFP
{
	public class KyoceraMFPCounter
	{
		[OidIndex(1, false, Primary = true)]
		public int? CounterItem { get; set; }

		[OidIndex]
		public KyoceraFunction FunctionMode { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			switch (property)
			{
				case nameof(KyoceraMFPCounter.CounterItem):
					if (pdu.TryGetValueAsInt32(out int? value))
						return value;
					break;
				case nameof(KyoceraMFPCounter.FunctionMode):
					return (KyoceraFunction)pdu.Oid.Last;
			}

			return null;
		}

		public override string ToString()
		{
			// Prints the enum name, or the bare number when the code is not a defined
			// KyoceraFunction member, then the count padded to 7 characters.
			return $"{this.FunctionMode} : {this.CounterItem,7:N0}";
		}

	}
}
