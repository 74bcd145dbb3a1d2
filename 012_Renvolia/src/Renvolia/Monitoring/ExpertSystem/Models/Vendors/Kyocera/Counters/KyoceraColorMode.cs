/*
 * Holds one Kyocera color mode row (its Index, Name and CounterItem), filled property by property
 * from SNMP PDUs through GetPropertyFromPdu and printed as name and count.
 */
using System;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters
{
	public class KyoceraColorMode
	{
		[OidIndex(1, false)]
		public int Index { get; set; }

		[OidIndex(2, false)]
		public string Name { get; set; }

		[OidIndex(3, false)]
		public int? CounterItem { get; set; }

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(KyoceraColorMode.Index):
					// Prefers the integer value of the PDU and falls back to the last OID
					// sub-identifier only when that value is null.
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;

				case nameof(KyoceraColorMode.Name):
					return pdu.GetStringValue(encoding, charsToTrim: RulesHelpers.TrimChars);

				case nameof(KyoceraColorMode.CounterItem):
					if (pdu.TryGetValueAsInt32(out int? value))
						return value;
					break;
			}

			return null;
		}

		public override string ToString()
		{
			// CounterItem is right-aligned to 7 characters with group separators; under en-US,
			// 12345 prints as "Name:  12,345", and a null count prints as seven spaces.
			return $"{this.Name}: {this.CounterItem,7:N0}";
		}
	}
}
