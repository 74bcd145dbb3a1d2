/*
 * Maps PDF names to loaded PdfObject instances. They are stored in a ByteStringTokenMap with ASCII
 * keys, so lookups work with a string, a PdfName or raw bytes from a token. PdfPage builds one per
 * page for its XObject resources, and the metadata parser looks up operator operands in it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;

	[DebuggerDisplay("Count={Items.Count}")]
	public class PdfObjectMap : IReadOnlyDictionary<string, PdfObject>
	{
		/// <summary>
		/// Scratch receives the bytes of PdfToken keys, and the slice it returns is what the map
		/// stores as the key.
		/// </summary>
		private SliceWriter Scratch;
		public ByteStringTokenMap<PdfObject> Items { get; }

		public PdfObjectMap(int capacity = 0)
		{
			this.Items = new ByteStringTokenMap<PdfObject>(capacity, Encoding.ASCII);
		}

		/// <summary>
		/// Starts from the parent's entries through the ByteStringTokenMap constructor that takes
		/// another map.
		/// </summary>
		public PdfObjectMap(PdfObjectMap parent)
		{
			this.Items = new ByteStringTokenMap<PdfObject>(parent.Items);
		}

		public int Count => this.Items.Count;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(PdfToken name, PdfObject value) => this.Items.Add(this.Scratch.AppendBytes(name.Value), value);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(PdfName name, PdfObject value) => this.Items.Add(name.Value, value);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(string name, PdfObject value) => this.Items.Add(name, value);

		public bool ContainsKey(string key) => this.Items.ContainsKey(key);

		/// <summary>
		/// The indexers throw KeyNotFoundException for an absent name; TryGetValue is the way to
		/// probe a name that may be missing.
		/// </summary>
		public PdfObject this[string name]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { if (!this.TryGetValue(name, out var value)) throw new KeyNotFoundException(); return value; }
		}

		public PdfObject this[PdfName name]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { if (!this.TryGetValue(name, out var value)) throw new KeyNotFoundException(); return value; }
		}

		public PdfObject this[ReadOnlySpan<byte> name]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { if (!this.TryGetValue(name, out var value)) throw new KeyNotFoundException(); return value; }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetValue(string name, [MaybeNullWhen(false)] out PdfObject value)
			=> this.Items.TryGetValue(name, out value);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetValue(PdfName name, [MaybeNullWhen(false)] out PdfObject value)
		{
			// A null PdfName is rejected by the contract instead of being looked up.
			Contract.NotNull(name);
			return this.Items.TryGetValue(name.Value, out value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetValue(ReadOnlySpan<byte> name, [MaybeNullWhen(false)] out PdfObject value)
			=> this.Items.TryGetValue(ref name, out value);

		public IEnumerable<string> Keys => this.Items.Keys;

		public IEnumerable<PdfObject> Values => this.Items.Values;

		/// <summary>
		/// Returning the Dictionary struct enumerator lets foreach over the map run without boxing
		/// an enumerator.
		/// </summary>
		public Dictionary<string, PdfObject>.Enumerator GetEnumerator() => this.Items.GetEnumerator();

		IEnumerator<KeyValuePair<string, PdfObject>> IEnumerable<KeyValuePair<string, PdfObject>>.GetEnumerator() => this.Items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => this.Items.GetEnumerator();

	}
}
