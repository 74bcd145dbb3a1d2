namespace Renvolia.Memory
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Text;

	/// <summary>Table of tokens, found by their text or by their encoded bytes without decoding them</summary>
	public sealed class ByteStringTokenMap<T>
	{
		private readonly Dictionary<string, T> ByText;

		private readonly ByteStringTokenDictionary<T> ByBytes;

		public ByteStringTokenMap(int capacity, Encoding encoding)
		{
			this.ByText = new(capacity, StringComparer.Ordinal);
			this.ByBytes = new(capacity, encoding);
		}

		public ByteStringTokenMap(IEnumerable<T> items, Func<T, string> keySelector, Encoding encoding)
			: this(0, encoding)
		{
			foreach (var item in items)
			{
				this.Add(keySelector(item), item);
			}
		}

		/// <summary>Copies the tokens of <paramref name="parent"/></summary>
		public ByteStringTokenMap(ByteStringTokenMap<T> parent)
		{
			this.ByText = new(parent.ByText, StringComparer.Ordinal);
			this.ByBytes = new(parent.ByBytes);
		}

		public int Count => this.ByText.Count;

		public Dictionary<string, T>.KeyCollection Keys => this.ByText.Keys;

		public Dictionary<string, T>.ValueCollection Values => this.ByText.Values;

		/// <summary>Adds a token; a token already there is replaced</summary>
		public void Add(string key, T value)
		{
			this.ByText[key] = value;
			this.ByBytes.Add(this.ByBytes.Encoding.GetBytes(key), value);
		}

		/// <summary>Adds a token given by its encoded bytes; a token already there is replaced</summary>
		public void Add(Slice key, T value)
		{
			this.ByText[this.ByBytes.Encoding.GetString(key.Array, key.Offset, key.Count)] = value;
			this.ByBytes.Add(key.GetBytesOrEmpty(), value);
		}

		public bool ContainsKey(string key) => this.ByText.ContainsKey(key);

		public bool TryGetValue(string key, [MaybeNullWhen(false)] out T value)
		{
			return this.ByText.TryGetValue(key, out value);
		}

		public bool TryGetValue(in ReadOnlySpan<byte> key, [MaybeNullWhen(false)] out T value)
		{
			return this.ByBytes.TryGetValue(in key, out value);
		}

		public Dictionary<string, T>.Enumerator GetEnumerator() => this.ByText.GetEnumerator();
	}
}
