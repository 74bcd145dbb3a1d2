/*
 * Represents an IPP naturalLanguage value as a plain string, with shared instances for a few
 * common languages. Return and ParseFrom first look the text or raw bytes up in a token map built
 * from those instances, so a known tag yields the shared object and anything else a new one.
 * Values are written as ASCII text and packed into JSON as a string.
 */
namespace Renvolia.Printing.Ipp
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Text;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Runtime;
	using Renvolia.Serialization.Json;

	public sealed class IppNaturalLanguage : IppValue, IEquatable<string>
	{

		// https://en.wikipedia.org/wiki/Language_localisation#Language_tags_and_codes
		// => contains the full list of language/local codes

		public static readonly IppNaturalLanguage Empty = new IppNaturalLanguage(string.Empty);
		public static readonly IppNaturalLanguage English = new IppNaturalLanguage("en-us");
		public static readonly IppNaturalLanguage French = new IppNaturalLanguage("fr-fr");
		public static readonly IppNaturalLanguage German = new IppNaturalLanguage("de-de");
		public static readonly IppNaturalLanguage Japanese = new IppNaturalLanguage("ja-JP");

		/// <summary>
		/// Static initializers run in textual order, so this array and Tokens must stay below the
		/// fields they list, or they would capture nulls.
		/// </summary>
		private static readonly IppNaturalLanguage[] Languages = [
			Empty,
			English,
			French,
			German,
			Japanese,
		];

		/// <summary>
		/// Keys are the ASCII bytes of each Value, which lets ParseFrom match raw wire bytes
		/// without decoding them first.
		/// </summary>
		private static readonly ByteStringTokenMap<IppNaturalLanguage> Tokens = new ByteStringTokenMap<IppNaturalLanguage>(Languages, x => x.Value, Encoding.ASCII);

		public static IppNaturalLanguage Return(string value)
		{
			return Tokens.TryGetValue(value, out var cachedValue) ? cachedValue : new IppNaturalLanguage(value);
		}

		public string Value { get; }

		public IppNaturalLanguage(string value)
		{
			this.Value = value;
		}

		public override IppTag Tag => IppTag.NaturalLanguage;

		public override void SerializeTo(ref BufferFormatter writer)
		{
			IppFrameWriter.WriteTextAscii(ref writer, this.Value.AsSpan());
		}

		public static IppNaturalLanguage ParseFrom(in ReadOnlySpan<byte> value)
		{
			return Tokens.TryGetValue(in value, out var cachedValue) ? cachedValue : new IppNaturalLanguage(Encoding.ASCII.GetString(value));
		}

		public override string ToString()
		{
			return this.Value;
		}

		public override bool Equals(object? obj)
		{
			return obj is IppNaturalLanguage x ? Equals(x)
				: obj is string str ? Equals(str)
				: false;
		}

		public override bool Equals(IppValue? value)
		{
			return value is IppNaturalLanguage x && Equals(x);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(IppNaturalLanguage? value)
		{
			return value != null && value.Value == this.Value;
		}

		/// <summary>
		/// Ordinal, case-sensitive comparison: "ja-JP" does not equal "ja-jp".
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(string? value)
		{
			return value == this.Value;
		}

		public override int GetHashCode()
		{
			return this.Value.GetHashCode();
		}

		public override JsonValue JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver)
		{
			return JsonString.Return(this.Value);
		}

	}

}
