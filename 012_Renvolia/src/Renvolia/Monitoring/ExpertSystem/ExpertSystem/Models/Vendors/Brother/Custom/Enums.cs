/*
 * Enums of Brother-specific numeric codes for cartridge level, colour, function counters,
 * maintenance items, paper size, scan source and supply status. Every member has an explicit
 * value, so casting a raw integer relies on these numbers staying unchanged.
 */
namespace Renvolia.Monitoring.ExpertSystem.ExpertSystem.Models.Vendors.Brother.Custom
{
	/// <summary>
	/// Values 1 to 4 mean the same as the first four of BrotherSupplyStatus, which adds
	/// EmptyWarning (5) and Ended (6).
	/// </summary>
	public enum BrotherCartridgeLevel
	{
		full = 1,
		low = 2,
		empty = 3,
		noCartridge = 4
	}

	public enum BrotherColor
	{
		/// <summary>
		/// Black alone is 49, the same number as BrotherMaintenanceType.TonerBlackStatus; any other
		/// integer cast to this type has no named member.
		/// </summary>
		black = 49
	}

	public enum BrotherFunctionType
	{
		/// <summary>
		/// Totals take 1 to 3, colour 4 to 6 and mono 7 to 9, but the function order changes per
		/// block: pc print, fax, copy for totals and mono, and copy, pc print, fax for colour, so
		/// copy colour is 4 and copy mono is 9.
		/// </summary>
		pcPrinttotal = 1,
		faxtotal = 2,
		copytotal = 3,
		copycolor = 4,
		pcPrintcolor = 5,
		faxcolor = 6,
		pcPrintmono = 7,
		faxmono = 8,
		copymono = 9
	}

	public enum BrotherMaintenanceType
	{
		/// <summary>
		/// Codes are sparse, with gaps such as 3 to 16 and 56 to 64, so stepping through a numeric
		/// range hits many integers with no name.
		/// </summary>
		PageCounter = 0,
		MonoPageCounter = 1,
		ColorPageCounter = 2,
		DrumCount = 17,
		ImageCountBlack = 18,
		ImageCountCyan = 19,
		ImageCountMagenta = 20,
		ImageCountYellow = 21,
		ImageCountTotal = 22,
		ImageCountofThisDrum = 33,
		TonerBlackStatus = 49,
		TonerCyanStatus = 50,
		TonerMagentaStatus = 51,
		TonerYellowStatus = 52,
		PFkit1Status = 53,
		PFkit2Status = 54,
		PFkit3Status = 55,
		DrumLifePercent = 65,
		OilBotlleStatus = 81,
		FCRollerStatus = 82,
		OPCbeltStatus = 83,
		FuserUnit = 84,
		WasteTonerPackStatus = 85,
		KitStatus120K = 86,
		KitStatus240K = 87,
		TransferDrumStatus = 88,
		StackerFullStatus = 89,
		DrumUnitStatus = 99,
		PFkitMPStatus = 102,
		LaserUnit = 103,
		BeltUnitStatus = 104,
		BeltLifePercent = 105,
		FuserLifePercent = 106,
		LaserLifePercent = 107,
		PFMpLifePercent = 108,
		PF1LifePercent = 109,
		PF2LifePercent = 110,
		TonerLifeBlackPercent = 111,
		TonerLifeCyanPercent = 112,
		TonerLifeMagentaPercent = 113,
		TonerLifeYellowPercent = 114,
		DrumCountCyan = 115,
		DrumCountMagenta = 116,
		DrumCountYellow = 117,
		DrumUnitCyanStatus = 118,
		DrumUnitMagentaStatus = 119,
		DrumUnitYellowStatus = 120,
		DrumLifeCyanPercent = 121,
		DrumLifeMagentaPercent = 122,
		DrumLifeYellowPercent = 123,
		PF3LifePercent = 124,
		PF4LifePercent = 125,
		DrumCountBlack = 126,
		DrumUnitBlackStatus = 127,
		DrumLifeBlackPercent = 128,
		TonerOrInkLifeBlackPercent = 129,
		TonerOrInkLifeCyanPercent = 130,
		TonerOrInkLifeMagentaPercent = 131,
		TonerOrInkLifeYellowPercent = 132,
		WasteTankPercent = 133,
		BlackTonerLowThreshold = 134,
		CyanTonerLowThreshold = 135,
		MagentaTonerLowThreshold = 136,
		YellowTonerLowThreshold = 137,
		PF5Life = 144,
		PFkit5Status = 145,
		InkBlack = 161, // Info/UniViewer: ColorK
		InkCyan = 162, // Info/UniViewer: ColorC
		InkMagenta = 163, // Info/UniViewer: ColorM
		InkYellow = 164, // Info/UniViewer: ColorY
		PickUpRollerCount = 193,
		PickUpRollerMaximum = 194,
		SeparationPadCount = 195,
		SeparationPadMaximum = 196,
		PickUpRoller = 197,
		SeparationPad = 198,
		ReverseRollerCount = 199,
		ReverseRollerMaximum = 200,
		ReverseRollerPercent = 201,
		PeriodicCleanCount = 202,
		PeriodicCleanMaximum = 203,
		PeriodicClean = 204,
		WasteInkTankStatus = 205
	}

	/// <summary>
	/// Declaration order is not numeric order: otherPage (999) comes before b6JIS (924), and no
	/// member has 923.
	/// </summary>
	public enum BrotherPaperSize
	{
		executive = 1,
		letter = 2,
		legal = 3,
		a6 = 24,
		a5 = 25,
		a4 = 26,
		a3ISO = 27,
		b5JIS = 45,
		b4JIS = 46,
		monarch = 80,
		com10 = 81,
		dl = 90,
		c5 = 91,
		b6 = 99,
		b5 = 100,
		ledger = 890,
		a3PLUS = 891,
		letterShortEdge = 892,
		a4ShortEdge = 893,
		a4LONG = 894,
		executiveShortEdge = 895,
		b5ISOShortEdge = 896,
		custom = 897,
		a4Letter = 898,
		b5Executive = 899,
		envelopes = 900,
		dll = 901,
		hagaki = 902,
		folio = 903,
		organaizerJ = 904,
		organaizerK = 905,
		organaizerL = 906,
		organaizerM = 907,
		userdefined = 908,
		legalA4Long = 909,
		b6A5A6 = 910,
		detectsensor = 911,
		inches3x5 = 920,
		envelopesY4 = 921,
		largestEnvelopesTheWest = 922,
		otherPage = 999,
		b6JIS = 924
	}

	/// <summary>
	/// Source codes 1 to 3; 0 is not defined, so a default value of this type matches no member.
	/// </summary>
	public enum BrotherScanType
	{
		adf = 1,
		fb = 2,
		adfdx = 3
	}

	public enum BrotherSupplyStatus
	{
		Full = 1,
		Low = 2,
		Empty = 3,
		NoCartridge = 4,
		EmptyWarning = 5,
		Ended = 6
	}
}
