/*
 * Maps one row of a Lexmark supply statistics SNMP table onto typed properties, one per OidIndex
 * column from 1 to 19. GetPropertyFromPdu takes a single PDU and the name of the property it
 * belongs to, and converts its value to that property's type. Text is decoded with the encoding
 * table's default encoding and trimmed, integer codes are cast to Lexmark enums, and counts and
 * levels go through TryGetValueAsInt32. The encoding table and its default are checked with
 * Contract.NotNull before the switch, so the check runs even for numeric properties.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;
using Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark
{
	public sealed class LexmarkMpsSuppliesStats
	{

		[OidIndex(1, false)]
		public int Index { get; set; }

		/// <summary>
		/// InventoryIndex is the only property in this class marked Primary.
		/// </summary>
		[OidIndex(2, false, Primary = true)]
		public int? InventoryIndex { get; set; }

		[OidIndex(3, false)]
		public LexmarkSupplyTypeTC? Type { get; set; }

		[OidIndex(4, false)]
		public string? ColorantValue { get; set; }

		[OidIndex(5, false)]
		public string? Description { get; set; }

		[OidIndex(6, false)]
		public string? SerialNumber { get; set; }

		[OidIndex(7, false)]
		public string? PartNumber { get; set; }

		[OidIndex(8, false)]
		public LexmarkSupplyClass? Class { get; set; }

		[OidIndex(9, false)]
		public LexmarkCartridgeTypeTC? CartridgeType { get; set; }

		[OidIndex(10, false)]
		public DateTime? InstallDate { get; set; }

		[OidIndex(11, false)]
		public int? PageCountAtInstall { get; set; }

		[OidIndex(12, false)]
		public LexmarkSupplyStatus? CurrentStatus { get; set; }

		[OidIndex(13, false)]
		public LexmarkUnitsTC? CapacityUnit { get; set; }

		[OidIndex(14, false)]
		public int? Capacity { get; set; }

		[OidIndex(15, false)]
		public int? FirstKnownLevel { get; set; }

		[OidIndex(16, false)]
		public int? CurrentLevel { get; set; }

		[OidIndex(17, false)]
		public int? Usage { get; set; }

		[OidIndex(18, false)]
		public int? Calibrations { get; set; }

		[OidIndex(19, false)]
		public int? Coverage { get; set; }

		/// <summary>
		/// Returns a boxed value of the property's type, or null when the value cannot be read or
		/// the name matches no case; cases are matched by nameof, so a new property needs its own
		/// case here.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings);

			var encoding = encodings.Default;
			Contract.NotNull(encoding);

			switch (property)
			{
				case nameof(Index):
					// With no integer value, the index falls back to the last OID sub-identifier,
					// e.g. a row OID ending in .3 gives 3.
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;

				case nameof(InventoryIndex):
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;

				case nameof(Type):
					// Casting a nullable int to a nullable enum keeps null as null and does not
					// check membership, so an unlisted code such as 99 comes through as an
					// undefined enum value.
					return (LexmarkSupplyTypeTC?) pdu.GetValueAsInt32();

				case nameof(ColorantValue):
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

				case nameof(Description):
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

				case nameof(SerialNumber):
					// Serial numbers are trimmed with TrimSerialChars, unlike the TrimChars set
					// used by the other text columns.
					return pdu.GetStringValue(encoding, RulesHelpers.TrimSerialChars);

				case nameof(PartNumber):
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

				case nameof(Class):
					return (LexmarkSupplyClass?) pdu.GetValueAsInt32();

				case nameof(CartridgeType):
					return (LexmarkCartridgeTypeTC?) pdu.GetValueAsInt32();

				case nameof(InstallDate):
					return (pdu.TryGetValueAsDateTime(out DateTime? time) ? time : null);

				case nameof(PageCountAtInstall):
					return (pdu.TryGetValueAsInt32(out int? count) ? count : null);

				case nameof(CurrentStatus):
					return (LexmarkSupplyStatus?) pdu.GetValueAsInt32();

				case nameof(CapacityUnit):
					return (LexmarkUnitsTC?) pdu.GetValueAsInt32();

				case nameof(Capacity):
					// Capacity, the levels, usage, calibrations and coverage share this pattern: a
					// failed read gives null.
					return pdu.TryGetValueAsInt32(out int? capacity) ? capacity : null;

				case nameof(FirstKnownLevel):
					return pdu.TryGetValueAsInt32(out int? level) ? level : null;

				case nameof(CurrentLevel):
					return pdu.TryGetValueAsInt32(out int? currentLevel) ? currentLevel : null;

				case nameof(Usage):
					return pdu.TryGetValueAsInt32(out int? usage) ? usage : null;

				case nameof(Calibrations):
					return pdu.TryGetValueAsInt32(out int? calibrations) ? calibrations : null;

				case nameof(Coverage):
					return pdu.TryGetValueAsInt32(out int? coverage) ? coverage : null;

				default:
					return null;
			}
		}
	}

}
