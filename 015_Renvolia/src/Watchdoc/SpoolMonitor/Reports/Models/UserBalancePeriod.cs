/*
 * Seven balance periods, from Month, the zero default, up to Decade.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Reports.Models
{
	public enum UserBalancePeriod
	{
		Month,
		Quarter,
		Quadrimester,
		Semester,
		Year,
		Lustrum,
		Decade
	}
}
