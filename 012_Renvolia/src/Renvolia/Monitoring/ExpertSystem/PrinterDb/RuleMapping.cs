/*
 * Builds the default rule-selection table. GetDefaultRules allocates a 364-slot array and fills
 * every index with a RuleSelectionLine. Each line names a rule by RuleId, gives the RuleStep it
 * belongs to, sets a UseRule flag and may add a Vendor and/or ProductVendor string. The rows are
 * plain data: nothing in this class runs a rule, filters rows by step or vendor, or checks rows
 * against each other, so all matching happens wherever the returned array is read. The class holds
 * no mutable state, so each call produces an independent array; Version and the two vendor
 * constants are exposed beside it.
 */
using System;
using Renvolia.Monitoring.ExpertSystem.Helpers;

namespace Renvolia.Monitoring.ExpertSystem.PrinterDb
{
	
	/// <summary>
	/// Static, so it cannot be instantiated and has no per-instance data. No field is written after
	/// type initialization, so concurrent calls to GetDefaultRules share nothing they could change.
	/// </summary>
	public static class RuleMapping
	{
		/// <summary>
		/// Holds exactly the text "hp", the same as the literal used in the HP-scoped rows below,
		/// so a row written with the constant and one written with the literal carry equal
		/// ProductVendor values. The table uses this constant only in the two disabled
		/// Brother-vendor HP counter rows. Being const, its value is copied into every assembly
		/// that references it at compile time, so changing it means rebuilding those callers.
		/// </summary>
		public const String VENDOR_HP = "hp";
		/// <summary>
		/// Equal to the "toshiba" literal in the Toshiba-scoped rows. GetDefaultRules writes that
		/// literal rather than this constant, so changing the Toshiba vendor string means editing
		/// both this constant and every Toshiba row.
		/// </summary>
		public const String VENDOR_TOSHIBA = "toshiba";
		/// <summary>
		/// Private constant fixed at false. The debug HP counter rows get UseRule = false as
		/// literal values and do not read it, so changing this constant alone alters none of the
		/// returned rows.
		/// </summary>
		private const bool ENABLE_DEBUG_COUNTERS_RULES = false;
		/// <summary>
		/// Static readonly rather than const, so its value is read at run time and other assemblies
		/// see a changed number without recompiling. GetDefaultRules neither reads nor derives it,
		/// so it changes only when edited here.
		/// </summary>
		public static readonly Int32 Version = 43;
		/// <summary>
		/// Takes no input and returns a newly allocated array on every call, each element newly
		/// constructed. A caller may change UseRule or any other field in its result without
		/// affecting later calls or other callers. Indices are written out explicitly, so the array
		/// size and the indices must stay in step. For example, appending one row means raising 364
		/// to 365 and writing rules[364]. With the current size, that same write would throw
		/// IndexOutOfRangeException, and any index skipped is left at the element type's default.
		/// </summary>
		public static RuleSelectionLine[] GetDefaultRules()
		{
			// The size equals the last index written plus one (363 + 1 = 364), so every slot from
			// 0 to 363 is assigned and the returned array holds no default entries.
			RuleSelectionLine[] rules = new RuleSelectionLine[364];
			// ScanningStep2 rows fill exactly indices 0 to 36 (36 − 0 + 1 = 37 rows) and the step
			// appears nowhere else in the table. None of them sets Vendor or ProductVendor.
			// GetPrintMibLocalization, ComputeBravevoLocale, ComputeEncoding and
			// GenerateBravevoDecoder reappear later as separate MonitoringLifecycle rows.
			rules[0] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetPrintMibLocalization", UseRule = true};
			// ComputeBravevoLocale sits directly after GetPrintMibLocalization here and again in
			// the MonitoringLifecycle block, so the pair keeps the same relative order in both
			// steps.
			rules[1] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "ComputeBravevoLocale", UseRule = true};
			rules[2] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetHrDeviceIdAndDescription", UseRule = true};
			rules[3] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetPwgNameAndCapabilities", UseRule = true};
			// The vendor listing and computing rows come before PublishVendor and PublishOem in
			// array order. The table only records this order and does not enforce it, so any
			// reordering made here is passed through unchanged to whatever reads the array.
			rules[4] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "ListPossibleVendorsAndOem", UseRule = true};
			rules[5] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "ComputeVendorAndOem", UseRule = true};
			rules[6] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "PublishVendor", UseRule = true};
			rules[7] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "PublishOem", UseRule = true};
			// PublishTempModel is placed one index before PublishModel. The same Temp-then-final
			// adjacency recurs for the serial rows in ScanningStep3 and MonitoringCheckHost, and
			// in the thirteen mirrored PublishTemp/Publish pairs further down.
			rules[8] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "PublishTempModel", UseRule = true};
			rules[9] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "PublishModel", UseRule = true};
			// One of six rows built with UseRule = false. The others are the "km"-vendor
			// GetTotalCounter row, the two Debug HP counter rows and the two Brother-vendor HP
			// counter rows. The row is still present in the array, so the flag, not the row's
			// absence, is what marks it as switched off.
			rules[10] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetPrintMibAlertsDescription", UseRule = false};
			// ComputeEncoding precedes GenerateBravevoDecoder here and in the MonitoringLifecycle
			// block, so the pair has the same order in both steps.
			rules[11] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "ComputeEncoding", UseRule = true};
			rules[12] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GenerateBravevoDecoder", UseRule = true};
			// ComputeBasicModelName precedes every vendor-named model row. None of the model rows
			// in this step sets Vendor or ProductVendor, so rules meant for one maker are told
			// apart here only by RuleId, not by the row's scoping fields.
			rules[13] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "ComputeBasicModelName", UseRule = true};
			rules[14] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetHPModelName", UseRule = true};
			rules[15] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetLexmarkModelName", UseRule = true};
			rules[16] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetSamsungModel", UseRule = true};
			rules[17] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetXeroxModelName", UseRule = true};
			rules[18] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetSharpModel", UseRule = true};
			rules[19] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetKMModel", UseRule = true};
			rules[20] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetRicohModel", UseRule = true};
			rules[21] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetKyoceraModel", UseRule = true};
			rules[22] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetBrotherModelName", UseRule = true};
			rules[23] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetToshibaModel", UseRule = true};
			rules[24] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetZebraModelName", UseRule = true};
			rules[25] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetOkiModelName", UseRule = true};
			rules[26] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetCanonModelName", UseRule = true};
			rules[27] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetIntermecModelName", UseRule = true};
			// The Dell, IBM, Tally and Toshiba model rows include variants named after other
			// makers (Lexmark, Samsung, Xerox, HP). Like their neighbours, they carry no scoping
			// fields in this step.
			rules[28] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetDellModel", UseRule = true};
			rules[29] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetDellModelForLexmark", UseRule = true};
			rules[30] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetDellModelForSamsung", UseRule = true};
			rules[31] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetDellModelForXerox", UseRule = true};
			rules[32] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetIbmModel", UseRule = true};
			rules[33] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetIbmModelFromLexmark", UseRule = true};
			rules[34] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetTallyModel", UseRule = true};
			rules[35] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetTallyModelForHp", UseRule = true};
			rules[36] = new RuleSelectionLine{ Step = RuleStep.ScanningStep2, RuleId = "GetToshibaModelFromLexmark", UseRule = true};
			// First ScanningStep3 row and the first row in the table to set ProductVendor. Every
			// row from here through IsResolutionCounterEnabled uses the same ProductVendor, "km",
			// and leaves Vendor unset.
			rules[37] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetKMCountersConfig", ProductVendor = "km", UseRule = true};
			rules[38] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetKMCountersConfig", ProductVendor = "km", UseRule = true};
			rules[39] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "IsKmGeneralCounterEnabled", ProductVendor = "km", UseRule = true};
			rules[40] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "IsKmPrintCounterEnabled", ProductVendor = "km", UseRule = true};
			rules[41] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "IsKmScanCounterEnabled", ProductVendor = "km", UseRule = true};
			rules[42] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "IsKmPaperSizeCounterEnabled", ProductVendor = "km", UseRule = true};
			rules[43] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "IsKmTonerLifeCounterEnabled", ProductVendor = "km", UseRule = true};
			rules[44] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "IsKmServiceGeneralCounterEnabled", ProductVendor = "km", UseRule = true};
			rules[45] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "IsTroubleCounterEnabled", ProductVendor = "km", UseRule = true};
			rules[46] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "IsUnitLifeCounterEnabled", ProductVendor = "km", UseRule = true};
			rules[47] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "isOsCounterEnabled", ProductVendor = "km", UseRule = true};
			rules[48] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "IsResolutionCounterEnabled", ProductVendor = "km", UseRule = true};
			// Two Sharp rows with Step MonitoringLifecycle sit between ScanningStep3 rows. This
			// shows the array is not sorted by Step, so anything that needs rows grouped by step
			// has to filter on the Step field rather than rely on position.
			rules[49] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSharpCapabilities", ProductVendor = "sharp", UseRule = true};
			rules[50] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSharpHostName", ProductVendor = "sharp", UseRule = true};
			// ScanningStep3 serial block. None of these rows sets Vendor or ProductVendor, while
			// the MonitoringCheckHost rows for the same serial RuleIds set ProductVendor. The same
			// RuleId is therefore scoped differently depending on the step.
			rules[51] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "ComputeBasicSerialNumber", UseRule = true};
			rules[52] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "PublishTempSerial", UseRule = true};
			rules[53] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "PublishSerial", UseRule = true};
			// ComputeBasicSerialNumber and the three Dell serial rows exist only under
			// ScanningStep3. Every other serial RuleId in this block also has a
			// MonitoringCheckHost row.
			rules[54] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetDellSerial", UseRule = true};
			rules[55] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetDellSerialFromLexmark", UseRule = true};
			rules[56] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetDellSerialFromSamsung", UseRule = true};
			rules[57] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetDatacardSerial", UseRule = true};
			rules[58] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetRisoSerial", UseRule = true};
			rules[59] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetCanonSerial", UseRule = true};
			rules[60] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetZebraSerial", UseRule = true};
			rules[61] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetPantumSerial", UseRule = true};
			rules[62] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetXrxSerial", UseRule = true};
			rules[63] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetLxmkSerial", UseRule = true};
			rules[64] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetKyoceraSerial", UseRule = true};
			rules[65] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetRicohSerial", UseRule = true};
			rules[66] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetEpsonSerial", UseRule = true};
			rules[67] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetPrintMibSerial", UseRule = true};
			rules[68] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetHpSerial", UseRule = true};
			rules[69] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetBrotherSerial", UseRule = true};
			rules[70] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetToshibaSerial", UseRule = true};
			rules[71] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetOkiSerial", UseRule = true};
			// MonitoringCheckHost block. The first four rows are unscoped, then each vendor serial
			// row carries exactly one ProductVendor. For example, GetHpSerial appears here with
			// ProductVendor "hp", while its ScanningStep3 row has none.
			rules[72] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "PublishTempSerial", UseRule = true};
			rules[73] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "PublishSerial", UseRule = true};
			rules[74] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetPrintMibSerial", UseRule = true};
			// SnmpPhysAddress exists only under MonitoringCheckHost and has no ScanningStep3 twin.
			rules[75] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "SnmpPhysAddress", UseRule = true};
			// Vendor strings throughout the table are lowercase ("brother", "canon", "datacard"
			// and so on). A row therefore only lines up with a value spelled and cased the same
			// way, unless the comparison that reads it ignores case.
			rules[76] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetBrotherSerial", ProductVendor = "brother", UseRule = true};
			rules[77] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetCanonSerial", ProductVendor = "canon", UseRule = true};
			rules[78] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetDatacardSerial", ProductVendor = "datacard", UseRule = true};
			rules[79] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetEpsonSerial", ProductVendor = "epson", UseRule = true};
			rules[80] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetHpSerial", ProductVendor = "hp", UseRule = true};
			rules[81] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetKyoceraSerial", ProductVendor = "kyocera", UseRule = true};
			rules[82] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetLxmkSerial", ProductVendor = "lexmark", UseRule = true};
			rules[83] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetOkiSerial", ProductVendor = "oki", UseRule = true};
			rules[84] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetRicohSerial", ProductVendor = "ricoh", UseRule = true};
			rules[85] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetRisoSerial", ProductVendor = "riso", UseRule = true};
			rules[86] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetToshibaSerial", ProductVendor = "toshiba", UseRule = true};
			rules[87] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetXrxSerial", ProductVendor = "xerox", UseRule = true};
			rules[88] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetZebraSerial", ProductVendor = "zebra", UseRule = true};
			rules[89] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetPantumSerial", ProductVendor = "pantum", UseRule = true};
			// Generic rows with no vendor scoping start here and run up to PublishOutputTrays.
			// MonitoringLifecycle rows are mixed with MonitoringAlerts, MonitoringCounters,
			// MonitoringSupplies and MonitoringStatus rows, again in no step order.
			rules[90] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetPrintMibGeneral", UseRule = true};
			rules[91] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetPrintMibPrinterName", UseRule = true};
			rules[92] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetPrintMibMarker", UseRule = true};
			// Repeats the four locale and encoding RuleIds from the ScanningStep2 block under
			// MonitoringLifecycle. These are separate entries, so changing UseRule on one leaves
			// its twin in the other step untouched.
			rules[93] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetPrintMibLocalization", UseRule = true};
			rules[94] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "ComputeBravevoLocale", UseRule = true};
			rules[95] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "ComputeEncoding", UseRule = true};
			rules[96] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GenerateBravevoDecoder", UseRule = true};
			rules[97] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSystemInfos", UseRule = true};
			// The uptime and status rows here are MonitoringAlerts, while the neighbouring
			// GetHrDevice and GetHrSystem rows are MonitoringLifecycle. The Hr-prefixed RuleIds
			// are therefore split across two steps even though they sit together.
			rules[98] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetSystemInfosUptime", UseRule = true};
			rules[99] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetHrSystemUptime", UseRule = true};
			rules[100] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetHrDeviceStatusAndErrors", UseRule = true};
			rules[101] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "UpdateHrDeviceIfStatusChanged", UseRule = true};
			rules[102] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHrDevice", UseRule = true};
			rules[103] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetHrPrinter", UseRule = true};
			rules[104] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHrSystem", UseRule = true};
			// Unscoped counter rows. GetTotalCounter here has UseRule = true, while a later
			// GetTotalCounter row with Vendor "km" and the same step has UseRule = false. The
			// table holds both rows, and GetDefaultRules does not reconcile them.
			rules[105] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetTotalCounterFacts", UseRule = true};
			rules[106] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "TotalCntHasChanged", UseRule = true};
			rules[107] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetTotalCounter", UseRule = true};
			rules[108] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetPrtMarkerCounterUnit", UseRule = true};
			rules[109] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetPrtMarkerLifeCount", UseRule = true};
			rules[110] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "CheckIsColorCapable", UseRule = true};
			rules[111] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetIsColorCapable", UseRule = true};
			rules[112] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetIsLargeCapable", UseRule = true};
			rules[113] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetIsDuplexCapable", UseRule = true};
			rules[114] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "ComputeName", UseRule = true};
			rules[115] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "ComputeLocation", UseRule = true};
			rules[116] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetPrintMibCovers", UseRule = true};
			rules[117] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetPrintMibInputTrays", UseRule = true};
			rules[118] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetPrintMibOutputTrays", UseRule = true};
			rules[119] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHostMibStorage", UseRule = true};
			rules[120] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHostMibDiskStorage", UseRule = true};
			rules[121] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetPrintMibConsole", UseRule = true};
			// HasAlertCount is MonitoringLifecycle while the alert rows around it are
			// MonitoringAlerts. Its Step field, not its neighbours, decides which step it belongs
			// to.
			rules[122] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "HasAlertCount", UseRule = true};
			rules[123] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetPrintMibAlerts", UseRule = true};
			rules[124] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "CheckAlerts", UseRule = true};
			rules[125] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetAlertCount", UseRule = true};
			rules[126] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "NeedsToWalkAlerts", UseRule = true};
			rules[127] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetPowerSave", UseRule = true};
			rules[128] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "ComputeDeviceStatus", UseRule = true};
			rules[129] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetPrintMibConsoleLights", UseRule = true};
			rules[130] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "CheckDeviceStatus", UseRule = true};
			// The first two generic MonitoringSupplies rows. The other generic supply rows,
			// GenerateSuppliesFromMibInfos and CheckSuppliesFromMibInfos, share this step but sit
			// at the end of the array at indices 360 and 361.
			rules[131] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetPrintMibSuppliesColorant", UseRule = true};
			rules[132] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetPrintMibSupplies", UseRule = true};
			rules[133] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "GetPingDelay", UseRule = true};
			// The only three rows with Step MonitoringStatus. All are unscoped and enabled, and
			// they are contiguous.
			rules[134] = new RuleSelectionLine{ Step = RuleStep.MonitoringStatus, RuleId = "GetTimeToBeScheduled", UseRule = true};
			rules[135] = new RuleSelectionLine{ Step = RuleStep.MonitoringStatus, RuleId = "GetTimeToGetConnection", UseRule = true};
			rules[136] = new RuleSelectionLine{ Step = RuleStep.MonitoringStatus, RuleId = "GetTimeToPerformSNMPRequest", UseRule = true};
			// Thirteen PublishTemp rows follow. Each is mirrored by a Publish row with the same
			// suffix, the same Step and the same relative order. For example, PublishTempSupplies
			// and PublishSupplies are both MonitoringSupplies, and PublishTempUptime and
			// PublishUptime are both MonitoringAlerts. Keeping the mirror means adding or moving a
			// row in both halves.
			rules[137] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempLocation", UseRule = true};
			rules[138] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempName", UseRule = true};
			rules[139] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempIsMFP", UseRule = true};
			rules[140] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempIsColorCapable", UseRule = true};
			rules[141] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempIsDuplexCapable", UseRule = true};
			rules[142] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempIsLargeCapable", UseRule = true};
			rules[143] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempIsScanCapable", UseRule = true};
			rules[144] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempIsFaxCapable", UseRule = true};
			rules[145] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "PublishTempSupplies", UseRule = true};
			rules[146] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "PublishTempUptime", UseRule = true};
			rules[147] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "PublishTempAlerts", UseRule = true};
			rules[148] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempInputTrays", UseRule = true};
			rules[149] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishTempOutputTrays", UseRule = true};
			// Second half of the mirror: each index is its Temp counterpart's index plus 13. For
			// example, PublishTempName is at 138 and PublishName at 151 (138 + 13 = 151).
			// Inserting a row into only one half breaks that offset for every pair after it.
			rules[150] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishLocation", UseRule = true};
			rules[151] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishName", UseRule = true};
			rules[152] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishIsMFP", UseRule = true};
			rules[153] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishIsColorCapable", UseRule = true};
			rules[154] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishIsDuplexCapable", UseRule = true};
			rules[155] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishIsLargeCapable", UseRule = true};
			rules[156] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishIsScanCapable", UseRule = true};
			rules[157] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishIsFaxCapable", UseRule = true};
			rules[158] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "PublishSupplies", UseRule = true};
			rules[159] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "PublishUptime", UseRule = true};
			rules[160] = new RuleSelectionLine{ Step = RuleStep.MonitoringAlerts, RuleId = "PublishAlerts", UseRule = true};
			rules[161] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishInputTrays", UseRule = true};
			rules[162] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "PublishOutputTrays", UseRule = true};
			// The first rows in the table to set both Vendor and ProductVendor, each "samsung".
			// The Samsung supply and capability rows that follow set only ProductVendor, so rows
			// for one maker differ in which scoping fields are filled.
			rules[163] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSamsungCounterSpecs", Vendor = "samsung", ProductVendor = "samsung", UseRule = true};
			rules[164] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSamsungFirmware", Vendor = "samsung", ProductVendor = "samsung", UseRule = true};
			rules[165] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetSamsungCountersTable", Vendor = "samsung", ProductVendor = "samsung", UseRule = true};
			rules[166] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetSamsungCounters", Vendor = "samsung", ProductVendor = "samsung", UseRule = true};
			rules[167] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "CorrectSamsungCounters", Vendor = "samsung", ProductVendor = "samsung", UseRule = true};
			rules[168] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetSamsungSupplies", ProductVendor = "samsung", UseRule = true};
			// Samsung supplies run Get, Generate, Publish in increasing index order. The same
			// three-part sequence appears for the "km", Ricoh, HP, Brother, Lexmark and Epson
			// supply rows, though for Lexmark and HP other rows sit between the parts.
			rules[169] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GenerateSamsungSupplies", ProductVendor = "samsung", UseRule = true};
			rules[170] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "PublishSamsungSupplies", ProductVendor = "samsung", UseRule = true};
			rules[171] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSamsungCapabilities", ProductVendor = "samsung", UseRule = true};
			rules[172] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSamsungIsScanCapable", ProductVendor = "samsung", UseRule = true};
			rules[173] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSamsungIsFaxCapable", ProductVendor = "samsung", UseRule = true};
			rules[174] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSamsungIsMfp", ProductVendor = "samsung", UseRule = true};
			// The "km" block mixes Vendor = "km" rows (name, serials, counters, versions) with
			// ProductVendor = "km" rows (QMS check, host name, capabilities, supplies). No row in
			// it sets both fields.
			rules[175] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKonicaMinoltaName", Vendor = "km", UseRule = true};
			// GetKonicaMinoltaSerial is listed under both ScanningStep3 and MonitoringCheckHost
			// with the same Vendor field. In contrast, the other MonitoringCheckHost serial rows
			// are scoped with ProductVendor.
			rules[176] = new RuleSelectionLine{ Step = RuleStep.ScanningStep3, RuleId = "GetKonicaMinoltaSerial", Vendor = "km", UseRule = true};
			rules[177] = new RuleSelectionLine{ Step = RuleStep.MonitoringCheckHost, RuleId = "GetKonicaMinoltaSerial", Vendor = "km", UseRule = true};
			rules[178] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "CheckHasQmsMib", ProductVendor = "km", UseRule = true};
			// The counter rows run from config through general, print-and-copy, scan-and-fax and
			// size reads to ComputeKonicaMinoltaCounters, then continue with a second set of
			// Km-named counter rows, all with Vendor "km".
			rules[179] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKonicaMinoltaCountersConfig", Vendor = "km", UseRule = true};
			rules[180] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKonicaMinoltaGeneralCounters", Vendor = "km", UseRule = true};
			rules[181] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKonicaMinoltaPrintAndCopyCounters", Vendor = "km", UseRule = true};
			rules[182] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKonicaMinoltaScanAndFaxCounters", Vendor = "km", UseRule = true};
			rules[183] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKonicaMinoltaSizeCounters", Vendor = "km", UseRule = true};
			rules[184] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "ComputeKonicaMinoltaCounters", Vendor = "km", UseRule = true};
			rules[185] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKmGeneralCounters", Vendor = "km", UseRule = true};
			// The three spec rows here (GetKMCounterTableSpecs, GetKmScanCounterSpecs,
			// GetKmSizeCounterSpecs) are MonitoringLifecycle. Each one is followed by a
			// MonitoringCounters row, so adjacent spec and counter rows belong to different steps.
			rules[186] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKMCounterTableSpecs", Vendor = "km", UseRule = true};
			rules[187] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKmSysPrintCounterTable", Vendor = "km", UseRule = true};
			rules[188] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKmScanCounterSpecs", Vendor = "km", UseRule = true};
			rules[189] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKmScanCounters", Vendor = "km", UseRule = true};
			rules[190] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKmSizeCounterSpecs", Vendor = "km", UseRule = true};
			rules[191] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKmSizeCounters", Vendor = "km", UseRule = true};
			rules[192] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKmCounters", Vendor = "km", UseRule = true};
			rules[193] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "CorrectKMCounters", Vendor = "km", UseRule = true};
			// Disabled "km"-scoped row for the same RuleId and step as the enabled unscoped
			// GetTotalCounter row. It stays in the array so later indices do not shift.
			rules[194] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetTotalCounter", Vendor = "km", UseRule = false};
			rules[195] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "CanUseLifeCount", Vendor = "km", UseRule = true};
			rules[196] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "KmFallbackCounter", Vendor = "km", UseRule = true};
			rules[197] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKmSysVersions", Vendor = "km", UseRule = true};
			rules[198] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKmHostName", ProductVendor = "km", UseRule = true};
			rules[199] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKonicaMinoltaCapabilities", ProductVendor = "km", UseRule = true};
			rules[200] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKonicaMinoltaIsMfp", ProductVendor = "km", UseRule = true};
			rules[201] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKonicaMinoltaIsFaxCapable", ProductVendor = "km", UseRule = true};
			rules[202] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKonicaMinoltaIsScanCapable", ProductVendor = "km", UseRule = true};
			rules[203] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKonicaMinoltaIsLargeCapable", ProductVendor = "km", UseRule = true};
			rules[204] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetKonicaQmsSupplies", ProductVendor = "km", UseRule = true};
			rules[205] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GenerateKonicaSupplies", ProductVendor = "km", UseRule = true};
			rules[206] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "PublishKonicaSupplies", ProductVendor = "km", UseRule = true};
			// Every Sharp row uses ProductVendor "sharp" and leaves Vendor unset. That includes
			// GetSharpCapabilities and GetSharpHostName, placed earlier among the ScanningStep3
			// rows.
			rules[207] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSharpCounterSource", ProductVendor = "sharp", UseRule = true};
			rules[208] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "SharpIsMfp", ProductVendor = "sharp", UseRule = true};
			rules[209] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "SharpCanScan", ProductVendor = "sharp", UseRule = true};
			rules[210] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "SharpCanFax", ProductVendor = "sharp", UseRule = true};
			rules[211] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSharpSnmpCounterSpecs", ProductVendor = "sharp", UseRule = true};
			// GetSharpSnmpCounters (MonitoringCounters) sits between two MonitoringLifecycle rows,
			// the spec and mask rows. CorrectSharpCounters closes the Sharp block as a counter
			// row.
			rules[212] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetSharpSnmpCounters", ProductVendor = "sharp", UseRule = true};
			rules[213] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetSharpCounterMasks", ProductVendor = "sharp", UseRule = true};
			rules[214] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "CorrectSharpCounters", ProductVendor = "sharp", UseRule = true};
			// Ricoh rows all use ProductVendor "ricoh". The two engine-counter rows come before
			// the host and system name rows, followed by GetRicohCounters, firmware, capability
			// rows and then supplies.
			rules[215] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetRicohEngineCounter", ProductVendor = "ricoh", UseRule = true};
			rules[216] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetRicohEngineCounterTable", ProductVendor = "ricoh", UseRule = true};
			rules[217] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetRicohHostName", ProductVendor = "ricoh", UseRule = true};
			rules[218] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetRicohSysName", ProductVendor = "ricoh", UseRule = true};
			rules[219] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetRicohCounters", ProductVendor = "ricoh", UseRule = true};
			rules[220] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetRicohFirmware", ProductVendor = "ricoh", UseRule = true};
			rules[221] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetRicohIsScanCapable", ProductVendor = "ricoh", UseRule = true};
			rules[222] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetRicohIsMfp", ProductVendor = "ricoh", UseRule = true};
			rules[223] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetRicohIsFaxCapable", ProductVendor = "ricoh", UseRule = true};
			rules[224] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetRicohSupplies", ProductVendor = "ricoh", UseRule = true};
			rules[225] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GenerateRicohSupplies", ProductVendor = "ricoh", UseRule = true};
			rules[226] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "PublishRicohSupplies", ProductVendor = "ricoh", UseRule = true};
			// HP block. Every row is scoped by ProductVendor written as the "hp" literal rather
			// than VENDOR_HP. Counter rows come first, then supplies, then MonitoringLifecycle
			// rows.
			rules[227] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "ComputeHpMediaCounters", ProductVendor = "hp", UseRule = true};
			rules[228] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpPrintedMediaColorUsage", ProductVendor = "hp", UseRule = true};
			rules[229] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "ComputeHpFutureSmartCounters", ProductVendor = "hp", UseRule = true};
			rules[230] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "ComputeHpStandardCounters", ProductVendor = "hp", UseRule = true};
			rules[231] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpSettingsScanner", ProductVendor = "hp", UseRule = true};
			rules[232] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpPrinterAccounting", ProductVendor = "hp", UseRule = true};
			rules[233] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpPrintedMediaUsage", ProductVendor = "hp", UseRule = true};
			rules[234] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpPrintedMediaUsageExtra", ProductVendor = "hp", UseRule = true};
			rules[235] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpFutureSmartTotalEquivalentCounters", ProductVendor = "hp", UseRule = true};
			rules[236] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpFutureSmartTotalEquivalentCountersBySource", ProductVendor = "hp", UseRule = true};
			rules[237] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpFutureSmartPrintCounters", ProductVendor = "hp", UseRule = true};
			rules[238] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpFutureSmartCopyCounters", ProductVendor = "hp", UseRule = true};
			rules[239] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpFutureSmartFaxCounters", ProductVendor = "hp", UseRule = true};
			rules[240] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpFutureSmartTotalCounters", ProductVendor = "hp", UseRule = true};
			rules[241] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpPrintEngine", ProductVendor = "hp", UseRule = true};
			rules[242] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpScanAccounting", ProductVendor = "hp", UseRule = true};
			// The last enabled HP counter row, placed after every HP counter read and compute row
			// and before the two disabled debug rows.
			rules[243] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "PublishHpCounters", ProductVendor = "hp", UseRule = true};
			// Both Debug rows are switched off through their UseRule literal rather than removed.
			// The row count and the indices of every later row therefore stay the same whether or
			// not they are enabled.
			rules[244] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "DebugHpStaticCounters", ProductVendor = "hp", UseRule = false};
			rules[245] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "DebugHpCounters", ProductVendor = "hp", UseRule = false};
			rules[246] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetHpSuppliesConsumables", ProductVendor = "hp", UseRule = true};
			rules[247] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetHpSuppliesStatus", ProductVendor = "hp", UseRule = true};
			rules[248] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetHpSuppliesLife", ProductVendor = "hp", UseRule = true};
			rules[249] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetHpSecretSuppliesString", ProductVendor = "hp", UseRule = true};
			rules[250] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GenerateHpSupplies", ProductVendor = "hp", UseRule = true};
			rules[251] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "PublishHpSupplies", ProductVendor = "hp", UseRule = true};
			rules[252] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHpSystemInfos", ProductVendor = "hp", UseRule = true};
			rules[253] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHpSysName", ProductVendor = "hp", UseRule = true};
			rules[254] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHpLocation", ProductVendor = "hp", UseRule = true};
			rules[255] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHpAssetTag", ProductVendor = "hp", UseRule = true};
			rules[256] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHPFirmware", ProductVendor = "hp", UseRule = true};
			rules[257] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHpCapabilities", ProductVendor = "hp", UseRule = true};
			rules[258] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHpIsScanCapable", ProductVendor = "hp", UseRule = true};
			rules[259] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetHpIsMfp", ProductVendor = "hp", UseRule = true};
			// Toshiba rows use ProductVendor "toshiba". The three counter rows (spec, read,
			// correct) are all MonitoringCounters, whereas the Samsung, Sharp, "km", Xerox and
			// Brother counter spec rows are MonitoringLifecycle.
			rules[260] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaName", ProductVendor = "toshiba", UseRule = true};
			rules[261] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaLocation", ProductVendor = "toshiba", UseRule = true};
			rules[262] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaCapabilities", ProductVendor = "toshiba", UseRule = true};
			rules[263] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaGeneralInfos", ProductVendor = "toshiba", UseRule = true};
			rules[264] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaBarcodeProductInfos", ProductVendor = "toshiba", UseRule = true};
			rules[265] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaBarcodeDeviceInfos", ProductVendor = "toshiba", UseRule = true};
			rules[266] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaIsLargeCapable", ProductVendor = "toshiba", UseRule = true};
			rules[267] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaIsScanCapable", ProductVendor = "toshiba", UseRule = true};
			rules[268] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaIsMfp", ProductVendor = "toshiba", UseRule = true};
			rules[269] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaIsFaxCapable", ProductVendor = "toshiba", UseRule = true};
			rules[270] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaIsDuplexCapable", ProductVendor = "toshiba", UseRule = true};
			rules[271] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetToshibaFirmware", ProductVendor = "toshiba", UseRule = true};
			rules[272] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetToshCounterSpecs", ProductVendor = "toshiba", UseRule = true};
			rules[273] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetToshCounters", ProductVendor = "toshiba", UseRule = true};
			rules[274] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "CorrectToshCounters", ProductVendor = "toshiba", UseRule = true};
			// The Xerox block is scoped by Vendor "xerox", except GetXrxFirmware, which uses
			// ProductVendor instead. The counter spec, counter and correction RuleIds reappear in
			// the Dell block with Vendor "dell" and ProductVendor "xerox".
			rules[275] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetXeroxCounterSpecs", Vendor = "xerox", UseRule = true};
			rules[276] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetXrxFirmware", ProductVendor = "xerox", UseRule = true};
			rules[277] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetXeroxCapabilities", Vendor = "xerox", UseRule = true};
			rules[278] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetXeroxIsMfp", Vendor = "xerox", UseRule = true};
			rules[279] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetXeroxIsScanCapable", Vendor = "xerox", UseRule = true};
			rules[280] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetXeroxIsFaxCapable", Vendor = "xerox", UseRule = true};
			rules[281] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetXeroxCounter", Vendor = "xerox", UseRule = true};
			rules[282] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "CorrectXeroxCounter", Vendor = "xerox", UseRule = true};
			// Every Dell row sets Vendor "dell". The two Lexmark-derived info rows add
			// ProductVendor "lexmark", the three rows reusing Xerox RuleIds add ProductVendor
			// "xerox", and the firmware and host-name rows leave ProductVendor unset.
			rules[283] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetDellFromLexmarPrtGenInfos", Vendor = "dell", ProductVendor = "lexmark", UseRule = true};
			rules[284] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetDellFromLexmarkMpsDeviceInfos", Vendor = "dell", ProductVendor = "lexmark", UseRule = true};
			rules[285] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetXeroxCounterSpecs", Vendor = "dell", ProductVendor = "xerox", UseRule = true};
			rules[286] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetDellFirmware", Vendor = "dell", UseRule = true};
			rules[287] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetXeroxCounter", Vendor = "dell", ProductVendor = "xerox", UseRule = true};
			rules[288] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "CorrectXeroxCounter", Vendor = "dell", ProductVendor = "xerox", UseRule = true};
			rules[289] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetDellHostName", Vendor = "dell", UseRule = true};
			// Brother rows come in two groups. Five rows use Vendor "brother", then the same five
			// RuleIds repeat with ProductVendor "brother", each pair sharing its Step. Changing
			// one Brother rule's step or flag keeps the groups aligned only if both rows are
			// edited.
			rules[290] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "CorrectBrotherCounters", Vendor = "brother", UseRule = true};
			rules[291] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetBrotherDeviceCounters", Vendor = "brother", UseRule = true};
			rules[292] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetBrotherCounterSpecs", Vendor = "brother", UseRule = true};
			rules[293] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "BrotherHasScanner", Vendor = "brother", UseRule = true};
			rules[294] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetBrotherFirmware", Vendor = "brother", UseRule = true};
			// The only rows pairing Vendor "brother" with ProductVendor VENDOR_HP. Both are
			// disabled, and they are the only places the table uses that constant.
			rules[295] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpStaticCounters", Vendor = "brother", ProductVendor = VENDOR_HP, UseRule = false};
			rules[296] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetHpCounters", Vendor = "brother", ProductVendor = VENDOR_HP, UseRule = false};
			rules[297] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "CorrectBrotherCounters", ProductVendor = "brother", UseRule = true};
			rules[298] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetBrotherDeviceCounters", ProductVendor = "brother", UseRule = true};
			rules[299] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetBrotherCounterSpecs", ProductVendor = "brother", UseRule = true};
			rules[300] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "BrotherHasScanner", ProductVendor = "brother", UseRule = true};
			rules[301] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetBrotherFirmware", ProductVendor = "brother", UseRule = true};
			// The ProductVendor group adds the Brother supply rows, which have no Vendor "brother"
			// counterparts.
			rules[302] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetBrotherMaintenanceInformations", ProductVendor = "brother", UseRule = true};
			rules[303] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GenerateBrotherSupplies", ProductVendor = "brother", UseRule = true};
			rules[304] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "PublishBrotherSupplies", ProductVendor = "brother", UseRule = true};
			// Lexmark block, ProductVendor "lexmark". Info, firmware and software rows come first,
			// then MonitoringCounters rows ending with GenerateLexmarkCounters, then supplies
			// split around the four capability rows.
			rules[305] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetLexmarPrtGenInfos", ProductVendor = "lexmark", UseRule = true};
			rules[306] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetLexmarkMpsDeviceInfos", ProductVendor = "lexmark", UseRule = true};
			rules[307] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetLexmarkCapabilities", ProductVendor = "lexmark", UseRule = true};
			rules[308] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetLexmarkHostName", ProductVendor = "lexmark", UseRule = true};
			rules[309] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetLexmarkFirmware", ProductVendor = "lexmark", UseRule = true};
			rules[310] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetLexmarkCodeRevision", ProductVendor = "lexmark", UseRule = true};
			rules[311] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetLexmarkSoftwareInfos", ProductVendor = "lexmark", UseRule = true};
			rules[312] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetLexmarkGeneralCounters", ProductVendor = "lexmark", UseRule = true};
			rules[313] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetLexmarkMpsPaperGeneralCounters", ProductVendor = "lexmark", UseRule = true};
			rules[314] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetLexmarkMpsPaperSidesCounters", ProductVendor = "lexmark", UseRule = true};
			rules[315] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetLexmarkMpsPaperSheetsCounters", ProductVendor = "lexmark", UseRule = true};
			rules[316] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetLexmarkMpsScanCounters", ProductVendor = "lexmark", UseRule = true};
			rules[317] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetLexmarkNupCounters", ProductVendor = "lexmark", UseRule = true};
			rules[318] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GenerateLexmarkCounters", ProductVendor = "lexmark", UseRule = true};
			rules[319] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetLexmarkMpsSupplies", ProductVendor = "lexmark", UseRule = true};
			rules[320] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "LexmarkIsMfp", ProductVendor = "lexmark", UseRule = true};
			rules[321] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "LexmarkCanScan", ProductVendor = "lexmark", UseRule = true};
			rules[322] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "LexmarkCanDuplex", ProductVendor = "lexmark", UseRule = true};
			rules[323] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "LexmarkCanFax", ProductVendor = "lexmark", UseRule = true};
			rules[324] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GenerateLexmarkSupplies", ProductVendor = "lexmark", UseRule = true};
			rules[325] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "PublishLexmarkSupplies", ProductVendor = "lexmark", UseRule = true};
			// Epson rows, ProductVendor "epson". The order is capability rows, counter rows ending
			// with Generate and Publish, supplies Get/Generate/Publish, and firmware last.
			rules[326] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetEpsonCapabilities", ProductVendor = "epson", UseRule = true};
			rules[327] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "EpsonIsMfp", ProductVendor = "epson", UseRule = true};
			rules[328] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "EpsonCanScan", ProductVendor = "epson", UseRule = true};
			rules[329] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "EpsonCanDuplex", ProductVendor = "epson", UseRule = true};
			rules[330] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "EpsonCanFax", ProductVendor = "epson", UseRule = true};
			rules[331] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetEpsonMarkerTableCounters", ProductVendor = "epson", UseRule = true};
			rules[332] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetEpsonPaperSizeCounters", ProductVendor = "epson", UseRule = true};
			rules[333] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GenerateEpsonCounters", ProductVendor = "epson", UseRule = true};
			rules[334] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "PublishEpsonCounters", ProductVendor = "epson", UseRule = true};
			rules[335] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GetEpsonSupplies", ProductVendor = "epson", UseRule = true};
			rules[336] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GenerateEpsonSupplies", ProductVendor = "epson", UseRule = true};
			rules[337] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "PublishEpsonSupplies", ProductVendor = "epson", UseRule = true};
			rules[338] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetEpsonFirmware", ProductVendor = "epson", UseRule = true};
			// Kyocera rows, ProductVendor "kyocera". Only MonitoringLifecycle and
			// MonitoringCounters rows appear; the table has no Kyocera supply rows.
			rules[339] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKyoceraCapabilities", ProductVendor = "kyocera", UseRule = true};
			rules[340] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKyoceraIsLargeCapable", ProductVendor = "kyocera", UseRule = true};
			rules[341] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKyoceraIsScanCapable", ProductVendor = "kyocera", UseRule = true};
			rules[342] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKyoceraIsMfp", ProductVendor = "kyocera", UseRule = true};
			rules[343] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKyoceraIsFaxCapable", ProductVendor = "kyocera", UseRule = true};
			rules[344] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKyoceraIsDuplexCapable", ProductVendor = "kyocera", UseRule = true};
			rules[345] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKyoceraHostName", ProductVendor = "kyocera", UseRule = true};
			rules[346] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetKyoceraFirmware", ProductVendor = "kyocera", UseRule = true};
			rules[347] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKyoceraCounters", ProductVendor = "kyocera", UseRule = true};
			rules[348] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKyoceraRessourceTable", ProductVendor = "kyocera", UseRule = true};
			rules[349] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetKyoceraMfpTable", ProductVendor = "kyocera", UseRule = true};
			// The single Zebra row outside the model and serial blocks.
			rules[350] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetZebraFirmware", ProductVendor = "zebra", UseRule = true};
			// Canon firmware and counter rows use Vendor "canon", while the capability rows use
			// ProductVendor "canon". The earlier Canon serial rows use ProductVendor under
			// MonitoringCheckHost and no scoping under ScanningStep3.
			rules[351] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetCanonFirmware", Vendor = "canon", UseRule = true};
			rules[352] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetCanonCounters", Vendor = "canon", UseRule = true};
			rules[353] = new RuleSelectionLine{ Step = RuleStep.MonitoringCounters, RuleId = "GetCanonStationaryCounters", Vendor = "canon", UseRule = true};
			rules[354] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetCanonCapabilities", ProductVendor = "canon", UseRule = true};
			rules[355] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetCanonIsLargeCapable", ProductVendor = "canon", UseRule = true};
			rules[356] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetCanonIsScanCapable", ProductVendor = "canon", UseRule = true};
			rules[357] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetCanonIsMfp", ProductVendor = "canon", UseRule = true};
			rules[358] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetCanonIsFaxCapable", ProductVendor = "canon", UseRule = true};
			rules[359] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "GetCanonIsDuplexCapable", ProductVendor = "canon", UseRule = true};
			// Closing rows are unscoped and enabled: two MonitoringSupplies rows and two
			// MonitoringLifecycle checks for input and output, named for MIB infos. Being last,
			// they hold the highest indices, 360 to 363.
			rules[360] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "GenerateSuppliesFromMibInfos", UseRule = true};
			rules[361] = new RuleSelectionLine{ Step = RuleStep.MonitoringSupplies, RuleId = "CheckSuppliesFromMibInfos", UseRule = true};
			rules[362] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "CheckInputFromMibInfos", UseRule = true};
			rules[363] = new RuleSelectionLine{ Step = RuleStep.MonitoringLifecycle, RuleId = "CheckOutputFromMibInfos", UseRule = true};
			// Returns the filled array as built. No copy, sort or validation happens, so repeated
			// RuleIds, disabled rows and interleaved steps reach the caller exactly as listed.
			return rules;
		}
	}
}
