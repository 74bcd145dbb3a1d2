/*
 * Decodes one row of a Lexmark MPS hardware inventory table, one PDU per column, into the typed
 * properties below. GetPropertyFromPdu chooses the conversion by property name. Integer columns
 * become enums or a LexmarkStatusTC value. Text columns are decoded with the table's default
 * encoding and then trimmed.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark
{
	using System;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;
	using Renvolia.Tools.Networking.SNMP.SnmpMIB;

	public sealed class LexmarkMpsHardware
	{
		#region Primary OIDs...

		[OidIndex(1)]
		public int Index { get; set; }

		/// <summary>
		/// ParentIndex is the only column here flagged Primary = true; Index keeps the plain
		/// attribute.
		/// </summary>
		[OidIndex(2, Primary = true)]
		public int? ParentIndex { get; set; }

		[OidIndex(3)]
		public LexmarkHwInventoryType? Type { get; set; }

		[OidIndex(4)]
		public LexmarkAdminStatusTC? AdminStatus { get; set; }

		[OidIndex(5)]
		public LexmarkStatusTC? Status { get; set; }

		[OidIndex(6)]
		public string PartNumber { get; set; }

		[OidIndex(7)]
		public string SerialNumber { get; set; }

		[OidIndex(8)]
		public string Description { get; set; }

		[OidIndex(9)]
		public string Data { get; set; }

		#endregion

		/// <summary>Convert an SNMP datagram into a value bound to a known property of the entity</summary>
		/// <param name="pdu">Datagram contains the value</param>
		/// <param name="property">Name of the property of the entity that should be populated</param>
		/// <param name="encodings">Encoding used (if required)</param>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			// The default encoding must be present even when the requested column is numeric,
			// because this check runs before the switch.
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
				{
					var value = pdu.GetValueAsInt32();
					// If the PDU has no integer value, the last OID component is used as the
					// index; for example, an OID ending in .12 gives 12.
					return value ?? pdu.Oid.Last;
				}
				case nameof(ParentIndex):
				{
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(Type):
				{
					var value = pdu.GetValueAsInt32();
					// The cast does not check that the integer is a defined LexmarkHwInventoryType
					// member; only a missing integer gives null.
					return value.HasValue ? (LexmarkHwInventoryType?) value.Value : null;
				}
				case nameof(AdminStatus):
				{
					var value = pdu.GetValueAsInt32();
					return value.HasValue ? (LexmarkAdminStatusTC?) value.Value : null;
				}
				case nameof(Status):
				{
					var value = pdu.GetValueAsInt32();
					// Status is built through the LexmarkStatusTC constructor rather than a cast,
					// but a missing integer still gives null.
					return value.HasValue ? (LexmarkStatusTC?) new LexmarkStatusTC(value.Value) : null;
				}
				case nameof(PartNumber):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(SerialNumber):
				{
					// Serial numbers use TrimSerialChars, while every other text column uses
					// TrimChars.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimSerialChars);
				}
				case nameof(Description):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(Data):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
			}
			// Reached when ParentIndex fails to parse and for any unrecognised property name.
			return null;
		}
	}
}
