/*
 * Describes HP scanner and ADF accessory settings and counters read over SNMP, each property tied
 * to a column by its OidIndex. Most columns are flagged Ignore. Only nine stay active: the ROM and
 * copy-processor boot revisions, the one- and two-sided ADF sheet counts, total copy pages,
 * scan-to-folder and fax job scan counts, and the mono and color copy page totals.
 * GetPropertyFromPdu converts one SNMP data block for a named property. Text columns are decoded
 * with the table's default encoding and trimmed, and numeric columns are read as 32-bit integers.
 * Names without a case, which include many of the ignored settings, return null whatever the PDU
 * holds.
 */
using Renvolia.ExpertSystem;
using Renvolia.Monitoring.ExpertSystem.Models.Bravevo;
using Renvolia.Monitoring.ExpertSystem.Rules;
using Renvolia.Networking.Snmp;
using Renvolia.Diagnostics.Contracts;

#pragma warning disable 1591

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.HewlettPackard.Counters
{
	/// <summary>
	/// Every property is a nullable int or a string, so a column GetPropertyFromPdu could not
	/// parse, or does not handle, is null rather than zero or empty.
	/// </summary>
	public class HpSettingsScanner
	{
		/// <summary>
		/// The settings from here through ScanSharpeningCoefficient, and both side margins, have no
		/// case in GetPropertyFromPdu, so asking for them by name yields null.
		/// </summary>
		[OidIndex(1, false, Ignore = true)]
		public int? ScanContrast { get; set; }

		[OidIndex(2, false, Ignore = true)]
		public int? ScanResolution { get; set; }

		[OidIndex(3, false, Ignore = true)]
		public int? ScanPixelDataType { get; set; }

		[OidIndex(4, false, Ignore = true)]
		public int? ScanCompression { get; set; }

		[OidIndex(5, false, Ignore = true)]
		public int? ScanCompressionFactor { get; set; }

		[OidIndex(6, false, Ignore = true)]
		public int? ScanUploadError { get; set; }

		[OidIndex(12, false, Ignore = true)]
		public int? ScanUpload { get; set; }

		[OidIndex(15, false, Ignore = true)]
		public int? ScanSharpeningCoefficient { get; set; }

		[OidIndex(16, false, Ignore = true)]
		public int? DefaultScannerMarginLeft { get; set; }

		[OidIndex(17, false, Ignore = true)]
		public int? DefaultScannerMarginRight { get; set; }

		/// <summary>
		/// Ignored yet still parsed: the serial and model number cases decode text through
		/// BravevoHelpers.GetStringValue, so a direct call returns a trimmed string.
		/// </summary>
		[OidIndex(18, false, Ignore = true)]
		public string ScannerAccessorySerialNumber { get; set; }

		[OidIndex(19, false, Ignore = true)]
		public string ScannerAccessoryModelNumber { get; set; }

		[OidIndex(20, false, Ignore = true)]
		public int? ScannerAccessoryAdfSheetCount { get; set; }

		[OidIndex(21, false, Ignore = true)]
		public int? ScannerAccessoryFlatbedScanCount { get; set; }

		[OidIndex(22, false, Ignore = true)]
		public int? ScannerAccessoryCleaningInterval { get; set; }

		[OidIndex(23, false, Ignore = true)]
		public int? ScannerAccessoryCleaningCount { get; set; }

		[OidIndex(24, false, Ignore = true)]
		public int? ScannerAccessoryMaintenanceInterval { get; set; }

		[OidIndex(25, false, Ignore = true)]
		public int? ScannerAccessoryMaintenanceCount { get; set; }

		/// <summary>
		/// The two revision strings at 26 and 27 are the only text columns not marked Ignore.
		/// </summary>
		[OidIndex(26, false)]
		public string ScannerAccessoryRomRevision { get; set; }

		[OidIndex(27, false)]
		public string ScannerAccessoryCopyProcessorBootRevision { get; set; }

		[OidIndex(28, false, Ignore = true)]
		public string ScannerAccessoryCopyProcessorRuntimeRevision { get; set; }

		[OidIndex(29, false, Ignore = true)]
		public string ScannerAccessoryServiceAgentRevision { get; set; }

		[OidIndex(30, false, Ignore = true)]
		public string ScannerAccessoryControlPanelUserInterfaceRevision { get; set; }

		/// <summary>
		/// The four nvram strings at 33 to 36 have no parsing case and always come back null from
		/// GetPropertyFromPdu.
		/// </summary>
		[OidIndex(33, false, Ignore = true)]
		public string ScannerAccessorynvram { get; set; }

		[OidIndex(34, false, Ignore = true)]
		public string ScannerAccessorynvram2 { get; set; }

		[OidIndex(35, false, Ignore = true)]
		public string ScannerAccessorynvram3 { get; set; }

		[OidIndex(36, false, Ignore = true)]
		public string ScannerAccessorynvram4 { get; set; }

		[OidIndex(37, false, Ignore = true)]
		public int? UiAddOption { get; set; }

		[OidIndex(38, false, Ignore = true)]
		public int? UiSelectOption { get; set; }

		[OidIndex(42, false, Ignore = true)]
		public int? UiDeleteOption { get; set; }

		[OidIndex(43, false, Ignore = true)]
		public int? ScannerJamPageCount { get; set; }

		[OidIndex(44, false, Ignore = true)]
		public int? ScannerAdfPageCount { get; set; }

		[OidIndex(45, false, Ignore = true)]
		public int? ScanAdfPageCount { get; set; }

		[OidIndex(46, false, Ignore = true)]
		public int? ScanImageType { get; set; }

		[OidIndex(47, false, Ignore = true)]
		public int? ScanSubSample { get; set; }

		[OidIndex(48, false, Ignore = true)]
		public int? ScannerRetrieveScanline { get; set; }

		[OidIndex(49, false, Ignore = true)]
		public int? ScannerMotorControl { get; set; }

		[OidIndex(50, false, Ignore = true)]
		public int? ScanHeight { get; set; }

		[OidIndex(51, false, Ignore = true)]
		public string ScannerScanlineStatistics { get; set; }

		[OidIndex(52, false, Ignore = true)]
		public string ScanControlDescriptor { get; set; }

		[OidIndex(53, false, Ignore = true)]
		public string ScanGammaCorrection { get; set; }

		[OidIndex(54, false, Ignore = true)]
		public int? ScanPadImage { get; set; }

		[OidIndex(55, false, Ignore = true)]
		public int? ScannerAccessoryDimm1Type { get; set; }

		[OidIndex(56, false, Ignore = true)]
		public int? ScannerAccessoryDimm2Type { get; set; }

		[OidIndex(57, false, Ignore = true)]
		public int? ScannerAccessoryDimm1Capacity { get; set; }

		[OidIndex(58, false, Ignore = true)]
		public int? ScannerAccessoryDimm2Capacity { get; set; }

		/// <summary>
		/// The one-sided and two-sided ADF sheet counts are active integer columns. A value
		/// TryGetValueAsInt32 rejects becomes null.
		/// </summary>
		[OidIndex(59, false)]
		public int? ScannerAccessoryAdfOneSidedSheetCount { get; set; }

		[OidIndex(60, false)]
		public int? ScannerAccessoryAdfTwoSidedSheetCount { get; set; }

		[OidIndex(61, false, Ignore = true)]
		public int? ScannerAccessoryCopyJobScanCount { get; set; }

		[OidIndex(62, false, Ignore = true)]
		public int? ScannerAccessorySendJobScanCount { get; set; }

		/// <summary>
		/// Active total copy page count. The copy and send job scan counts at 61 and 62 are parsed,
		/// but they are flagged Ignore.
		/// </summary>
		[OidIndex(63, false)]
		public int? ScannerAccessoryTotalCopyPagesPrinted { get; set; }

		[OidIndex(64, false, Ignore = true)]
		public string ScannerAccessoryDigitalSendModuleUrl { get; set; }

		[OidIndex(65, false, Ignore = true)]
		public int? ScannerAccessorydigitalSendStatus { get; set; }

		/// <summary>
		/// The default scan settings at 66 to 72, like DefaultScanSpeed at 88, have no parsing case
		/// and read as null.
		/// </summary>
		[OidIndex(66, false, Ignore = true)]
		public int? DefaultScanOriginalSize { get; set; }

		[OidIndex(67, false, Ignore = true)]
		public int? DefaultScantextGraphicsMix { get; set; }

		[OidIndex(68, false, Ignore = true)]
		public int? DefaultScanJobMode { get; set; }

		[OidIndex(69, false, Ignore = true)]
		public int? DefaultScanBackgroundRemoval { get; set; }

		[OidIndex(70, false, Ignore = true)]
		public int? DefaultScanImageQuality { get; set; }

		[OidIndex(71, false, Ignore = true)]
		public int? DefaultScanContentOrientation { get; set; }

		[OidIndex(72, false, Ignore = true)]
		public int? DefaultScanHeavyMediaMode { get; set; }

		[OidIndex(73, false, Ignore = true)]
		public int? ScanFlatbedPageCount { get; set; }

		[OidIndex(74, false, Ignore = true)]
		public int? ScannerFlatbedPageCount { get; set; }

		[OidIndex(75, false, Ignore = true)]
		public int? ScannerModularHardware { get; set; }

		[OidIndex(76, false, Ignore = true)]
		public int? DefaultScannerMarginTop { get; set; }

		[OidIndex(77, false, Ignore = true)]
		public int? ScanMaxLineWidth { get; set; }

		[OidIndex(78, false, Ignore = true)]
		public int? AutoSendReset { get; set; }

		[OidIndex(79, false, Ignore = true)]
		public int? ScannerAccessoryDigitalSendLogEventCounter { get; set; }

		[OidIndex(80, false, Ignore = true)]
		public int? ScannerAccessoryDigitalSendConfigEmailGateway { get; set; }

		[OidIndex(81, false, Ignore = true)]
		public int? ScannerAccessoryDigitalSendConfigLdapGateway { get; set; }

		[OidIndex(82, false, Ignore = true)]
		public int? ScannerAccessoryDigitalSendConfigDsmEnabledFax { get; set; }

		[OidIndex(83, false, Ignore = true)]
		public int? ScannerAccessoryDigitalSendConfigFaxEmbedded { get; set; }

		[OidIndex(84, false, Ignore = true)]
		public string ScannerClockEdgeModifiers { get; set; }

		[OidIndex(85, false, Ignore = true)]
		public string ScannerClockEdge { get; set; }

		[OidIndex(86, false, Ignore = true)]
		public string ScanEmulateCopy { get; set; }

		[OidIndex(88, false, Ignore = true)]
		public int? DefaultScanSpeed { get; set; }

		[OidIndex(89, false)]
		public int? ScanToFolderCount { get; set; }

		[OidIndex(90, false)]
		public int? FaxJobScanCount { get; set; }

		[OidIndex(91, false, Ignore = true)]
		public string AccessoryDigitalSendHomeScreenStatus { get; set; }

		/// <summary>
		/// The ADF identity text at 101 and 102 follows the same string path as the serial number,
		/// and the ADF numbers at 103 to 110 follow the integer path, though all of them are
		/// flagged Ignore.
		/// </summary>
		[OidIndex(101, false, Ignore = true)]
		public string AdfModelNumber { get; set; }

		[OidIndex(102, false, Ignore = true)]
		public string AdfDescription { get; set; }

		[OidIndex(103, false, Ignore = true)]
		public int? AdfMaximumCapacity { get; set; }

		[OidIndex(104, false, Ignore = true)]
		public int? AdfMeasurementUnits { get; set; }

		[OidIndex(108, false, Ignore = true)]
		public int? AdfMaintenanceCurrentState { get; set; }

		[OidIndex(109, false, Ignore = true)]
		public int? AdfMaintenanceCount { get; set; }

		[OidIndex(110, false, Ignore = true)]
		public int? AdfPagesSinceMaintenance { get; set; }

		/// <summary>
		/// The mono and color copy page totals at 122 and 123 are the last active columns, parsed
		/// like every other counter here.
		/// </summary>
		[OidIndex(122, false)]
		public int? TotalCopyMonoPagesPrinted { get; set; }

		[OidIndex(123, false)]
		public int? TotalCopyColorPagesPrinted { get; set; }

		/// <summary>
		/// Matches the exact, case-sensitive property name and reads only the one PDU passed in.
		/// The encoding checks run first for every name, integer columns included, so a missing
		/// default encoding stops even a pure count lookup.
		/// </summary>
		public static object GetPropertyFromPdu(ISnmpDataBlock pdu, string property, EncodingTable encodings)
		{
			Contract.NotNull(encodings, nameof(encodings));
			var encoding = encodings.Default;
			Contract.NotNull(encoding, nameof(encoding));

			switch (property)
			{
				case "ScannerAccessorySerialNumber":
				{
					// BravevoHelpers.GetStringValue decodes with the table's default encoding and
					// is given RulesHelpers.TrimChars for trimming. Its result is returned
					// unchanged, so whatever it yields for an empty or unreadable value reaches
					// the caller.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}

				case "ScannerAccessoryModelNumber":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}

				case "ScannerAccessoryAdfSheetCount":
				{
					// On success the nullable int is boxed. When TryGetValueAsInt32 fails,
					// default(int?) boxes to null, so the caller gets null, never 0.
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryFlatbedScanCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryCleaningInterval":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryCleaningCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryMaintenanceInterval":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryMaintenanceCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryRomRevision":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}

				case "ScannerAccessoryCopyProcessorBootRevision":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}

				case "ScannerAccessoryCopyProcessorRuntimeRevision":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}

				case "ScannerAccessoryServiceAgentRevision":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}

				case "ScannerAccessoryControlPanelUserInterfaceRevision":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}

				case "ScannerJamPageCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAdfPageCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScanAdfPageCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryAdfOneSidedSheetCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryAdfTwoSidedSheetCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryCopyJobScanCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessorySendJobScanCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerAccessoryTotalCopyPagesPrinted":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScanFlatbedPageCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerFlatbedPageCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScannerModularHardware":
				{
					// The hardware value is returned as a raw integer code, with no mapping to a
					// named value.
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "ScanToFolderCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "FaxJobScanCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "AdfModelNumber":
				{
					// The ADF model number and description take the same encoding and TrimChars
					// path as the accessory serial number.
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}

				case "AdfDescription":
				{
					return BravevoHelpers.GetStringValue(pdu, encoding, RulesHelpers.TrimChars);
				}

				case "AdfMaximumCapacity":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "AdfMeasurementUnits":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "AdfMaintenanceCurrentState":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "AdfMaintenanceCount":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "AdfPagesSinceMaintenance":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "TotalCopyMonoPagesPrinted":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

				case "TotalCopyColorPagesPrinted":
				{
					if (pdu.TryGetValueAsInt32(out int? k)) return k;
					return default(int?);
				}

			}
			// Reached for any name without a case, including every ignored setting that the switch
			// leaves out.
			return null;
		}
	}
}
