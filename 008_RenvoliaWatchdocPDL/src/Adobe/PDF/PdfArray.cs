/*
 * Represents a PDF array value as a fixed array of PdfValue items. Typed accessors throw when an
 * item has another type. The class also offers a homogeneity check, two text formats and JSON
 * output. Equality and hashing go by instance, not by content.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF Array value ([ ... ])</summary>
	public sealed class PdfArray : PdfValue
	{
		public override PdfValueType Type => PdfValueType.Array;

		public PdfValue[] Items { get; }

		public PdfArray(PdfValue[] items)
		{
			this.Items = items;
		}
		public int Length => this.Items.Length;

		public PdfValue this[int index] => this.Items[index];

		/// <summary>
		/// Returns Invalid for an empty array, null as soon as any item differs in type from the
		/// first, otherwise the shared type; [0 0 612 792] gives Number.
		/// </summary>
		public PdfValueType? SingleType
		{
			get
			{
				var items = this.Items;
				if (items.Length == 0) return PdfValueType.Invalid;
				PdfValueType type = items[0].Type;
				for (int i = 1; i < items.Length; i++)
				{
					if (items[i].Type != type) return null;
				}
				return type;
			}
		}

		public PdfName GetName(int index)
		{
			// An index outside the array throws IndexOutOfRangeException from the indexer before
			// the type test is reached.
			if (!(this[index] is PdfName x)) throw PdfValueExtensions.Error_InvalidIndexType(index, this[index], PdfValueType.Name);
			return x;
		}

		public PdfNumber GetNumber(int index)
		{
			if (!(this[index] is PdfNumber x)) throw PdfValueExtensions.Error_InvalidIndexType(index, this[index], PdfValueType.Number);
			return x;
		}

		public PdfString GetString(int index)
		{
			if (!(this[index] is PdfString x)) throw PdfValueExtensions.Error_InvalidIndexType(index, this[index], PdfValueType.String);
			return x;
		}

		public PdfBoolean GetBoolean(int index)
		{
			if (!(this[index] is PdfBoolean x)) throw PdfValueExtensions.Error_InvalidIndexType(index, this[index], PdfValueType.Boolean);
			return x;
		}

		public PdfDict GetDict(int index)
		{
			if (!(this[index] is PdfDict x)) throw PdfValueExtensions.Error_InvalidIndexType(index, this[index], PdfValueType.Dict);
			return x;
		}

		public PdfArray GetArray(int index)
		{
			if (!(this[index] is PdfArray x)) throw PdfValueExtensions.Error_InvalidIndexType(index, this[index], PdfValueType.Array);
			return x;
		}

		public override string ToString(string? format)
		{
			var items = this.Items;
			// A null format means "D"; any format other than D, d or Q throws ArgumentException.
			switch (format ?? "D")
			{
				default: throw new ArgumentException(nameof(format));
				case "D":
				case "d":
				{
					switch (items.Length)
					{
						case 0: return "{ }";
						case 1: return $"{{ {items[0]} }}";
						case 2: return $"{{ {items[0]}, {items[1]} }}";
						default: return $"{{ {string.Join(", ", items.Select(x => x.ToString()))} }}";
							
					}
				}
				case "Q":
				{
					switch (items.Length)
					{
						case 0: return "{ }";
						case 1: return $"{{ {items[0]} }}";
						case 2: return $"{{ {items[0]}, {items[1]} }}";
						case 3: return $"{{ {items[0]}, {items[1]}, {items[2]} }}";
						case 4: return $"{{ {items[0]}, {items[1]}, {items[2]}, {items[3]} }}";
						// The Q format shows at most four items followed by the count, so six
						// items print as "{ a, b, c, d, ... [6] }".
						default: return $"{{ {string.Join(", ", items.Take(4).Select(x => x.ToString()))}, ... [{items.Length}] }}";
					}
				}
			}
		}

		public override void JsonSerialize(CrystalJsonWriter writer)
		{
			var _ = writer.BeginArray();
			foreach (var child in this.Items)
			{
				writer.WriteFieldSeparator();
				child.JsonSerialize(writer);
			}
			writer.EndArray(_);
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			// The JSON array is sized to the item count up front and children are packed in their
			// original order.
			var arr = new JsonArray(this.Length);
			foreach (var child in this.Items)
			{
				arr.Add(child.JsonPack(settings, resolver));
			}
			return arr;
		}

		public override int GetHashCode()
		{
			// The hash mixes the length with the identity hash, matching Equals, which treats only
			// the same instance as equal, so two arrays with identical items are not equal.
			return HashCodes.Combine(this.Length, RuntimeHelpers.GetHashCode(this));
		}

		public override bool Equals(PdfValue other) => object.ReferenceEquals(other, this);
	}


}
