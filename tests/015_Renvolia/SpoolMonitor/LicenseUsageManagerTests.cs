/*
 * Each AllocateOne asks a category's meter for one slot and returns an object whose Granted tells
 * the result and whose Dispose gives the slot back. SetMeters installs the counters, and a later
 * call replaces them.
 */
using System;
using System.Collections.Generic;
using Renvolia.Licensing;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor
{
	/// <summary>The usage meters by which the licence grants queues and users, one slot at a time</summary>
	public class LicenseUsageManagerTests
	{
		/// <summary>
		/// If a category is repeated, its last counter wins.
		/// </summary>
		private static LicenseUsageManager WithCounters(params (string Category, LicenseCounter Counter)[] counters)
		{
			var manager = new LicenseUsageManager();
			var map = new Dictionary<string, LicenseCounter>();
			foreach (var (category, counter) in counters) map[category] = counter;
			manager.SetMeters(map);
			return manager;
		}

		[Fact]
		public void A_Counter_Grants_Its_Slots_Then_Refuses_Until_One_Is_Released()
		{
			var manager = WithCounters(("FIR", 2));

			var first = manager.AllocateOne("FIR", "Q1");
			var second = manager.AllocateOne("FIR", "Q2");
			// The counter of 2 is used up by Q1 and Q2, so Q3 is denied.
			var third = manager.AllocateOne("FIR", "Q3");
			Assert.True(first.Granted && second.Granted);
			Assert.False(third.Granted);
			Assert.Equal(0, manager.Remaining("FIR"));
			Assert.Throws<InvalidOperationException>(() => manager.AllocateOne("FIR", "Q3", throwIfDenied: true));

			first.Dispose();
			// The second Dispose releases nothing more: one slot stays in use.
			first.Dispose();
			Assert.Equal(1, manager.InUse("FIR"));
			Assert.True(manager.AllocateOne("FIR", "Q3").Granted);
		}

		[Fact]
		public void Without_A_Key_Only_Proxy_Queues_Are_Granted()
		{
			// a missing key gives a licence without counters
			var manager = WithCounters();

			// With no counters, an ordinary category is denied, and Remaining reports −1 rather
			// than 0.
			Assert.False(manager.AllocateOne("FIR", "Q1").Granted);
			Assert.Equal(-1, manager.Remaining("FIR"));
			Assert.Throws<InvalidOperationException>(() => manager.AllocateOne("USR", "bob", throwIfDenied: true));
			// Proxy queues are granted without any counter.
			Assert.True(manager.AllocateOne("ProxyQueue", "P1").Granted);
			Assert.Null(manager.Counter("ProxyQueue"));
		}

		[Fact]
		public void A_New_Licence_Ignores_The_Releases_Of_The_Previous_One()
		{
			var manager = WithCounters(("FIR", 1));
			var old = manager.AllocateOne("FIR", "Q1");

			// Installing new meters resets usage, so Q2 gets the only slot.
			manager.SetMeters(new Dictionary<string, LicenseCounter> { ["FIR"] = 1 });
			var current = manager.AllocateOne("FIR", "Q2");
			// Releasing a slot from the earlier meters leaves the new count at 1.
			old.Dispose();

			Assert.True(current.Granted);
			Assert.Equal(1, manager.InUse("FIR"));
		}
	}
}
