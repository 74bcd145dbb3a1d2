/*
 * A PDF string value held as a .NET string. Its text form wraps the value in parentheses, while
 * JSON emits the plain string. Equality compares only the text.
 */
using System;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF value String</summary>
	public sealed class PdfString : PdfValue
	{
		/// <summary>Type of value</summary>
		public override PdfValueType Type => PdfValueType.String;
		
		/// <summary>Value of the string</summary>
		public string Value { get; }

		public PdfString(string value)
		{
			this.Value = value;
		}

		public override string ToString(string format)
		{
			// The value is placed between the parentheses unchanged.
			return "(" + Value + ")";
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
			return HashCodes.Combine(this.Value.GetHashCode(), 66);
		}

		public override bool Equals(PdfValue other)
		{
			var o = other as PdfString;
			return o != null && o.Value == this.Value;
		}
	}
}
