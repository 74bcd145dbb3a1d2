/*
 * Reads one row of HP consumable data from SNMP, one property per call to GetPropertyFromPdu. The
 * row index comes from the PDU's OID rather than from its value. CurrentState is built from the
 * raw bytes, and any case that cannot produce a value ends at the final return null.
 */
using System;
using System.Linq;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;

// ReSharper disable once CheckNamespace
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Supplies {
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking.Snmp;
	using Renvolia.Serialization.Json;
	using System.Diagnostics;

	[DebuggerDisplay("{ToString(),nq}")]
	public sealed class HpConsumables
	{
		[OidIndex]
		public int Index { get; set; }

		[OidIndex(7, false, Primary = true)]
		public Nullable<HpConsumableCurrentState> CurrentState { get; set; }

		[OidIndex(11, false)]
		public Nullable<int> PagesPrintedWithSupply { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			Contract.NotNull(encodings.Default, "encoding");

			switch (property)
			{
				case "Index":
				{
					// A trailing zero arc in the OID is skipped, so for example ...7.3.0 and
					// ...7.3 both give index 3.
					if (pdu.Oid.Last == 0)
					{
						return pdu.Oid.NextToLast;
					}
					return (pdu.Oid).Last;
				}
				case "CurrentState":
				{
					// Empty raw data breaks to the final return null, so no conversion is
					// attempted on zero bytes.
					if (pdu.RawData.Count <= 0)
					{
						break;
					}
					return new HpConsumableCurrentState(pdu.RawData.ToUInt32BE());
				}
				case "PagesPrintedWithSupply":
				{
					if (pdu.TryGetValueAsInt32(out int? pages))
					{
						return pages;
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
			return $"Idx ={Index}, State ={CurrentState}, Printed ={PagesPrintedWithSupply}";
		}
	}
}
