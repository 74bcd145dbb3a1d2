/*
 * Capacity units whose values equal the same-named SupplyUnit members, for example Sheets 8 and
 * Percent 19.
 */
namespace AgentAndBackendCommons.Shared.Enums
{
    public enum PrtCapacityUnitTc : int
    {
        Other = 1,

        Unknown = 2,

        TenThousandthsOfInches = 3,

        Micrometers = 4,

        Sheets = 8,

        Feet = 16,

        Meters = 17,

        Items = 18,

        Percent = 19
    }
}
