using System;
using System.Collections.Generic;
using System.Linq;
using Renvolia.Collections;
using Renvolia.Collections.Caching;
using Xunit;

namespace Renvolia.Tests.Collections
{
	public class CollectionsTests
	{
		[Fact]
		public void Trie_Finds_Words_Counts_Next_Letters_And_Searches_By_Start_Or_Content()
		{
			var builder = new TrieBuilder<string, char, int>(s => s.ToLowerInvariant());
			builder.Add("Alpha", 1);
			builder.Add("alpine", 2);
			builder.Add("beta", 3);
			builder.Add("al", 4);
			var trie = builder.Build();

			Assert.Equal(4, trie.Count);
			Assert.True(trie.TryGetValue("ALPHA", out int value));
			Assert.Equal(1, value);
			Assert.False(trie.TryGetValue("alp", out _));

			int found = 0;
			bool hasMore = false;
			Assert.False(trie.TryGetValue("alp", ref found, ref hasMore));
			Assert.True(hasMore);
			Assert.True(trie.TryGetValue("beta", ref found, ref hasMore));
			Assert.False(hasMore);
			Assert.Equal(3, found);

			Assert.Equal(new[] { new KeyValuePair<char, int>('a', 3), new KeyValuePair<char, int>('b', 1) }, trie.ChildrenWithCount(""));
			Assert.Null(trie.ChildrenWithCount("z"));

			var start = trie.GetNodeInformation("alp", TrieSearchMethod.StartsWith, 10);
			Assert.Equal(new[] { 1, 2 }, start.Values.OrderBy(x => x));
			Assert.Equal(2, start.DeepChildCount);
			Assert.Equal(new[] { 'h', 'i' }, start.Children.Select(kv => kv.Key));

			var content = trie.GetNodeInformation("ta", TrieSearchMethod.Contains, 10);
			Assert.Equal(new[] { 3 }, content.Values);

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
			var cache = new QuasiImmutableCache<string, int>(k => { calls++; return k.Length; }, StringComparer.OrdinalIgnoreCase);
			Assert.Equal(3, cache.GetOrAdd("abc"));
			Assert.Equal(3, cache.GetOrAdd("ABC"));
			Assert.Equal(1, calls);

			var snapshot = cache.GetEnumerator();
			cache.SetItem("x", 42);
			Assert.True(snapshot.MoveNext());
			Assert.False(snapshot.MoveNext());
			Assert.True(cache.TryGetValue("X", out int x));
			Assert.Equal(42, x);
			Assert.True(cache.Remove("x"));
			Assert.False(cache.Remove("x"));
			Assert.Throws<InvalidOperationException>(() => new QuasiImmutableCache<string, int>(null).GetOrAdd("a"));
		}
	}
}
