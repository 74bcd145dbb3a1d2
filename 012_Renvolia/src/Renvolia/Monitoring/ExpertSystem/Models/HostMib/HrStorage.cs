/*
 * Models one storage entry: its index, type, description, allocation unit, size, used amount and
 * allocation-failure count. GetPropertyFromPdu reads one of these from an SNMP data block, chosen
 * by property name. The Host encoding from the table is used for the description text, while
 * integer fields keep whatever nullable value the block yields.
 */
using System;
using Renvolia.Monitoring.ExpertSystem.Helpers;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Monitoring.ExpertSystem.Models.HostMib
{
	public class HrStorage
	{
		[OidIndex(1, false)]
		public int Index { get; set; }

		[OidIndex(2, false)]
		public HrStorageType? Type { get; set; }

		[OidIndex(3, false)]
		public string Description { get; set; }

		[OidIndex(4, false)]
		public int? AllocationUnit { get; set; }

		[OidIndex(5, false)]
		public int? Size { get; set; }

		[OidIndex(6, false)]
		public int? Used { get; set; }

		[OidIndex(7, false)]
		public int? AllocationFailures { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Host;
			Contract.NotNull(encoding, nameof(encoding));
			switch (property)
			{
				case nameof(Index):
				{
					int? value = pdu.GetValueAsInt32();
					// A block without an integer value falls back to the last component of its own
					// OID.
					return value.HasValue ? value.Value : pdu.Oid.Last;
				}
				case nameof(Type):
				{
					if (!pdu.TryGetValueAsOid(out var oid))
						return null;
					if (!oid.HasValue)
						return null;
					// The value is itself an OID; only its last component is checked against
					// HrStorageType, and a component with no matching member gives null.
					return Enum.IsDefined(typeof(HrStorageType), oid.Value.Last) ? (HrStorageType?) oid.Value.Last : null;
				}
				case nameof(Description):
				{
					// Passes the Host encoding and RulesHelpers.TrimChars to
					// BravevoHelpers.GetStringValue, which produces the description text.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(AllocationUnit):
				{
					// A successful read may still yield null, which is returned as is; a failed
					// read also gives null.
					if (pdu.TryGetValueAsInt32(out var value))
						return value;
					return null;
				}
				case nameof(Size):
				{
					if (pdu.TryGetValueAsInt32(out var value))
						return value;
					return null;
				}
				case nameof(Used):
				{
					if (pdu.TryGetValueAsInt32(out var value))
						return value;
					return null;
				}
				case nameof(AllocationFailures):
				{
					if (pdu.TryGetValueAsInt32(out var value))
						return value;
					return null;
				}
				default:
					return null;
			}
		}

	}
}
