using System;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
    /// <summary>
    /// SENTINEL is 5 and TAKEAWAY is 6. Both include bit 4, so HasFlag(SENTINEL) is also true for
    /// All (7).
    /// </summary>
    [Flags]
    public enum CrystalProducts
    {
        None = 0,
        SE = 1 << 1,
        SENTINEL = 1 << 2 | 1 << 0,
        TAKEAWAY = 1 << 2 | 1 << 1,
        All = 1 << 2 | 1 << 1 | 1 << 0,
        NotTakeAway = 1 << 2 | 1 << 1 | 1 << 0,
        NotSentinel = 1 << 2 | 1 << 1,
        // The filters' rights (CrystalFilter) name these two; the code gives no family for them, so they ask for the SE family's right alone.
        Base = SE,
        Quota = SE
    }
}
