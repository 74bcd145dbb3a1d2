/*
 * Printer-MIB textual conventions as C# enums whose members carry the protocol's integer codes
 * explicitly. An integer read from an SNMP agent therefore casts straight to a named value, and a
 * name casts back to the number to send or compare. No type refers to another, though several
 * share numbering, as noted at each type. A cast keeps any integer, gaps included, and
 * Enum.IsDefined tells named values from unnamed ones. [PublicAPI] from JetBrains.Annotations
 * marks each type as used from outside the assembly, so code inspection does not flag its members
 * as unused.
 */
namespace Renvolia.Networking.Snmp.MIB
{
	using System;
	using JetBrains.Annotations;

	#region Printer-MIB


	/// <summary>
	/// Codes 1, 2, 10 and 12–15 have no member, so casting 10 gives an unnamed value whose ToString
	/// is "10". The numbers 3–9, 16 and 17 recur in PrtMediaPathMaxSpeedPrintUnitTC with PerHour
	/// added to each name, while hours (11) has no counterpart there.
	/// </summary>
	[PublicAPI]
	public enum PrtMarkerCounterUnitTC
	{

		/// <summary>
		/// Being 0, none is also what a new field or default(PrtMarkerCounterUnitTC) holds before
		/// any value is assigned.
		/// </summary>
		none                         = 0,
		tenThousandthsOfInches       = 3,
		micrometers                  = 4,
		characters                   = 5,
		lines                        = 6,
		impressions                  = 7,
		sheets                       = 8,
		dotRow                       = 9,
		hours                        = 11,
		feet                         = 16,
		meters                       = 17,

	}

	/// <summary>
	/// Numbered 0 to 27 without gaps, so every integer in that range casts to a named technology
	/// and anything outside it does not.
	/// </summary>
	[PublicAPI]
	public enum PrtMarkerMarkTechTC
	{

		none                           = 0,
		other                          = 1,
		unknown                        = 2,
		electrophotographicLED         = 3,
		electrophotographicLaser       = 4,
		electrophotographicOther       = 5,
		impactMovingHeadDotMatrix9pin  = 6,
		impactMovingHeadDotMatrix24pin = 7,
		impactMovingHeadDotMatrixOther = 8,
		impactMovingHeadFullyFormed    = 9,
		impactBand                     = 10,
		impactOther                    = 11,
		inkjetAqueous                  = 12,
		inkjetSolid                    = 13,
		inkjetOther                    = 14,
		pen                            = 15,
		thermalTransfer                = 16,
		thermalSensitive               = 17,
		thermalDiffusion               = 18,
		thermalOther                   = 19,
		electroerosion                 = 20,
		electrostatic                  = 21,
		photographicMicrofiche         = 22,
		photographicImagesetter        = 23,
		photographicOther              = 24,
		ionDeposition                  = 25,
		eBeam                          = 26,
		typesetter                     = 27,

	}

	/// <summary>
	/// Contiguous 0–4, with none as the default; only 3 and 4 name a concrete class, the rest being
	/// none, other and unknown.
	/// </summary>
	[PublicAPI]
	public enum PrtMarkerSuppliesClassTC
	{

		none                    = 0,
		other                   = 1,
		unknown                 = 2,
		supplyThatIsConsumed    = 3,
		receptacleThatIsFilled  = 4,

	}

	/// <summary>
	/// Codes 5, 6, 9 and 10 are unnamed. The members at 3, 4, 7, 8, 11, 16 and 17 carry the same
	/// names and numbers as in PrtMarkerCounterUnitTC, so a cast between the two keeps those names.
	/// </summary>
	[PublicAPI]
	public enum PrtMarkerSuppliesSupplyUnitTC
	{

		none                       = 0,
		other                      = 1,
		unknown                    = 2,
		tenThousandthsOfInches     = 3,
		micrometers                = 4,
		impressions                = 7,
		sheets                     = 8,
		hours                      = 11,
		thousandthsOfOunces        = 12,
		tenthsOfGrams              = 13,
		hundrethsOfFluidOunces     = 14,
		tenthsOfMilliliters        = 15,
		feet                       = 16,
		meters                     = 17,
		items                      = 18,
		percent                    = 19,

	}

	/// <summary>
	/// Contiguous from 0 to 34, so covers (34) is the highest code and anything above it has no
	/// name.
	/// </summary>
	[PublicAPI]
	public enum PrtMarkerSuppliesTypeTC
	{

		none                       = 0,
		other                      = 1,
		unknown                    = 2,
		toner                      = 3,
		wasteToner                 = 4,
		ink                        = 5,
		inkCartridge               = 6,
		inkRibbon                  = 7,
		wasteInk                   = 8,
		opc                        = 9,
		developer                  = 10,
		fuserOil                   = 11,
		solidWax                   = 12,
		ribbonWax                  = 13,
		wasteWax                   = 14,
		fuser                      = 15,
		coronaWire                 = 16,
		fuserOilWick               = 17,
		cleanerUnit                = 18,
		fuserCleaningPad           = 19,
		transferUnit               = 20,
		tonerCartridge             = 21,
		fuserOiler                 = 22,
		water                      = 23,
		wasteWater                 = 24,
		glueWaterAdditive          = 25,
		wastePaper                 = 26,
		bindingSupply              = 27,
		bandingSupply              = 28,
		stitchingWire              = 29,
		shrinkWrap                 = 30,
		paperWrap                  = 31,
		staples                    = 32,
		inserts                    = 33,
		covers                     = 34,

	}

	/// <summary>
	/// Uses the same numbers as PrtMarkerCounterUnitTC for the matching rate units (micrometers 4
	/// and micrometersPerHour 4, meters 17 and metersPerHour 17). It has nothing at 11, so a
	/// counter unit of hours cast here stays unnamed.
	/// </summary>
	[PublicAPI]
	public enum PrtMediaPathMaxSpeedPrintUnitTC
	{

		none                         = 0,
		tenThousandthsOfInchesPerHour= 3,
		micrometersPerHour           = 4,
		charactersPerHour            = 5,
		linesPerHour                 = 6,
		impressionsPerHour           = 7,
		sheetsPerHour                = 8,
		dotRowPerHour                = 9,
		feetPerHour                  = 16,
		metersPerHour                = 17,

	}

	[PublicAPI]
	public enum PrtMediaUnitTC
	{

		none                         = 0,
		tenThousandthsOfInches       = 3,
		micrometers                  = 4,

		/// <summary>
		/// sheets and unknown are both 0, the same value as none, so they are aliases rather than
		/// distinct codes. A cast or parsed 0 equals all three, switch cases on more than one of
		/// them collide, and ToString on 0 may return any of the three names. ObsoleteAttribute
		/// flags each remaining use of the two.
		/// </summary>
		[ObsoleteAttribute("Uniquement pour rétrocompatibilité")]
		sheets                       = 0,

		[ObsoleteAttribute("Uniquement pour rétrocompatibilité")]
		unknown                      = 0

	}

	/// <summary>
	/// Contiguous 0–7, with none as the default.
	/// </summary>
	[PublicAPI]
	public enum PrtOutputTypeTC
	{

		none                    = 0,
		other                   = 1,
		unknown                 = 2,
		removableBin            = 3,
		unRemovableBin          = 4,
		continuousRollDevice    = 5,
		mailBox                 = 6,
		continuousFanFold       = 7,

	}

	/// <summary>
	/// Starts at Idle = 0 and has no none member, so a field never assigned reads as Idle rather
	/// than as a missing state; Unknown is 5.
	/// </summary>
	[PublicAPI]
	public enum PrtSubUnitStatusAvailability
	{

		Idle        = 0,
		Unavailable = 1,
		StandBy     = 2,
		Broken      = 3,
		Active      = 4,
		Unknown     = 5,
		Busy        = 6

	}

	#endregion

}
