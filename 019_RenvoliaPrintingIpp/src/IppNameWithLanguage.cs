/*
 * Holds an IPP nameWithLanguage value: a UTF-8 string paired with an IppNaturalLanguage. ParseFrom
 * splits a wire value into its two length-prefixed parts and hands the language bytes to
 * IppNaturalLanguage.ParseFrom. SerializeTo writes both parts back through
 * IppFrameWriter.WriteTextWithLanguage. Equality and hashing look only at the string, so two
 * values that differ only in Language compare equal.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Runtime;

	public sealed class IppNameWithLanguage : IppString
	{

		public static IppNameWithLanguage Return(string value, IppNaturalLanguage language)
		{
			return new IppNameWithLanguage(value, language);
		}

		/// <summary>
		/// Expects a 2-byte big-endian value length, the value bytes, a 2-byte language length and
		/// the language bytes, with nothing left over. For example 00 02 'h' 'i' 00 05 'en-us' is
		/// 11 bytes. Four bytes, two empty parts, is the smallest accepted input.
		/// </summary>
		public static IppNameWithLanguage ParseFrom(in ReadOnlySpan<byte> value)
		{
			if (value.Length < 4) throw new FormatException("Buffer is too small for a valid nameWithLanguage value.");
			var reader = new SpanReader(value);
			ushort valueLength = reader.ReadUInt16BE();
			var spanValue = reader.ReadBytes(valueLength);
			ushort languageLength = reader.ReadUInt16BE();
			var spanLanguage = reader.ReadBytes(languageLength);
			if (reader.Remaining != 0) throw new FormatException("Extra bytes at the end of a nameWithLanguage value.");
			var language = IppNaturalLanguage.ParseFrom(spanLanguage);
			return new IppNameWithLanguage(Encoding.UTF8.GetString(spanValue), language);
		}

		public IppNameWithLanguage(string value, IppNaturalLanguage language)
			: base(value)
		{
			this.Language = language;
		}

		public IppNaturalLanguage Language { get; set; }

		public override IppTag Tag => IppTag.NameWithLanguage;

		public override void SerializeTo(ref BufferFormatter writer)
		{
			IppFrameWriter.WriteTextWithLanguage(ref writer, this.Value.AsSpan(), this.Language.Value.AsSpan(), Encoding.UTF8);
		}

		public override string ToString()
		{
			return "%" + this.Language?.ToString() + "%'" + this.Value + "'";
		}

		public override bool Equals(object? obj)
		{
			return obj is IppNameWithLanguage x ? Equals(x)
				: obj is string st ? base.Equals(st)
				: false;
		}

		public override bool Equals(IppValue? value)
		{
			return value is IppNameWithLanguage x && Equals(x);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppNameWithLanguage value)
		{
			return value != null && value.Value == this.Value;
		}

		public override int GetHashCode()
		{
			return this.Value.GetHashCode();
		}

	}

}
