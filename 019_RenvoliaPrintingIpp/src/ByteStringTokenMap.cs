namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Text;

	/// <summary>Table of well-known tokens, found by their text or by their encoded bytes without decoding them</summary>
	internal sealed class ByteStringTokenMap<T>
	{
		private readonly Dictionary<string, T> ByText = new(StringComparer.Ordinal);

		private readonly Dictionary<int, List<(byte[] Key, T Value)>> ByBytes = new();

		public ByteStringTokenMap(IEnumerable<T> items, Func<T, string> keySelector, Encoding encoding)
		{
			foreach (var item in items)
			{
				var key = keySelector(item);
				this.ByText[key] = item;
				var bytes = encoding.GetBytes(key);
				var hash = Hash(bytes);
				if (!this.ByBytes.TryGetValue(hash, out var list))
				{
					this.ByBytes[hash] = list = new List<(byte[], T)>(1);
				}
				list.Add((bytes, item));
			}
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

		public bool TryGetValue(string key, [MaybeNullWhen(false)] out T value)
		{
			return this.ByText.TryGetValue(key, out value);
		}

		public bool TryGetValue(in ReadOnlySpan<byte> key, [MaybeNullWhen(false)] out T value)
		{
			if (this.ByBytes.TryGetValue(Hash(key), out var list))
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
