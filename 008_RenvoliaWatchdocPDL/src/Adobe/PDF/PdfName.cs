/*
 * Holds a PDF name without its slash. It prints with the slash and goes to JSON as the bare
 * string. Two names are equal only when their strings match ordinally.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF value Name (/Value)</summary>
	public sealed class PdfName : PdfValue
	{
		/// <summary>Type of value</summary>
		public override PdfValueType Type => PdfValueType.Name;

		/// <summary>Name without its leading slash</summary>
		public string Value { get; }

		public PdfName(string value)
		{
			this.Value = value;
		}

		public override string ToString(string format)
		{
			return "/" + this.Value;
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
			// The constant 47 mixes the value kind into the hash; PdfHexString combines the same
			// way with 6.
			return HashCodes.Combine(this.Value.GetHashCode(), 47);
		}

		public override bool Equals(PdfValue other)
		{
			var o = other as PdfName;
			return o != null && o.Value == this.Value;
		}
	}
}
