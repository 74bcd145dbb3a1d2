/*
 * Three detail levels with explicit values; All, at zero, is the default.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	public enum CrystalQueueDetails
    {
		All = 0,
		Compact = 1,
		IdNameOnly = 2,
    }
}
