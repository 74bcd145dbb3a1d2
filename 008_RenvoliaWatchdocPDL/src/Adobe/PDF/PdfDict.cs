/*
 * Holds a PDF dictionary as a map from entry name to value. The typed getters all pass through
 * Expect, which turns a missing or Null entry into null or an error and rejects other types, while
 * the TryGet methods return false on a wrong type instead. Equality is by reference only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF Dictionary value (&lt;&lt; /Key value ... &gt;&gt;)</summary>
	public sealed class PdfDict : PdfValue
	{
		public override PdfValueType Type => PdfValueType.Dict;

		/// <summary>Entries, by name without the leading slash</summary>
		public Dictionary<string, PdfValue> Items { get; }

		/// <summary>
		/// Keeps the given map itself, with its own comparer, so later changes to that map show
		/// through Items.
		/// </summary>
		public PdfDict(Dictionary<string, PdfValue> items)
		{
			this.Items = items;
		}

		/// <summary>
		/// The ordinal comparer makes names case-sensitive, so Type and type are two separate
		/// entries.
		/// </summary>
		public PdfDict(int capacity)
			: this(new Dictionary<string, PdfValue>(capacity, StringComparer.Ordinal))
		{ }

		public int Count => this.Items.Count;

		/// <summary>Value of an entry, or null when the dictionary does not hold it</summary>
		public PdfValue this[string name] => this.Items.TryGetValue(name, out var value) ? value : null;

		/// <summary>
		/// Dictionary.Add throws on a name already present, so a repeated key fails instead of
		/// replacing the value.
		/// </summary>
		public void Add(string name, PdfValue value) => this.Items.Add(name, value);

		public Dictionary<string, PdfValue>.Enumerator GetEnumerator() => this.Items.GetEnumerator();

		public bool TryGetValue(string name, [MaybeNullWhen(false)] out PdfValue value) => this.Items.TryGetValue(name, out value);

		/// <summary>
		/// The typed getters follow the Expect helpers: a missing or Null entry gives null, or
		/// throws when required; an entry of another type always throws.
		/// </summary>
		public PdfName GetName(string name, bool required = false) => Expect(name, required, PdfValueType.Name) as PdfName;

		public PdfNumber GetNumber(string name, bool required = false) => Expect(name, required, PdfValueType.Number) as PdfNumber;

		/// <summary>
		/// Null when the entry is missing or Null; the conversion itself is left to ReadAsInt32.
		/// </summary>
		public int? GetInt32(string name, bool required = false) => GetNumber(name, required)?.ReadAsInt32();

		public PdfBoolean GetBoolean(string name, bool required = false) => Expect(name, required, PdfValueType.Boolean) as PdfBoolean;

		public PdfDict GetDict(string name, bool required = false) => Expect(name, required, PdfValueType.Dict) as PdfDict;

		public PdfArray GetArray(string name, bool required = false) => Expect(name, required, PdfValueType.Array) as PdfArray;

		/// <summary>
		/// Unlike GetArray, an entry of another type or a Null entry gives false instead of
		/// throwing.
		/// </summary>
		public bool TryGetArray(string name, [MaybeNullWhen(false)] out PdfArray value)
		{
			value = this[name] as PdfArray;
			return value != null;
		}

		public bool TryGetDict(string name, [MaybeNullWhen(false)] out PdfDict value)
		{
			value = this[name] as PdfDict;
			return value != null;
		}

		/// <summary>
		/// Any number entry succeeds; anything else leaves value at 0 and returns false.
		/// </summary>
		public bool TryGetInt64(string name, out long value)
		{
			if (this[name] is PdfNumber number)
			{
				value = number.ReadAsInt64();
				return true;
			}
			value = 0;
			return false;
		}

		/// <summary>
		/// With Length absent and required true, the missing-field error is thrown; absent and not
		/// required gives null; a Name under Length when a Number is expected throws whatever
		/// required is.
		/// </summary>
		private PdfValue Expect(string name, bool required, PdfValueType expected)
		{
			var value = this[name];
			if (value == null || value.Type == PdfValueType.Null)
			{
				if (required) throw PdfValueExtensions.Error_MissingRequiredField(name, expected);
				return null;
			}
			if (value.Type != expected) throw PdfValueExtensions.Error_InvalidFieldType(name, value, expected);
			return value;
		}

		public override string ToString(string format)
		{
			return "<< " + string.Join(" ", this.Items.Select(kv => "/" + kv.Key + " " + kv.Value)) + " >>";
		}

		public override void JsonSerialize(CrystalJsonWriter writer)
		{
			var _ = writer.BeginObject();
			foreach (var kv in this.Items)
			{
				writer.WriteName(kv.Key);
				kv.Value.JsonSerialize(writer);
			}
			writer.EndObject(_);
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			var obj = new JsonObject();
			foreach (var kv in this.Items)
			{
				obj.Add(kv.Key, kv.Value.JsonPack(settings, resolver));
			}
			return obj;
		}

		/// <summary>
		/// As for arrays, the hash uses object identity to match the reference-only Equals below.
		/// </summary>
		public override int GetHashCode()
		{
			// Count changes with Add, so adding entries to a dictionary held in a hash set changes
			// its hash.
			return HashCodes.Combine(this.Count, RuntimeHelpers.GetHashCode(this));
		}

		public override bool Equals(PdfValue other) => object.ReferenceEquals(other, this);
	}
}
