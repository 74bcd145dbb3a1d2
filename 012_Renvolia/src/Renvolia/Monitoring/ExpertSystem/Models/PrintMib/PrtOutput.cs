/*
 * Maps one row of a printer output table, read over SNMP, onto typed properties.
 * GetPropertyFromPdu is called once per property name with the PDU that holds that column's value.
 * It selects a conversion, decodes text with the Default encoding from the table, and returns a
 * boxed value, or null for unknown names or unreadable data. Integer columns become nullable ints,
 * enumerations are cast from the integer, and Status is built as a PrtSubUnitStatusTC object.
 */
#nullable enable

namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.Common;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;
	using Renvolia.Networking.Snmp.MIB;

	public sealed class PrtOutput
	{
		[OidIndex(1, false)]
		public int Index { get; set; }

		[OidIndex(2, false, Primary = true)]
		public PrtOutputTypeTC? Type { get; set; }

		[OidIndex(3, false)]
		public PrtCapacityUnitTC? CapacityUnit { get; set; }

		[OidIndex(4, false)]
		public int? MaxCapacity { get; set; }

		[OidIndex(5, false)]
		public int? RemainingCapacity { get; set; }

		[OidIndex(6, false)]
		public PrtSubUnitStatusTC? Status { get; set; }

		[OidIndex(7, false)]
		public string? Name { get; set; }

		[OidIndex(8, false)]
		public string? VendorName { get; set; }

		[OidIndex(9, false)]
		public string? Model { get; set; }

		[OidIndex(10, false)]
		public string? Version { get; set; }

		[OidIndex(11, false)]
		public string? SerialNumber { get; set; }

		[OidIndex(12, false)]
		public string? Description { get; set; }

		[OidIndex(13, false)]
		public PresentOnOff? Security { get; set; }

		[OidIndex(14, false)]
		public PrtMediaUnitTC? DimUnit { get; set; }

		[OidIndex(15, false)]
		public int? MaxDimFeedDir { get; set; }

		[OidIndex(16, false)]
		public int? MaxDimXFeedDir { get; set; }

		[OidIndex(17, false)]
		public int? MinDimFeedDir { get; set; }

		[OidIndex(18, false)]
		public int? MinDimXFeedDir { get; set; }

		[OidIndex(19, false)]
		public PrtOutputStackingOrderTC? StackingOrder { get; set; }

		[OidIndex(20, false)]
		public PrtOutputPageDeliveryOrientationTC? PageDeliveryOrientation { get; set; }

		[OidIndex(21, false)]
		public PresentOnOff? Bursting { get; set; }

		[OidIndex(22, false)]
		public PresentOnOff? Decollating { get; set; }

		[OidIndex(23, false)]
		public PresentOnOff? PageCollated { get; set; }

		[OidIndex(24, false)]
		public PresentOnOff? OffsetStacking { get; set; }

		[return: MaybeNull]
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// The table and its Default encoding are checked first, even for integer columns that
			// never use the encoding.
			Contract.NotNull(encodings);
			var e = encodings.Default;
			Contract.NotNull(e);

			switch (property)
			{
				case nameof(Index):
					// An Index PDU without an integer value falls back to pdu.Oid.Last.
					return (pdu.GetValueAsInt32() ?? pdu.Oid.Last);
				case nameof(Type):
					// Casting int? to the enum keeps null, and an integer that names no enum
					// member is still passed through as it is.
					return (PrtOutputTypeTC?) pdu.GetValueAsInt32();
				case nameof(CapacityUnit):
					return (PrtCapacityUnitTC?) pdu.GetValueAsInt32();
				case nameof(MaxCapacity):
					// TryGetValueAsInt32 supplies its out value only on success, so a failed read
					// gives null rather than a stale or zero capacity.
					return pdu.TryGetValueAsInt32(out int? mc) ? mc : null;
				case nameof(RemainingCapacity):
					return pdu.TryGetValueAsInt32(out int? rc) ? rc : null;
				case nameof(Status):
					// Unlike the enum columns, Status is never null here. A PDU without an integer
					// value becomes a PrtSubUnitStatusTC built from 5.
					return new PrtSubUnitStatusTC(pdu.GetValueAsInt32() ?? 5);
				case nameof(Name):
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars);
				case nameof(VendorName):
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars);
				case nameof(Model):
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars);
				case nameof(Version):
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars);
				case nameof(SerialNumber):
					// Serial numbers are trimmed with TrimSerialChars instead of the TrimChars
					// used for every other text column.
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimSerialChars);
				case nameof(Description):
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars);
				case nameof(Security):
					// The five PresentOnOff columns (Security, Bursting, Decollating,
					// PageCollated, OffsetStacking) all share this cast from the integer value.
					return (PresentOnOff?) pdu.GetValueAsInt32();
				case nameof(DimUnit):
					return (PrtMediaUnitTC?) pdu.GetValueAsInt32();
				case nameof(MaxDimFeedDir):
					// The four dimension limits use the same try-read pattern as the capacities,
					// so an unreadable value becomes null.
					return pdu.TryGetValueAsInt32(out int? maxdim) ? maxdim : null;
				case nameof(MaxDimXFeedDir):
					return pdu.TryGetValueAsInt32(out int? maxxdim) ? maxxdim : null;
				case nameof(MinDimFeedDir):
					return pdu.TryGetValueAsInt32(out int? mindim) ? mindim : null;
				case nameof(MinDimXFeedDir):
					return pdu.TryGetValueAsInt32(out int? minxdim) ? minxdim : null;
				case nameof(StackingOrder):
					return (PrtOutputStackingOrderTC?) pdu.GetValueAsInt32();
				case nameof(PageDeliveryOrientation):
					return (PrtOutputPageDeliveryOrientationTC?) pdu.GetValueAsInt32();
				case nameof(Bursting):
					return (PresentOnOff?) pdu.GetValueAsInt32();
				case nameof(Decollating):
					return (PresentOnOff?) pdu.GetValueAsInt32();
				case nameof(PageCollated):
					return (PresentOnOff?) pdu.GetValueAsInt32();
				case nameof(OffsetStacking):
					return (PresentOnOff?) pdu.GetValueAsInt32();
				default:
					// Names not listed above, including misspelled ones, return null rather than
					// failing.
					return null;
			}
		}
	}

}
