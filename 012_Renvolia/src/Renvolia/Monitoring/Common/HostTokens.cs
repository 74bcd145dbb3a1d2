/*
 * Holds compile-time string constants, grouped into nested static classes by protocol, MIB, result
 * stage and vendor, that identify host, network, SNMP, print MIB and vendor-specific data items.
 * Most values are dotted lowercase paths such as "iprange.name", while the Result,
 * TemporaryResults and Facts.Capabilities groups use underscores instead. Every member is const,
 * so each value is copied into the referencing code when that code is compiled, and a changed
 * value only reaches callers that are rebuilt. No member holds state or logic; the nesting only
 * adds qualification, which lets several groups reuse member names such as Capabilities, Counters
 * or Mps without clashing.
 */
using System;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.Monitoring.Common
{
	/// <summary>
	/// Static and containing only further static classes and constants, so nothing here can be
	/// instantiated; callers write HostTokens.X or HostTokens.Group.X, and the value string, not
	/// the member name, is what identifies the item.
	/// </summary>
	public static class HostTokens
	{
		// Used by the ExpertSystem engine.
		public const string Id = "id";
		public const string IP = "ip";
		/// <summary>
		/// The leading segment, such as temp., ignore., debug. or km., is part of the value itself,
		/// so moving a constant to another group must keep the exact string or it names a different
		/// item.
		/// </summary>
		public const string IOState = "temp.io.state";
		public const string IsPrinter = "isprinter";

		/// <summary>
		/// SubnetId, Geosite, SubnetDesc, SubnetName and SubnetLocationId all use the iprange.
		/// prefix, while SubnetTags uses subnet., so the member name does not predict the value.
		/// </summary>
		public const string SubnetId = "iprange.id";

		/// <summary>
		/// Shares the word iprange with the keys around it but, because of its temp. prefix, it is
		/// a separate string that cannot collide with any of them.
		/// </summary>
		public const string IpRange = "temp.iprange";
		public const string Geosite = "iprange.geosite";

		public const string SubnetDesc = "iprange.description";
		public const string SubnetTags = "subnet.tags";
		public const string SubnetName = "iprange.name";
		public const string SubnetLocationId = "iprange.locationid";
		/// <summary>
		/// The member name and its value, "ignore.monitoring.flag", differ, so search for the value
		/// when tracing where this item is written or read.
		/// </summary>
		public const string MonitoringState = "ignore.monitoring.flag";

		public const string NbSnmpRequests = "snmp.nbrequests";
		public const string MonitoringTaskExecuted = "monitoring.tasks.executed";

		/// <summary>
		/// These five timestamp and scan-version values are single words with no dot, like Id, IP,
		/// Ping and Snmp, unlike most values in this class.
		/// </summary>
		public const string LastSeen = "lastseen";
		public const string LastCheck = "lastcheck";
		public const string FirstSeen = "firstseen";
		public const string LastScanned = "lastscanned";
		public const string LastScanVersion = "lastscanversion";

		public const string Firmware = "lifecycle.firmware";
		public const string AssetTag = "lifecycle.assettag";

		public const string Ping = "ping";

		public const string ScanLogs = "logs.scan";
		public const string MonitoringLogs = "logs.last";

		/// <summary>
		/// "ping" and "ping.delay" are distinct exact strings even though one starts with the
		/// other.
		/// </summary>
		public const string PingDelay = "ping.delay";

		public const string SnmpInstrumentation = "instrumentation.snmp";

		public const string TimeToBeScheduled = "instrumentation.taskscheduling";
		public const string TimeToGetConnection = "instrumentation.connectionpool";
		/// <summary>
		/// Its value extends SnmpInstrumentation's "instrumentation.snmp" with one more segment, so
		/// the two stay separate items under exact comparison.
		/// </summary>
		public const string TimeToPerformSnmpRequest = "instrumentation.snmp.performrequest";

		public const string SnmpPacket = "temp.snmppacket";

		// Used by the snmp agents
		public const string Snmp = "snmp";
		/// <summary>
		/// Community sits beside Snmp as a bare word, while the three SNMP keys that follow extend
		/// the "snmp" value with a second segment.
		/// </summary>
		public const string Community = "community";
		public const string SnmpPhysAddress = "snmp.physaddress";
		public const string SnmpHost = "snmp.host";
		public const string SnmpPrint = "snmp.print";

		/// <summary>
		/// Although listed with the SNMP agent keys, HostName and MacAddress use the network. and
		/// checkpoint. prefixes rather than snmp.
		/// </summary>
		public const string HostName = "network.hostname";

		public const string MacAddress = "checkpoint.macaddress";

		public const string ModelFamily = "modelfamily";

		// Used by snmp agents for specific devices

		public const string MacVendor = "temp.macvendor";
		/// <summary>
		/// Vendor-specific keys also appear at this top level (Samsung, Sharp, Km and
		/// SharpCounterSource), not only in the vendor classes near the end, so a search limited to
		/// those classes misses them.
		/// </summary>
		public const string SamsungCounters = "temp.counters.samsung";

		public const string SamsungMibSuppliesIdxs = "ignore.lifecycle.samsung.supplies.idxs";

		public const string SharpSoapSettings = "temp.sharp.soapsettings";
		public const string SharpSnmpCounters = "temp.sharp.counters.snmp";
		public const string SharpSoapCounters = "temp.sharp.counters.soap";

		public const string TotalCntFacts = "temp.counters.totalcnt.facts";
		/// <summary>
		/// TotalCntFacts and TotalCntHasChanged share the temp.counters.totalcnt. stem, and
		/// CounterMasks and DeviceCounters also sit under temp.counters.
		/// </summary>
		public const string TotalCntHasChanged = "temp.counters.totalcnt.haschanged";

		public const string CounterMasks = "temp.counters.masks";

		// Used by metering
		public const string Counters = "counters.values";

		// Used by the counters parsers
		public const string DeviceCounters = "temp.counters.device";
		public const string CountersSpecs = "temp.lifecycle.countersspecs";
		/// <summary>
		/// A different string from KonicaMinolta.Counters.Config further down; each identifies its
		/// own item despite the similar name.
		/// </summary>
		public const string KmCounterConfig = "km.lifecycle.counters.config";

		public const string KmCanUseLifeCount = "km.lifecycle.ignore.canuselifecount";
		/// <summary>
		/// Eleven on/off keys follow, all in the form km.&lt;kind&gt;counters.enabled except this
		/// first one, whose value is just "km.counters.enabled".
		/// </summary>
		public const string KmPrintCounterEnabled = "km.counters.enabled";
		public const string KmGeneralCounterEnabled = "km.generalcounters.enabled";
		public const string KmScanCounterEnabled = "km.scancounters.enabled";
		public const string KmPaperSizeCounterEnabled = "km.papersizecounters.enabled";
		public const string KmTonerLifeCounterEnabled = "km.tonerlifecounters.enabled";
		public const string KmServiceGeneralCounterEnabled = "km.servicegeneralcounters.enabled";
		public const string KmJamCounterEnabled = "km.jamcounters.enabled";
		public const string KmTroubleCounterEnabled = "km.troublecounters.enabled";
		public const string KmUnitLifeCounterEnabled = "km.unitlifecounters.enabled";
		public const string KmOsCounterEnabled = "km.oscounters.enabled";
		public const string KmResolutionCounterEnabled = "km.resolutioncounters.enabled";
		public const string KmGeneralCounters = "temp.counters.km";
		/// <summary>
		/// Specs and tables come in three pairs: KmCounterTableSpecs with KmSysPrintCounterTable,
		/// KmScanCounterSpecs with KmScanCounters, and KmSizeCounterSpecs with KmSizeCounters; the
		/// specs use ignore. and the tables temp.
		/// </summary>
		public const string KmCounterTableSpecs = "ignore.km.lifecycle.counterspecs";
		public const string KmSysPrintCounterTable = "temp.km.print.counters.table";
		public const string KmScanCounterSpecs = "ignore.km.lifecycle.scancounters.specs";
		public const string KmScanCounters = "temp.km.scan.counters.table";
		public const string KmSizeCounterSpecs = "ignore.km.lifecycle.sizecounters.specs";
		public const string KmSizeCounters = "temp.km.size.counters.table";

		public const string SharpCounterSource = "ignore.lifecycle.countersource";

		public const string ReverseWasteToner = "ignore.lifecycle.reversewaste";

		public const string HasAlertCount = "ignore.alerts.hascount";
		/// <summary>
		/// HasAlertCount uses the ignore. prefix and AlertCount the temp. prefix, so the two live
		/// under different leading segments.
		/// </summary>
		public const string AlertCount = "temp.alerts.count";

		public const string NeedsToWalkAlerts = "temp.alerts.needswalk";

		public const string Status = "alerts.status";

		public const string SnmpHostErrorState = "alerts.host.error.state";
		/// <summary>
		/// The four validity keys each use the prefix of their own area (alerts., lifecycle.,
		/// supplies., counters.) instead of a shared validity group.
		/// </summary>
		public const string AlertsValidity = "alerts.validity";
		public const string LifecycleValidity = "lifecycle.validity";
		public const string SuppliesValidity = "supplies.validity";
		public const string CountersValidity = "counters.validty";

		#region PrintMib

		/// <summary>
		/// All values here start with printmib. except the two OnlyForChecking members, which use
		/// temp.printmib. and so never equal their plain counterparts.
		/// </summary>
		public static class PrintMib
		{
			// Basic data
			public const string Marker = "printmib.prtmarker";
			public const string General = "printmib.prtgeneral";
			public const string Localization = "printmib.prtlocalization";

			// Detailed data per subject (used by metering & perf)
			public const string PrinterName = "printmib.prtgeneralprintername";
			public const string SerialNumber = "printmib.prtgeneralserialnumber";

			public const string TotalCounterUnit = "printmib.prtmarkercounterunit";
			public const string TotalCounterValue = "printmib.prtmarkerlifecount";

			public const string IsDuplexCapable = "printmib.duplexcapable";
			public const string IsColorCapable = "printmib.colorcapable";
			public const string IsLargeCapable = "printmib.islargecapable";

			public const string Supplies = "printmib.prtmarkersupplies";
			public const string Colorants = "printmib.prtmarkercolorant";
			public const string Alerts = "printmib.prtalert";

			/// <summary>
			/// Same tail as Alerts, "printmib.prtalert", with temp. in front, so it is a second
			/// item and not an alias of Alerts.
			/// </summary>
			public const string AlertsDescriptionOnlyForChecking = "temp.printmib.prtalert";

			public const string InputTrays = "printmib.inputtrays";
			public const string OutputTrays = "printmib.outputtrays";
			public const string Covers = "printmib.covers";

			public const string Console = "printmib.console";
			/// <summary>
			/// Relates to Console the same way AlertsDescriptionOnlyForChecking relates to Alerts:
			/// the Console value with temp. in front.
			/// </summary>
			public const string ConsoleTextOnlyForChecking = "temp.printmib.console";

			public const string Lights = "printmib.lights";
		}

		#endregion

		#region PrinterWorkinGroup

		/// <summary>
		/// Three values under the pwg. prefix.
		/// </summary>
		public static class PrinterWorkingGroup
		{
			public const string Printer = "pwg.printerinfos";
			public const string DeviceName = "pwg.name";
			public const string DeviceCapabilities = "pwg.capabilities";
		}

		#endregion

		#region HostMib

		/// <summary>
		/// HrDevice, HrPrinter and HrSystem use temp.host., while HrStorage and HrDiskStorage use
		/// printmib. despite sitting in this class.
		/// </summary>
		public static class HostMib
		{
			public const string HrDevice = "temp.host.hrdevice";
			public const string HrPrinter = "temp.host.hrprinter";
			public const string HrSystem = "temp.host.hrsystem";
			public const string HrStorage = "printmib.storage";
			public const string HrDiskStorage = "printmib.diskstorage";
		}

		#endregion

		#region SystemMib

		public static class SystemMib
		{
			/// <summary>
			/// Only one member, whose value "temp.system" does not repeat the class name.
			/// </summary>
			public const string SysMib = "temp.system";
		}

		#endregion

		#region Bravevo

		/// <summary>
		/// Every value in this group starts with temp.bravevo.; the member names do not follow one
		/// pattern, so match on the value.
		/// </summary>
		public static class Bravevo
		{
			public const string ListPossibleVendorAndOem = "temp.bravevo.possible.vendorandoem";
			public const string VendorAndOem = "temp.bravevo.vendorandoem";
			public const string ComputeModel = "temp.bravevo.model";
			public const string ComputeSerial = "temp.bravevo.serial";
			public const string ComputeName = "temp.bravevo.name";


			public const string ComputeLocation = "temp.bravevo.location";

			public const string CheckPowerSave = "temp.bravevo.powersave";
			public const string CheckDeviceStatus = "temp.bravevo.status";
			public const string CheckIsColorCapable = "temp.bravevo.iscolorcapable";
			public const string ComputeLocale = "temp.bravevo.computelocale";
			public const string ComputeEncoding = "temp.bravevo.computeencoding";

			public const string GenerateDecoder = "temp.bravevo.generatedecoder";
			public const string ComputeMibSupplies = "temp.bravevo.computesupplies";
			public const string CheckMibSupplies = "temp.bravevo.checksupplies";
			public const string CheckMibInputTrays = "temp.bravevo.checkinputs";
			public const string CheckMibOutputTrays = "temp.bravevo.checkoutputs";
			public const string CheckAlerts = "temp.bravevo.alerts";
		}

		#endregion

		#region Result

		/// <summary>
		/// Final result keys in the underscore form result_*; TemporaryResults and
		/// Facts.Capabilities repeat parts of this layout under their own prefixes.
		/// </summary>
		public static class Result
		{
			public const string Model = "result_model";
			public const string SerialNumber = "result_serial";
			public const string Name = "result_name";
			public const string Location = "result_location";

			public const string Alerts = "result_alerts";

			public const string Vendor = "result_vendor";
			public const string Oem = "result_oem";
			public const string Supplies = "result_supplies";
			public const string Counters = "result_counters";
			public const string Uptime = "result_uptime";

			/// <summary>
			/// Six capability flags; the same six names appear in TemporaryResults.Capabilities as
			/// temp_result_* and in Facts.Capabilities as temp_fact_*, three separate sets of
			/// strings.
			/// </summary>
			public static class Capabilities
			{
				public const string IsMFP = "result_is_mfp";
				public const string IsColorCapable = "result_is_color_capable";
				public const string IsLargeCapable = "result_is_large_capable";
				public const string IsDuplexCapable = "result_is_duplex_capable";
				public const string IsScanCapable = "result_is_scan_capable";
				public const string IsFaxCapable = "result_is_fax_capable";
			}

			public static class Trays
			{
				public const string Input = "result_input_trays";
				public const string Output = "result_output_trays";
			}
		}

		#endregion

		#region TemporaryResult

		/// <summary>
		/// Mirrors Result with the temp_result_ prefix but has no Vendor, Oem or Counters member,
		/// so only seven of Result's ten top-level items have a temporary counterpart.
		/// </summary>
		public static class TemporaryResults
		{
			public const string Alerts = "temp_result_alerts";
			public const string SerialNumber = "temp_result_serial";
			public const string Model = "temp_result_model";
			public const string Name = "temp_result_name";
			public const string Location = "temp_result_location";
			public const string Supplies = "temp_result_supplies";
			public const string Uptime = "temp_result_uptime";

			public static class Capabilities
			{
				public const string IsMFP = "temp_result_is_mfp";
				public const string IsColorCapable = "temp_result_is_color_capable";
				public const string IsLargeCapable = "temp_result_is_large_capable";
				public const string IsDuplexCapable = "temp_result_is_duplex_capable";
				public const string IsScanCapable = "temp_result_is_scan_capable";
				public const string IsFaxCapable = "temp_result_is_fax_capable";
			}

			public static class Trays
			{
				public const string Input = "temp_result_input_trays";
				public const string Output = "temp_result_output_trays";
			}
		}

		#endregion

		#region Vendors

		/// <summary>
		/// MaintenanceInformations' value begins with "temps." rather than the "temp." used by
		/// Supplies, so code matching on the exact string must use it as written.
		/// </summary>
		public static class Brother
		{
			public const string MaintenanceInformations = "temps.brother.maintenanceinformations";
			public const string Supplies = "temp.brother.supplies";
		}

		public static class Canon
		{
			public const string Capabilities = "temp.canon.capabilities";
			public const string StationaryCounters = "temp.canon.stationarycounters";
		}

		/// <summary>
		/// Inside HostTokens.Dell the simple name Lexmark resolves to this nested class, so code
		/// there must write HostTokens.Lexmark to reach the top-level Lexmark group.
		/// </summary>
		public static class Dell
		{
			public static class Lexmark
			{
				public const string PrinterGenInfos = "temp.dell.lexmark.prtgeninfos";

				#region Mps

				/// <summary>
				/// Parallels HostTokens.Lexmark.Mps.DeviceInfos, with an extra dell. segment that
				/// keeps the two values apart.
				/// </summary>
				public static class Mps
				{
					public const string DeviceInfos = "temp.dell.lexmark.mps.device";
				}

				#endregion
			}
		}

		public static class Epson
		{
			public const string Capabilities = "temp.epson.capabilities";
			public const string Supplies = "temp.epson.supplies";

			public static class Counters
			{
				public const string MarkerTable = "temp.epson.counters.markertable";
				public const string PaperSize = "temp.epson.counters.papersize";
				public const string Computing = "temp.epson.counters.computing";
			}
		}

		public static class HewlettPackard
		{
			public const string SystemIdInfos = "temp.hp.system.id.infos";
			public const string Capabilities = "temp.hp.capabilities";
			public const string SuppliesStatus = "temp.hp.suppliesstatus";
			public const string SuppliesConsumables = "temp.hp.consumables";
			public const string SuppliesLife = "temp.hp.supplieslife";
			public const string SecretSuppliesString = "temp.hp.secretsuppliesstring";

			public static class Counters
			{
				/// <summary>
				/// Debug and Debug2 use a debug. prefix instead of temp., unlike the other counter
				/// keys here.
				/// </summary>
				public const string Debug = "debug.hp.counters";
				public const string Debug2 = "debug.hp.counters2";


				public const string ComputingScanAndFaxCounters = "temp.hp.counters.computing.scanandfax";
				public const string ComputingStandardCounters = "temp.hp.counters.computing.std";

				/// <summary>
				/// This value carries a publish segment and a hyphenated tail, unlike the
				/// temp.hp.counters.computing.* siblings around it.
				/// </summary>
				public const string ComputeMediaCounters = "temp.hp.publish.media-counters";
				public const string ComputingFutureSmartCounters = "temp.hp.counters.computing.fs";

				public const string PrintEngine = "temp.hp.printengine";
				public const string PrinterAccounting = "temp.hp.printer-accounting";
				public const string PrintedMediaUsage = "temp.hp.printed-media-usage";
				public const string PrintedMediaUsageExtra = "temp.hp.printed-media-usage-extra";
				public const string PrintedMediaUsageCount = "temp.hp.printed-media-usage-count";
				public const string PrintedMediaColorUsage = "temp.hp.printed-media-color-usage-count";
				public const string ScannedMediaUsage = "temp.hp.scanned-media-usage";
				public const string ScannerSettings = "temp.hp.scanner-settings";

				/// <summary>
				/// All eight values use temp.hp.fs.; Coverage and CoverageByTime differ only by the
				/// -by-time suffix.
				/// </summary>
				public static class FutureSmart
				{
					public const string Impression = "temp.hp.fs.impression";
					public const string Copy = "temp.hp.fs.copy";
					public const string Total = "temp.hp.fs.total";
					public const string Fax = "temp.hp.fs.fax";
					public const string A4EquivalentTotal = "temp.hp.fs.a4equivalent.total";
					public const string A4EquivalentBySource = "temp.hp.fs.a4equivalent.source";
					public const string Coverage = "temp.hp.fs.coverage";
					public const string CoverageByTime = "temp.hp.fs.coverage-by-time";
				}
			}
		}

		public static class KonicaMinolta
		{
			/// <summary>
			/// Values use the full konicaminolta. segment and do not overlap the top-level km.*
			/// keys defined earlier.
			/// </summary>
			public const string Capabilities = "temp.konicaminolta.capabilities";

			/// <summary>
			/// Like the HP group, Debug and Debug2 use a debug. prefix while the other counter keys
			/// use temp.konicaminolta.
			/// </summary>
			public static class Counters
			{
				public const string Debug = "debug.konicaminolta.counters";
				public const string Debug2 = "debug.konicaminolta.counters2";
				public const string Config = "temp.konicaminolta.counters.config";

				public const string General = "temp.konicaminolta.counters.general";
				public const string PrintAndCopy = "temp.konicaminolta.counters.printandcopy";
				public const string ScanAndFax = "temp.konicaminolta.counters.scanandfax";
				public const string Size = "temp.konicaminolta.counters.size";

				public const string ComputeCounters = "temp.konicaminolta.counters.computing";
				public const string PrintAndCopyComputing = "temp.konicaminolta.printandcopycounters.computing";
				public const string ScanAndFaxComputing = "temp.konicaminolta.scanandfaxcounters.computing";
			}

			public static class Qms
			{
				public const string Enabled = "temp.konicaminolta.qms.enabled";
				public const string Supplies = "temp.konicaminolta.qms.supplies";
			}
		}

		public static class Kyocera
		{
			public const string Capabilities = "temp.kyocera.capabilities";

			public const string DuplexAndSimplexCounters = "temp.kyocera.duplexandsimplexcounters";

			public static class Counters
			{
				/// <summary>
				/// Both table values add a km prefix to their last segment (kmresource, kmmfp) even
				/// though the class is Kyocera.
				/// </summary>
				public const string RessourceTable = "temp.kyocera.counters.kmresource";
				public const string MfpTable = "temp.kyocera.counters.kmmfp";
			}
		}

		public static class Lexmark
		{
			public const string PrinterGenInfos = "temp.lexmark.prtgeninfos";
			public const string GeneralCounters = "temp.lexmark.generalcounters";
			public const string GeneralCodeRevision = "temp.lexmark.gencoderevision";
			public const string Capabilities = "temp.lexmark.capabilities";

			#region Mps

			/// <summary>
			/// The same nested name Mps appears under Dell.Lexmark, so the full path decides which
			/// DeviceInfos is meant.
			/// </summary>
			public static class Mps
			{
				public const string DeviceInfos = "temp.lexmark.mps.device";
				public const string HardwareInfos = "temp.lexmark.mps.hardware";
				public const string SoftwareInfos = "temp.lexmark.mps.software";
				public const string Supplies = "temp.lexmark.mps.supplies";
				public const string InventorySupplies = "temp.lexmark.mps.inventory.supplies";
				public const string ScanCounters = "temp.lexmark.mps.scan.counters";
				public const string PaperGeneralCounters = "temp.lexmark.mps.papergeneral.counters";
				public const string PaperSidesCounters = "temp.lexmark.mps.sides.counters";
				public const string PaperSheetsCounters = "temp.lexmark.mps.sheets.counters";
				public const string PaperNupCounters = "temp.lexmark.mps.nup.counters";
			}

			#endregion
		}

		public static class Ricoh
		{
			public const string Capabilities = "temp.ricoh.capabilities";
			public const string Supplies = "temp.ricoh.supplies";

			/// <summary>
			/// EngineCounter and EngineCounterTable have different values, so one can be present
			/// without the other.
			/// </summary>
			public static class Counters
			{
				public const string EngineCounter = "temp.ricoh.enginecounter";
				public const string EngineCounterTable = "temp.ricoh.enginecountertable";
			}
		}

		public static class Samsung
		{
			public const string Capabilities = "temp.samsung.capabilities";
			public const string Supplies = "temp.samsung.supplies";
		}

		/// <summary>
		/// Only capabilities are listed here; the other Sharp keys are top-level members such as
		/// SharpSoapSettings and SharpSnmpCounters.
		/// </summary>
		public static class Sharp
		{
			public const string Capabilities = "temp.sharp.capabilities";
		}

		public static class Toshiba
		{
			public const string Capabilities = "temp.toshiba.capabilities";
			public const string GeneralInfos = "temp.toshiba.generalinfos";

			/// <summary>
			/// Product and Device both fall under temp.toshiba.barcode.
			/// </summary>
			public static class Barcode
			{
				public const string Product = "temp.toshiba.barcode.product";
				public const string Device = "temp.toshiba.barcode.device";
			}

			public static class Counters
			{
				public const string Component = "temp.toshiba.counters.component";
				public const string ScanPrint = "temp.toshiba.counters.scanprint";
				public const string Page = "temp.toshiba.counters.page";
			}
		}

		public static class Xerox
		{
			public const string Capabilities = "temp.xerox.capabilities";
			public const string HrDeviceDetails = "temp.xerox.hrdevicedetails";
		}

		#endregion

		#region Temporaries

		/// <summary>
		/// HrDeviceStatusChanged uses the dotted temp.facts. form, while the nested Capabilities
		/// use the underscore temp_fact_ form.
		/// </summary>
		public static class Facts
		{
			public const string HrDeviceStatusChanged = "temp.facts.hrdevices.status.changed";

			public static class Capabilities
			{
				public const string IsMFP = "temp_fact_is_mfp";
				public const string IsColorCapable = "temp_fact_is_color_capable";
				public const string IsLargeCapable = "temp_fact_is_large_capable";
				public const string IsDuplexCapable = "temp_fact_is_duplex_capable";
				public const string IsScanCapable = "temp_fact_is_scan_capable";
				public const string IsFaxCapable = "temp_fact_is_fax_capable";
			}
		}

		/// <summary>
		/// Member names and values differ here, for example GetCurrentAndConsoleLocalization maps
		/// to "temp.find.encodings", so trace uses by value.
		/// </summary>
		public static class FindVendorAndOem
		{
			public const string GetCurrentAndConsoleLocalization = "temp.find.encodings";
			public const string GetSysInfos = "temp.find.getsys";
			public const string GetHrInfos = "temp.find.gethr";
			public const string GetPwgInfos = "temp.find.getpwg";
		}

		#endregion
	}
}
