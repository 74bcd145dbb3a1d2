/*
 * Holds Kyocera color coverage counts for one function: three coverage levels come from the PDU's
 * integer value, and FunctionMode comes from the last OID sub-identifier.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmRessource
{
	public class KyoceraColorCoverage
	{
		[OidIndex(1, false, Primary = true)]
		public int? LowCoverage { get; set; }

		[OidIndex(2, false)]
		public int? MediumCoverage { get; set; }

		[OidIndex(3, false)]
		public int? HighCoverage { get; set; }

		[OidIndex]
		public KyoceraFunction FunctionMode { get; set; }

		/// <summary>
		/// Requires a non-null default encoding even though all four properties are read as
		/// integers or from the OID.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case nameof(KyoceraColorCoverage.LowCoverage):
					// Low, medium and high each return the integer, or fall through to null when
					// TryGetValueAsInt32 fails.
					if (pdu.TryGetValueAsInt32(out int? low))
						return low;
					break;

				case nameof(KyoceraColorCoverage.MediumCoverage):
					if (pdu.TryGetValueAsInt32(out int? medium))
						return medium;
					break;

				case nameof(KyoceraColorCoverage.HighCoverage):
					if (pdu.TryGetValueAsInt32(out int? high))
						return high;
					break;

				case nameof(KyoceraColorCoverage.FunctionMode):
					return (KyoceraFunction)pdu.Oid.Last;
			}

			return null;
		}

		public override string ToString()
		{
			// FunctionMode prints as its enum name or number; under en-US, counts of 10 and 2000
			// pad to "     10" and "  2,000".
			return $"{this.FunctionMode}: Low: {this.LowCoverage,7:N0} Medium: {this.MediumCoverage,7:N0} High: {this.HighCoverage,7:N0}";
		}
	}

}
