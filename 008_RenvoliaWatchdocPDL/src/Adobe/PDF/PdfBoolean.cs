/*
 * Holds a PDF true or false, printing it as the keyword and packing it to the shared JSON boolean
 * constants.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF value Boolean</summary>
	public sealed class PdfBoolean : PdfValue
	{
		/// <summary>Type of value</summary>
		public override PdfValueType Type => PdfValueType.Boolean;

		public bool Value { get; }

		public PdfBoolean(bool value)
		{
			this.Value = value;
		}

		public override string ToString(string format)
		{
			return this.Value ? "true" : "false";
		}

		public override void JsonSerialize(CrystalJsonWriter writer)
		{
			writer.WriteValue(this.Value);
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return this.Value ? JsonBoolean.True : JsonBoolean.False;
		}

		/// <summary>
		/// Equal instances share Value and so also share the 1 or 0 hash; any other PdfValue type
		/// fails Equals through the as cast.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Value ? 1 : 0;
		}

		public override bool Equals(PdfValue other)
		{
			var o = other as PdfBoolean;
			return o != null && o.Value == this.Value;
		}
	}
}
