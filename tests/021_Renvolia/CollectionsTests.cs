/*
 * Tests the general collections: a case-folding trie with prefix and substring search, a
 * snapshot-stable dictionary cache, a cost-bounded LRU cache, helpers that write into immutable
 * dictionaries held in a ref variable, an async worker pool, standard and counting Bloom filters
 * with their counter vectors, a concurrent priority queue, sortable flake ids and weighted random
 * selection. Each test builds its own instances, so nothing is shared between them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Renvolia.Collections;
using Renvolia.Collections.Bloom;
using Renvolia.Collections.Caching;
using Renvolia.Mathematics.Statistics;
using Xunit;

namespace Renvolia.Tests.Collections
{
	public class CollectionsTests
	{
		[Fact]
		public void Trie_Finds_Words_Counts_Next_Letters_And_Searches_By_Start_Or_Content()
		{
			// The key selector lowercases keys both on add and on lookup, so "ALPHA" finds
			// "Alpha".
			var builder = new TrieBuilder<string, char, int>(s => s.ToLowerInvariant());
			builder.Add("Alpha", 1);
			builder.Add("alpine", 2);
			builder.Add("beta", 3);
			builder.Add("al", 4);
			var trie = builder.Build();

			Assert.Equal(4, trie.Count);
			Assert.True(trie.TryGetValue("ALPHA", out int value));
			Assert.Equal(1, value);
			// A prefix of stored words that is not itself a word is not found.
			Assert.False(trie.TryGetValue("alp", out _));

			int found = 0;
			bool hasMore = false;
			// This overload also reports through hasMore whether longer words continue past the
			// key: "alp" goes on into alpha and alpine, while nothing lies under "beta".
			Assert.False(trie.TryGetValue("alp", ref found, ref hasMore));
			Assert.True(hasMore);
			Assert.True(trie.TryGetValue("beta", ref found, ref hasMore));
			Assert.False(hasMore);
			Assert.Equal(3, found);

			// Counts are of words under each first letter: a holds alpha, alpine and al (3), b
			// holds beta (1).
			Assert.Equal(new[] { new KeyValuePair<char, int>('a', 3), new KeyValuePair<char, int>('b', 1) }, trie.ChildrenWithCount(""));
			Assert.Null(trie.ChildrenWithCount("z"));

			// Under "alp" lie alpha and alpine: two values, a deep count of 2, and the next
			// letters h and i.
			var start = trie.GetNodeInformation("alp", TrieSearchMethod.StartsWith, 10);
			Assert.Equal(new[] { 1, 2 }, start.Values.OrderBy(x => x));
			Assert.Equal(2, start.DeepChildCount);
			Assert.Equal(new[] { 'h', 'i' }, start.Children.Select(kv => kv.Key));

			// Contains matches text anywhere in a word; only "beta" holds "ta".
			var content = trie.GetNodeInformation("ta", TrieSearchMethod.Contains, 10);
			Assert.Equal(new[] { 3 }, content.Values);

			// With a limit of 2, the three words under "a" exceed it, so the values are dropped
			// while the deep count still reports 3.
			var many = trie.GetNodeInformation("a", TrieSearchMethod.StartsWith, 2);
			Assert.True(many.IsTooManyResults);
			Assert.Null(many.Values);
			Assert.Equal(3, many.DeepChildCount);
			Assert.True(trie.GetNodeInformation("x", TrieSearchMethod.Contains, 10).IsNotFound);
		}

		[Fact]
		public void QuasiImmutableCache_Creates_Once_And_Keeps_Snapshots_Stable()
		{
			int calls = 0;
			// The factory counts its calls and the comparer ignores case, so "ABC" reuses the
			// value made for "abc" and the factory runs once.
			var cache = new QuasiImmutableCache<string, int>(k => { calls++; return k.Length; }, StringComparer.OrdinalIgnoreCase);
			Assert.Equal(3, cache.GetOrAdd("abc"));
			Assert.Equal(3, cache.GetOrAdd("ABC"));
			Assert.Equal(1, calls);

			// The enumerator is taken before SetItem and still yields only the single entry that
			// existed then.
			var snapshot = cache.GetEnumerator();
			cache.SetItem("x", 42);
			Assert.True(snapshot.MoveNext());
			Assert.False(snapshot.MoveNext());
			Assert.True(cache.TryGetValue("X", out int x));
			Assert.Equal(42, x);
			Assert.True(cache.Remove("x"));
			Assert.False(cache.Remove("x"));
			// With no factory, GetOrAdd on a missing key throws InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => new QuasiImmutableCache<string, int>(null).GetOrAdd("a"));
		}

		[Fact]
		public void Immutable_Helpers_Store_Into_A_Dictionary_That_Is_Still_Null()
		{
			ImmutableDictionary<string, int> one = null;
			ImmutableDictionary<string, int> many = null;
			// a hang shows as a cancellation
			using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
			{
				ImmutableHelpers.SetItem(ref one, "a", 1, cts.Token);
				ImmutableHelpers.SetItems(ref many, new Dictionary<string, int> { ["b"] = 2, ["c"] = 3 }, cts.Token);
			}
			Assert.Equal(1, one["a"]);
			// The batch form stores every pair of the source in one call.
			Assert.Equal(new[] { "b", "c" }, many.Keys.OrderBy(k => k));
		}
	

		[Fact]
		public void CostAwareLRUCache_Forgets_The_Least_Recently_Used_Entries_Beyond_Its_Capacity()
		{
			// Cost is the array length and capacity is 10: two 4-byte arrays (8) fit, but a third
			// would make 12 and forces an eviction.
			var cache = new CostAwareLRUCache<string, byte[]>(x => x.LongLength, 10, clampToMax: true);
			cache["a"] = new byte[4];
			cache["b"] = new byte[4];
			// Reading "a" marks it recently used, which leaves "b" to be evicted when "c" arrives.
			Assert.True(cache.TryGetValue("a", out _));
			cache["c"] = new byte[4];
			// "b" was used least recently
			Assert.False(cache.TryGetValue("b", out _));
			Assert.True(cache.TryGetValue("a", out _));
			Assert.Equal(8, cache.TotalCost);
			// too big to be cached at all
			cache["huge"] = new byte[11];
			// An 11-byte value exceeds the whole capacity of 10, so it is not stored and "a" and
			// "c" remain.
			Assert.False(cache.TryGetValue("huge", out _));
			Assert.Equal(2, cache.Count);
			// GetOrAdd returns the factory's value for a missing key.
			Assert.Equal(3, cache.GetOrAdd("d", k => new byte[3]).Length);
			// The indexer getter throws for a missing key, unlike TryGetValue.
			Assert.Throws<KeyNotFoundException>(() => cache["missing"]);
		}

		[Fact]
		public void Worker_Pool_Frees_The_Slot_Of_A_Failed_Creation_And_Lets_A_Waiter_Give_Up()
		{
			int made = 0;
			// The factory throws on its first call only (made is 0 then) and builds a plain object
			// after that.
			var pool = new AsyncWorkerPool<object>(1, 1, () => made++ == 0 ? throw new InvalidOperationException("no worker") : new object());
			Assert.Throws<InvalidOperationException>(() => pool.TakeAsync(CancellationToken.None).Result);
			// The failed creation does not keep the single slot: this take completes at once.
			var first = pool.TakeAsync(CancellationToken.None);
			Assert.True(first.IsCompleted);

			using (var cts = new CancellationTokenSource())
			{
				// The only worker is out, so this take waits; cancelling its token cancels the
				// wait.
				var waiting = pool.TakeAsync(cts.Token);
				Assert.False(waiting.IsCompleted);
				cts.Cancel();
				Assert.True(waiting.IsCanceled);
			}
			// the worker skips the waiter that gave up
			first.Result.Dispose();
			var next = pool.TakeAsync(CancellationToken.None);
			Assert.True(next.Wait(5000));
			// The same object comes back, so the pool reuses the returned worker instead of
			// creating another.
			Assert.Same(first.Result.Value, next.Result.Value);
		}
	

		[Fact]
		public void Bloom_Filters_Find_Their_Keys_And_Only_Counting_Ones_Remove_Them()
		{
			// Each filter is given a function that turns a key into bytes; here it is the MD5
			// digest of the key's UTF-8 form.
			BloomHashFunction<string> md5 = key => System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
			// Sized for 100 keys at a 1% false-positive target; 1000 absent keys may give up to 50
			// hits, five times the expected 10, to keep the test stable.
			var standard = new StandardBloomFilter<string>(100, 0.01, md5);
			for (int i = 0; i < 100; i++) standard.Add("key" + i);
			for (int i = 0; i < 100; i++) Assert.True(standard.Contains("key" + i));
			int falsePositives = Enumerable.Range(0, 1000).Count(i => standard.Contains("other" + i));
			Assert.InRange(falsePositives, 0, 50);
			// A standard filter cannot take keys out, so Remove throws NotSupportedException.
			Assert.Throws<NotSupportedException>(() => standard.Remove("key1"));

			var counting = new CountingBloomFilter<string>(10, 0.01, md5);
			counting.Add("a");
			counting.Add("b");
			// Removing "a" leaves "b" present and the count at 1.
			counting.Remove("a");
			Assert.False(counting.Contains("a"));
			Assert.True(counting.Contains("b"));
			Assert.Equal(1, counting.Count);
		}

		[Fact]
		public void Bloom_Bitmaps_Leave_Every_Slot_Unchanged_When_A_Batch_Fails()
		{
			// Four 4-bit counters, so each tops out at 15; counter 2 reaches that after the loop.
			var counters = new NibbleVector(4);
			for (int i = 0; i < 15; i++) counters.Increment(2);
			// Counter 2 is full, so the batch fails, and counters 0 and 1, ahead of it in the
			// batch, stay unchanged too.
			Assert.Throws<InvalidOperationException>(() => counters.Increment(new[] { 0, 1, 2 }));
			Assert.Equal(new[] { 0, 0, 15, 0 }, Enumerable.Range(0, 4).Select(counters.Read));
			// Counter 3 is at zero and cannot go lower, so the decrement of counter 2 in the same
			// batch is not applied either.
			Assert.Throws<InvalidOperationException>(() => counters.Decrement(new[] { 2, 3 }));
			Assert.Equal(new[] { 0, 0, 15, 0 }, Enumerable.Range(0, 4).Select(counters.Read));

			// The bit vector acts as counters with a maximum of 1: setting a set bit or clearing a
			// clear one fails the whole batch.
			var bits = new BitVector(8);
			bits.Increment(5);
			Assert.Throws<InvalidOperationException>(() => bits.Increment(new[] { 4, 5 }));
			Assert.False(bits.Test(4));
			Assert.Throws<InvalidOperationException>(() => bits.Decrement(new[] { 5, 6 }));
			Assert.True(bits.Test(5));
		}
	

		[Fact]
		public void Priority_Queue_Dequeues_The_Smallest_Priority_First()
		{
			var queue = new ConcurrentPriorityQueue<int, string>();
			queue.Enqueue(5, "five");
			queue.Enqueue(new[] { new KeyValuePair<int, string>(1, "one"), new KeyValuePair<int, string>(3, "three") });
			for (int i = 100; i < 400; i++) queue.Enqueue(i, "n");
			// ToArray lists the entries in priority order, as the first three keys show.
			Assert.Equal(new[] { 1, 3, 5 }, queue.ToArray().Take(3).Select(kv => kv.Key));
			Assert.True(queue.TryPeek(out var first));
			Assert.Equal("one", first.Value);

			var order = new List<int>();
			while (queue.TryDequeue(out var item)) order.Add(item.Key);
			// 1 + 2 + 300 enqueued entries all come out, in non-decreasing key order.
			Assert.Equal(303, order.Count);
			Assert.Equal(order.OrderBy(x => x), order);
			Assert.False(queue.TryDequeue(out _));
		}
	

		[Fact]
		public void Flake_Ids_Write_Fixed_Base62_Strings_That_Sort_Like_The_Ids()
		{
			var first = new FlakeId(1000, 7, 1);
			var second = new FlakeId(1000, 7, 2);
			var later = new FlakeId(5000000, 1, 0);
			// The default format writes a fixed 22 characters, so ordinal string order follows id
			// order: first is before second (1 vs 2 in the last part), and second is before later
			// (larger first part).
			Assert.Equal(22, first.ToString().Length);
			Assert.True(string.CompareOrdinal(first.ToString(), second.ToString()) < 0);
			Assert.True(string.CompareOrdinal(second.ToString(), later.ToString()) < 0);
			// The "z" format is lowercase only and 25 characters long.
			Assert.Equal(first.ToString("z", null).ToLowerInvariant(), first.ToString("z", null));
			Assert.Equal(25, first.ToString("z", null).Length);
		}

		[Fact]
		public void Flake_Ids_Come_Back_Whole_From_Their_Guid()
		{
			var id = new FlakeId(0x0123456789AB, 7, 1);
			// Round trips through both the Guid and the byte array give back an equal id.
			Assert.Equal(id, new FlakeId(id.ToGuid()));
			Assert.Equal(id, new FlakeId(id.ToByteArray()));
			var generator = new FlakeIdGenerator(7);
			var guid = generator.NextGuid();
			// A Guid from the generator survives being wrapped in a FlakeId and turned back.
			Assert.Equal(guid, new FlakeId(guid).ToGuid());
		}

		[Fact]
		public void Random_Item_Selectors_Draw_Each_Item_As_Often_As_Its_Weight()
		{
			// Seeded generator, so the range checks below see the same draws on each run.
			var rng = new UniformDistributionGenerator(42);
			var weights = new[] { ("never", 0.0), ("always", 1.0) };
			// Both closed-set builders take the weight from a function; an item of weight 0 never
			// appears in 1000 draws.
			Assert.DoesNotContain("never", RandomItemSelector.FromClosedSet(weights.Select(x => x.Item1), x => x == "never" ? 0.0 : 1.0).ChooseMany(rng, 1000));
			Assert.DoesNotContain("never", RandomItemSelector.FromClosedSet(weights, x => x.Item1, x => x.Item2).ChooseMany(rng, 1000));

			// weights 1 and 3: a quarter of the draws give the first index
			int firsts = RandomItemSelector.FromIndexedValues(new[] { 1, 3 }).ChooseMany(rng, 4000).Count(x => x == 0);
			// 1000 of 4000 are expected; the accepted range is 200 either side.
			Assert.InRange(firsts, 800, 1200);
		}
	}
}
