/*
 * A PDF value whose whole state is its PdfValueType tag. It compares equal to another such value
 * with the same tag. Both JSON forms turn it into null, and the Null tag is the one case that
 * stays a plain null.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>Special value</summary>
	public sealed class PdfSpecial : PdfValue
	{
		/// <summary>Type of object</summary>
		public override PdfValueType Type { get; }

		public PdfSpecial(PdfValueType type)
		{
			this.Type = type;
		}

		public override void JsonSerialize(CrystalJsonWriter writer)
		{
			if (this.Type != PdfValueType.Null)
			{ // special placeholder
				// For tags other than Null, the streaming writer puts the tag name in a comment
				// before the null, so the output still shows what the value was.
				writer.WriteComment(this.Type.ToString());
			}
			writer.WriteNull();
		}

		public override string ToString(string format)
		{
			// For example, the Null tag prints as "$Null".
			return "$" + this.Type.ToString();
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			if (this.Type != PdfValueType.Null)
			{ // special placeholder
				// Tags other than Null pack as a missing value rather than an explicit null.
				return JsonNull.Missing;
			}
			return JsonNull.Null;
		}

		public override int GetHashCode()
		{
			return ~this.Type.GetHashCode();
		}

		public override bool Equals(PdfValue other)
		{
			var o = other as PdfSpecial;
			return o != null && o.Type == this.Type;
		}
	}
}
