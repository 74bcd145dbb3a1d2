using System;
using System.Text;
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.PDL.Adobe.PDF
{
	/// <summary>PDF value hexadecimal string (&lt;48656C6C6F&gt;)</summary>
	public sealed class PdfHexString : PdfValue
	{
		/// <summary>Type of value</summary>
		public override PdfValueType Type => PdfValueType.HexString;

		/// <summary>Hexadecimal digits, as written between the angle brackets</summary>
		public string Value { get; }

		public PdfHexString(string value)
		{
			this.Value = value;
		}

		/// <summary>Bytes of the string; white space is ignored and a missing last digit counts as 0</summary>
		public byte[] DecodeBytes()
		{
			var digits = new StringBuilder(this.Value.Length + 1);
			foreach (char c in this.Value)
			{
				if (Uri.IsHexDigit(c)) digits.Append(c);
			}
			if (digits.Length % 2 != 0) digits.Append('0');
			var bytes = new byte[digits.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = (byte)((Uri.FromHex(digits[2 * i]) << 4) | Uri.FromHex(digits[2 * i + 1]));
			}
			return bytes;
		}

		/// <summary>Text of the string</summary>
		public string DecodeAsString()
		{
			return DecodeHexString(DecodeBytes());
		}

		/// <summary>
		/// Text of the bytes of a PDF string: UTF-16 after a byte order mark (FE FF or FF FE),
		/// UTF-8 after EF BB BF, else one character per byte
		/// </summary>
		public static string DecodeHexString(ReadOnlySpan<byte> bytes)
		{
			var array = bytes.ToArray();
			if (array.Length >= 2 && array[0] == 0xFE && array[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(array, 2, array.Length - 2);
			if (array.Length >= 2 && array[0] == 0xFF && array[1] == 0xFE) return Encoding.Unicode.GetString(array, 2, array.Length - 2);
			if (array.Length >= 3 && array[0] == 0xEF && array[1] == 0xBB && array[2] == 0xBF) return Encoding.UTF8.GetString(array, 3, array.Length - 3);
			var chars = new char[array.Length];
			for (int i = 0; i < array.Length; i++) chars[i] = (char)array[i];
			return new string(chars);
		}

		public override string ToString(string format)
		{
			return "<" + this.Value + ">";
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
			return HashCodes.Combine(this.Value.GetHashCode(), 6);
		}

		public override bool Equals(PdfValue other)
		{
			var o = other as PdfHexString;
			return o != null && o.Value == this.Value;
		}
	}
}
