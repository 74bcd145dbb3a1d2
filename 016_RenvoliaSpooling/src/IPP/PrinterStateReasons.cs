/*
 * Assigns each printer state reason its own code from 0x00 to 0x2b.
 */
namespace Renvolia.Spooling.IPP
{
    /// <summary>
    /// Not a flags enum: OR-ing codes loses information, because TonerLow 0x05 | Paused 0x04 gives
    /// 0x05, which reads back as TonerLow alone.
    /// </summary>
    public enum PrinterStateReasons
    {
        InputTrayMissing = 0x1f,
        MediaEmpty = 0x18,
        MediaJam = 0x1c,
        MediaLow = 0x27,
        None = 0x03,
        /// <summary>
        /// The default value is StoppedPartialy, not None, because it is the only member that holds
        /// zero.
        /// </summary>
        StoppedPartialy = 0x00,
        ConnectingToDevice = 0x0d,
        CoverOpen = 0x0b,
        DeveloperEmpty = 0x2a,
        DeveloperLow = 0x19,
        DoorOpen = 0x1d,
        FuserOverTemp = 0x12,
        FuserUnderTemp = 0x0e,
        InterlockOpen = 0x24,
        InterpreterResourceUnavailable = 0x1a,
        MarkerSupplyEmpty = 0x26,
        MarkerSupplyLow = 0x1b,
        MarkerWasteAlmostFull = 0x22,
        MarkerWasteFull = 0x02,
        MediaNeeded = 0x0c,
        MovingToPaused = 0x29,
        Other = 0x2b,
        OpcLifeOver = 0x20,
        OpcNearEOL = 0x0f,
        OutputTrayMissing = 0x11,
        OutputAreaAlmostFull = 0x01,
        OutputAreaFull = 0x14,
        Paused = 0x04,
        ShutDown = 0x17,
        Stopping = 0x23,
        SpoolAreaFull = 0x16,
        TimedOut = 0x0a,
        TonerEmpty = 0x07,
        TonerLow = 0x05

    }
}
