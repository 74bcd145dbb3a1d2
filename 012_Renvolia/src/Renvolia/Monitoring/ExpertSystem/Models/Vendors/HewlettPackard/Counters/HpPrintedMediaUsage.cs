/*
 * Maps HP printed-media usage counters read over SNMP onto typed objects, one object per media
 * size. Each property carries an OidIndex naming its column. The static GetPropertyFromPdu turns
 * one SNMP data block into the value for a named property: counts are read as 32-bit integers,
 * charges as doubles, and MediaSize comes from the block's OID instead of its payload.
 * HpPrintedMediaUsageExtra follows the same pattern for two combined totals and a duplex-support
 * flag, and both classes render a fixed-width one-line summary in ToString.
 */
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;

#pragma warning disable 1591

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters
{
	/// <summary>
	/// Every property is nullable, so a value GetPropertyFromPdu could not parse stays
	/// distinguishable from a real zero count or charge.
	/// </summary>
	public sealed class HpPrintedMediaUsage
	{

		[OidIndex(1, false, Primary = true)]
		public int? SimplexCount { get; set; }

		[OidIndex(2, false)]
		public double? SimplexCharge { get; set; }

		[OidIndex(3, false)]
		public int? DuplexCount { get; set; }

		[OidIndex(4, false)]
		public double? DuplexCharge { get; set; }

		[OidIndex(5, false)]
		public double? TotalCharge { get; set; }

		/// <summary>
		/// Marked Ignore, yet GetPropertyFromPdu still has a case for it, so a direct call with
		/// this name returns the parsed integer.
		/// </summary>
		[OidIndex(6, false, Ignore = true)]
		public int? MaximumPixelsPerPage { get; set; }

		[OidIndex(7, false)]
		public double? CombinedTotal { get; set; }

		[OidIndex(9, false)]
		public double? Charge { get; set; }

		[OidIndex(10, false)]
		public int? DimplexCount { get; set; }

		[OidIndex(11, false)]
		public int? CombinedSimplexCount { get; set; }

		[OidIndex(12, false)]
		public int? CombinedDuplexCount { get; set; }

		/// <summary>
		/// Unlike the other columns this attribute has no index argument, and the value is taken
		/// from the OID position in the MediaSize case below.
		/// </summary>
		[OidIndex]
		public HpMediaSize MediaSize { get; set; }

		/// <summary>
		/// Dispatches on the exact, case-sensitive property name, and any name without a case, such
		/// as a misspelling, falls through to null. The encoding table and its Default encoding are
		/// checked for null before the switch, whichever property is asked for.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case "SimplexCount":
				{
					// When TryGetValueAsInt32 fails, default(int?) is boxed, which yields a null
					// object, so callers see null rather than 0.
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "SimplexCharge":
				{
					// A failed double read returns null the same way, and a successful one passes
					// the value through GetValueOrNull before boxing.
					if (pdu.TryGetValueAsDouble(out double? k)) return k.GetValueOrNull();
					return default(double?);
				}

				case "DuplexCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "DuplexCharge":
				{
					if (pdu.TryGetValueAsDouble(out double? k)) return k.GetValueOrNull();
					return default(double?);
				}

				case "TotalCharge":
				{
					if (pdu.TryGetValueAsDouble(out double? k)) return k.GetValueOrNull();
					return default(double?);
				}

				case "MaximumPixelsPerPage":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "CombinedTotal":
				{
					if (pdu.TryGetValueAsDouble(out double? k)) return k.GetValueOrNull();
					return default(double?);
				}

				case "Charge":
				{
					if (pdu.TryGetValueAsDouble(out double? k)) return k.GetValueOrNull();
					return default(double?);
				}

				case "DimplexCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "CombinedSimplexCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "CombinedDuplexCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "MediaSize":
				{
					// The size code is Oid.NextToLast cast to HpMediaSize, not the PDU payload. A
					// number with no named HpMediaSize member is still kept as that numeric enum
					// value.
					return (HpMediaSize) pdu.Oid.NextToLast;
				}

			}
			return null;
		}

		public override string ToString()
		{
			// Alignment pads each field to a minimum width. N0 groups thousands with no decimals
			// and N2 keeps two decimals, both in the current culture. A null value prints as empty
			// padding, so a null SimplexCount gives seven spaces and 1234 gives "  1,234" under an
			// English culture.
			return $"Size = {this.MediaSize}; SimplexCount = {this.SimplexCount,7:N0}; SimplexCharge = {this.SimplexCharge,4:N2}; DuplexCount = {this.DuplexCount,7:N0}; DuplexCharge = {this.DuplexCharge,4:N2}; DimplexCount = {this.DimplexCount, 7:N0}; TotalCharge = {this.TotalCharge,10:N2}";
		}
	}

	/// <summary>
	/// Uses indexes 13 to 15, which HpPrintedMediaUsage does not declare, and has no MediaSize
	/// property, so its values carry no size code.
	/// </summary>
	public sealed class HpPrintedMediaUsageExtra
	{

		[OidIndex(13, false, Primary = true)]
		public int? PrintedMediaCombinedSimplexTotal { get; set; }

		[OidIndex(14, false)]
		public int? PrintedMediaCombinedDuplexTotal { get; set; }

		[OidIndex(15, false)]
		public bool? ImpressionBasedDuplexCountSupported { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case "PrintedMediaCombinedSimplexTotal":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "PrintedMediaCombinedDuplexTotal":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ImpressionBasedDuplexCountSupported":
				{
					// The device integer becomes a flag. 2 gives true, any other readable integer
					// such as 1 gives false, and an unreadable value gives null.
					if (pdu.TryGetValueAsInt32(out int? k)) return k == 2;
					return default(bool?);
				}

			}
			return null;
		}

		public override string ToString()
		{
			// Both false and null print as "No", so this text cannot tell an unsupported flag from
			// one that was never read.
			return $"TotalSimplex = {this.PrintedMediaCombinedSimplexTotal,10:N0}; TotalDuplex = {this.PrintedMediaCombinedDuplexTotal,10:N0}; DoubleDuplexCount = {(this.ImpressionBasedDuplexCountSupported.HasValue ? (this.ImpressionBasedDuplexCountSupported.Value ? "Yes" : "No") : "No")}";
		}
	}
}
