/*
 * Supply units. Values up to 19 equal the same-named members of PrtCapacityUnitTc and
 * PrtMarkerCounterUnitTc, for example Sheets 8 and Hours 11, while weight and volume units fill 12
 * to 15. A second block from 100 to 114 holds plain length, weight and time units, and no member
 * is 0.
 */
namespace AgentAndBackendCommons.Shared.Supplies
{
    public enum SupplyUnit : int
    {
        Other = 1,

        Unknown = 2,

        TenThousandthsOfInches = 3,

        Micrometers = 4,

        Impressions = 7,

        Sheets = 8,

        Hours = 11,

        ThousandthsOfOunces = 12,

        TenthsOfGrams = 13,

        HundrethsOfFluidOunces = 14,

        TenthsOfMilliliters = 15,

        Feet = 16,

        Meters = 17,

        Items = 18,

        Percent = 19,

        Sides = 100,

        Millimeters = 101,

        Centimeters = 102,

        Inches = 103,

        Grams = 104,

        Ounces = 105,

        Nanoseconds = 106,

        Microseconds = 107,

        Milliseconds = 108,

        Seconds = 109,

        Minutes = 110,

        Days = 111,

        Weeks = 112,

        Months = 113,

        Years = 114
    }
}
