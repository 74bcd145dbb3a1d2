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
			var rule = CronTabSchedule.FromCronTabSyntax("*/15 8-18 * * 1-5");
			Assert.True(rule.Test(new DateTime(2024, 5, 6, 8, 30, 0)));     // a Monday
			Assert.False(rule.Test(new DateTime(2024, 5, 6, 8, 31, 0)));
			Assert.False(rule.Test(new DateTime(2024, 5, 5, 8, 30, 0)));    // a Sunday
			Assert.False(rule.Test(new DateTime(2024, 5, 6, 19, 0, 0)));

			Assert.Equal(new DateTime(2024, 5, 6, 8, 45, 0), rule.GetNextValidDate(new DateTime(2024, 5, 6, 8, 31, 0)));
			Assert.Equal(new DateTime(2024, 5, 7, 0, 0, 0).AddHours(8), CronTabSchedule.FromCronTabSyntax("0 8 * * *").GetNextValidDate(new DateTime(2024, 5, 6, 9, 0, 0)));

			var lastDay = CronTabSchedule.FromCronTabSyntax("0 0 L * *");
			Assert.True(lastDay.Test(new DateTime(2024, 2, 29)));
			Assert.False(lastDay.Test(new DateTime(2024, 2, 28)));
			Assert.ThrowsAny<ArgumentException>(() => CronTabSchedule.FromCronTabSyntax("0 L * * *"));
		}
	}
}
