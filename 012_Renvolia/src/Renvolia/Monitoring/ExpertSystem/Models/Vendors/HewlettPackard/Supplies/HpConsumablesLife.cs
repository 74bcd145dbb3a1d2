/*
 * Decodes one row of HP consumable life data, one property per call to GetPropertyFromPdu. The row
 * index comes from the OID, and every other field is read from the PDU value as a 32-bit integer.
 * Most fields use a Try read and fall through to null when it fails, while the two unit fields
 * read and cast directly.
 */
using System;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;

// ReSharper disable once CheckNamespace
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Supplies {
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking.Snmp;


	public sealed class HpConsumablesLife
	{
		[OidIndex]
		public int Index { get; set; }

		[OidIndex(1, false, Primary = true)]
		public Nullable<int> UnitsRemaining { get; set; }

		[OidIndex(2, false)]
		public Nullable<HpConsumableLifeUsageUnit> UsageUnits { get; set; }

		[OidIndex(3, false)]
		public Nullable<int> LowThreshold { get; set; }

		[OidIndex(4, false)]
		public Nullable<int> Yield { get; set; }

		[OidIndex(5, false)]
		public Nullable<HpConsumableYieldUnit> YieldUnit { get; set; }

		[OidIndex(6, false)]
		public Nullable<int> VeryLowDelayLimit { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
				case "Index":
				{
					// Uses the same index rule as HpConsumables with the test inverted: the last
					// OID arc is used unless it is zero, and then the arc before it is used.
					if (pdu.Oid.Last != 0)
					{
						return (pdu.Oid).Last;
					}
					return (pdu.Oid).NextToLast;
				}
				case "UnitsRemaining":
				{
					if (pdu.TryGetValueAsInt32(out int? units))
					{
						return units;
					}
					break;
				}
				case "UsageUnits":
				{
					// This case has no Try guard. Whatever integer GetValueAsInt32 gives is cast
					// to the enum, and C# accepts values with no named member. YieldUnit below
					// works the same way.
					var x = pdu.GetValueAsInt32();
					return (HpConsumableLifeUsageUnit?)x;
				}
				case "LowThreshold":
				{
					if (pdu.TryGetValueAsInt32(out int? threshold))
					{
						return threshold;
					}
					break;
				}
				case "Yield":
				{
					if (pdu.TryGetValueAsInt32(out int? yield))
					{
						return yield;
					}
					break;
				}
				case "YieldUnit":
				{
					var x = pdu.GetValueAsInt32();
					return (HpConsumableYieldUnit?)x;
				}
				case "VeryLowDelayLimit":
				{
					if (pdu.TryGetValueAsInt32(out int? limit))
					{
						return limit;
					}
					break;
				}
				default:
				{
					return null;
				}
			}
			return null;
		}

		public override string ToString()
		{
			// Null fields print as empty text. For example, index 2 with only UnitsRemaining 45
			// set gives "2.45-----".
			return string.Format("{0}.{1}-{2}-{3}-{4}-{5}-{6}", Index, UnitsRemaining, UsageUnits, LowThreshold, Yield, YieldUnit, VeryLowDelayLimit);
		}
	}
}
