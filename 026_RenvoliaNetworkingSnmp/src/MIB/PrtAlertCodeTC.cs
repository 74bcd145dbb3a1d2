/*
 * Alert codes keep the numbers of the Printer MIB, so a value read from a device casts straight to
 * a member. The numbers have gaps, so a cast can give a value that has no name, which
 * Enum.IsDefined detects.
 */
namespace Renvolia.Networking.Snmp.MIB
{

	/// <summary>Textual Convention of the Printer MIB (RFC 3805): the code of an alert</summary>
	public enum PrtAlertCodeTC
	{
		/// <summary>
		/// None is the enum's default value, zero, which lies below the lowest code that the MIB
		/// defines.
		/// </summary>
		None = 0,
		Other = 1,
		Unknown = 2,
		CoverOpen = 3,
		CoverClosed = 4,
		InterlockOpen = 5,
		InterlockClosed = 6,
		ConfigurationChange = 7,
		Jam = 8,
		SubunitMissing = 9,
		SubunitLifeAlmostOver = 10,
		SubunitLifeOver = 11,
		SubunitAlmostEmpty = 12,
		SubunitEmpty = 13,
		SubunitAlmostFull = 14,
		SubunitFull = 15,
		SubunitNearLimit = 16,
		SubunitAtLimit = 17,
		SubunitPowerSaver = 23,
		SubunitWarmingUp = 24,
		PowerUp = 503,
		PowerDown = 504,
		MarkerFuserUnderTemperature = 1001,
		MarkerTonerEmpty = 1101,
		MarkerInkEmpty = 1102,
		MarkerPrintRibbonEmpty = 1103,
		MarkerTonerAlmostEmpty = 1104,
		MarkerInkAlmostEmpty = 1105,
		MarkerPrintRibbonAlmostEmpty = 1106,
		MarkerWasteTonerReceptacleAlmostFull = 1107,
		MarkerWasteInkReceptacleAlmostFull = 1108,
		MarkerWasteTonerReceptacleFull = 1109,
		MarkerWasteInkReceptacleFull = 1110,
		MarkerOpcLifeAlmostOver = 1111,
		MarkerOpcLifeOver = 1112,
		MarkerDeveloperAlmostEmpty = 1113,
		MarkerDeveloperEmpty = 1114,
		MarkerTonerCartridgeMissing = 1115,
		AlertRemovalOfBinaryChangeEntry = 1801,
	}

}
