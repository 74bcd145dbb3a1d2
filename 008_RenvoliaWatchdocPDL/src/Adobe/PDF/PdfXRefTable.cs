/*
 * XRefEntry records where one object lives: a file offset, or for compressed objects a containing
 * stream number in Offset and a position in Index. PdfXRefTable maps object numbers to entries and
 * carries Size, one past the highest slot. MergeWith combines an older table with an updated one
 * into a new table and leaves both inputs untouched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{

	/// <summary>Entry in the PDF Cross-Reference Table</summary>
	[DebuggerDisplay("{ToString(),nq}")]
	public readonly struct XRefEntry : IEquatable<XRefEntry>
	{

		public readonly int Number;
		public readonly int Gen;
		public readonly long Offset;
		public readonly int Index;
		public readonly XRefEntryType Type;

		public XRefEntry(int number, int gen, long offset, int index, XRefEntryType type)
		{
			this.Number = number;
			this.Offset = offset;
			this.Gen = gen;
			this.Index = index;
			this.Type = type;
		}

		public override string ToString()
		{
			return $"#{this.Number}, Gen={this.Gen}, Offset={this.Offset}, Index={this.Index}, Type={this.Type}";
		}

		/// <summary>
		/// Only Number and Gen are hashed. Equal entries still hash alike, because Equals also
		/// requires those two fields to match.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCodes.Combine(this.Number, this.Gen);
		}

		public override bool Equals(object obj)
		{
			return obj is XRefEntry e && Equals(e);
		}

		public bool Equals(XRefEntry other)
		{
			return this.Number == other.Number
				   && this.Offset == other.Offset
				   && this.Gen == other.Gen
				   && this.Index == other.Index 
				   && this.Type == other.Type;
		}
	}

	[DebuggerDisplay("Size={" + nameof(Size) + "}")]
	public sealed class PdfXRefTable : IEnumerable<XRefEntry>
	{

		/// <summary>Map of object numbers</summary>
		private Dictionary<int, XRefEntry> Entries { get; }

		/// <summary>Max slots</summary>
		public int Size { get; }

		/// <summary>
		/// An empty table still reports Size 1.
		/// </summary>
		public PdfXRefTable()
		{
			this.Entries = new Dictionary<int, XRefEntry>();
			this.Size = 1;
		}

		/// <summary>
		/// The dictionary is kept by reference, so later changes the caller makes to it show up in
		/// this table.
		/// </summary>
		public PdfXRefTable(Dictionary<int, XRefEntry> entries, int size)
		{
			this.Entries = entries;
			this.Size = size;
		}

		public bool TryGetValue(int number, out XRefEntry entry)
		{
			return this.Entries.TryGetValue(number, out entry);
		}

		/// <summary>
		/// Returns null instead of throwing when the number has no entry.
		/// </summary>
		public XRefEntry? this[int number] => this.Entries.TryGetValue(number, out var e) ? e : null;

		public bool Contains(int number)
		{
			return this.Entries.ContainsKey(number);
		}

		public IEnumerator<XRefEntry> GetEnumerator()
		{
			return this.Entries.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Starts from a copy of this table's entries and overwrites them with the updated table's,
		/// so an entry in the update replaces the older one for the same number. For example, sizes
		/// 10 and 7 merge to Size 10.
		/// </summary>
		public PdfXRefTable MergeWith(PdfXRefTable updated)
		{
			var entries = new Dictionary<int, XRefEntry>(this.Entries);
			foreach (var pair in updated.Entries)
			{
				entries[pair.Key] = pair.Value;
			}

			return new PdfXRefTable(entries, Math.Max(this.Size, updated.Size));
		}
	}
}
