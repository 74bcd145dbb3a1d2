/*
 * Nine statistic units with explicit values; None, at zero, is the default.
 */
namespace Renvolia.Watchdoc.Statistics
{
	using System.Xml.Serialization;

	public enum StatUnit
	{
		None = 0,
		Jobs = 1,
		Sheets = 2,
		LogicalPages = 3,
		ColorPages = 4,
		LargePages = 5,
		Price = 6,
		RealCost = 7,
		VirtualCost = 8
	}
}
