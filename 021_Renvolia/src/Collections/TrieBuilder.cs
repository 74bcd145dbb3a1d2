using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Collections
{
	/// <summary>Trie construction and manipulation</summary>
	[DebuggerDisplay("Count={Count}, NodeCount={NodeCount}")]
	public sealed class TrieBuilder<TWord, TLetter, TValue> : IEnumerable<KeyValuePair<TWord, TValue>>
	{

		/// <summary>Handler to convert user keys into a sequence of letters</summary>
		public Func<TWord, IEnumerable<TLetter>> Convert { get; }

		/// <summary>
		/// Letter equality used by every children dictionary, so lookups and duplicate detection
		/// follow it.
		/// </summary>
		public IEqualityComparer<TLetter> Comparer { get; }

		/// <summary>Create an empty Trie</summary>
		/// <param name="convert">Callback used to convert user keys into a sequence on "letters"</param>
		/// <param name="comparer">Optional comparer used to compare words (null for default)</param>
		public TrieBuilder(Func<TWord, IEnumerable<TLetter>> convert, IEqualityComparer<TLetter>? comparer = null)
		{
			this.Comparer = comparer ?? EqualityComparer<TLetter>.Default;
			this.Convert = convert;
			this.RootNode = new Node();
			// The root counts as a node although it carries no letter, so an empty builder reports
			// NodeCount 1.
			this.NodeCount = 1;
		}

		internal Node RootNode { get; }

		public int NodeCount { get; private set; }

		public int Count { get; private set; }

		/// <summary>Add a word composed of a sequence of letters</summary>
		public void Add(IEnumerable<TLetter> word, TValue value)
		{
			Contract.NotNull(word);
			// Always overwrites: adding a word that is already present replaces its value and
			// leaves Count unchanged.
			InsertNode(this.RootNode, word, value, true);
		}

		/// <summary>Add a key converted into a sequence of letters</summary>
		public void Add(TWord key, TValue value)
		{
			Add(this.Convert(key), value);
		}

		/// <summary>Add a range of keys</summary>
		/// <remarks>
		/// If "keys" is empty, then nothing is added.
		/// If "keys" contains duplicates, the last value wins.
		/// </remarks>
		public void AddRange(IDictionary<TWord, TValue> items)
		{
			Contract.NotNull(items);

			foreach (var kvp in items)
			{
				// Two distinct keys can convert to the same letters, and the one enumerated later
				// then keeps its value.
				Add(this.Convert(kvp.Key), kvp.Value);
			}
		}

		/// <summary>Add a range of keys</summary>
		/// <remarks>
		/// If "keys" is empty, then nothing is added.
		/// If "keys" contains duplicates, the last value wins.
		/// </remarks>
		public void AddRange(IEnumerable<KeyValuePair<TWord, TValue>> items)
		{
			Contract.NotNull(items);

			foreach (var kvp in items)
			{
				Add(this.Convert(kvp.Key), kvp.Value);
			}
		}

		/// <summary>Add a range of keys</summary>
		/// <remarks>
		/// If "keys" is empty, then nothing is added.
		/// If "keys" contains duplicates, the last value wins.
		/// </remarks>
		public void AddRange(IEnumerable<KeyValuePair<IEnumerable<TLetter>, TValue>> items)
		{
			Contract.NotNull(items);

			foreach (var kvp in items)
			{
				Add(kvp.Key, kvp.Value);
			}
		}

		/// <summary>Try to find a word in the Trie</summary>
		/// <param name="word">Word to find</param>
		/// <param name="value">If found, set to the associated value, otherwise, null.</param>
		/// <returns>True if the word is in the trie, otherwise false.</returns>
		public bool TryGetValue(TWord word, out TValue value)
		{
			return TryGetValue(this.Convert(word), out value);
		}

		/// <summary>Try to find a word in the Trie</summary>
		/// <param name="word">Word to find</param>
		/// <param name="value">If found, set to the associated value, otherwise, null.</param>
		/// <returns>True if the word is in the trie, otherwise false.</returns>
		public bool TryGetValue(IEnumerable<TLetter> word, out TValue value)
		{
			// Find stops at the node for the whole word even when it is only a prefix of longer
			// words. The empty word maps to the root.
			var node = Find(word, this.RootNode);
			if (node == null)
			{
				value = default!;
				return false;
			}

			// A prefix-only node has HasValue false, so this returns false with value left at the
			// node's default.
			value = node.Value!;
			return node.HasValue;
		}

		/// <summary>List all the child letters of a trie node</summary>
		/// <param name="prefix">Word of index the node that will have its child nodes listed ...</param>
		/// <returns>List of all valid child letters, or null</returns>
		public IEnumerable<TLetter>? Children(TWord prefix)
		{
			return Children(this.Convert(prefix));
		}

		/// <summary>List all the child letters of a trie node</summary>
		/// <param name="prefix">Word of index the node that will have its child nodes listed ...</param>
		/// <returns>List of all valid child letters, or null</returns>
		public IEnumerable<TLetter>? Children(IEnumerable<TLetter> prefix)
		{
			var node = Find(prefix, this.RootNode);
			if (node == null)
			{
				return null;
			}

			// Null when the node never got a child, because the dictionary is created only on the
			// first InsertChild.
			var children = node.Children;
			if (children == null)
			{
				return null;
			}

			// Lazy view over the live dictionary in its own order, not sorted. Adding words while
			// enumerating it makes Dictionary throw.
			return children.Select(n => n.Key);
		}

		private Node? Find(IEnumerable<TLetter> word, Node node)
		{
			var current = node;
			foreach (var letter in word)
			{
				var child = FindChild(current, letter);
				if (child == null)
				{
					return null;
				}
				current = child;
			}
			return current;
		}

		/// <summary>Create a new empty node for the specified letter</summary>
		private Node InsertChild(Node node, TLetter letter)
		{
			// Created on first use with the builder's Comparer, so leaf nodes carry no dictionary.
			var children = node.Children ?? (node.Children = new Dictionary<TLetter, Node>(this.Comparer));

			var child = new Node(letter);
			// Dictionary.Add throws on an existing letter. InsertNode calls this only after
			// FindChild missed, or below a node it just created.
			children.Add(letter, child);

			this.NodeCount++;

			return child;
		}

		/// <summary>Insert a new word TO an existing node of the tree</summary>
		/// <param name="root">Node where the word will be inserted</param>
		/// <param name="word">Sequence of letters that compose the  new word</param>
		/// <param name="value">Value to insert for this word</param>
		/// <param name="overwrite">If true, allow overwriting existing value. If false, throws on already existing value</param>
		private void InsertNode(Node root, IEnumerable<TLetter> word, TValue value, bool overwrite)
		{
			// For new words, DeepChildCount ends up as the number of words ending strictly below a
			// node: each node on the path is bumped, then the word's own node is taken back by
			// one. After adding "ab" then "a" to an empty trie, the root holds 2, the "a" node 1
			// and the "b" node 0.
			var existing = Find(word, root);
			if (existing != null && existing.HasValue)
			{  // the word already exist in the tree, so no count changes
				if (!overwrite) throw new InvalidOperationException("Cannot add duplicate key in Trie");
				existing.Value = value;
				return;
			}
			root.DeepChildCount++;

			var current = root;
			bool all = true;
			foreach (var letter in word)
			{
				// Once one letter was missing, every deeper node is new, so further lookups are
				// skipped.
				Node? next = all ? this.FindChild(current, letter) : null;
				if (next == null)
				{
					next = this.InsertChild(current, letter);
					all = false;
				}
				next.DeepChildCount++;
				current = next;
			}

			// A word can be new even when its node exists. For example, adding "a" after "ab"
			// creates no node but still raises Count.
			if (!current.HasValue)
			{  // a new word
				current.HasValue = true;
				current.DeepChildCount--;
				this.Count++;
			}
			else if (!overwrite)
			{  // the word already exist in the tree

				throw new InvalidOperationException("Cannot add duplicate key in Trie");
			}
			current.Value = value;
		}

		/// <summary>Find that child node of another node that corresponds to a specified letter</summary>
		private Node? FindChild(Node node, TLetter letter)
		{
			var children = node.Children;
			return children != null && children.TryGetValue(letter, out var next) ? next : null;
		}

		/// <summary>Trie node</summary>
		[DebuggerDisplay("{Key} : {Value}")]
		internal sealed class Node
		{

			/// <summary>
			/// The root keeps the default letter, so its Key has no meaning.
			/// </summary>
			private readonly TLetter m_letter = default!;

			/// <summary>Children of this node</summary>
			public Dictionary<TLetter, Node>? Children;

			/// <summary>Letter associated with this node</summary>
			public TLetter Key => m_letter;

			/// <summary>If <see cref="HasValue"/> is true, associated value</summary>
			public TValue? Value { get; set; }

			/// <summary>Does this node contains a value ?</summary>
			public bool HasValue { get; set; }

			/// <summary>Total number of child nodes, including the node themselves</summary>
			public short DeepChildCount { get; set; }

			/// <summary>Longest distance between this node and any child</summary>
			public short MaxDepth { get; set; }

			public Node() { }

			public Node(TLetter letter)
			{
				m_letter = letter;
			}
		}

		#region IEnumerable...

		IEnumerator IEnumerable.GetEnumerator()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// A foreach over a builder always throws NotSupportedException. Read words through
		/// TryGetValue or Children instead.
		/// </summary>
		IEnumerator<KeyValuePair<TWord, TValue>> IEnumerable<KeyValuePair<TWord, TValue>>.GetEnumerator()
		{
			throw new NotSupportedException();
		}

		#endregion IEnumerable...

		#region Old Stuff...

		/// <summary>Create a new, finalized, and immutable Trie</summary>
		/// <param name="comparer">Optional Comparer used to sort letters</param>
		[Obsolete("Use Build(..) instead")]
		public Trie<TWord, TLetter, TValue> ToTrie(IComparer<TLetter>? comparer = null)
		{
			return Build(comparer);
		}

		/// <summary>Create a new, finalized, and immutable Trie</summary>
		/// <param name="comparer">Optional Comparer used to sort letters</param>
		public Trie<TWord, TLetter, TValue> Build(IComparer<TLetter>? comparer = null)
		{
			return new Trie<TWord, TLetter, TValue>(this, comparer);
		}

		#endregion Old Stuff...
	}

}
