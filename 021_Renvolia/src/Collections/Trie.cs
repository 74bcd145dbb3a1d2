using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Collections
{
	/// <summary>Finalized and immutable trie, built by a <see cref="TrieBuilder{TWord,TLetter,TValue}"/></summary>
	/// <remarks>The children of each node are sorted by letter, and counted, so that a search can list the next letters and how many words lie under each.</remarks>
	[DebuggerDisplay("Count={Count}")]
	public sealed class Trie<TWord, TLetter, TValue>
	{

		/// <summary>Result of a search in the trie (see <see cref="GetNodeInformation"/>)</summary>
		public sealed class TrieNodeInformation
		{
			/// <summary>True if no word matches the filter</summary>
			public bool IsNotFound { get; internal set; }

			/// <summary>True if more words match than the maximum asked for: <see cref="Values"/> is then null</summary>
			public bool IsTooManyResults { get; internal set; }

			/// <summary>Values of the matching words, or null if there are too many of them</summary>
			public List<TValue>? Values { get; internal set; }

			/// <summary>Letters that follow the filter in the matching words, with the number of words under each</summary>
			public IEnumerable<KeyValuePair<TLetter, int>>? Children { get; internal set; }

			/// <summary>Number of matching words</summary>
			public int DeepChildCount { get; internal set; }
		}

		private sealed class Node
		{
			public TLetter Key = default!;
			public bool HasValue;
			public TValue Value = default!;
			/// <summary>Number of words in this node and below</summary>
			public int WordCount;
			/// <summary>Children, sorted by letter</summary>
			public Node[] Children = [];
			public Dictionary<TLetter, Node>? ByLetter;
		}

		private readonly Node m_root;
		private readonly Func<TWord, IEnumerable<TLetter>> m_convert;
		private readonly IEqualityComparer<TLetter> m_equality;

		/// <summary>Finalizes the content of a builder</summary>
		/// <param name="builder">Builder holding the words</param>
		/// <param name="comparer">Optional comparer used to sort letters (default if null)</param>
		public Trie(TrieBuilder<TWord, TLetter, TValue> builder, IComparer<TLetter>? comparer = null)
		{
			Contract.NotNull(builder);
			m_convert = builder.Convert;
			m_equality = builder.Comparer;
			m_root = Copy(builder.RootNode, comparer ?? Comparer<TLetter>.Default);
			this.Count = m_root.WordCount;
		}

		/// <summary>Number of words</summary>
		public int Count { get; }

		private Node Copy(TrieBuilder<TWord, TLetter, TValue>.Node source, IComparer<TLetter> comparer)
		{
			var node = new Node { Key = source.Key, HasValue = source.HasValue, Value = source.HasValue ? source.Value! : default! };
			node.WordCount = node.HasValue ? 1 : 0;
			if (source.Children != null && source.Children.Count > 0)
			{
				node.Children = source.Children.Values.Select(child => Copy(child, comparer)).OrderBy(child => child.Key, comparer).ToArray();
				node.ByLetter = new Dictionary<TLetter, Node>(node.Children.Length, m_equality);
				foreach (var child in node.Children)
				{
					node.ByLetter.Add(child.Key, child);
					node.WordCount += child.WordCount;
				}
			}
			return node;
		}

		private Node? Find(IEnumerable<TLetter> letters)
		{
			var current = m_root;
			foreach (var letter in letters)
			{
				if (current.ByLetter == null || !current.ByLetter.TryGetValue(letter, out var next)) return null;
				current = next;
			}
			return current;
		}

		/// <summary>Try to find a word in the trie</summary>
		/// <returns>True if the word is in the trie, otherwise false</returns>
		public bool TryGetValue(TWord word, out TValue value)
		{
			var node = Find(m_convert(word));
			if (node == null || !node.HasValue)
			{
				value = default!;
				return false;
			}
			value = node.Value;
			return true;
		}

		/// <summary>Try to find a word in the trie, and tell whether longer words start with it</summary>
		/// <param name="word">Word to find</param>
		/// <param name="value">Set to the value of the word, if it is in the trie (unchanged otherwise)</param>
		/// <param name="hasMore">Set to true if longer words start with <paramref name="word"/></param>
		/// <returns>True if the word is in the trie, otherwise false</returns>
		public bool TryGetValue(TWord word, ref TValue value, ref bool hasMore)
		{
			var node = Find(m_convert(word));
			hasMore = node != null && node.Children.Length > 0;
			if (node == null || !node.HasValue) return false;
			value = node.Value;
			return true;
		}

		/// <summary>Letters that follow a prefix, with the number of words under each</summary>
		/// <returns>Letters in sorted order, or null if no word starts with the prefix</returns>
		public IEnumerable<KeyValuePair<TLetter, int>>? ChildrenWithCount(TWord prefix)
		{
			var node = Find(m_convert(prefix));
			if (node == null || node.Children.Length == 0) return null;
			return node.Children.Select(child => new KeyValuePair<TLetter, int>(child.Key, child.WordCount)).ToList();
		}

		/// <summary>Searches the words that match a filter</summary>
		/// <param name="filter">Start, or part, of the words to find</param>
		/// <param name="method">Whether the words start with, or contain, the filter</param>
		/// <param name="maxResults">Number of values above which only the counts are returned</param>
		public TrieNodeInformation GetNodeInformation(TWord filter, TrieSearchMethod method, int maxResults)
		{
			var letters = m_convert(filter).ToArray();

			// nodes where the filter ends, none under another one
			var matches = new List<Node>();
			if (method == TrieSearchMethod.StartsWith || letters.Length == 0)
			{
				var node = Find(letters);
				if (node != null) matches.Add(node);
			}
			else
			{
				CollectContains(m_root, letters, [], matches);
			}

			int count = matches.Sum(n => n.WordCount);
			if (count == 0) return new TrieNodeInformation { IsNotFound = true };

			var info = new TrieNodeInformation
			{
				DeepChildCount = count,
				Children = matches.SelectMany(n => n.Children).GroupBy(n => n.Key, m_equality).Select(g => new KeyValuePair<TLetter, int>(g.Key, g.Sum(n => n.WordCount))).ToList(),
			};
			if (count > maxResults)
			{
				info.IsTooManyResults = true;
			}
			else
			{
				var values = new List<TValue>(count);
				foreach (var node in matches) CollectValues(node, values);
				info.Values = values;
			}
			return info;
		}

		/// <summary>Adds the nodes where a path that contains the filter ends first</summary>
		private void CollectContains(Node node, TLetter[] filter, List<TLetter> path, List<Node> matches)
		{
			foreach (var child in node.Children)
			{
				path.Add(child.Key);
				if (EndsWith(path, filter))
				{
					matches.Add(child);
				}
				else
				{
					CollectContains(child, filter, path, matches);
				}
				path.RemoveAt(path.Count - 1);
			}
		}

		private bool EndsWith(List<TLetter> path, TLetter[] filter)
		{
			if (path.Count < filter.Length) return false;
			int offset = path.Count - filter.Length;
			for (int i = 0; i < filter.Length; i++)
			{
				if (!m_equality.Equals(path[offset + i], filter[i])) return false;
			}
			return true;
		}

		private static void CollectValues(Node node, List<TValue> values)
		{
			if (node.HasValue) values.Add(node.Value);
			foreach (var child in node.Children) CollectValues(child, values);
		}
	}

}
