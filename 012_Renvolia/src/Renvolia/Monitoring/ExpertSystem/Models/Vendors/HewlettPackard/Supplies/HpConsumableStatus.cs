/*
 * Describes the status record of one printer consumable, read over SNMP, and turns single SNMP
 * data blocks into typed values for its properties. Each property carries an OidIndex attribute
 * with a number; the numbers run 1 to 40 and then jump to a few higher values. The static
 * GetPropertyFromPdu takes a data block and a property name and returns the decoded value as an
 * object. Strings are decoded with the default encoding from the given table. Counters and enum
 * codes are read as 32-bit integers, and null stands for a value that could not be read.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Supplies
{
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
	using Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Custom;
	using Renvolia.Monitoring.ExpertSystem.Rules;
	using Renvolia.Networking.Snmp;

	/// <summary>
	/// The nq specifier makes the debugger show the ToString summary without surrounding quotes.
	/// </summary>
	[DebuggerDisplay("{" + nameof(ToString) + "(),nq}")]
	public sealed class HpConsumableStatus
	{

		/// <summary>
		/// Index is the only attribute with no number, and GetPropertyFromPdu builds it from the
		/// OID itself rather than from the block's value.
		/// </summary>
		[OidIndex]
		public int Index { get; set; }

		[OidIndex(1)]
		public string CartridgeModel { get; set; }

		[OidIndex(2, false)]
		public string ManufacturingDate { get; set; }

		/// <summary>
		/// Unlike the other string columns, the serial number is trimmed with its own character set
		/// in GetPropertyFromPdu.
		/// </summary>
		[OidIndex(3, false, Primary = true)]
		public string SerialNumber { get; set; }

		[OidIndex(4)]
		public HpSupplyCapacityUnits? CapacityUnit { get; set; }

		[OidIndex(5)]
		public int? TotalCapacity { get; set; }

		[OidIndex(6)]
		public int? ResellerId { get; set; }

		[OidIndex(7)]
		public int? Info { get; set; }

		[OidIndex(8, false)]
		public string FirstInstallDate { get; set; }

		[OidIndex(9)]
		public string LastUseDate { get; set; }

		[OidIndex(10)]
		public int? PageCountA3OrLedger { get; set; }

		[OidIndex(11)]
		public int? PageCountLegal { get; set; }

		[OidIndex(12)]
		public int? PageCountA4OrLetter { get; set; }

		[OidIndex(13)]
		public int? PageCountB5JISOrExecutive { get; set; }

		[OidIndex(14)]
		public int? PageCountEnvelope { get; set; }

		[OidIndex(15)]
		public int? PageCountOther { get; set; }

		[OidIndex(16)]
		public int? JobCount { get; set; }

		[OidIndex(17)]
		public HpSupplyUsageUnits? UsageUnit { get; set; }

		[OidIndex(18)]
		public int? UsageCount { get; set; }

		[OidIndex(19)]
		public string ManufacturerName { get; set; }

		[OidIndex(20)]
		public string OemName { get; set; }

		[OidIndex(21)]
		public HpSupplyUsageUnits? EngineUsageUnits { get; set; }

		[OidIndex(22)]
		public int? EngineUsageCount { get; set; }

		[OidIndex(23)]
		public int? EngineJobCount { get; set; }

		[OidIndex(24)]
		public int? TotalPageCount { get; set; }

		[OidIndex(25)]
		public int? MonoPageCount { get; set; }

		[OidIndex(26)]
		public int? ColorPageCount { get; set; }

		[OidIndex(27)]
		public int? TotalEquivPageCount { get; set; }

		[OidIndex(28)]
		public int? TotalEquivMonoPageCount { get; set; }

		[OidIndex(29)]
		public int? TotalEquivColorPageCount { get; set; }

		[OidIndex(30)]
		public int? InputOptionSheetCount { get; set; }

		[OidIndex(31)]
		public int? DuplexSheetCount { get; set; }

		[OidIndex(32)]
		public int? PageCountHalfSpeed { get; set; }

		[OidIndex(33)]
		public int? PageCountQuarterSpeed { get; set; }

		[OidIndex(34)]
		public int? PageCountThirdSpeed { get; set; }

		[OidIndex(35)]
		public int? PageCountPostCard { get; set; }

		[OidIndex(36)]
		public HpSupplyUsageUnits? DeveloperLifeUnits { get; set; }

		[OidIndex(37)]
		public int? DeveloperLife { get; set; }

		[OidIndex(38)]
		public HpSupplyUsageUnits? DrumLifeUnits { get; set; }

		[OidIndex(39)]
		public int? DrumLife { get; set; }

		[OidIndex(40)]
		public HpSupplyAuthentication? Authentication { get; set; }

		/// <summary>
		/// From here on the attribute numbers are not contiguous; numbers between the ones listed
		/// have no property in this class.
		/// </summary>
		[OidIndex(46)]
		public int? FormatterColorPageCount { get; set; }

		[OidIndex(56)]
		public string PartNumber { get; set; }

		[OidIndex(60)]
		public int? PageCountOutWhileCartridgeOutOverrideActive { get; set; }

		[OidIndex(75)]
		public int? WebServiceAccessData { get; set; }

		[OidIndex(76)]
		public int? WebServiceAccessControl { get; set; }

		[OidIndex(77)]
		public HpEDrumLifeLevel? DrumLifeLevel { get; set; }

		[OidIndex(79)]
		public string ExpirationDate { get; set; }

		[OidIndex(96)]
		public int? TonerLevelSensorMaxValue { get; set; }

		[OidIndex(97)]
		public int? PrinterDesignCompatibility { get; set; }

		[OidIndex(99)]
		public int? TonerLowSensingLevel { get; set; }

		public override string ToString()
		{
			// Null members print as nothing, so Index 2, model "M", install date "D", serial "S"
			// and a total of 1500 give "2.M-D-S-1500".
			return $"{this.Index}.{this.CartridgeModel}-{this.FirstInstallDate}-{this.SerialNumber}-{this.TotalPageCount}";
		}

		/// <summary>
		/// Gets the value of a requested property from the specified pdu.
		/// </summary>

		public static object? GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			// The table is checked first because its Default is read on the next line.
			Contract.NotNull(encodings, "encodings");

			var defaultEncoding = encodings.Default;
			// Only this default encoding is used; every string case below decodes with it.
			Contract.NotNull(defaultEncoding, "encoding");

			// Cases use nameof, so renaming a property renames its case too. A name that matches
			// no case falls through to the final return.
			switch (property)
			{
				case nameof(Index):
				{
					// When the OID's last sub-identifier is 0, the index is taken from the one
					// before it. For example, OIDs ending in .5.0 and in .5 both give 5.
					return pdu.Oid.Last == 0 ? pdu.Oid.NextToLast : pdu.Oid.Last;
				}

				case nameof(CartridgeModel):
				{
					// The text is decoded with the default encoding and trimmed of
					// RulesHelpers.TrimChars.
					return BravevoHelpers.GetStringValue(pdu, defaultEncoding, RulesHelpers.TrimChars);
				}

				case nameof(ManufacturingDate):
				{
					return BravevoHelpers.GetStringValue(pdu, defaultEncoding, RulesHelpers.TrimChars);
				}

				case nameof(SerialNumber):
				{
					// The null-forgiving operator only quiets the compiler's nullable warning; the
					// value returned is unchanged.
					return BravevoHelpers.GetStringValue(pdu, defaultEncoding, RulesHelpers.TrimSerialChars)!;
				}

				case nameof(CapacityUnit):
				{
					// GetValueAsInt32 gives null when the value cannot be read as an integer, and
					// that null is returned as is.
					int? val = pdu.GetValueAsInt32();
					// A C# cast to an enum accepts any integer, so a code with no matching member
					// still comes back as that number typed as the enum.
					return val == null ? null : (HpSupplyCapacityUnits?)val.GetValueOrDefault();
				}
				case nameof(TotalCapacity):
				{
					// A successful read returns a boxed int; a failed one returns (int?)null,
					// which boxes to a null reference. Every integer case below follows this
					// pattern.
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(ResellerId):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(Info):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}

				case nameof(FirstInstallDate):
				{
					// Dates are kept as trimmed text and are not parsed into date values.
					return BravevoHelpers.GetStringValue(pdu, defaultEncoding, RulesHelpers.TrimChars);
				}

				case nameof(LastUseDate):
				{
					return BravevoHelpers.GetStringValue(pdu, defaultEncoding, RulesHelpers.TrimChars);
				}

				case nameof(PageCountA3OrLedger):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PageCountLegal):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PageCountA4OrLetter):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PageCountB5JISOrExecutive):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PageCountEnvelope):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PageCountOther):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(JobCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(UsageUnit):
				{
					// The usage unit is decoded like the capacity unit, but into the usage-units
					// enum.
					int? val = pdu.GetValueAsInt32();
					return val == null ? null : (HpSupplyUsageUnits?)val.GetValueOrDefault();
				}
				case nameof(UsageCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}

				case nameof(ManufacturerName):
				{
					return BravevoHelpers.GetStringValue(pdu, defaultEncoding, RulesHelpers.TrimChars);
				}

				case nameof(OemName):
				{
					return BravevoHelpers.GetStringValue(pdu, defaultEncoding, RulesHelpers.TrimChars);
				}

				case nameof(EngineUsageUnits):
				{
					int? val = pdu.GetValueAsInt32();
					// Engine usage units share the usage-units enum and are decoded the same way.
					return val == null ? null : (HpSupplyUsageUnits?)val.GetValueOrDefault();
				}
				case nameof(EngineUsageCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(EngineJobCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(TotalPageCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(MonoPageCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(ColorPageCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(TotalEquivPageCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(TotalEquivMonoPageCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(TotalEquivColorPageCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(InputOptionSheetCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(DuplexSheetCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PageCountHalfSpeed):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PageCountQuarterSpeed):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PageCountThirdSpeed):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PageCountPostCard):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(DeveloperLifeUnits):
				{
					int? val = pdu.GetValueAsInt32();
					// Developer life units use the same enum and the same null-or-cast rule.
					return val == null ? null : (HpSupplyUsageUnits?)val.GetValueOrDefault();
				}
				case nameof(DeveloperLife):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(DrumLifeUnits):
				{
					int? val = pdu.GetValueAsInt32();
					// Drum life units likewise become a usage-units value, or null when
					// unreadable.
					return val == null ? null : (HpSupplyUsageUnits?)val.GetValueOrDefault();
				}
				case nameof(DrumLife):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(Authentication):
				{
					int? val = pdu.GetValueAsInt32();
					// Authentication has its own enum, but the same rule applies: null when
					// unreadable, otherwise the raw code is cast.
					return val == null ? null : (HpSupplyAuthentication?)val.GetValueOrDefault();
				}
				case nameof(FormatterColorPageCount):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}

				case nameof(PartNumber):
				{
					// The part number is read as trimmed text even though other identifiers in the
					// record are integers.
					return BravevoHelpers.GetStringValue(pdu, defaultEncoding, RulesHelpers.TrimChars);
				}

				case nameof(PageCountOutWhileCartridgeOutOverrideActive):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(WebServiceAccessData):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(WebServiceAccessControl):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(DrumLifeLevel):
				{
					int? val = pdu.GetValueAsInt32();
					// The drum life level uses its own enum type with the same null-or-cast
					// handling.
					return val == null ? null : (HpEDrumLifeLevel?)val.GetValueOrDefault();
				}

				case nameof(ExpirationDate):
				{
					// The expiration date, like the other dates, stays a trimmed string.
					return BravevoHelpers.GetStringValue(pdu, defaultEncoding, RulesHelpers.TrimChars);
				}

				case nameof(TonerLevelSensorMaxValue):
				{
					// Sensor values are returned raw; nothing here scales them against each other.
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(PrinterDesignCompatibility):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}
				case nameof(TonerLowSensingLevel):
				{
					return pdu.TryGetValueAsInt32(out int val) ? val : (int?)null;
				}

			}

			// For the object? return type, default is null, which is reached only when the
			// property name matched no case.
			return default;

		}

	}

}
