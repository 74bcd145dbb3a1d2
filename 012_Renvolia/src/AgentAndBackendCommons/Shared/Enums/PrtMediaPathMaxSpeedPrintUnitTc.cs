/*
 * Per-hour speed units whose values equal PrtMarkerCounterUnitTc's for the same base unit, for
 * example SheetsPerHour 8 and Sheets 8.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtMediaPathMaxSpeedPrintUnitTc : int
    {
        TenThousandthsOfInchesPerHour = 3,

        MicrometersPerHour = 4,

        CharactersPerHour = 5,

        LinesPerHour = 6,

        ImpressionsPerHour = 7,

        SheetsPerHour = 8,

        DotRowPerHour = 9,

        FeetPerHour = 16,

        MetersPerHour = 17
    }
}
