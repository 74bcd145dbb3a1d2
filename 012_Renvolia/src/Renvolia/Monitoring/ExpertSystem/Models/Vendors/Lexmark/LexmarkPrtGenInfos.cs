/*
 * Holds general printer identity values read from an SNMP table: name, peripheral id, code
 * revision and serial number, keyed by an integer index. GetPropertyFromPdu converts one PDU for a
 * named property, decoding text with the encoding table's default encoding and returning null for
 * names it does not handle.
 */
using System.Diagnostics.CodeAnalysis;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Watchdoc.NetMon.Helpers;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Lexmark
{
	public sealed class LexmarkPrtGenInfos
	{

		[OidIndex(1, false)]
		public int Index { get; set; }

		[OidIndex(2, false)]
		public string? Name { get; set; }

		[OidIndex(3, false)]
		public string? PeripheralId { get; set; }

		[OidIndex(4, false)]
		public string? CodeRevision { get; set; }

		/// <summary>
		/// The OidIndex numbering skips 5, so no property here maps to column 5.
		/// </summary>
		[OidIndex(6, false)]
		public string? SerialNumber { get; set; }
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings);

			var encoding = encodings.Default;
			Contract.NotNull(encoding);

			switch (property)
			{
				case nameof(Index):
					// With no integer value, the index falls back to the last OID sub-identifier.
					return pdu.GetValueAsInt32() ?? pdu.Oid.Last;

				case nameof(Name):
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

				case nameof(PeripheralId):
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

				case nameof(CodeRevision):
					return pdu.GetStringValue(encoding, RulesHelpers.TrimChars);

				case nameof(SerialNumber):
					// The serial number uses TrimSerialChars, while the other text fields use
					// TrimChars.
					return pdu.GetStringValue(encoding, RulesHelpers.TrimSerialChars);

				default:
					return null;
			}
		}
	}
}
