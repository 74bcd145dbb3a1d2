/*
 * Marker counter units; values start at 3 and skip 10 and 12 to 15, so Other and Unknown are
 * absent and 0 has no name.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtMarkerCounterUnitTc : int
    {
        TenThousandthsOfInches = 3,

        Micrometers = 4,

        Characters = 5,

        Lines = 6,

        Impressions = 7,

        Sheets = 8,

        DotRow = 9,

        Hours = 11,

        Feet = 16,

        Meters = 17
    }
}
