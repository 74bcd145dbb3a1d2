/*
 * Tests of a cron-driven scheduler: computing the occurrences of five-field cron rules, and
 * running tasks through a Scheduler built on an EventScheduler that ticks every 100 ms over a task
 * store. Each async test hands the same store to both the EventScheduler and the Scheduler and
 * calls StartAsync before scheduling anything. Tasks are delegates that take and return a
 * JsonObject state. The tests observe runs through TaskCompletionSource signals bounded by
 * WithTimeout, so a run that never happens fails instead of hanging.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Renvolia.Scheduling;
using Renvolia.Scheduling.Core;
using Renvolia.Scheduling.OccurenceCalculator;
using Renvolia.Scheduling.TaskStore;
using Renvolia.Serialization.Json;
using Xunit;

namespace Renvolia.Tests.Scheduling
{
	public class SchedulerTests
	{
		[Fact]
		public void A_Cron_Rule_Gives_Its_Next_Occurrences()
		{
			// Wednesday 28 February 2024, a leap year. "30 8 * * 1-5" gives Thursday the 29th,
			// Friday 1 March, then skips the weekend to Monday 4 March.
			var start = new LocalDateTime(2024, 2, 28, 23, 50);
			Assert.Equal(
				new[] { new LocalDateTime(2024, 2, 29, 8, 30), new LocalDateTime(2024, 3, 1, 8, 30), new LocalDateTime(2024, 3, 4, 8, 30) },
				Scheduler.GetNextValidDates("30 8 * * 1-5", start, 3));
			// Every 15 minutes from 23:50 up to 00:20 gives 00:00 and 00:15; 00:30 lies past the
			// end.
			Assert.Equal(
				new[] { new LocalDateTime(2024, 2, 29, 0, 0), new LocalDateTime(2024, 2, 29, 0, 15) },
				Scheduler.GetValidDatesInRange("*/15 * * * *", start, new LocalDateTime(2024, 2, 29, 0, 20)));
			// 61 is outside the minute range 0 to 59.
			Assert.False(CronTabOccurenceCalculator.IsCronValid("61 * * * *"));
			// Runs of spaces between fields are accepted, and the next line checks they give the
			// same dates as single spaces.
			Assert.True(CronTabOccurenceCalculator.IsCronValid("30 8   * * 1-5"));
			Assert.Equal(Scheduler.GetNextValidDates("30 8 * * 1-5", start, 3), Scheduler.GetNextValidDates("30 8   * * 1-5", start, 3));
		}

		[Fact]
		public async Task A_Due_Task_Runs_From_Its_Store_And_Its_State_Is_Kept()
		{
			// The JsonDb store is kept in memory (no path), keeping 5 history entries per task and
			// 10 overall. The nested usings dispose the scheduler before its store.
			using (var store = new JsonDbTaskStore(storeTaskHistory: true, nbTaskHistory: 5, storeGlobalHistory: true, nbGlobalHistory: 10, path: null, inMemory: true))
			using (var scheduler = new Scheduler(new EventScheduler(Duration.FromMilliseconds(100), store), store))
			{
				await scheduler.StartAsync(CancellationToken.None);
				var ran = new TaskCompletionSource<int>();
				var state = new JsonObject { ["count"] = 41 };
				Assert.False(await scheduler.ScheduleTaskAsync("bad", state, true, null, "* * *", (s, ct) => Task.FromResult(s)));
				// executeRightNow runs the task at once instead of waiting for 03:00.
				await scheduler.ScheduleTaskAsync("purge", state, true, null, "0 3 * * *", (s, ct) =>
				{
					// 41 + 1 = 42, the value awaited below.
					s["count"] = s.Get<int>("count") + 1;
					// read here: after the run the scheduler drops the keys that it does not persist
					ran.TrySetResult(s.Get<int>("count"));
					return Task.FromResult(s);
				}, executeRightNow: true);

				var result = await ran.Task.WithTimeout(TimeSpan.FromSeconds(60));
				Assert.Equal(42, result);
				// A task that has run stays scheduled for its next occurrence.
				Assert.Contains("purge", await scheduler.GetScheduledTaskIdsAsync());
				Assert.False(await scheduler.Exists("bad"));
			}
		}

		[Fact]
		public async Task A_Task_Scheduled_Again_Is_Reported_Scheduled_By_Either_Store()
		{
			// The same check runs on both store kinds; each iteration builds its own scheduler and
			// disposes it and its store.
			foreach (ITaskStore store in new ITaskStore[] { new MemoryTaskStore(), new JsonDbTaskStore(storeTaskHistory: true, nbTaskHistory: 5, storeGlobalHistory: true, nbGlobalHistory: 10, path: null, inMemory: true) })
			using (store)
			using (var scheduler = new Scheduler(new EventScheduler(Duration.FromMilliseconds(100), store), store))
			{
				await scheduler.StartAsync(CancellationToken.None);
				Assert.True(await scheduler.ScheduleTaskAsync("purge", new JsonObject(), true, null, "0 3 * * *", (s, ct) => Task.FromResult(s)));
				// Scheduling an existing id again with another cron returns true: it is accepted
				// as a reschedule, not refused as a duplicate.
				Assert.True(await scheduler.ScheduleTaskAsync("purge", new JsonObject(), true, null, "0 4 * * *", (s, ct) => Task.FromResult(s)));
			}
		}

		[Fact]
		public async Task A_Task_Scheduled_Again_While_It_Runs_Starts_Anew_Only_Once_Its_Run_Has_Ended()
		{
			using (var store = new JsonDbTaskStore(storeTaskHistory: true, nbTaskHistory: 5, storeGlobalHistory: true, nbGlobalHistory: 10, path: null, inMemory: true))
			using (var scheduler = new Scheduler(new EventScheduler(Duration.FromMilliseconds(100), store), store))
			{
				await scheduler.StartAsync(CancellationToken.None);
				var firstStarted = new TaskCompletionSource<bool>();
				var firstEnds = new TaskCompletionSource<bool>();
				var secondStarted = new TaskCompletionSource<bool>();
				// a long run that does not watch its token
				await scheduler.ScheduleTaskAsync("export", new JsonObject(), true, null, "0 3 * * *", async (s, ct) =>
				{
					firstStarted.TrySetResult(true);
					await firstEnds.Task;
					return s;
				}, executeRightNow: true);
				await firstStarted.Task.WithTimeout(TimeSpan.FromSeconds(60));

				// Not awaited: the reschedule is issued while the first "export" run is held open
				// by firstEnds.
				var rescheduling = scheduler.ScheduleTaskAsync("export", new JsonObject(), true, null, "0 3 * * *", (s, ct) =>
				{
					secondStarted.TrySetResult(true);
					return Task.FromResult(s);
				}, executeRightNow: true);
				// Waits up to 2 s. The second delegate must not start while the first run is still
				// going.
				await Task.WhenAny(secondStarted.Task, Task.Delay(TimeSpan.FromSeconds(2)));
				Assert.False(secondStarted.Task.IsCompleted);

				// Releasing the first run lets the pending reschedule complete and the new
				// delegate run.
				firstEnds.SetResult(true);
				await rescheduling.WithTimeout(TimeSpan.FromSeconds(60));
				Assert.True(await secondStarted.Task.WithTimeout(TimeSpan.FromSeconds(60)));
			}
		}
	}

	internal static class TaskTimeout
	{
		public static async Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
		{
			// If the delay finishes first, a TimeoutException is thrown while the original task
			// keeps running unobserved.
			if (await Task.WhenAny(task, Task.Delay(timeout)) != task) throw new TimeoutException();
			// Awaiting the finished task again yields its result or rethrows its own exception.
			return await task;
		}
	}
}
