/*
 * Models the color-usage counters of HP printed media, one object per media size, in the same
 * shape as HpPrintedMediaUsage but with only simplex, duplex, DimplexCount and total-charge
 * columns at indexes 1, 3, 5 and 6. GetPropertyFromPdu reads counts as 32-bit integers and the
 * charge as a double. It returns null when a value cannot be parsed or the name has no case, and
 * it takes MediaSize from Oid.NextToLast rather than from the payload.
 */
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;

#pragma warning disable 1591

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters.PrintedMediaUsage
{

	public sealed class HpPrintedMediaColorUsage
	{

		[OidIndex(1, false, Primary = true)]
		public int? SimplexCount { get; set; }

		[OidIndex(3, false)]
		public int? DuplexCount { get; set; }

		[OidIndex(5, false)]
		public double? TotalCharge { get; set; }

		/// <summary>
		/// DimplexCount sits at index 6 here, whereas HpPrintedMediaUsage uses 6 for
		/// MaximumPixelsPerPage and 10 for DimplexCount.
		/// </summary>
		[OidIndex(6, false)]
		public int? DimplexCount { get; set; }

		[OidIndex]
		public HpMediaSize MediaSize { get; set; }

		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case "SimplexCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "DuplexCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "TotalCharge":
				{
					if (pdu.TryGetValueAsDouble(out double? k)) return k.GetValueOrNull();
					return default(double?);
				}

				case "DimplexCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "MediaSize":
				{
					return (HpMediaSize) pdu.Oid.NextToLast;
				}

			}
			return null;
		}

		public override string ToString()
		{
			return $"Size = {this.MediaSize}; SimplexCount = {this.SimplexCount,7:N0}; DuplexCount = {this.DuplexCount,7:N0}; DimplexCount = {this.DimplexCount,7:N0}; TotalCharge = {this.TotalCharge,10:N2}";
		}
	}

}
