/*
 * Decodes one row of a Lexmark MPS software inventory table from SNMP PDUs, column by column.
 * GetPropertyFromPdu picks a conversion from the property name. Integer columns become nullable
 * ints, enums or a LexmarkStatusTC value. Text columns are decoded with the default encoding and
 * trimmed with TrimChars. HardwareIndex holds an integer read from its own column.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark
{
	using Custom;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;
	using Renvolia.Tools.Networking.SNMP.SnmpMIB;

	public sealed class LexmarkMpsSoftware
	{
		#region Primary OIDs...

		[OidIndex(1)]
		public int Index { get; set; }

		/// <summary>
		/// ParentIndex is the only column flagged Primary = true in this row type.
		/// </summary>
		[OidIndex(2, Primary = true)]
		public int? ParentIndex { get; set; }

		[OidIndex(3)]
		public LexmarkSwInventoryType? Type { get; set; }

		[OidIndex(4)]
		public LexmarkAdminStatusTC? AdminStatus { get; set; }

		[OidIndex(5)]
		public LexmarkStatusTC? Status { get; set; }

		[OidIndex(6)]
		public string Name { get; set; }

		[OidIndex(7)]
		public string Revision { get; set; }

		[OidIndex(8)]
		public string Description { get; set; }

		[OidIndex(9)]
		public int? HardwareIndex { get; set; }

		[OidIndex(10)]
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
			// This check runs before the switch, so a missing default encoding fails every lookup,
			// including integer-only columns.
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(Index):
				{
					var value = pdu.GetValueAsInt32();
					// A PDU without an integer value falls back to the last component of its OID;
					// for example, an OID ending in .7 gives 7.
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
					// The integer is cast straight to LexmarkSwInventoryType, so codes outside the
					// enum's members still give a non-null value.
					return value.HasValue ? (LexmarkSwInventoryType?) value.Value : null;
				}
				case nameof(AdminStatus):
				{
					var value = pdu.GetValueAsInt32();
					return value.HasValue ? (LexmarkAdminStatusTC?) value.Value : null;
				}
				case nameof(Status):
				{
					var value = pdu.GetValueAsInt32();
					// LexmarkStatusTC is constructed from the integer rather than cast; a missing
					// integer gives null.
					return value.HasValue ? (LexmarkStatusTC?) new LexmarkStatusTC(value.Value) : null;
				}
				case nameof(Name):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(Revision):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(Description):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(HardwareIndex):
				{
					// HardwareIndex is parsed in the same way as ParentIndex; a PDU that is not an
					// integer leaves it null.
					if (pdu.TryGetValueAsInt32(out var value)) return value;
					break;
				}
				case nameof(Data):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
			}
			// Returned for failed integer parses and for property names that match none of the
			// cases.
			return null;
		}

	}
}
