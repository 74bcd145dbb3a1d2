/*
 * Reads the printer's natural-language setting from an SNMP PDU. The table and its Host encoding
 * are checked, but the value is decoded from the raw bytes as UTF-8, and a failed decode gives
 * null.
 */
#nullable enable

namespace Renvolia.Monitoring.ExpertSystem.Models.Pwg
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Networking.Snmp;

	public class PpmGeneral
	{
		[OidIndex(1, false)]
		public string? NaturalLanguage { get; set; }

		[return: MaybeNull]
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings);
			Contract.NotNull(encodings.Host);

			switch (property)
			{
				case nameof(NaturalLanguage):
				{
					return SnmpEncoding.Utf8.TryDecode(pdu.RawData, out var s) ? s : null;
				}
				default:
					return null;
			}
		}
	}
}
