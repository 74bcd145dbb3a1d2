/*
 * Describes the general printer table as a class of nullable properties, each tagged with an
 * OidIndex column number, and turns one SNMP variable binding into the value of a named property.
 * A caller passes the PDU, the property name and an encoding table. GetPropertyFromPdu picks the
 * conversion by name and returns a boxed int, enum, string or null. PrtGeneralSerial repeats only
 * the serial-number column, marked as primary.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.PrintMib
{
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;
	using Renvolia.Networking.Snmp.MIB;

	/// <summary>
	/// Properties are nullable, so a column that is absent or cannot be converted can stay null
	/// instead of becoming zero. OidIndex numbers run from 1 to 19 in declaration order.
	/// </summary>
	public sealed class PrtGeneral
	{
		//.1.3.6.1.2.1.43.5.1.1.1

		[OidIndex(1, ignore: false, Ignore = true)]
		public int? GeneralConfigChanges { get; set; }

		[OidIndex(2, ignore: false)]
		public int? GeneralCurrentLocalization { get; set; }

		[OidIndex(3, ignore: false, Ignore = true)]
		public PrtGeneralResetTC? GeneralReset { get; set; }

		[OidIndex(4, ignore: false)]
		public string CurrentOperator { get; set; }

		[OidIndex(5, ignore: false)]
		public string GeneralServicePerson { get; set; }

		[OidIndex(6, ignore: false, Ignore = true)]
		public int? InputDefaultIndex { get; set; }

		[OidIndex(7, ignore: false, Ignore = true)]
		public int? OutputDefaultIndex { get; set; }

		[OidIndex(8, ignore: false, Ignore = true)]
		public int? MarkerDefaultIndex { get; set; }

		[OidIndex(9, ignore: false, Ignore = true)]
		public int? MediaPathDefaultIndex { get; set; }

		[OidIndex(10, ignore: false)]
		public int? ConsoleLocalization { get; set; }

		[OidIndex(11, ignore: false)]
		public int? ConsoleNumberOfDisplayLines { get; set; }

		[OidIndex(12, ignore: false)]
		public int? ConsoleNumberOfDisplayChars { get; set; }

		[OidIndex(13, ignore: false)]
		public PrtConsoleDisableTC? ConsoleDisable { get; set; }

		[OidIndex(14, ignore: false)]
		public PresentOnOff? AuxiliarySheetStartupPage { get; set; }

		[OidIndex(15, ignore: false)]
		public PresentOnOff? AuxiliarySheetBannerPage { get; set; }

		[OidIndex(16, ignore: false)]
		public string GeneralPrinterName { get; set; } // Standard

		[OidIndex(17, ignore: false)]
		public string GeneralSerialNumber { get; set; } // Standard

		[OidIndex(18, ignore: false)]
		public int? AlertCriticalEvents { get; set; }

		[OidIndex(19, ignore: false)]
		public int? AlertAllEvents { get; set; }

		/// <summary>
		/// Dispatches on the name produced by nameof, so the caller must pass the exact property
		/// name, and renaming a property changes that key. Any other string reaches the default
		/// branch and returns null. The encoding checks run before the switch, so even integer
		/// properties need a table with a non-null Default.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(encodings, "encodings");
			var encoding = encodings.Default;
			Renvolia.Diagnostics.Contracts.Contract.NotNull(encoding, "encoding");

			switch (property)
			{
				case nameof(GeneralConfigChanges):
				{
                    // Integer columns return the boxed int only when the binding converts and null
                    // otherwise, so a failed read looks the same as an absent value.
                    if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(GeneralCurrentLocalization):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(GeneralReset):
				{
					// Casting the nullable int keeps a missing value as a null enum. An integer
					// with no named member passes through the cast unchanged.
					return (PrtGeneralResetTC?) pdu.GetValueAsInt32();
				}
				case nameof(CurrentOperator):
				{
					// Strings are decoded with the table's default encoding and trimmed with the
					// general trim characters.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(GeneralServicePerson):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(InputDefaultIndex):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(OutputDefaultIndex):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(MarkerDefaultIndex):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(MediaPathDefaultIndex):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(ConsoleLocalization):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(ConsoleNumberOfDisplayLines):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(ConsoleNumberOfDisplayChars):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(ConsoleDisable):
				{
					return (PrtConsoleDisableTC?) pdu.GetValueAsInt32();
				}
				case nameof(AuxiliarySheetStartupPage):
				{
					return (PresentOnOff?) pdu.GetValueAsInt32();
				}
				case nameof(AuxiliarySheetBannerPage):
				{
					return (PresentOnOff?) pdu.GetValueAsInt32();
				}
				case nameof(GeneralPrinterName):
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}
				case nameof(GeneralSerialNumber):
				{
					// The serial number is trimmed with the serial-specific character set rather
					// than the general one.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimSerialChars);
				}
				case nameof(AlertCriticalEvents):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				case nameof(AlertAllEvents):
				{
					if (pdu.TryGetValueAsInt32(out var i)) return i;
					return null;
				}
				default:
				{
					return null;
				}
			}
		}

	}

	/// <summary>
	/// Holds only column 17, the same one as GeneralSerialNumber above, with Primary set, so the
	/// serial can be filled on its own.
	/// </summary>
	public sealed class PrtGeneralSerial
	{

		[OidIndex(17, ignore: false, Primary = true)]
		public string GeneralSerialNumber { get; set; } // Standard

	}

}
