/*
 * Tests an index from keys to values with ordinal comparers. ReIndex rebuilds it from items and
 * two selectors, Add, Remove and BulkAdd change it in place, and Lookup and LookupUnion read it.
 */
using System;
using System.Linq;
using Renvolia.Watchdoc.SpoolMonitor;
using Xunit;

namespace Renvolia.Tests.Watchdoc.SpoolMonitor
{
	/// <summary>The indexes by which the server finds its queues from a group or a tag</summary>
	public class FixedIndexTests
	{
		private static FixedIndex<string, string> NewIndex() => new FixedIndex<string, string>(StringComparer.Ordinal, StringComparer.Ordinal);

		[Fact]
		public void Queues_Are_Found_By_Group_And_A_Rebuild_Replaces_The_Previous_Content()
		{
			var byGroup = NewIndex();
			// Q3 has a null group and is not indexed, so only G1 is counted.
			byGroup.ReIndex(new[] { ("Q1", "G1"), ("Q2", "G1"), ("Q3", null) }, q => q.Item1, q => q.Item2);
			Assert.Equal(new[] { "Q1", "Q2" }, byGroup.Lookup("G1").OrderBy(x => x));
			Assert.Equal(1, byGroup.Count);

			// A rebuild drops G1 entirely, not just merges G2 in.
			byGroup.ReIndex(new[] { ("Q3", "G2") }, q => q.Item1, q => q.Item2);
			Assert.Empty(byGroup.Lookup("G1"));
			Assert.Equal(new[] { "Q3" }, byGroup.Lookup("G2"));
		}

		[Fact]
		public void A_Queue_With_Several_Tags_Is_Found_Once_Through_Any_Of_Them()
		{
			var byTag = NewIndex();
			// A null tag list adds nothing.
			byTag.ReIndex(new[] { ("Q1", new[] { "color", "a3" }), ("Q2", new[] { "color" }), ("Q3", null) }, q => q.Item1, q => q.Item2);

			// Q1 matches both color and a3 but comes out once. The unknown tag duplex adds
			// nothing.
			Assert.Equal(new[] { "Q1", "Q2" }, byTag.LookupUnion(new[] { "color", "a3", "duplex" }).OrderBy(x => x));
			Assert.True(byTag.Contains("Q1", "a3"));
			Assert.Empty(((ILookup<string, string>) byTag)["duplex"]);
		}

		[Fact]
		public void A_Group_Emptied_By_Remove_Is_Absent_But_Still_Counted()
		{
			var index = NewIndex();
			index.Add("Q1", "G1");
			// Adding an existing pair returns false.
			Assert.False(index.Add("Q1", "G1"));

			Assert.True(index.Remove("Q1", "G1"));
			Assert.False(index.Contains("G1"));
			Assert.Empty(index.Lookup("G1"));
			// G1 is gone for Contains and Lookup, yet Count still counts it.
			Assert.Equal(1, index.Count);

			// clearExisting empties the index first, so the count is exactly the two new groups.
			index.BulkAdd(new[] { ("Q1", "G1"), ("Q2", "G2") }, clearExisting: true);
			Assert.Equal(2, index.Count);
			Assert.Equal(new[] { "Q1" }, index.Lookup("G1"));
		}
	}
}
