using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

/// <summary>Table of values keyed by the text of a token, found from its characters without making a string of them</summary>
public sealed class CharStringTokenDictionary<T>
{
	private readonly Dictionary<int, List<(string Key, T Value)>> Items;

	/// <summary>Holds each item under the key that <paramref name="keySelector"/> gives it; a later item with the same key replaces the earlier one</summary>
	public CharStringTokenDictionary(IEnumerable<T> items, Func<T, string> keySelector)
	{
		this.Items = new();
		foreach (var item in items)
		{
			var key = keySelector(item);
			var hash = Hash(key.AsSpan());
			if (!this.Items.TryGetValue(hash, out var list))
			{
				this.Items[hash] = list = new List<(string, T)>(1);
			}
			list.RemoveAll(entry => entry.Key == key);
			list.Add((key, item));
		}
	}

	/// <summary>FNV-1a hash of the characters</summary>
	private static int Hash(ReadOnlySpan<char> chars)
	{
		uint h = 2166136261;
		foreach (var c in chars)
		{
			h = (h ^ c) * 16777619;
		}
		return (int) h;
	}

	public bool TryGetValue(in ReadOnlySpan<char> key, [MaybeNullWhen(false)] out T value)
	{
		if (this.Items.TryGetValue(Hash(key), out var list))
		{
			foreach (var (text, item) in list)
			{
				if (key.SequenceEqual(text.AsSpan()))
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
