namespace Renvolia.Memory
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Text;

	/// <summary>Table of values keyed by the encoded bytes of a token, found without decoding them</summary>
	public sealed class ByteStringTokenDictionary<T>
	{
		private readonly Dictionary<int, List<(byte[] Key, T Value)>> Items;

		/// <summary>Encoding of the keys' text</summary>
		public Encoding Encoding { get; }

		public ByteStringTokenDictionary(int capacity, Encoding encoding)
		{
			this.Items = new(capacity);
			this.Encoding = encoding;
		}

		/// <summary>Copies the keys of <paramref name="parent"/></summary>
		public ByteStringTokenDictionary(ByteStringTokenDictionary<T> parent)
		{
			this.Items = new(parent.Items.Count);
			foreach (var entry in parent.Items)
			{
				this.Items[entry.Key] = new List<(byte[], T)>(entry.Value);
			}
			this.Encoding = parent.Encoding;
		}

		/// <summary>FNV-1a hash of the bytes</summary>
		private static int Hash(ReadOnlySpan<byte> bytes)
		{
			uint h = 2166136261;
			foreach (var b in bytes)
			{
				h = (h ^ b) * 16777619;
			}
			return (int) h;
		}

		/// <summary>Adds a key; a key already there is replaced</summary>
		public void Add(byte[] key, T value)
		{
			var hash = Hash(key);
			if (!this.Items.TryGetValue(hash, out var list))
			{
				this.Items[hash] = list = new List<(byte[], T)>(1);
			}
			for (int i = 0; i < list.Count; i++)
			{
				if (key.AsSpan().SequenceEqual(list[i].Key))
				{
					list[i] = (key, value);
					return;
				}
			}
			list.Add((key, value));
		}

		public bool TryGetValue(in ReadOnlySpan<byte> key, [MaybeNullWhen(false)] out T value)
		{
			if (this.Items.TryGetValue(Hash(key), out var list))
			{
				foreach (var (bytes, item) in list)
				{
					if (key.SequenceEqual(bytes))
					{
						value = item;
						return true;
					}
				}
			}

			value = default;
			return false;
		}
	}
}
