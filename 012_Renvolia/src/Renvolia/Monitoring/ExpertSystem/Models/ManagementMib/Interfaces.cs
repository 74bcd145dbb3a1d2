/*
 * Models one row of a network interface table and turns SNMP PDUs into typed fields through
 * GetPropertyFromPdu. That method dispatches on the property name, decodes text with the UTF-8
 * entry of the encoding table, and returns null for unknown names.
 */
#nullable enable

namespace Renvolia.Monitoring.ExpertSystem.Models.ManagementMib
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking;
	using Renvolia.Networking.Snmp;
	using Renvolia.Networking.Snmp.MIB;

	public sealed class Interfaces
	{
		[OidIndex(1, true)]
		public int Index { get; set; }

		[OidIndex(2, true)]
		public string? Description { get; set; }

		[OidIndex(3, false)]
		public IfTypes? Type { get; set; }

		[OidIndex(6, false, Primary = true)]
		public string? PhysAddress { get; set; }

		[OidIndex(7, true)]
		public IfAdminStatus? AdminStatus { get; set; }

		[OidIndex(8, true)]
		public IfOperStatus? OperationalStatus { get; set; }

		[return: MaybeNull]
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings);
			var e = encodings.Utf8;
			Contract.NotNull(e);

			switch (property)
			{
				case nameof(Index):
					// Uses pdu.Oid.Last when the value carries no integer.
					return (pdu.GetValueAsInt32() ?? pdu.Oid.Last);
				case nameof(Description):
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars);
				case nameof(Type):
					// Enum casts keep null when the PDU holds no integer.
					return (IfTypes?) pdu.GetValueAsInt32();
				case nameof(PhysAddress):
					// Raw bytes are formatted as a MAC string only when IsValidMacAddress accepts
					// them. Otherwise PhysAddress is null.
					return RulesHelpers.IsValidMacAddress(pdu.RawData) ? IPAddressHelpers.MACAddressToString(pdu.RawData) : null;
				case nameof(AdminStatus):
					return (IfAdminStatus?) pdu.GetValueAsInt32();
				case nameof(OperationalStatus):
					return (IfOperStatus?) pdu.GetValueAsInt32();
				default:
					return null;
			}
		}

	}

}
