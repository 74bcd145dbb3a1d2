/*
 * Holds one row of an SNMP device table and converts raw PDU values into its typed properties.
 * Callers pass a property name with a PDU, and GetPropertyFromPdu picks the matching conversion
 * and returns a boxed value, or null for unknown names or unreadable data, decoding text with the
 * table's Host encoding.
 */
#nullable enable

namespace Renvolia.Monitoring.ExpertSystem.Models.HostMib
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;
	using Renvolia.Networking.Snmp.MIB;

	public sealed class HrDevice
	{
		[OidIndex(1, false)]
		public int Index { get; set; }

		//<1.3.6.1.2.1.25.3.1.2.1> = OID:1.3.6.1.2.1.25.3.1.1 => printer
		[OidIndex(2, false)]
		public Oid? Type { get; set; }

		[OidIndex(3, false)]
		public string? Description { get; set; }

		[OidIndex(4, false)]
		public Oid? Id { get; set; }

		[OidIndex(5, false)]
		public HrDeviceStatus? Status { get; set; }

		[OidIndex(6, false)]
		public int? Errors { get; set; }

		[return: MaybeNull]
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings);
			var e = encodings.Host;
			Contract.NotNull(e);

			switch (property)
			{
				case nameof(Index):
					// Falls back to pdu.Oid.Last when the PDU carries no integer value.
					return (pdu.GetValueAsInt32() ?? pdu.Oid.Last);
				case nameof(Type):
					return pdu.TryGetValueAsOid(out Oid? oid) ? oid : null;
				case nameof(Description):
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars);
				case nameof(Id):
					return pdu.TryGetValueAsOid(out Oid? id) ? id : null;
				case nameof(Status):
					// A missing integer stays null, and any other integer is cast to the enum even
					// if no member has that value.
					return (HrDeviceStatus?) pdu.GetValueAsInt32();
				case nameof(Errors):
					return pdu.TryGetValueAsInt32(out int? errors) ? errors : null;
				default:
					return null;
			}
		}

	}

}
