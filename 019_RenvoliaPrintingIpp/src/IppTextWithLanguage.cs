/*
 * Holds an IPP textWithLanguage value: a UTF-8 string tagged with an IppNaturalLanguage, laid out
 * on the wire like IppNameWithLanguage. Parsing resolves the language through
 * IppNaturalLanguage.ParseFrom, so a known tag such as "en-us" comes back as the shared instance.
 * Serializing writes both parts through WriteTextWithLanguage.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Runtime;

	public sealed class IppTextWithLanguage : IppString
	{

		public static IppTextWithLanguage Return(string value, IppNaturalLanguage language)
		{
			return new IppTextWithLanguage(value, language);
		}

		public static IppTextWithLanguage ParseFrom(in ReadOnlySpan<byte> value)
		{
			// Layout is a 2-byte big-endian text length, the text, a 2-byte language length and
			// the language, with no bytes left over. Four bytes is the minimum, which is two empty
			// parts.
			if (value.Length < 4) throw new FormatException("Buffer is too small for a valid textWithLanguage value.");
			var reader = new SpanReader(value);
			ushort valueLength = reader.ReadUInt16BE();
			var spanValue = reader.ReadBytes(valueLength);
			ushort languageLength = reader.ReadUInt16BE();
			var spanLanguage = reader.ReadBytes(languageLength);
			if (reader.Remaining != 0) throw new FormatException("Extra bytes at the end of a textWithLanguage value.");
			var language = IppNaturalLanguage.ParseFrom(spanLanguage);
			return new IppTextWithLanguage(Encoding.UTF8.GetString(spanValue), language);
		}

		public IppTextWithLanguage(string value, IppNaturalLanguage language)
			: base(value)
		{
			this.Language = language;
		}

		public IppNaturalLanguage Language { get; set; }

		public override IppTag Tag => IppTag.TextWithLanguage;

		public override bool Equals(object? obj)
		{
			return obj is IppTextWithLanguage x ? Equals(x)
				: obj is string st ? base.Equals(st)
				: false;
		}

		public override bool Equals(IppValue? value)
		{
			return value is IppTextWithLanguage x && Equals(x);
		}

		/// <summary>
		/// Only the text is compared, and GetHashCode likewise ignores Language, so %en-us%"hi"
		/// equals %fr-fr%"hi".
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppTextWithLanguage value)
		{
			return value != null && value.Value == this.Value;
		}

		public override int GetHashCode()
		{
			return this.Value.GetHashCode();
		}

		public override string ToString()
		{
            return "%" + this.Language?.ToString() + "%\"" + this.Value + "\"";
		}

		public override void SerializeTo(ref BufferFormatter writer)
		{
			IppFrameWriter.WriteTextWithLanguage(ref writer, this.Value.AsSpan(), this.Language.Value.AsSpan(), Encoding.UTF8);
		}

	}

}
