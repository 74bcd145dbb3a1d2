/*
 * Holds a bare PDF keyword as its text, written back unchanged by ToString and turned into a JSON
 * string when serialized or packed.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF keyword of the file structure (obj, endobj, stream, endstream, R, ...)</summary>
	public sealed class PdfCommand : PdfValue
	{
		/// <summary>Type of value</summary>
		public override PdfValueType Type => PdfValueType.Command;

		public string Value { get; }

		public PdfCommand(string value)
		{
			this.Value = value;
		}

		public override string ToString(string format)
		{
			return this.Value;
		}

		public override void JsonSerialize(CrystalJsonWriter writer)
		{
			writer.WriteValue(this.Value);
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonString.Return(this.Value);
		}

		public override int GetHashCode()
		{
			// The constant 9 is mixed into the string hash; Equals compares the text with ordinal
			// string equality, so case counts.
			return HashCodes.Combine(this.Value.GetHashCode(), 9);
		}

		public override bool Equals(PdfValue other)
		{
			var o = other as PdfCommand;
			return o != null && o.Value == this.Value;
		}
	}
}
