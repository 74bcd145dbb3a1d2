/*
 * Holds five Kyocera page counters for duplex and page-combine layouts, each read as an integer
 * from a PDU; the type carries no index property taken from the OID.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Custom;
using Renvolia.Networking.Snmp;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Kyocera.Counters.kmRessource
{
	public class KyoceraFunctionCounter
	{
		[OidIndex(1, false)]
		public int? DuplexOneSided { get; set; }

		[OidIndex(2, false)]
		public int? DuplexTwoSided { get; set; }

		[OidIndex(3, false)]
		public int? CombinedNone { get; set; }

		[OidIndex(4, false)]
		public int? CombinedTwoInOne { get; set; }

		[OidIndex(5, false)]
		public int? CombinedFourInOne { get; set; }

		/// <summary>
		/// The encoding checks run first and throw on a null table or a null default encoding, even
		/// though no case here reads text.
		/// </summary>
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				// Every case follows the same rule: a successful read returns the integer, a
				// failed read breaks to the null return, and an unknown property name also ends in
				// null.
				case nameof(KyoceraFunctionCounter.DuplexOneSided):
					if (pdu.TryGetValueAsInt32(out int? duplexOneSided))
						return duplexOneSided;
					break;

				case nameof(KyoceraFunctionCounter.DuplexTwoSided):
					if (pdu.TryGetValueAsInt32(out int? duplexTwoSided))
						return duplexTwoSided;
					break;

				case nameof(KyoceraFunctionCounter.CombinedNone):
					if (pdu.TryGetValueAsInt32(out int? combinedNone))
						return combinedNone;
					break;

				case nameof(KyoceraFunctionCounter.CombinedTwoInOne):
					if (pdu.TryGetValueAsInt32(out int? combinedTwoInOne))
						return combinedTwoInOne;
					break;

				case nameof(KyoceraFunctionCounter.CombinedFourInOne):
					if (pdu.TryGetValueAsInt32(out int? combinedFourInOne))
						return combinedFourInOne;
					break;
			}

			return null;
		}
	}

}
