/*
 * Vendor SNMP value sets as C# enums with explicit integer members, so a number read from a device
 * casts straight to a name and back. They cover status, inventory, counter, paper, supply and unit
 * tables, along with color, duplex, job and media codes. Host counter classes and types,
 * device-detail syntaxes and units, and banner, count-mode and print or scan function codes are
 * included as well. No type refers to another, and members with matching names in different types
 * often carry different numbers, so converting between them takes an explicit mapping rather than
 * a cast. Two km types are [Flags] bit sets combined with |, and every other type holds a single
 * code.
 */
namespace Renvolia.Tools.Networking.SNMP.SnmpMIB
{
	using System;
	using JetBrains.Annotations;

	#region Lexmark


	/// <summary>
	/// Neither 0 nor 2 has a member, so a received 2, like an unassigned field, casts to an unnamed
	/// value that Enum.IsDefined rejects.
	/// </summary>
	[PublicAPI]
	public enum LexmarkAdminStatusTC
	{

		unknown                      = 1,
		other                        = 3,
		up                           = 4,
		disabled                     = 5,

	}

	/// <summary>
	/// Numbered 1–7 with no 0 member, so an unassigned field of this type holds 0, which has no
	/// name.
	/// </summary>
	[PublicAPI]
	public enum LexmarkBaseScanCountType
	{

		// ReSharper disable InconsistentNaming

		Copy					= 0x01,
		Fax						= 0x02,
		ScanToEmail				= 0x03,
		ScanToNet				= 0x04,
		ScanToLocalHost			= 0x05,
		ScanToUsb				= 0x06,
		ScanToFtp				= 0x07,

		// ReSharper restore InconsistentNaming

	}

	/// <summary>
	/// Not a [Flags] type, but the numbers are laid out in fixed steps. Within each group of three,
	/// HighYield adds 1 and ExtraHighYield adds 2 to the base, and the groups start at 5, 21, 37
	/// and 53.
	/// </summary>
	[PublicAPI]
	public enum LexmarkCartridgeTypeTC
	{

		/// <summary>
		/// None = 0 and Unknown = 1 are separate codes here, so a zero from an unset field does not
		/// equal a device reporting Unknown.
		/// </summary>
		None                              = 0,
		Unknown                           = 1,
		Other                             = 2,
		Invalid                           = 3,
		ShipWith                          = 4,
		Standard                          = 5,
		HighYieldStandard                 = 6,
		ExtraHighYieldStandard            = 7,
		/// <summary>
		/// Each ReturnProgram member sits 16 above its Standard counterpart, e.g. HighYieldStandard
		/// 6 and HighYieldReturnProgram 22.
		/// </summary>
		ReturnProgram                     = 21,
		HighYieldReturnProgram            = 22,
		ExtraHighYieldReturnProgram       = 23,
		/// <summary>
		/// The Refilled groups lie 32 above their unrefilled bases: Standard 5 becomes
		/// RefilledStandard 37, and ReturnProgram 21 becomes RefilledReturnProgram 53. Codes 8–20,
		/// 24–36, 40–52 and above 55 are unnamed.
		/// </summary>
		RefilledStandard                  = 37,
		RefilledHighYieldStandard         = 38,
		RefilledExtraHighYieldStandard    = 39,
		RefilledReturnProgram             = 53,
		RefilledHighYieldReturnProgram    = 54,
		RefilledExtraHighYieldReturnProgram = 55,

	}

	/// <summary>
	/// Members cluster in blocks starting at 0x01, 0x20, 0x40, 0x60 and 0x80, and the values
	/// between blocks are unnamed, so 0x05 or 0x27 cast to unnamed codes.
	/// </summary>
	[PublicAPI]
	public enum LexmarkGenCountType
	{

		// ReSharper disable InconsistentNaming

		PorCount                = 0x01,
		SleepCount              = 0x02,
		HibernateCount          = 0x03,
		PrintCalibrateCount     = 0x04,

		/// <summary>
		/// No member says which unit the time entries 0x20–0x26 are counted in.
		/// </summary>
		PowerOnTime             = 0x20,
		PowerActiveTime         = 0x21,
		PowerIdleTime           = 0x22,
		PowerSleepTime          = 0x23,
		PowerHibernateTime      = 0x24,
		PowerOffTime            = 0x25,
		WarmupTotalTime         = 0x26,

		/// <summary>
		/// By value the coverage entries run Black, Cyan, Yellow, Magenta. Enum.GetValues sorts by
		/// value, so it yields them in that order rather than as Cyan, Magenta, Yellow, Black.
		/// </summary>
		LifetimeBlackCoverage   = 0x40,
		LifetimeCyanCoverage    = 0x41,
		LifetimeYellowCoverage  = 0x42,
		LifetimeMagentaCoverage = 0x43,

		FaxesSent               = 0x60,
		PaperJams               = 0x61,
		ScannerJams             = 0x62,
		LoadPaperPrompts        = 0x63,
		ChangePaperPrompts      = 0x64,
		CoverOpens              = 0x65,

		/// <summary>
		/// UsbInsertions is alone in the 0x80 block and is the highest code, so 0x81 upward is
		/// unnamed.
		/// </summary>
		UsbInsertions           = 0x80,

		// ReSharper restore InconsistentNaming
	}

	/// <summary>
	/// Plain members run 1–17. Each Option member is written as a number from 129 to 144 plus 128,
	/// which puts it 256 above its plain namesake, e.g. Duplexer 5 and OptionDuplexer 261.
	/// </summary>
	[PublicAPI]
	public enum LexmarkHwInventoryType
	{
		Unknown                 = 1,
		Other                   = 2,
		PrintEngine             = 3,
		ElectronicCard          = 4,
		Duplexer                = 5,
		InputTray               = 6,
		OutputTray              = 7,
		FinishingDevice         = 8,
		Scanner                 = 9,
		FaxCard                 = 10,
		Memory                  = 11,
		NonVolitileMemory       = 12,
		Keyboard                = 13,
		Panel                   = 14,
		CardSwipe               = 15,
		TransferUnit            = 16,
		ConnectivityModule      = 17,

		/// <summary>
		/// OptionUnknown evaluates to 257 and OptionTransferUnit to 272. PrintEngine,
		/// ElectronicCard and ConnectivityModule have no Option form, so 259, 260 and 273 are
		/// unnamed.
		/// </summary>
		OptionUnknown           = 129 + 128,
		OptionOther             = 130 + 128,
		OptionDuplexer          = 133 + 128,
		OptionInputTray         = 134 + 128,
		OptionOutputTray        = 135 + 128,
		OptionFinishingDevice   = 136 + 128,
		OptionScanner           = 137 + 128,
		OptionFaxCard           = 138 + 128,
		OptionMemory            = 139 + 128,
		OptionNonVolitileMemory = 140 + 128,
		OptionKeyboard          = 141 + 128,
		OptionPanel             = 142 + 128,
		OptionCardSwipe         = 143 + 128,
		OptionTransferUnit      = 144 + 128,

	}

	/// <summary>
	/// Each number equals the count in its member name, and Off is 1. There is no 0, and 5, 7, 8,
	/// 10, 11 and 13–15 have no name.
	/// </summary>
	[PublicAPI]
	public enum LexmarkNupNumber
	{
		Off      = 1,
		TwoUp    = 2,
		ThreeUp  = 3,
		FourUp   = 4,
		SixUp    = 6,
		NineUp   = 9,
		TwelveUp = 12,
		SixteenUp= 16
	}

	/// <summary>
	/// The high hex digit groups the members: 0x00–0x06 hold None and the Total and direct entries,
	/// then 0x1_ is print, 0x2_ copy, 0x3_ fax, 0x4_ blank and 0x5_ page counts. So CopyColor 0x22
	/// shares its high digit 2 with CopyTotal and CopyMono.
	/// </summary>
	[PublicAPI]
	public enum LexmarkPaperGeneralCountType
	{

		// ReSharper disable InconsistentNaming

		None            = 0x00,
		TotalPicked     = 0x01,
		TotalSafe       = 0x02,
		TotalMonoSafe   = 0x03,
		TotalColorSafe  = 0x04,
		PrintNHold      = 0x05,
		UsbDirect       = 0x06,

		/// <summary>
		/// Print, Copy and Fax use the low digit the same way, 0 for Total, 1 for Mono and 2 for
		/// Color: PrintColor 0x12, CopyColor 0x22, FaxColor 0x32.
		/// </summary>
		PrintTotal      = 0x10,
		PrintMono       = 0x11,
		PrintColor      = 0x12,

		CopyTotal       = 0x20,
		CopyMono        = 0x21,
		CopyColor       = 0x22,

		FaxTotal        = 0x30,
		FaxMono         = 0x31,
		FaxColor        = 0x32,

		/// <summary>
		/// In the blank block the low digit repeats the high digit of the matching block, 1 for
		/// Print, 2 for Copy and 3 for Fax, so BlankCopy is 0x42.
		/// </summary>
		BlankTotal      = 0x40,
		BlankPrint      = 0x41,
		BlankCopy       = 0x42,
		BlankFax        = 0x43,

		/// <summary>
		/// PrinterPageCount and ModularPageCount, at 0x50 and 0x51, are the highest codes. Codes
		/// 0x07–0x0F and the unused low digits of each block are unnamed.
		/// </summary>
		PrinterPageCount = 0x50,
		ModularPageCount = 0x51,

		// ReSharper restore InconsistentNaming

	}


	/// <summary>
	/// ISO and JIS sizes sit in blocks of eight, and the block start plus the digit in the name
	/// gives the value. The blocks start at IsoA 64, IsoB 72, IsoC 80, IsoEnvelopeA 96,
	/// IsoEnvelopeB 104, IsoEnvelopeC 112 and JisB 136, so IsoA4 = 64 + 4 = 68 and JisB5 = 136 + 5
	/// = 141.
	/// </summary>
	[PublicAPI]
	public enum LexmarkPaperSizeTC
	{

		/// <summary>
		/// None = 0 is what an unset field holds, while Unknown (1) and Other (2) are distinct
		/// codes.
		/// </summary>
		None                              = 0,
		Unknown                           = 1,
		Other                             = 2,
		Universal                         = 3,
		Custom                            = 4,
		Letter                            = 8,
		Legal                             = 9,
		Executive                         = 10,
		Folio                             = 11,
		Statement                         = 12,
		Oficio                            = 13,
		Tabloid                           = 14,
		BusinessCard                      = 15,
		IdCard                            = 16,
		Card3x5                           = 17,
		Card4x6                           = 18,
		BookOriginal                      = 19,
		Hagaki                            = 20,
		Card3onehalfx5                    = 21,
		Card4x8                           = 22,
		Card5x7                           = 23,
		Card10x15                         = 24,
		Card10x20                         = 25,
		Card13x18                         = 26,
		Paper12x18                        = 27,
		Sra3                              = 28,
		/// <summary>
		/// Envelope sizes fill 32–36, and 5–7, 29–31 and 37–63 have no member.
		/// </summary>
		Envelope7threequarters            = 32,
		Envelope9                         = 33,
		Envelope10                        = 34,
		EnvelopeDL                        = 35,
		EnvelopeOther                     = 36,
		/// <summary>
		/// The eighth slot of each ISO and JIS block (71, 79, 87, 103, 111, 119, 143) is unnamed
		/// because the names stop at 6. Codes 88–95 and 120–135 lie between blocks.
		/// </summary>
		IsoA0                             = 64,
		IsoA1                             = 65,
		IsoA2                             = 66,
		IsoA3                             = 67,
		IsoA4                             = 68,
		IsoA5                             = 69,
		IsoA6                             = 70,
		IsoB0                             = 72,
		IsoB1                             = 73,
		IsoB2                             = 74,
		IsoB3                             = 75,
		IsoB4                             = 76,
		IsoB5                             = 77,
		IsoB6                             = 78,
		IsoC0                             = 80,
		IsoC1                             = 81,
		IsoC2                             = 82,
		IsoC3                             = 83,
		IsoC4                             = 84,
		IsoC5                             = 85,
		IsoC6                             = 86,
		IsoEnvelopeA0                     = 96,
		IsoEnvelopeA1                     = 97,
		IsoEnvelopeA2                     = 98,
		IsoEnvelopeA3                     = 99,
		IsoEnvelopeA4                     = 100,
		IsoEnvelopeA5                     = 101,
		IsoEnvelopeA6                     = 102,
		IsoEnvelopeB0                     = 104,
		IsoEnvelopeB1                     = 105,
		IsoEnvelopeB2                     = 106,
		IsoEnvelopeB3                     = 107,
		IsoEnvelopeB4                     = 108,
		IsoEnvelopeB5                     = 109,
		IsoEnvelopeB6                     = 110,
		IsoEnvelopeC0                     = 112,
		IsoEnvelopeC1                     = 113,
		IsoEnvelopeC2                     = 114,
		IsoEnvelopeC3                     = 115,
		IsoEnvelopeC4                     = 116,
		IsoEnvelopeC5                     = 117,
		IsoEnvelopeC6                     = 118,
		JisB0                             = 136,
		JisB1                             = 137,
		JisB2                             = 138,
		JisB3                             = 139,
		JisB4                             = 140,
		JisB5                             = 141,
		JisB6                             = 142,

	}


	/// <summary>
	/// No 0 member; 26–31 are unnamed, and Customtype1–6 take 32–37, so Customtype n is 31 + n
	/// (Customtype4 = 35).
	/// </summary>
	[PublicAPI]
	public enum LexmarkPaperTypeTC
	{

		Unknown                         = 1,
		Other                           = 2,
		Plain                           = 3,
		Cardstock                       = 4,
		Transparancy                    = 5,
		Recycled                        = 6,
		Labels                          = 7,
		VinylLabels                     = 8,
		Bond                            = 9,
		Letterhead                      = 10,
		Preprinted                      = 11,
		Colored                         = 12,
		Light                           = 13,
		Heavy                           = 14,
		RoughOrCotton                   = 15,
		Envelope                        = 16,
		PremimuPlain                    = 17,
		ColorLokCertifiedPlain          = 18,
		LexmarkPerfectFinishPhoto       = 19,
		LexmarkPhoto                    = 20,
		GlossyPhoto                     = 21,
		MattePhoto                      = 22,
		InkjetMatteBrochure             = 23,
		InkjetGlossyBrochure            = 24,
		IronOnTransfer                  = 25,
		Customtype1                     = 32,
		Customtype2                     = 33,
		Customtype3                     = 34,
		Customtype4                     = 35,
		Customtype5                     = 36,
		Customtype6                     = 37,
	}

	/// <summary>
	/// Runs 1–6 with no 0, so an unassigned field is an unnamed value rather than unknown.
	/// </summary>
	[PublicAPI]
	public enum LexmarkStatus
	{

		unknown                      = 1,
		other                        = 2,
		ok                           = 3,
		offline                      = 4,
		warning                      = 5,
		broken                       = 6,

	}

	/// <summary>
	/// Filled is 1 and Consumed 2 here, while PrtMarkerSuppliesClassTC uses receptacleThatIsFilled
	/// 4 and supplyThatIsConsumed 3. Casting a Consumed value (2) into that enum gives unknown, so
	/// conversion between the two needs a per-member map.
	/// </summary>
	[PublicAPI]
	public enum LexmarkSupplyClass
	{

		// ReSharper disable EnumUnderlyingTypeIsInt

		None						= 0x00,
		Filled						= 0x01,
		Consumed					= 0x02,

		// ReSharper restore EnumUnderlyingTypeIsInt

	}

	/// <summary>
	/// Contiguous 0–6 with None as the default, so Invalid (6) is the highest code.
	/// </summary>
	[PublicAPI]
	public enum LexmarkSupplyStatus
	{

		// ReSharper disable InconsistentNaming

		None						= 0x00,
		Other						= 0x01,
		Unknown						= 0x02,
		Ok							= 0x03,
		Low							= 0x04,
		Empty						= 0x05,
		Invalid						= 0x06,

		// ReSharper restore InconsistentNaming

	}

	/// <summary>
	/// Numbered independently of PrtMarkerSuppliesTypeTC: Toner is 6 here but toner is 3 there, and
	/// Fuser is 9 here against fuser 15. An integer cast between the two changes meaning.
	/// </summary>
	[PublicAPI]
	public enum LexmarkSupplyTypeTC
	{

		None                     = 0,
		Unknown                  = 1,
		Other                    = 2,
		InkCartridge             = 3,
		InkBottle                = 4,
		InkPrinthead             = 5,
		Toner                    = 6,
		Photoconductor           = 7,
		TransferModule           = 8,
		Fuser                    = 9,
		WastetonerBox            = 10,
		Staples                  = 11,
		HolepunchBox             = 12,

	}

	/// <summary>
	/// Numbered 1–5 with no 0 member.
	/// </summary>
	[PublicAPI]
	public enum LexmarkSwInventoryType
	{

		unknown						= 1,
		other						= 2,
		operatingSystem				= 3,
		hardware					= 4,
		application					= 5,

	}

	/// <summary>
	/// Units come in runs: 0x00–0x05 counts, 0x10–0x14 lengths, 0x15–0x16 weights and 0x20–0x29
	/// times. Codes 0x06–0x0F, 0x17–0x1F and above 0x29 are unnamed.
	/// </summary>
	[PublicAPI]
	public enum LexmarkUnitsTC
	{

		// ReSharper disable InconsistentNaming

		None						= 0x00,
		Unknown						= 0x01,
		Other						= 0x02,
		Item						= 0x03,
		Sides						= 0x04,
		Sheets						= 0x05,

		Millimeters                 = 0x10,
		Centimeters                 = 0x11,
		Meters						= 0x12,
        Inches						= 0x13,
        Feet						= 0x14,

		/// <summary>
		/// Grams and Ounces continue the 0x1_ run of the lengths, so the high hex digit alone does
		/// not tell a length from a weight.
		/// </summary>
		Grams						= 0x15,
		Ounces						= 0x16,

		/// <summary>
		/// Within 0x20–0x29 the value rises with the span of the unit, from Nanoseconds lowest to
		/// Years highest, so ordering by value orders by unit size.
		/// </summary>
		Nanoseconds					= 0x20,
		Microseconds				= 0x21,
		Milliseconds				= 0x22,
		Seconds						= 0x23,
		Minutes						= 0x24,
		Hours						= 0x25,
		Days						= 0x26,
		Weeks						= 0x27,
		Months						= 0x28,
		Years						= 0x29,

		// ReSharper restore InconsistentNaming

	}



	#endregion



	#region Samsung...


	/// <summary>
	/// Codes 1–3 only, and 0 has no name.
	/// </summary>
	[PublicAPI]
	public enum SamsungColorMode
	{

		FullColor = 1,
		SingleColor = 2,
		MonoColor = 3,

	}

	[PublicAPI]
	public enum SamsungDuplexMode
	{

		Simple = 1,
		Duplex = 2,
		DuplexSingle = 3,

	}

	/// <summary>
	/// Codes cluster at 1–6, 11–12 and 21, while 7–10 and 13–20 have no member.
	/// </summary>
	[PublicAPI]
	public enum SamsungJobType
	{

		Print = 1,
		Copy = 2,
		FaxIn = 3,
		FaxOut = 4,
		Scan = 5,
		Report = 6,
		DigitalSend = 11,
		DigitalReceive = 12,
		LocalStorage = 21,

	}

	/// <summary>
	/// Contiguous 1–32 with no 0. The plain variants at 25–30 are codes of their own, so LetterP
	/// (25) and Letter (3) compare unequal by value.
	/// </summary>
	[PublicAPI]
	public enum SamsungMediaSize
	{

		Small = 1,
		Large = 2,
		Letter = 3,
		Legal = 4,
		A4 = 5,
		Executive = 6,
		JisB5 = 7,
		IsoB5 = 8,
		Com10 = 9,
		Monarch = 10,
		Dl = 11,
		C5 = 12,
		PostA6 = 13,
		C6 = 14,
		Folio = 15,
		A5 = 16,
		Statement = 17,
		A6 = 18,
		Ledger = 19,
		A3 = 20,
		JisB4 = 21,
		Jpost = 22,
		Jpostd = 23,
		Custom = 24,
		LetterP = 25, // Letter Plain
		A4P = 26, // A4 Plain
		JisB5P = 27, // JIS B5 Plain
		A5P = 28, // A5 Plain
		ExecutiveP = 29, // Executive Plain
		StatementP = 30, // Statement Plain
		A3Over = 31, // A3 oversize
		B5Envelope = 32,

	}

	/// <summary>
	/// Shares its numbers with PrtMarkerSuppliesSupplyUnitTC for every name the two have in common
	/// (Hours 0x0b = 11, Percent 0x13 = 19), so a cast between them keeps the unit. This enum has
	/// no 0 member and adds EquivalentImpressions.
	/// </summary>
	[PublicAPI]
	public enum SamsungUnit
	{

		// ReSharper disable InconsistentNaming

		Other						= 0x01,
		Unknown						= 0x02,
		TenThousandthsOfInches      = 0x03,
		Micrometers					= 0x04,
		Impressions					= 0x07,
		Sheets						= 0x08,
		Hours						= 0x0b,
		ThousandthsOfOunces			= 0x0c,
		TenthsOfGrams				= 0x0d,
		HundrethsOfFluidOunces	    = 0x0e,
		TenthsOfMilliliters		    = 0x0f,
		Feet						= 0x10,
		Meters						= 0x11,
		Items						= 0x12,
		Percent						= 0x13,
		/// <summary>
		/// 0x64 is 100, well past Percent at 0x13, so a range test over 1–0x13 leaves it out.
		/// </summary>
		EquivalentImpressions		= 0x64,

		// ReSharper restore InconsistentNaming

	}


	#endregion



	#region Sharp...

	/// <summary>
	/// Codes 1–7 without gaps and no 0 member.
	/// </summary>
	[PublicAPI]
	public enum SharpHostCounterClass
	{

		other						= 0x01,
		unknown						= 0x02,
		general						= 0x03,
		document					= 0x04,
		auxiliary					= 0x05,
		waste						= 0x06,
		maintenance					= 0x07,

	}

	/// <summary>
	/// Sparse: 3–9, 0x18–0x1B, 0x39–0x3B and 0x54–0x59 have no member. The single-color and
	/// three-color counts are spread over 0x30–0x31, 0x37–0x38, 0x50–0x53 and 0x5A–0x5D rather than
	/// sitting in one range.
	/// </summary>
	[PublicAPI]
	public enum SharpHostCounterType
	{

		// ReSharper disable InconsistentNaming

		other						= 0x01,
		unknown						= 0x02,
		configChanges				= 0x0a,
		mediaChanges				= 0x0b,
		totalAlerts					= 0x0c,
		criticalAlerts				= 0x0d,
		memoryAllocErrors			= 0x0e,
		memoryAllocWarnings			= 0x0f,
		storageAllocErrors			= 0x10,
		storageAllocWarnings		= 0x11,
		localStorageKOctets			= 0x12,
		remoteStorageKOctets		= 0x13,
		totalSeconds				= 0x14,
		downSeconds					= 0x15,
		maintenanceSeconds			= 0x16,
		processingSeconds			= 0x17,
		inputImages					= 0x1C,
		outputImages				= 0x1D,
		inputKOctets				= 0x1e,
		outputKOctets				= 0x1f,
		inputPackets				= 0x20,
		outputPackets				= 0x21,
		inputMessages				= 0x22,
		outputMessages				= 0x23,
		inputTransactions			= 0x24,
		outputTransactions			= 0x25,
		inputJobs					= 0x26,
		outputJobs					= 0x27,
		abortedJobs					= 0x28,
		canceledJobs				= 0x29,
		completedJobs				= 0x2a,
		completedBlackJobs			= 0x2b,
		completedFullColorJobs		= 0x2c,
		completedHighlightColorJobs	= 0x2d,
		completedFinisherJobs		= 0x2e,
		completedTwoSidedJobs    	= 0x2f,
		completedSingleColorJobs    = 0x30,
		completedThreeColorJobs     = 0x31,
		totalImages					= 0x32,
		blackImages					= 0x33,
		blankImages					= 0x34,
		fullColorImages				= 0x35,
		highlightColorImages		= 0x36,
		singleColorImages        	= 0x37,
		threeColorImages         	= 0x38,
		/// <summary>
		/// Impressions fill 0x3C–0x45 and sheets 0x46–0x4F, each listing total, black, blank,
		/// fullColor and highlightColor, then the TwoSided forms in the same order. A TwoSided
		/// member is therefore its one-sided namesake plus 5: blackImpressions 0x3D and
		/// blackTwoSidedImpressions 0x42.
		/// </summary>
		totalImpressions			= 0x3c,
		blackImpressions			= 0x3d,
		blankImpressions			= 0x3e,
		fullColorImpressions		= 0x3f,
		highlightColorImpressions	= 0x40,
		totalTwoSidedImpressions    = 0x41,
		blackTwoSidedImpressions    = 0x42,
		blankTwoSidedImpressions    = 0x43,
		fullColorTwoSidedImpressions= 0x44,
		highlightColorTwoSidedImpressions = 0x45,
		totalSheets              	= 0x46,
		blackSheets              	= 0x47,
		blankSheets              	= 0x48,
		fullColorSheets          	= 0x49,
		highlightColorSheets     	= 0x4a,
		totalTwoSidedSheets      	= 0x4b,
		blackTwoSidedSheets      	= 0x4c,
		blankTwoSidedSheets      	= 0x4d,
		fullColorTwoSidedSheets  	= 0x4e,
		highlightColorTwoSidedSheets = 0x4f,
		/// <summary>
		/// The single- and three-color impression and sheet counts pair one-sided and TwoSided the
		/// same way but step by 1, e.g. singleColorImpressions 0x50 and
		/// singleColorTwoSidedImpressions 0x51.
		/// </summary>
		singleColorImpressions      = 0x50,
		singleColorTwoSidedImpressions = 0x51,
		threeColorImpressions    	= 0x52,
		threeColorTwoSidedImpressions = 0x53,
		singleColorSheets        	= 0x5A,
		singleColorTwoSidedSheets   = 0x5b,
		threeColorSheets         	= 0x5c,
		threeColorTwoSidedSheets    = 0x5d,

		// ReSharper restore InconsistentNaming

	}

	/// <summary>
	/// Contiguous 1–0x10 (16) with no 0 member.
	/// </summary>
	[PublicAPI]
	public enum XcmGenOptionValueSyntax
	{

		other						= 0x01,
		unknown						= 0x02,
		integerNumber				= 0x03,
		integerCounter				= 0x04,
		integerEnum					= 0x05,
		integerGauge				= 0x06,
		integerIndex				= 0x07,
		integerTruthValue			= 0x08,
		oidObject					= 0x09,
		oidAutonomous				= 0x0a,
		stringBinary				= 0x0b,
		stringDisplay				= 0x0c,
		stringLocalization			= 0x0d,
		stringCodedCharSet			= 0x0e,
		stringDynamicLocalization	= 0x0f,
		stringUtf8Localization		= 0x10

	}

	/// <summary>
	/// monday is 1 and sunday 7, unlike System.DayOfWeek where Sunday is 0. Casting a DayOfWeek
	/// value gives the right member for Monday to Saturday but an unnamed 0 for Sunday.
	/// </summary>
	[PublicAPI]
	public enum XcmHrDevCalendarDayOfWeek
	{

		monday						= 0x01,
		tuesday						= 0x02,
		wednesday					= 0x03,
		thursday					= 0x04,
		friday						= 0x05,
		saturday					= 0x06,
		sunday						= 0x07,
		/// <summary>
		/// From everyDay (8) on the members are not single weekdays, so 1–7 is the weekday range.
		/// </summary>
		everyDay					= 0x08,
		businessOpenDay				= 0x09,
		businessClosedDay			= 0x0a,
		businessHoliday				= 0x0b,

	}

	/// <summary>
	/// Sparse codes run from 0 to 0x119 (281), with gaps such as 0x27–0x28, 0x2d–0x32 and 0x41–0x46
	/// left unnamed.
	/// </summary>
	[PublicAPI]
	public enum XcmHrDevDetailType
	{

		// ReSharper disable InconsistentNaming

		none						= 0x00,
		other						= 0x01,
		unknown						= 0x02,
		deviceName					= 0x03,
		deviceAlias					= 0x04,
		deviceType					= 0x05,
		deviceDescription			= 0x06,
		deviceID					= 0x07,
		deviceTree					= 0x08,
		deviceContext				= 0x09,
		deviceManufacturer			= 0x0a,
		deviceModel					= 0x0b,
		deviceSerialNumber			= 0x0c,
		deviceVendor				= 0x0d,
		deviceVersion				= 0x0e,
		deviceServiceByCustomer		= 0x0f,
		deviceReplaceByCustomer		= 0x10,
		deviceServicePlanName		= 0x11,
		deviceServicePlanPassword	= 0x12,
		deviceReplaceByWarranty		= 0x13,
		deviceLifetimeUsage			= 0x14,
		deviceReorderLifetimeLimit	= 0x15,
		deviceWarningLifetimeLimit	= 0x16,
		deviceReplaceLifetimeLimit	= 0x17,
		deviceMaximumLifetimeLimit	= 0x18,
		deviceDaysUntilReorderMsg	= 0x19,
		deviceDaysUntilWarningMsg	= 0x1a,
		deviceDaysUntilReplaceMsg	= 0x1b,
		deviceDaysUntilMaximumMsg	= 0x1c,
		deviceLifetimeMsgDisplay	= 0x1d, 
		deviceAccountingUsage		= 0x1e,
		deviceReorderOnDate			= 0x1f,
		deviceWarningOnDate			= 0x20,
		deviceReplaceOnDate			= 0x21,
		deviceMaximumOnDate			= 0x22, 
		deviceLifetimeErrorCount	= 0x23,
		deviceLifetimeErrorLimit	= 0x24,
		deviceLifetimeWarningCount	= 0x25,
		deviceLifetimeWarningLimit	= 0x26,
		deviceTriggerDaysForReorder	= 0x29, 
		deviceTriggerDaysForWarning	= 0x2a, 
		deviceTriggerDaysForReplace	= 0x2b,
		deviceTriggerDaysForMaximum	= 0x2c,
		deviceReorderMsgSentDate	= 0x33, 
		deviceWarningMsgSentDate	= 0x34, 
		deviceReplaceMsgSentDate	= 0x35,
		deviceMaximumMsgSentDate	= 0x36,
		deviceReorderToVendorDate	= 0x37, 
		deviceReorderConfirmDate	= 0x38, 
		deviceReplaceDate			= 0x39,
		deviceReplaceSystemUsage	= 0x3a,
		deviceReplaceWithGeneric	= 0x3b,
		deviceHelpName				= 0x3c,
		deviceHelpAddress			= 0x3d,
		deviceHelpDescription		= 0x3e,
		deviceHelpLocation			= 0x3f,
		deviceHelpURI				= 0x40,
		deviceTranslatorSupport		= 0x47,
		deviceTranslatorReady		= 0x48,
		deviceInitialValueJobSupport= 0x49,
		deviceInitialValueDocSupport= 0x4a,
		deviceMultipleDocSupport	= 0x4b,
		deviceCancelDocSupport		= 0x4c,
		deviceForeignJobsVisible	= 0x4d,
		deviceInitialValueJobDefault   = 0x4e,
		deviceInitialValueDocDefault   = 0x4f,
		deviceInputMaxSpeedTrafficUnit = 0x50,
		deviceInputMaxSpeedTimeUnit    = 0x51,
		deviceInputMaxSpeed            = 0x52,
		deviceOutputMaxSpeedTrafficUnit = 0x53,
		deviceOutputMaxSpeedTimeUnit    = 0x54,
		deviceOutputMaxSpeed            = 0x55,
		deviceFeedResolutionSupport     = 0x56,
		deviceXFeedResolutionSupport     = 0x57,
		deviceSchedulerSupport          = 0x58,
		deviceSchedulerReady            = 0x59,
		devicePhysicalNameSupport       = 0x5a,
		devicePhysicalNameReady         = 0x5b,
		deviceLogicalNameSupport        = 0x5c,
		deviceLogicalNameReady          = 0x5d,
		devicePhysicalIndexSupport      = 0x5e,
		devicePhysicalIndexReady        = 0x5f,
		deviceLogicalIndexSupport       = 0x60,
		deviceLogicalIndexReady         = 0x61,
		deviceJobServiceDeviceIndex     = 0x62,
		deviceJobHistoryDeviceIndex     = 0x63,
		deviceFontIndexSupport          = 0x64,
		deviceFontIndexReady            = 0x65,
		deviceResourceIndexSupport      = 0x66,
		deviceResourceIndexReady        = 0x67,
		devicePowerModeName             = 0x6e,
		devicePowerModeType             = 0x6f,
		devicePowerModeDescription      = 0x70,
		devicePowerModeSupport          = 0x71,
		devicePowerTimeUnit             = 0x72,
		devicePowerWarmerSupport        = 0x73,
		devicePowerCoolerSupport        = 0x74,
		devicePowerWarmerDelay          = 0x75,
		devicePowerWarmerDuration       = 0x76,
		devicePowerCoolerDelay          = 0x77,
		devicePowerCoolerDuration       = 0x78,
		devicePowerWarmerTrigger        = 0x79,
		devicePowerCoolerTrigger        = 0x7a,
		deviceNextWarmerModeIndex       = 0x7b,
		deviceNextCoolerModeIndex       = 0x7c,
		deviceEnergyStarSuspendMode     = 0x7d,
		deviceProcessorFrwID            = 0x82,
		deviceNetworkIfIndex            = 0x8c,
		deviceDiskStorageAccess         = 0xa0,
		deviceDiskStorageMedia          = 0xa1,
		deviceDiskStorageRemovable      = 0xa2,
		deviceDiskStorageCapacity       = 0xa3,
		deviceMemorySize                = 0xaa,
		deviceConfigurationSetting      = 0xb4,
		deviceTimezone                  = 0xb5,
		deviceJobIncompleteTimeout      = 0xbf,
		deviceJobProgrammingTimeout     = 0xc0,
		deviceJobHoldDeleteTimeout      = 0xc1,
		deviceJobPauseResumeTimeout     = 0xc2,
		deviceGuestJobPolicy            = 0xc8,
		deviceAlienJobPolicy            = 0xc9,
		deviceEventLogFullPolicy        = 0xca,
		deviceJobLogFullPolicy          = 0xcb,
		deviceRequestLogFullPolicy      = 0xcc,
		deviceUniversalProductCode      = 0xd2,
		deviceModelName                 = 0xd3,
		deviceModelDescription          = 0xd4,
		deviceModelNumber               = 0xd5,
		deviceManufacturerURI           = 0xdc,
		deviceModelURI                  = 0xdd,
		deviceServiceUsage              = 0xe6,
		deviceDeltaServiceUsage         = 0xe7,
		deviceRolloverValue             = 0xe8,
		deviceCPMenuControl             = 0xeb,
		deviceUsageWarningThreshold     = 0xf0,
		deviceLifetimeAvgCoverage       = 0xfa,
		deviceLifeRemainingPercent      = 0xfb,
		deviceRemainingImpressions      = 0xfc,
		deviceSuppliesClass             = 0xfd,
		deviceSupplyUnit                = 0xfe,
		deviceSuppliesMaxCapacity       = 0xff,
		/// <summary>
		/// deviceSuppliesCurrentLevel (0x100 = 256) is the first code beyond a byte. An unchecked
		/// cast to byte wraps it to 0, and deviceStatus 0x10E to 14.
		/// </summary>
		deviceSuppliesCurrentLevel      = 0x100,
		deviceInstallDate               = 0x104,
		deviceStatus                    = 0x10e,
		deviceFaxCountry                = 0x118,
		deviceFaxDialType               = 0x119,

		// ReSharper restore InconsistentNaming

	}

	/// <summary>
	/// Contiguous 0–0x1D. Members such as classGenOptionValueSyntax and classHrDevTrafficUnit share
	/// names with enums in this file, but nothing in the code ties a class value to one of those
	/// types.
	/// </summary>
	[PublicAPI]
	public enum XcmHrDevDetailUnitClass
	{

		// ReSharper disable InconsistentNaming

		none						= 0x00,
		other						= 0x01,
		unknown						= 0x02,
		classGenOptionValueSyntax	= 0x03,
		classDateAndTime			= 0x04,
		classHrDevCalendarDayOfWeek	= 0x05,
		classHrDevCalendarTimeOfDay	= 0x06,
		classHrDevMgmtCommandRequest = 0x07,
		classHrDevPowerTimeUnit		= 0x08,
		classHrDevTrafficUnit		= 0x09,
		classRowPersistence			= 0x0a,
		classRowPersistenceMask		= 0x0b,
		classLogFullPolicy			= 0x0c,
		classLogFullPolicyMask		= 0x0d,
		classHrDevInfoStatus		= 0x0e,
		classHrDevInfoStatusMask	= 0x0f,
		classHrDevInfoXStatus		= 0x10,
		classHrDpaState				= 0x11,
		classHrDpaConditions		= 0x12,
		classHrDpaAvailability		= 0x13,
		classHrDpaObjectClassSupport= 0x14,
		classHrDpaJobValidateSupport = 0x15,
		classJMJobState				= 0x16,
		classJMJobStateMask			= 0x17,
		classSecGuestJobPolicy		= 0x18,
		classSecGuestJobPolicyMask	= 0x19,
		classSecPosixRights			= 0x1a,
		classSecPosixVerbs			= 0x1b,
		classSvcMonJobConfirmSupport = 0x1c,
		classSvcMonAttachmentPDLSupport = 0x1d,

		// ReSharper restore InconsistentNaming

	}


	/// <summary>
	/// Contiguous 1–0x0d (13) with no 0 member.
	/// </summary>
	[PublicAPI]
	public enum XcmHrDevPowerTimeUnit
	{

		// ReSharper disable InconsistentNaming

		other						= 0x01,
		unknown						= 0x02,
		microsecond					= 0x03,
		millisecond					= 0x04,
		second						= 0x05,
		kilosecond					= 0x06,
		megasecond					= 0x07,
		minute						= 0x08,
		hour						= 0x09,
		day							= 0x0a,
		week						= 0x0b,
		month						= 0x0c,
		year						= 0x0d,

		// ReSharper restore InconsistentNaming

	}

	/// <summary>
	/// Codes 3–10 (0x03–0x0a) are unnamed, and from binaryBit 0x0b the codes run without gaps to
	/// weightKilogram 0x2d.
	/// </summary>
	[PublicAPI]
	public enum XcmHrDevTrafficUnit
	{
		// ReSharper disable InconsistentNaming

		other						= 0x01,
		unknown						= 0x02,
		binaryBit					= 0x0b,
		binaryNibble				= 0x0c,
		binaryOctet					= 0x0d,
		binaryLine					= 0x0e,
		textCharacter				= 0x0f,
		textWord					= 0x10,
		textLine					= 0x11,
		textSentence				= 0x12,
		textParagraph				= 0x13,
		mediaBlock					= 0x14,
		mediaSector					= 0x15,
		mediaRow					= 0x16,
		mediaColumn					= 0x17,
		mediaPacket					= 0x18,
		mediaCell					= 0x19,
		mediaImage					= 0x1a,
		mediaImpression				= 0x1b,
		mediaSheet					= 0x1c,
		lengthInch					= 0x1d,
		lengthFoot					= 0x1e,
		lengthYard					= 0x1f,
		lengthMile					= 0x20,
		lengthMicrometer			= 0x21,
		lengthMillimeter			= 0x22,
		lengthCentimeter			= 0x23,
		lengthMeter					= 0x24,
		lengthKilometer				= 0x25,
		volumeMicroliter			= 0x26,
		volumeMilliliter			= 0x27,
		volumeLiter					= 0x28,
		volumeKiloliter				= 0x29,
		weightMicrogram				= 0x2a,
		weightMilligram				= 0x2b,
		weightGram					= 0x2c,
		weightKilogram				= 0x2d,

		// ReSharper restore InconsistentNaming

	}


	/// <summary>km-printer-MIB</summary>
	[PublicAPI]
	public enum kmPrtBanner
	{
		/// <summary>バナーページなし</summary>
		notSupported = 0,
		/// <summary>バナーページあり</summary>
		yes = 3,
		/// <summary>バナーページのオプションを持たない</summary>
		no = 4
	}

	/// <summary>km-system-MIB</summary>
	[PublicAPI]
	public enum kmSysBannerCountMode
	{
		/// <summary>未設定</summary>
		unknown = 0,
		/// <summary>モードＩ</summary>
		mode1 = 1,
		/// <summary>モードＩＩ</summary>
		mode2 = 2,
		/// <summary>モードＩＩＩ</summary>
		mode3 = 3,
		/// <summary>モードⅣ</summary>
		mode4 = 4
	}

	/// <summary>
	/// Same names and numbers as kmSysDuplexCountMode and kmSysLargeSizeCountMode, so an integer
	/// cast between any two of the three keeps the member.
	/// </summary>
	[PublicAPI]
	public enum kmSysBannerDoubleCountMode
	{
		/// <summary>未設定</summary>
		unknown = 0,
		/// <summary>1回カウント</summary>
		singleCount = 1,
		/// <summary>2回カウント</summary>
		doubleCount = 2
	}

	/// <summary>
	/// [Flags] lets members be combined with |: total | bw | fourColor is 0x07, and ToString gives
	/// "total, bw, fourColor". All nine bits together make 0x1FF, and with no 0 member an empty set
	/// prints as "0".
	/// </summary>
	[PublicAPI][Flags]
	public enum kmSysColorCountSupportType
	{
		/// <summary>総印刷枚数</summary>
		total = 0x0001,
		/// <summary>BW</summary>
		bw = 0x0002,
		/// <summary>4色フルカラー</summary>
		fourColor = 0x0004,
		/// <summary>3色フルカラー</summary>
		threeColor = 0x0008,
		/// <summary>CMY</summary>
		cmy = 0x0010,
		/// <summary>RGB</summary>
		rgb = 0x0020,
		/// <summary>単色</summary>
		monoColor = 0x0040,
		/// <summary>紙パスPRT</summary>
		paperPath = 0x0080,

		// そのほかの値
		twoColor = 0x0100
	}

	/// <summary>
	/// Each member is a single bit, and they combine with |. All of them together make 0xFEF, and
	/// HasFlag(JamCounter) on 0x81 is true.
	/// </summary>
	[PublicAPI][Flags]
	public enum kmSysCounterSupportedType
	{
		GeneralCounter = 0x01,
		PrintFunctionCounter = 0x02,
		ScanFunctionCounter = 0x04,
		PaperSizeCounter = 0x08,
		/// <summary>
		/// No member holds bit 0x10, so ToString prints a value with that bit set, such as 0x11, as
		/// the number 17 rather than as names.
		/// </summary>
		TonerLifeCounter = 0x20,
		ServiceGeneralCounter = 0x40,
		JamCounter = 0x80,
		TroubleCounter = 0x100,
		UnitLifeCounter = 0x200,
		OsCounter = 0x0400,
		ResolutionCounter = 0x0800
	}

	[PublicAPI]
	public enum kmSysDuplexCountMode
	{
		/// <summary>未設定</summary>
		unknown = 0,
		/// <summary>1回カウント</summary>
		singleCount = 1,
		/// <summary>2回カウント</summary>
		doubleCount = 2
	}

	[PublicAPI]
	public enum kmSysLargeSizeCountMode
	{
		/// <summary>未設定</summary>
		unknown = 0,
		/// <summary>1回カウント</summary>
		singleCount = 1,
		/// <summary>2回カウント</summary>
		doubleCount = 2
	}

	/// <summary>
	/// noLargeSize, being 0, is what an unset field holds, and the modes run 1–3.
	/// </summary>
	[PublicAPI]
	public enum kmSysLargeSizeMode
	{
		/// <summary>除外する</summary>
		noLargeSize = 0,
		/// <summary>モードＡ</summary>
		modeA = 1,
		/// <summary>モードＢ</summary>
		modeB = 2,
		/// <summary>モードＣ</summary>
		modeC = 3
	}

	/// <summary>km-print-function-MIB</summary>
	[PublicAPI]
	public enum kmSysPrintFunctionColorIndex
	{
		/// <summary>単色</summary>
		bw = 1,
		/// <summary>4色フルカラー</summary>
		fourColor = 2,
		/// <summary>モノカラー</summary>
		monoColor = 3,
		/// <summary>2色フルカラー</summary>
		twoColor = 4
	}

	/// <summary>
	/// Shares member names with kmSysPrintFunctionColorIndex but not numbers: monoColor is 6 here
	/// and 3 there, and twoColor is 8 here and 4 there. Values must be mapped by name, not cast.
	/// </summary>
	[PublicAPI]
	public enum kmSysPrintFunctionColorType
	{
		/// <summary>no colour type (the number is not confirmed)</summary>
		undefined = 0,
		/// <summary>単色</summary>
		bw = 1,
		/// <summary>4色フルカラー</summary>
		fourColor = 2,
		/// <summary>単色</summary>
		monoColor = 6,
		/// <summary>紙パスPRT</summary>
		paperPath = 7,
		/// <summary>2色</summary>
		twoColor = 8
	}

	/// <summary>
	/// Codes 1, 2, 5 and 6 only, so 0, 3 and 4 have no member.
	/// </summary>
	[PublicAPI]
	public enum kmSysPrintFunctionType
	{
		/// <summary>コピープリント</summary>
		copyFunction = 1,
		/// <summary>プリンタ動作</summary>
		printFunction = 2,
		/// <summary>レポートプリント</summary>
		reportPrint = 5,
		/// <summary>総印刷枚数</summary>
		totalPrint = 6,
	}

	/// <summary>km-scan-function-MIB</summary>
	[PublicAPI]
	public enum kmSysScanFunctionType
	{
		/// <summary>未設定(その他)</summary>
		other = 0,
		/// <summary>総合送信枚数</summary>
		sendTotal = 1,
		/// <summary>スキャナ機能枚数</summary>
		scanner = 4,
		/// <summary>ファクス機能枚数</summary>
		fax = 5
	}

	/// <summary>
	/// Contiguous 0–7, with total = 0 as both the first code and the value of an unset field.
	/// </summary>
	[PublicAPI]
	public enum kmSysSizeFunction
	{
		/// <summary>全て対象</summary>
		total = 0,
		/// <summary>コピープリント</summary>
		copyFunction = 1,
		/// <summary>プリンタ動作</summary>
		printFunction = 2,
		/// <summary>iFax受信印刷</summary>
		iFaxReceiveFunction = 3,
		/// <summary>Fax受信印刷</summary>
		faxReceiveFunction = 4,
		/// <summary>カラー印刷</summary>
		colorPrintFunction = 5,
		/// <summary>単色機能印刷</summary>
		blackPrintFunction = 6,
		/// <summary>2色機能印刷</summary>
		twoColorPrintFunction = 7
	}


	#endregion


}
