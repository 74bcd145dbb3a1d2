/*
 * Checks five-field cron rules (minute, hour, day of month, month, day of week): whether a date
 * matches, the next matching date after a given one, the L marker for the last day of the month,
 * and the rejection of L in the hour field.
 */
using System;
using Renvolia.Threading.Scheduling;
using Xunit;

namespace Renvolia.Tests.Scheduling
{
	public class CronTabTests
	{
		[Fact]
		public void Cron_Rules_Test_Dates_And_Give_The_Next_Occurrence()
		{
			// Every 15 minutes from 8 to 18 o'clock, Monday to Friday; 8:31 fails the minute step,
			// Sunday fails the weekday and 19:00 fails the hour range.
			var rule = CronTabSchedule.FromCronTabSyntax("*/15 8-18 * * 1-5");
			Assert.True(rule.Test(new DateTime(2024, 5, 6, 8, 30, 0)));     // a Monday
			Assert.False(rule.Test(new DateTime(2024, 5, 6, 8, 31, 0)));
			Assert.False(rule.Test(new DateTime(2024, 5, 5, 8, 30, 0)));    // a Sunday
			Assert.False(rule.Test(new DateTime(2024, 5, 6, 19, 0, 0)));

			// From 8:31 the next quarter hour in range is 8:45 the same day.
			Assert.Equal(new DateTime(2024, 5, 6, 8, 45, 0), rule.GetNextValidDate(new DateTime(2024, 5, 6, 8, 31, 0)));
			Assert.Equal(new DateTime(2024, 5, 7, 0, 0, 0).AddHours(8), CronTabSchedule.FromCronTabSyntax("0 8 * * *").GetNextValidDate(new DateTime(2024, 5, 6, 9, 0, 0)));

			var lastDay = CronTabSchedule.FromCronTabSyntax("0 0 L * *");
			// L is resolved per month, so in a leap-year February it is the 29th, not the 28th.
			Assert.True(lastDay.Test(new DateTime(2024, 2, 29)));
			Assert.False(lastDay.Test(new DateTime(2024, 2, 28)));
			Assert.ThrowsAny<ArgumentException>(() => CronTabSchedule.FromCronTabSyntax("0 L * * *"));
		}

		[Fact]
		public void The_Next_Occurrence_Is_Later_And_Matches_Every_Field()
		{
			var friday = new DateTime(2025, 1, 10, 5, 10, 0);
			Assert.Equal(new DateTime(2025, 1, 11, 3, 0, 0), CronTabSchedule.FromCronTabSyntax("*/15 3 * * *").GetNextValidDate(friday));
			Assert.Equal(new DateTime(2025, 6, 1), CronTabSchedule.FromCronTabSyntax("0 0 1 6 *").GetNextValidDate(friday));
			Assert.Equal(new DateTime(2025, 1, 31), CronTabSchedule.FromCronTabSyntax("0 0 L * *").GetNextValidDate(friday));
			Assert.Equal(new DateTime(2025, 1, 13, 12, 0, 0), CronTabSchedule.FromCronTabSyntax("0 12 * * 1").GetNextValidDate(new DateTime(2025, 1, 12, 8, 0, 0)));    // a Sunday
			// Four hours after Friday 5:10 is 9:10, past 8:30, and weekends are excluded, so the
			// next run is Monday 8:30; extra spaces between fields are accepted.
			Assert.Equal(new DateTime(2025, 1, 13, 8, 30, 0), CronTabSchedule.FromCronTabSyntax("30 8   * * 1-5").GetNextValidDate(friday.AddHours(4)));
		}
	}
}
