/*
 * Defines a schema with one counter and checks that a counter created from it starts at the given
 * value and follows Increment, IncrementBy and Set.
 */
using System.Diagnostics;
using Renvolia.Diagnostics.Monitoring;
using Xunit;

namespace Renvolia.Tests.Diagnostics
{
	/// <summary>Counters of a category schema count, whether the platform registers the category or not.</summary>
	public sealed class PerformanceCounterTests
	{
		private sealed class TestSchema : PerformanceCounterCategorySchema
		{
			public TestSchema() : base("Renvolia Tests", "Counters of the tests")
			{
				this.Requests = Define("Requests", "Requests served", PerformanceCounterType.NumberOfItems64);
			}

			public CounterCreationData Requests { get; }
		}

		[Fact]
		public void A_Counter_Of_The_Schema_Counts()
		{
			var schema = new TestSchema();
			schema.EnsureIsInitialized();
			// Created with 5 for the tests instance, one Increment and IncrementBy 3 bring it to
			// 9; Set replaces the value.
			var counter = schema.Create(schema.Requests, "tests", 5);

			counter.Increment();
			counter.IncrementBy(3);
			Assert.Equal(9, counter.Value);
			counter.Set(2);
			Assert.Equal(2, counter.Value);
		}
	}
}
