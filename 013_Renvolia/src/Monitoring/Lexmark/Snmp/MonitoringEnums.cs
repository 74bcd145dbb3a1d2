/*
 * Declares the shared vocabulary for printer and network monitoring: enumerations of counters,
 * units, supplies, job states and scanner switches, interfaces for subnets and monitoring
 * parameters, and Printer MIB alert object identifiers. None of it carries behaviour of its own.
 * The connections are by type: an ISubnet hands out its addresses as an INetworkRangeWithContext
 * keyed by IPAddress with the subnet itself as context. The SNMP and HTTP parameter interfaces
 * each extend the common host, port and security contract.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using Renvolia.Networking.Snmp;
namespace Renvolia.Monitoring.Lexmark.Snmp {
	/// <summary>
	/// Values come in blocks of sixteen: 1–6 are totals, 16–18 print, 32–34 copy, 48–50 fax, 64–67
	/// blank and 80–81 page counts. Within the print, copy and fax blocks the base value is the
	/// total, plus one is mono and plus two is colour, e.g. copyTotal 32, copyMono 33, copyColor
	/// 34.
	/// </summary>
	public enum PaperGeneralCountType {
		totalPicked = 1,
		totalSafe = 2,
		totalMonoSafe = 3,
		totalColorSafe = 4,
		printNHold = 5,
		usbDirect = 6,
		printTotal = 16,
		printMono = 17,
		printColor = 18,
		copyTotal = 32,
		copyMono = 33,
		copyColor = 34,
		faxTotal = 48,
		faxMono = 49,
		faxColor = 50,
		blankTotal = 64,
		blankPrint = 65,
		blankCopy = 66,
		blankFax = 67,
		printerPageCount = 80,
		modularPageCount = 81
	}
	/// <summary>
	/// Blocks also start on multiples of sixteen: 1–5 are counts, 16–22 lengths and weights, 32–41
	/// durations.
	/// </summary>
	public enum PaperGeneralCountUnit {
		unknown = 1,
		other = 2,
		items = 3,
		sides = 4,
		sheets = 5,
		millimeters = 16,
		centimeters = 17,
		meters = 18,
		inches = 19,
		feet = 20,
		grams = 21,
		ounces = 22,
		nanoseconds = 32,
		microseconds = 33,
		milliseconds = 34,
		seconds = 35,
		minutes = 36,
		hours = 37,
		days = 38,
		weeks = 39,
		months = 40,
		years = 41
	}
}
namespace Renvolia.Watchdoc.Monitoring {
	/// <summary>
	/// Enumerating the range yields each address paired with its context. TryGetContext returns
	/// false instead of throwing when an address is absent, so a caller can test and read in one
	/// call.
	/// </summary>
	public interface INetworkRangeWithContext<TContext> : IEnumerable<KeyValuePair<IPAddress, TContext>>, IEnumerable {
		int Count { get; }

		bool Contains(IPAddress address);

		bool TryGetContext(IPAddress address, out TContext context);

		void CopyTo(KeyValuePair<IPAddress, TContext>[] array, int arrayIndex);
	}
	public interface ISubnet {
		string Id { get; }

		bool IsDisabled { get; }

		string Name { get; }

		string Description { get; }

		string GeoSite { get; }

		string Mask { get; }

		ReadOnlyCollection<string> CustomSnmpKeys { get; }

		int AddressesCount { get; }

		ICollection<string> Tags { get; }

		string AllTags { get; }

		NetworkOptions Options { get; }

		bool Contains(IPAddress address);

		bool HasTag(string tag);

		/// <summary>
		/// The returned range uses ISubnet as its context type, so each address can be traced back
		/// to a subnet.
		/// </summary>
		INetworkRangeWithContext<ISubnet> GetAddressCollection();
	}
	/// <summary>
	/// Any is defined as None, value 0, and so means no requirement. Requirements are OR-ed, e.g.
	/// MustHavePing | MustHaveSnmp is 3.
	/// </summary>
	[Flags]
	public enum NetworkHostRequiredAttributes {
		None = 0x0,
		MustHavePing = 0x1,
		MustHaveSnmp = 0x2,
		MustBePrinter = 0x4,
		Any = None
	}
	/// <summary>
	/// Default is 0 and enables no optional step. Options combine by bit, e.g. ScanPortHttp |
	/// ScanPortIPP is 0xA00.
	/// </summary>
	[Flags]
	public enum NetworkScannerOptions {
		Default = 0x0,
		CheckForSnmp = 0x1,
		ComputeTraceRoute = 0x2,
		ResolveDnsName = 0x4,
		ResolveMacAddress = 0x8,
		ScanHostMIB = 0x10,
		ScanPrintMIB = 0x20,
		ScanPortNetbios = 0x100,
		ScanPortHttp = 0x200,
		ScanPortJetDirect = 0x400,
		ScanPortIPP = 0x800,
		PerformVendorSnmpCheck = 0x1000
	}
	/// <summary>
	/// Values run from 0 to 12 and are not bit flags, so OR-ing two features produces another
	/// member or an unnamed number rather than a set.
	/// </summary>
	public enum NetworkHostFeature {
		None,
		Model,
		Ping,
		Mac,
		DnsName,
		Snmp,
		SnmpHostMIB,
		SnmpPrintMIB,
		Http,
		HttpSecure,
		NetBios,
		JetDirect,
		IPP
	}
	/// <summary>
	/// none is 0, so an unassigned FilterResult reads as none.
	/// </summary>
	public enum FilterResult {
		none,
		autocreate,
		alreadyMonitored
	}
}
namespace Renvolia.Watchdoc.Monitoring.NetMon {
	public enum ColorantIndex {
		/// <summary>
		/// INKTONERBLACK is 0 and INKSTAPLES 11, the index of the supply that the monitor reports
		/// and the statistics read; the monitor skips a negative index.
		/// </summary>
		UNKNOWN = -1,
		INKTONERBLACK,
		INKTONERCYAN,
		INKTONERMAGENTA,
		INKTONERYELLOW,
		INKDRUMBLACK,
		INKDRUMCYAN,
		INKDRUMMAGENTA,
		INKDRUMYELLOW,
		INKFUSER,
		INKTRANSFER,
		INKWASTE,
		INKSTAPLES
	}
	/// <summary>
	/// Adds an explicit Uri to the host, port and security settings; this interface does not
	/// require the Uri to agree with them.
	/// </summary>
	public interface IHttpMonitoringParameters : INetworkMonitoringParameters {
		Uri Uri { get; }
	}
	public interface INetworkMonitoringParameters {
		string HostName { get; }

		int Port { get; }

		bool IsSecure { get; }
	}
	/// <summary>
	/// Carries an SnmpSession alongside the common host settings.
	/// </summary>
	public interface ISnmpMonitoringParameters : INetworkMonitoringParameters {
		SnmpSession Snmp { get; }
	}
	/// <summary>
	/// UNKNOWN is 0 here, so default(InkColor) is UNKNOWN, whereas ColorantIndex uses -1 for its
	/// unknown value.
	/// </summary>
	public enum InkColor {
		UNKNOWN,
		BLACK,
		CYAN,
		MAGENTA,
		YELLOW,
		WHITE,
		RED,
		GREEN,
		BLUE
	}
	public enum InputIndex {
		/// <summary>
		/// Numbered like ColorantIndex: INPUTTRAY1 is 0 and INPUTOTHER 5.
		/// </summary>
		UNKNOWN = -1,
		INPUTTRAY1,
		INPUTTRAY2,
		INPUTTRAY3,
		INPUTTRAY4,
		INPUTMANUAL,
		INPUTOTHER
	}
	public enum OutbinIndex {
		/// <summary>
		/// OUTPUTBIN1 is 0, OUTPUTBIN2 1 and OUTPUTOTHER 2, the values that an unrecognised bin
		/// takes by its position.
		/// </summary>
		UNKNOWN = -1,
		OUTPUTBIN1,
		OUTPUTBIN2,
		OUTPUTOTHER
	}
	/// <summary>
	/// Unknown is 0 and is therefore the default result type.
	/// </summary>
	public enum SnmpResultType {
		Unknown,
		IntegerArray,
		StringArray,
		ULongArray
	}
	/// <summary>
	/// STORAGEFREE takes the value after UNKNOWN, so it is -1, not 0.
	/// </summary>
	public enum StorageIndex {
		UNKNOWN = -2,
		STORAGEFREE
	}
}
namespace Renvolia.Watchdoc.Monitoring.NetMon.PWG {
	/// <summary>
	/// Unassigned members count up from the last explicit value. For example, jobStateReasons2 = 3
	/// makes processingMessage 6 and jobNaturalLanguageTag 9. New groups restart at 20, 50, 70, 90,
	/// 110, 130, 150, 170 and 190, and 2 has no name.
	/// </summary>
	public enum JmAttributeTypeTC {
		other = 1,
		jobStateReasons2 = 3,
		jobStateReasons3,
		jobStateReasons4,
		processingMessage,
		processingMessageNaturalLangTag,
		jobCodedCharSet,
		jobNaturalLanguageTag,
		jobURI = 20,
		jobAccountName,
		serverAssignedJobName,
		jobName,
		jobServiceTypes,
		jobSourceChannelIndex,
		jobSourcePlatformType,
		submittingServerName,
		submittingApplicationName,
		jobOriginatingHost,
		deviceNameRequested,
		queueNameRequested,
		physicalDevice,
		numberOfDocuments,
		fileName,
		documentName,
		jobComment,
		documentFormatIndex,
		documentFormat,
		jobPriority = 50,
		jobProcessAfterDateAndTime,
		jobHold,
		jobHoldUntil,
		outputBin,
		sides,
		finishing,
		printQualityRequested = 70,
		printQualityUsed,
		printerResolutionRequested,
		printerResolutionUsed,
		tonerEcomonyRequested,
		tonerEcomonyUsed,
		tonerDensityRequested,
		tonerDensityUsed,
		jobCopiesRequested = 90,
		jobCopiesCompleted,
		documentCopiesRequested,
		documentCopiesCompleted,
		jobKOctetsTransferred,
		sheetCompletedCopyNumber,
		sheetCompletedDocumentNumber,
		jobCollationType,
		impressionsSpooled = 110,
		impressionsSentToDevice,
		impressionsInterpreted,
		impressionsCompletedCurrentCopy,
		fullColorImpressionsCompleted,
		highlightColorImpressionsCompleted,
		pagesRequested = 130,
		pagesCompleted,
		pagesCompletedCurrentCopy,
		sheetsRequested = 150,
		sheetsCompleted,
		sheetsCompletedCurrentCopy,
		mediumRequested = 170,
		mediumConsumed,
		colorantRequested,
		colorantConsumed,
		mediumTypeConsumed,
		mediumSizeConsumed,
		jobSubmissionToServerTime = 190,
		jobSubmissionTime,
		jobStartedBeingHeldTime,
		jobStartedProcessingTime,
		jobCompletionTime,
		jobProcessingCPUTime
	}
	/// <summary>
	/// Each reason owns one bit, so a state word can hold several at once, e.g. jobHoldSpecified |
	/// jobPrinting is 0x1020.
	/// </summary>
	[Flags]
	public enum JmJobStateReasons1TC {
		other = 0x1,
		unknown = 0x2,
		jobIncoming = 0x4,
		submissionInterrupted = 0x8,
		jobOutgoing = 0x10,
		jobHoldSpecified = 0x20,
		jobHoldUntilSpecified = 0x40,
		jobProcessAfterSpecified = 0x80,
		resourcesAreNotReady = 0x100,
		deviceStoppedPartly = 0x200,
		deviceStopped = 0x400,
		jobInterpreting = 0x800,
		jobPrinting = 0x1000,
		jobCanceledByUser = 0x2000,
		jobCanceledByOperator = 0x4000,
		jobCanceledAtDevice = 0x8000,
		abortedBySystem = 0x10000,
		processingToStopPoint = 0x20000,
		serviceOffLine = 0x40000,
		jobCompletedSuccessfully = 0x80000,
		jobCompletedWithWarnings = 0x100000,
		jobCompletedWithErrors = 0x200000,
		jobPaused = 0x400000,
		jobInterrupted = 0x800000,
		jobRetained = 0x1000000
	}
	/// <summary>
	/// none is 0 and unkown is 2; the following members count up from there, so pending is 3 and
	/// completed is 9. Value 1 has no name.
	/// </summary>
	public enum JmJobStateTC {
		none,
		unkown = 2,
		pending,
		pendingHeld,
		processing,
		processingStopped,
		canceled,
		aborted,
		completed
	}
}
namespace Renvolia.Watchdoc.Monitoring.NetMon.Snmp {
	/// <summary>
	/// Every constant addresses a column of the same Printer MIB alert table entry under
	/// 1.3.6.1.2.1.43.18.1.1. The column is given by the next-to-last arc, from 2 to 9, followed by
	/// a final index arc of 1.
	/// </summary>
	public static class SnmpPrintMIB {
		/* Start of Object Identifier and Scalars Definitions */
		/// <summary>Alert Security Level.</summary>
		public const string PrintMibAlertSecurityLevel = "1.3.6.1.2.1.43.18.1.1.2.1";
		/// <summary>Alert Training Level.</summary>
		public const string PrintMibAlertTrainingLevel = "1.3.6.1.2.1.43.18.1.1.3.1";
		/// <summary>Group where the item belongs to.</summary>
		public const string PrintMibAlertGroup = "1.3.6.1.2.1.43.18.1.1.4.1";
		/// <summary>Number of the item within its group.</summary>
		public const string PrintMibAlertGroupIndex = "1.3.6.1.2.1.43.18.1.1.5.1";
		/// <summary>Location where the item is located</summary>
		public const string PrintMibAlertLocation = "1.3.6.1.2.1.43.18.1.1.6.1";
		/// <summary>The alert code.</summary>
		public const string PrintMibAlertCode = "1.3.6.1.2.1.43.18.1.1.7.1";
		/// <summary>Alert Description.</summary>
		public const string PrintMibAlertDescription = "1.3.6.1.2.1.43.18.1.1.8.1";
		/// <summary>Time when the alert was produced.</summary>
		public const string PrintMibAlertTime = "1.3.6.1.2.1.43.18.1.1.9.1";

	}
}
namespace Renvolia.Watchdoc.NetMon.Models.PrintMib {
	/// <summary>
	/// Other is 0, so the languages are numbered from EN at 1 to KO at 19.
	/// </summary>
	public enum LocaleLanguage {
		Other,
		EN,
		FR,
		DE,
		IT,
		ES,
		DK,
		NO,
		NL,
		SE,
		FI,
		PT,
		JA,
		RU,
		CS,
		PL,
		HU,
		TR,
		ZH,
		KO
	}
}
