/*
 * Wraps a single Kyocera fax counter read from a PDU as an integer; encodings are not used, and
 * any property name other than CounterItem, or an unreadable value, yields null.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters
{
	public class KyoceraMfpFaxCounter
	{
		[OidIndex(1, false)]
		public int? CounterItem { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			switch (property)
			{
				case nameof(KyoceraMfpFaxCounter.CounterItem):
					if (pdu.TryGetValueAsInt32(out int? value))
						return value;
					break;
			}

			return null;
		}

		public override string ToString()
		{
			return $"{this.CounterItem,7:N0}";
		}
	}
}
