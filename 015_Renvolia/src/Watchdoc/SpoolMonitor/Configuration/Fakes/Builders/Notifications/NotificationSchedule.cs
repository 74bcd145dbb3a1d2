/*
 * Two enums: the period a notification schedule covers, from month to year, and its single
 * template, UserReport.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.Configuration.Fakes.Builders.Notifications
{
	using Renvolia.Configuration;
	using Renvolia.Threading;
	using Renvolia.Serialization;
	using Renvolia.Threading.Tasks;

	public enum NotificationSchedulePeriod
	{
		Month,
		Quarter,
		Year
	}

	public enum NotificationScheduleTemplate
	{
		UserReport
	}
}
