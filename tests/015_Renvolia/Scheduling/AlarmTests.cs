using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Renvolia.Watchdoc.Scheduling;
using Xunit;

namespace Renvolia.Tests.Watchdoc.Scheduling
{
	/// <summary>The server's scheduler runs each alarm once its date has come, on its alarm thread</summary>
	public class AlarmTests
	{
		[Fact]
		public async Task Alarms_Run_Once_When_Due_Even_At_The_Same_Date_And_A_Cleared_One_Does_Not()
		{
			var scheduler = new Scheduler(1);
			var fired = new ConcurrentQueue<object>();
			var second = new TaskCompletionSource<bool>();
			AlarmEventHandler callback = (sender, e) =>
			{
				fired.Enqueue(e.Alarm.Param);
				if ("second".Equals(e.Alarm.Param)) second.TrySetResult(true);
			};
			var date = DateTime.Now.AddMilliseconds(200);
			scheduler.AddAlarm(date, callback, null, null, null, "first");
			// a second alarm at the same date is moved by a millisecond, and a cleared one is dropped
			var twin = scheduler.AddAlarm(date, callback, null, null, null, "second");
			var cleared = scheduler.AddAlarm(date, callback, null, null, null, "cleared");
			scheduler.ClearAlarm(cleared);
			Assert.Equal(date.AddMilliseconds(1), twin.Date);

			scheduler.Start();
			try
			{
				// the alarm thread passes every 5 seconds
				Assert.Same(second.Task, await Task.WhenAny(second.Task, Task.Delay(TimeSpan.FromSeconds(20))));
				Assert.Equal(new object[] { "first", "second" }, fired.ToArray());
			}
			finally
			{
				scheduler.Stop();
			}
		}
	}
}
