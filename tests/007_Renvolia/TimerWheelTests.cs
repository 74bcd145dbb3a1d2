/*
 * Exercises the timer wheel with a clock the tests move by hand, so timers can only expire at an
 * explicit Tick; each probe logs its name when it expires. Further tests check that cancelling a
 * linked timeout source leaves its parent to expire on its own queue, and that an async countdown
 * completes only at its last signal.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvolia.Threading;
using Renvolia.Threading.Tasks;
using Renvolia.Threading.Timers;
using Xunit;

namespace Renvolia.Tests.Threading
{
	public class TimerWheelTests
	{
		private sealed class Probe : Timeoutable
		{
			public readonly List<string> Log;
			public readonly string Name;

			public Probe(List<string> log, string name)
			{
				Log = log;
				Name = name;
			}

			protected override void HandleExpiration() => Log.Add(Name);
		}

		[Fact]
		public void Timers_Expire_When_The_Clock_Reaches_Them_And_Not_Before()
		{
			long now = 1000;
			// The clock delegate reads the captured local, so assigning now moves the wheel's time
			// in milliseconds.
			var wheel = new TimerWheel(() => now);
			var log = new List<string>();
			var soon = new Probe(log, "soon");
			var later = new Probe(log, "later");
			var cancelled = new Probe(log, "cancelled");

			// The due time is the current clock plus the delay: 1000 + 5 = 1005.
			Assert.Equal(1005, wheel.AddTimer(soon, TimeSpan.FromMilliseconds(5)));
			wheel.AddTimer(later, TimeSpan.FromSeconds(2));
			wheel.AddTimer(cancelled, TimeSpan.FromMilliseconds(5));
			Assert.True(wheel.RemoveTimer(cancelled));

			wheel.Tick();
			Assert.Empty(log);
			// The cancelled timer is gone and "later" is due at 3000, so the earliest left is
			// 1005.
			Assert.Equal(1005, wheel.TimeOfNextEvent());

			now = 1010;
			wheel.Tick();
			Assert.Equal(new[] { "soon" }, log);
			// A timer that has already expired is no longer in the wheel, so removing it fails.
			Assert.False(wheel.RemoveTimer(soon));

			now = 3100;
			wheel.Tick();
			Assert.Equal(new[] { "soon", "later" }, log);
			// No timer is left, so there is no next event.
			Assert.Null(wheel.TimeOfNextEvent());
		}

		[Fact]
		public void Due_And_Distant_Timers_Fire_At_The_Tick_That_Reaches_Them()
		{
			long now = 1000;
			var wheel = new TimerWheel(() => now);
			var log = new List<string>();

			// A zero delay is due at 1000 and fires at the first tick that reaches it.
			wheel.AddTimer(new Probe(log, "due"), TimeSpan.Zero);
			now = 1001;
			wheel.Tick();
			Assert.Equal(new[] { "due" }, log);

			wheel.AddTimer(new Probe(log, "hours"), TimeSpan.FromHours(3));
			// The timer is due 10,800,000 ms after 1001; a single tick four hours later passes it
			// and fires it.
			now += (long) TimeSpan.FromHours(4).TotalMilliseconds;
			wheel.Tick();
			Assert.Equal(new[] { "due", "hours" }, log);
		}

		[Fact]
		public async Task Cancelling_A_Linked_Source_Leaves_Its_Parent_To_Expire()
		{
			var queue = TimeoutManager.CreateQueue(100, "parent");
			using (var parent = new TimeoutTokenSource(queue))
			using (var linked = TimeoutTokenSource.CreateLinkedTimeoutSource(TimeoutManager.CreateQueue(60000, "linked"), parent))
			{
				linked.Cancel();
				// Polls up to 50 times at 100 ms, about five seconds, for the parent's own
				// timeout.
				for (int i = 0; i < 50 && !parent.HasExpired; i++) await Task.Delay(100);
				Assert.True(parent.HasExpired);
			}
			// Keeps the parent's queue reachable until here, so the collector cannot reclaim it
			// while the test waits.
			GC.KeepAlive(queue);
		}

		[Fact]
		public async Task Countdown_Completes_Once_Every_Signal_Arrived()
		{
			var countdown = new AsyncCountdownEvent(2);
			var wait = countdown.WaitAsync();
			countdown.Signal();
			// One of two signals has arrived, so the wait is still pending.
			Assert.False(wait.IsCompleted);
			countdown.Signal();
			await wait;
			Assert.True(wait.IsCompleted);
		}
	}
}
