/*
 * Holds one scan counter with no key of its own, since only CounterItem is read; encodings are
 * ignored, and a PDU without an integer value gives null.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmMFP
{
	public class KyoceraMFPScanOtherCounter
	{
		[OidIndex(1, false, Primary = true)]
		public int? CounterItem { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			switch (property)
			{
				case nameof(KyoceraMFPScanOtherCounter.CounterItem):
					if (pdu.TryGetValueAsInt32(out int? value))
						return value;
					break;
			}

			return null;
		}

		public override string ToString()
		{
			// A null count prints as seven spaces.
			return $"{this.CounterItem,7:N0}";
		}

	}
}
