/*
 * Holds one Kyocera media row: index, name, size unit, edge lengths and seven page counters,
 * filled one property per call from SNMP PDUs. GetPropertyFromPdu reads Index from the value or
 * the OID, Name as trimmed text, Unit as an enum cast of an integer, and every other property as a
 * plain integer. It returns null whenever the PDU has no usable value.
 */
using System;
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters
{

	public sealed class KyoceraMedia
	{
		[OidIndex(1, false)]
		public int Index { get; set; }

		[OidIndex(2, false, Primary = true)]
		public string Name { get; set; }

		[OidIndex(3, false)]
		public kmMediaSizeUnit? Unit { get; set; }

		[OidIndex(4, false)]
		public int? LongEdgeSize { get; set; }

		[OidIndex(5, false)]
		public int? ShortEdgeSize { get; set; }

		[OidIndex(6, false)]
		public int? CounterItem { get; set; }

		[OidIndex(7, false)]
		public int? MonochromeCounterItem { get; set; }

		[OidIndex(8, false)]
		public int? ColorCounterItem { get; set; }

		[OidIndex(9, false)]
		public int? MonoColorCounterItem { get; set; }

		[OidIndex(10, false)]
		public int? ColorCoverageLowCounterItem { get; set; }

		[OidIndex(11, false)]
		public int? ColorCoverageMediumCounterItem { get; set; }

		[OidIndex(12, false)]
		public int? ColorCoverageHighCounterItem { get; set; }

		/// <summary>
		/// The encodings table and its Default must be non-null before any property is read, though
		/// only Name uses the encoding.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(KyoceraMedia.Index):
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;

				case nameof(KyoceraMedia.Name):
					return pdu.GetStringValue(encoding, charsToTrim: RulesHelpers.TrimChars);

				case nameof(KyoceraMedia.Unit):
					// The integer is read twice, once to test for a value and once to cast; the
					// cast does not check that the number is a defined kmMediaSizeUnit member.
					return pdu.GetValueAsInt32().HasValue ? (kmMediaSizeUnit?)(kmMediaSizeUnit)pdu.GetValueAsInt32().GetValueOrDefault() : null;

				case nameof(KyoceraMedia.LongEdgeSize):
					// Each size and counter case returns the integer when TryGetValueAsInt32
					// succeeds and null otherwise, so a failed read and an empty value look the
					// same to the caller.
					return pdu.TryGetValueAsInt32(out int? longEdgeSize) ? longEdgeSize : null;

				case nameof(KyoceraMedia.ShortEdgeSize):
					return pdu.TryGetValueAsInt32(out int? shortEdgeSize) ? shortEdgeSize : null;

				case nameof(KyoceraMedia.CounterItem):
					return pdu.TryGetValueAsInt32(out int? total) ? total : null;

				case nameof(KyoceraMedia.MonochromeCounterItem):
					return pdu.TryGetValueAsInt32(out int? mono) ? mono : null;

				case nameof(KyoceraMedia.ColorCounterItem):
					return pdu.TryGetValueAsInt32(out int? color) ? color : null;

				case nameof(KyoceraMedia.MonoColorCounterItem):
					return pdu.TryGetValueAsInt32(out int? monoColor) ? monoColor : null;

				case nameof(KyoceraMedia.ColorCoverageLowCounterItem):
					return pdu.TryGetValueAsInt32(out int? colorLow) ? colorLow : null;

				case nameof(KyoceraMedia.ColorCoverageMediumCounterItem):
					return pdu.TryGetValueAsInt32(out int? colorMedium) ? colorMedium : null;

				case nameof(KyoceraMedia.ColorCoverageHighCounterItem):
					return pdu.TryGetValueAsInt32(out int? colorHigh) ? colorHigh : null;
			}

			return null;
		}

		public override string ToString()
		{
			// Shows only the monochrome, color and total counters. Under en-US, A4 with 1200, 300
			// and 1500 prints "A4: Mono:   1,200 Color:     300 Total:   1,500", and a null
			// counter prints as seven spaces.
			return $"{this.Name}: Mono: {this.MonochromeCounterItem,7:N0} Color: {this.ColorCounterItem,7:N0} Total: {this.CounterItem,7:N0}";
		}
	}

}
