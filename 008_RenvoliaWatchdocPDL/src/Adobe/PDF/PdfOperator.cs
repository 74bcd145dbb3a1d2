/*
 * A PDF content operator token that holds its source text, its classification, its category and a
 * display name. Equality, hashing, ToString and both JSON forms use only the text.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF value Operator</summary>
	public sealed class PdfOperator : PdfValue
	{
		/// <summary>Type of value</summary>
		public override PdfValueType Type => PdfValueType.Operator;
		
		/// <summary>Value of the operator</summary>
		public string Value { get; }

		/// <summary>Classification of the operator</summary>
		public PdfOperatorType Op { get; }

		/// <summary>Category of the operator</summary>
		public PdfOperatorCategory Category { get; }

		/// <summary>Name of the operator</summary>
		public string Name { get; }

		public PdfOperator(string value, PdfOperatorType op, PdfOperatorCategory category, string name = null)
		{
			this.Value = value;
			this.Op = op;
			this.Category = category;
			// When no name is given, the display name falls back to the operator text.
			this.Name = name ?? value;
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
			return this.Value.GetHashCode();
		}

		public override bool Equals(PdfValue other)
		{
			var o = other as PdfOperator;
			// Op, Category and Name are ignored, so two operators with the same text compare equal
			// even if they were classified differently.
			return o != null && o.Value == this.Value;
		}
	}

}
