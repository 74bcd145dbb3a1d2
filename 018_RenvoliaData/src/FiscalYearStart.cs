/*
 * Lists the supported first days of a fiscal year; JanuaryFirst is zero.
 */
namespace Renvolia.Data
{
	public enum FiscalYearStart
	{
		JanuaryFirst = 0,
		AprilFirst = 1,
		AprilSixth = 2,
		JulyFirst = 3,
		OctoberFirst = 4
	}
}
