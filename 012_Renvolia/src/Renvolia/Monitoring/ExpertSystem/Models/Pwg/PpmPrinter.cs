/*
 * Represents one printer row read over SNMP and converts PDU values into its properties.
 * GetPropertyFromPdu decodes text with the table's PrinterWorkingGroup encoding and turns the IEEE
 * 1284 device ID string into a key/value dictionary through PwgHelpers.ParseDeviceId. It returns
 * null for unknown property names or unreadable values.
 */
#nullable enable

namespace Renvolia.Monitoring.ExpertSystem.Models.Pwg
{
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Models.PrinterWorkingGroup.Helpers;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;

	public class PpmPrinter
	{
		[OidIndex(1, false)]
		public int Index { get; set; }

		[OidIndex(2, false)]
		public string? PrinterName { get; set; }

		[OidIndex(3, false)]
		public Dictionary<string, string>? IEEE1284DeviceId { get; set; }

		[OidIndex(4, false, Ignore = true)]
		public int NumberOfPorts { get; set; }

		[OidIndex(5, false, Ignore = true)]
		public int PreferredPortIndex { get; set; }

		[OidIndex(6, false, Ignore = true)]
		public int HrDeviceIndex { get; set; }

		[OidIndex(7, false, Ignore = true)]
		public string? SnmpCommunityName { get; set; }

		[OidIndex(8, false, Ignore = true)]
		public bool SnmpQueryEnabled { get; set; }

		[return: MaybeNull]
		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings);
			var e = encodings.PrinterWorkingGroup;
			Contract.NotNull(e);

			switch (property)
			{
				case nameof(Index):
					// Falls back to pdu.Oid.Last when the PDU has no integer value.
					return (pdu.GetValueAsInt32() ?? pdu.Oid.Last);
				case nameof(PrinterName):
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars);
				case nameof(IEEE1284DeviceId):
					// A missing or empty string yields a null dictionary. Otherwise keys are
					// upper-cased, so "mfg:X;mdl:Y" gives MFG=X and MDL=Y.
					return PwgHelpers.ParseDeviceId(BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars));
				case nameof(NumberOfPorts):
				{
					return pdu.TryGetValueAsInt32(out int? numerOfPorts) ? numerOfPorts : null;
				}
				case nameof(PreferredPortIndex):
				{
					return pdu.TryGetValueAsInt32(out int? preferredPortIndex) ? preferredPortIndex : null;
				}
				case nameof(HrDeviceIndex):
				{
					return pdu.TryGetValueAsInt32(out int? hrDeviceIndex) ? hrDeviceIndex : null;
				}
				case nameof(SnmpCommunityName):
					return BravevoHelpers.GetStringValue(pdu, e, RulesHelpers.TrimChars);
				case nameof(SnmpQueryEnabled):
				{
					// Only 1 maps to true and only 2 to false. Values such as 0 or 3, or a
					// non-integer value, give null rather than a default.
					if (pdu.TryGetValueAsInt32(out int? r))
					{
						return r switch
						{
							1 => true,
							2 => false,
							_ => null
						};
					}
					return null;
				}
				default:
					return null;
			}
		}
	}

}
