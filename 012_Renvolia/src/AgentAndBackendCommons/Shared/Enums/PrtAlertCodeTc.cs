/*
 * Alert codes with explicit, grouped values. Codes 1 to 38 are generic subunit events. From 501
 * upward, each block of hundreds matches a PrtAlertGroupTc value, so code / 100 gives the group:
 * for example 1104 / 100 = 11, MarkerSupplies. No member is 0, so default(PrtAlertCodeTc) has no
 * name.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtAlertCodeTc : int
    {
        Other = 1,

        Unknown = 2,

        /// <summary>
        /// Open and close events come in adjacent pairs: CoverOpened 3 and CoverClosed 4,
        /// InterlockOpened 5 and InterlockClosed 6.
        /// </summary>
        CoverOpened = 3,

        CoverClosed = 4,

        InterlockOpened = 5,

        InterlockClosed = 6,

        ConfigurationChanged = 7,

        Jammed = 8,

        SubunitMissing = 9,

        SubunitLifeAlmostOver = 10,

        SubunitLifeOver = 11,

        SubunitAlmostEmpty = 12,

        SubunitEmpty = 13,

        SubunitAlmostFull = 14,

        SubunitFull = 15,

        SubunitNearLimit = 16,

        SubunitAtLimit = 17,

        SubunitOpened = 18,

        SubunitClosed = 19,

        SubunitTurnedOn = 20,

        SubunitTurnedOff = 21,

        SubunitOffline = 22,

        SubunitPowerSaver = 23,

        SubunitWarmingUp = 24,

        SubunitAdded = 25,

        SubunitRemoved = 26,

        SubunitResourceAdded = 27,

        SubunitResourceRemoved = 28,

        SubunitRecoverableFailure = 29,

        SubunitUnrecoverableFailure = 30,

        SubunitRecoverableStorageError = 31,

        SubunitUnrecoverableStorageError = 32,

        SubunitMotorFailure = 33,

        SubunitMemoryExhausted = 34,

        SubunitUnderTemperature = 35,

        SubunitOverTemperature = 36,

        SubunitTimingFailure = 37,

        SubunitThermistorFailure = 38,

        /// <summary>
        /// Block 5xx: 501 / 100 = 5, the GeneralPrinter group.
        /// </summary>
        DoorOpen = 501,

        DoorClosed = 502,

        PoweredUp = 503,

        PoweredDown = 504,

        PrinterNmsReset = 505,

        PrinterManualReset = 506,

        PrinterReadyToPrint = 507,

        /// <summary>
        /// Block 8xx belongs to the Input group (8); 810 is not declared, so the values jump from
        /// 809 to 811.
        /// </summary>
        InputMediaTrayMissing = 801,

        InputMediaSizeChanged = 802,

        InputMediaWeightChanged = 803,

        InputMediaTypeChanged = 804,

        InputMediaColorChanged = 805,

        InputMediaFormPartsChange = 806,

        InputMediaSupplyLow = 807,

        InputMediaSupplyEmpty = 808,

        InputMediaChangeRequest = 809,

        InputTrayPositionFailure = 811,

        InputTrayElevationFailure = 812,

        InputCannotFeedSizeSelected = 813,

        /// <summary>
        /// Block 9xx belongs to the Output group (9).
        /// </summary>
        OutputMediaTrayMissing = 901,

        OutputMediaTrayAlmostFull = 902,

        OutputMediaTrayFull = 903,

        OutputMailboxSelectFailure = 904,

        /// <summary>
        /// Block 10xx belongs to the Marker group (10); fuser codes 1001 to 1004 follow the same
        /// order as the generic codes 35 to 38: under-temperature, over-temperature, timing,
        /// thermistor.
        /// </summary>
        MarkerFuserUnderTemperature = 1001,

        MarkerFuserOverTemperature = 1002,

        MarkerFuserTimingFailure = 1003,

        MarkerFuserThermistorFailure = 1004,

        MarkerAdjustingPrintQuality = 1005,

        /// <summary>
        /// Block 11xx belongs to MarkerSupplies (11); empty codes 1101 to 1103 and almost-empty
        /// codes 1104 to 1106 both list toner, ink and ribbon in that order.
        /// </summary>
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

        /// <summary>
        /// Block 13xx belongs to the MediaPath group (13).
        /// </summary>
        MediaPathMediaTrayMissing = 1301,

        MediaPathMediaTrayAlmostFull = 1302,

        MediaPathMediaTrayFull = 1303,

        /// <summary>
        /// Block 15xx belongs to the Interpreter group (15); 1508 is not declared.
        /// </summary>
        InterpreterMemoryIncreased = 1501,

        InterpreterMemoryDecreased = 1502,

        InterpreterCartridgeAdded = 1503,

        InterpreterCartridgeDeleted = 1504,

        InterpreterResourceAdded = 1505,

        InterpreterResourceDeleted = 1506,

        InterpreterResourceUnavailable = 1507,

        InterpreterComplexPageEncountered = 1509,

        /// <summary>
        /// 1801 / 100 = 18, the Alert group.
        /// </summary>
        AlertRemovalOfBinaryChangeEntry = 1801
    }
}
