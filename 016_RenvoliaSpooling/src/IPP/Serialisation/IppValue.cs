/*
 * Models typed IPP attribute values: an abstract base plus concrete integer, out-of-band, boolean
 * and enum values. Serialize writes a tag byte taken from Type, the attribute name with a two-byte
 * big-endian length via WriteAttributeName, and then the subclass's SerializeValue, which writes
 * its own two-byte length and payload. FromValue and the From helpers choose the concrete class
 * from an IppValueTags value, checking the generic type and reusing shared instances for
 * out-of-band and boolean values. AsJson and Dump switch on Type and read the content through
 * As<T>, which each subclass implements by checking T and throwing InvalidOperationException on a
 * mismatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Serialization.Json;
using Renvolia.Spooling.IPP.Models;
using NodaTime;
using NodaTime.Text;

namespace Renvolia.Spooling.IPP.Serialisation
{

	public abstract class IppValue: IIppValue, IEquatable<IppValue>
	{
		/// <summary>
		/// Writes only the value-length field and the value bytes; the tag and name are written by
		/// Serialize before this is called.
		/// </summary>
		internal abstract void SerializeValue(ref SliceWriter writer);
		/// <summary>
		/// This value is written as the tag byte, so each concrete class supplies its own tag.
		/// </summary>
		public virtual IppValueTags Type { get; }

		public virtual bool IsSetOfVals => false;

		internal IppValue() { }

		/// <summary>
		/// For example, an integer named copies writes the tag byte, 0x0006, the six name bytes,
		/// 0x0004 and four value bytes.
		/// </summary>
		public virtual void Serialize<TName>(ref SliceWriter writer, TName name)
		{
			writer.WriteByte((byte)this.Type);

			// serialize the attribut name
			IppValue.WriteAttributeName(ref writer, name);
			SerializeValue(ref writer);
		}

		/// <summary>
		/// Get the wrapper value that represents Unsupported
		/// </summary>
		public static IppValue Unsupported => IppSpecialValue.Unsupported;

		/// <summary>
		/// Get the wrapper value that represents NoValue
		/// </summary>
		public static IppValue NoValue => IppSpecialValue.NoValue;

		/// <summary>
		/// Get the wrapper value that represents Unknown
		/// </summary>
		public static IppValue Unknown => IppSpecialValue.Unknown;

		/// <summary>
		/// Get the wrapper value that represents Zero
		/// </summary>
		public static IppValue Zero => IppSpecialValue.Zero;

		/// <summary>
		/// returns the raw AsJson() object, whatever the underlying datatype is..
		/// </summary>
		public JsonValue AsJson()
		{
			// Out-of-band tags are mapped to fixed JSON markers without calling As<T>, because
			// As<T> on those values returns only defaults.
			switch (Type)
			{
				case IppValueTags.Zero:
					return JsonNumber.Zero;
				case IppValueTags.Unsupported:
					return JsonNull.Error;
				case IppValueTags.Unknown:
					return JsonNull.Missing;
				case IppValueTags.NoValue:
					return JsonNull.Null;
				case IppValueTags.OctetString:
				case IppValueTags.TextWithLang:
				case IppValueTags.NameWithLang:
				case IppValueTags.TextWithoutLang:
				case IppValueTags.NameWithoutLang:
				case IppValueTags.Keyword:
				case IppValueTags.Uri:
				case IppValueTags.UriScheme:
				case IppValueTags.Charset:
				case IppValueTags.NaturalLanguage:
				case IppValueTags.MimeType:
					// All string-like tags are read as string, so the concrete class must accept
					// As<string>().
					return JsonValue.FromValue(As<string>());
				case IppValueTags.Boolean:
					return JsonValue.FromValue(As<bool>());
				case IppValueTags.Integer:
				case IppValueTags.Enum:
					return JsonValue.FromValue(As<int>());
				case IppValueTags.DateTime:
					return JsonValue.FromValue(As<OffsetDateTime>());
				case IppValueTags.RangeOfInteger:
					return JsonObject.FromObject(As<RangeOfInt>());
				case IppValueTags.Resolution:
					return JsonObject.FromObject(As<Resolution>());
				default:
					// Any tag without a case throws, and the message includes the Dump text.
					throw new NotImplementedException($"Unknow IppValue type {this.Type} value was {this.Dump()}");
			}
		}
		/// <summary>
		/// this function ToStrings composite values for serialisation
		/// </summary>
		public virtual string Dump()
		{
			// Quoting tells kinds apart: keywords, URIs, charsets, languages and MIME types print
			// bare, text and names in single quotes, octet strings in double quotes and enums in
			// angle brackets; tags without a case return null.
			switch (Type)
			{
				case IppValueTags.Zero:
					return "0";
				case IppValueTags.Unsupported:
					return "<unsupported>";
				case IppValueTags.NoValue:
					return "<null>";
				case IppValueTags.Unknown:
					return "<unknown>";
				case IppValueTags.Keyword:
				case IppValueTags.Uri:
				case IppValueTags.UriScheme:
				case IppValueTags.Charset:
				case IppValueTags.NaturalLanguage:
				case IppValueTags.MimeType:
					return this.As<string>();
				case IppValueTags.TextWithLang:
				case IppValueTags.NameWithLang:
				case IppValueTags.TextWithoutLang:
				case IppValueTags.NameWithoutLang:
					return "'" + As<string>() + "'";
				case IppValueTags.OctetString:
					return "\"" + As<string>() + "\"";
				case IppValueTags.Boolean:
					if (this.As<bool>() == false)
						return "false";

					return "true";
				case IppValueTags.Enum:
					return "<" + this.As<int>().ToString(CultureInfo.InvariantCulture) + ">";
				case IppValueTags.Integer:
					return this.As<int>().ToString(CultureInfo.InvariantCulture);
				case IppValueTags.DateTime:
					// The invariant culture keeps the output the same whatever the thread culture.
					return this.As<OffsetDateTime>().ToString(null, CultureInfo.InvariantCulture);
				case IppValueTags.RangeOfInteger:
					return this.As<RangeOfInt>().ToString();
				case IppValueTags.Resolution:
					return this.As<Resolution>().ToString();
			}

			return null;
		}

		/// <summary>
		/// T must be the exact CLR type for the tag, otherwise InvalidOperationException is thrown;
		/// Enum and Keyword accept any T and leave the check to their constructors. langCode is
		/// used only by the WithLang tags and encoding only by the text-based tags.
		/// </summary>
		public static IppValue FromValue<T>(T value, IppValueTags type, string langCode = null, Encoding encoding = null)
		{
			switch (type)
			{
				case IppValueTags.Zero:
					return IppSpecialValue.Zero;
				case IppValueTags.Unsupported:
					return IppSpecialValue.Unsupported;
				case IppValueTags.Unknown:
					return IppSpecialValue.Unknown;
				case IppValueTags.NoValue:
					return IppSpecialValue.NoValue;
				case IppValueTags.Boolean:
					// The check is exact, so FromValue<int>(1, IppValueTags.Boolean) throws
					// instead of converting.
					if (typeof(T) != typeof(bool))
						throw new InvalidOperationException("cannot convert " + typeof(T).Name + " to bool");

					// Returns one of the two shared instances rather than allocating a new value.
					if ((bool)(object)value == false)
						return IppBoolValue.False;

					return IppBoolValue.True;
				case IppValueTags.Uri:
				case IppValueTags.UriScheme:
				case IppValueTags.Charset:
				case IppValueTags.NaturalLanguage:
				case IppValueTags.MimeType:
					if (typeof(T) != typeof(string))
						throw new InvalidOperationException("cannot convert " + typeof(T).Name + " to string");

					return new IppStringAsciiValue((string)(object)value, type);
				case IppValueTags.DateTime:
					if (typeof(T) != typeof(OffsetDateTime))
						throw new InvalidOperationException("cannot convert " + typeof(T).Name + " to OffsetDateTime");

					return new IppDateTimeValue((OffsetDateTime)(object)value);
				case IppValueTags.Enum:
					return new IppEnumValue<T>(value);
				case IppValueTags.Integer:
					if (typeof(T) != typeof(int))
						throw new InvalidOperationException("cannot convert " + typeof(T).Name + " to int");

					return new IppIntValue((int)(object)value);
				case IppValueTags.Keyword:
					return new IppKeywordValue<T>(value);
				case IppValueTags.TextWithLang:
				case IppValueTags.NameWithLang:
					if (typeof(T) != typeof(string))
						throw new InvalidOperationException("cannot convert " + typeof(T).Name + " to string");

					return new IppStringWithLangValue((string)(object)value, langCode, type, encoding);
				case IppValueTags.OctetString:
				case IppValueTags.TextWithoutLang:
				case IppValueTags.NameWithoutLang:
					if (typeof(T) != typeof(string))
						throw new InvalidOperationException("cannot convert " + typeof(T).Name + " to string");

					return new IppStringWithoutLangValue((string)(object)value, type, encoding);
				case IppValueTags.RangeOfInteger:
					if (typeof(T) != typeof(RangeOfInt))
						throw new InvalidOperationException("cannot convert " + typeof(T).Name + " to RangeOfInt");

					return new IppRangeOfIntValue((RangeOfInt)(object)value);
				case IppValueTags.Resolution:
					if (typeof(T) != typeof(Resolution))
						throw new InvalidOperationException("cannot convert " + typeof(T).Name + " to Resolution");

					return new IppResolutionValue((Resolution)(object)value);
				default:
					throw new InvalidOperationException($"unsupported IppType {type}");
			}
		}


		/// <summary>
		/// The params array is copied into a new list, so later changes to the array do not affect
		/// the set.
		/// </summary>
		public static IppValue FromValues(params IppValue[] vals)
		{
			return new IppSetOfValues(new List<IppValue>(vals));
		}

		public static IppValue FromResolution(int crossFeedResolution, int feedResolution, ResolutionUnits unit)
		{
			return new IppResolutionValue(new Resolution(crossFeedResolution, feedResolution, unit));
		}

		public static IppValue FromRangeOfInt(int min, int max)
		{
			return new IppRangeOfIntValue(new RangeOfInt(min, max));
		}

		public static IppValue FromInt(int val)
		{
			return new IppIntValue(val);
		}

		public static IppValue FromBool(bool val)
		{
			if (val == false)
				return IppBoolValue.False;

			return IppBoolValue.True;
		}

		public static IppValue FromDate(OffsetDateTime date)
		{
			return new IppDateTimeValue(date);
		}

		public static IppValue FromEnum<TEnum>(TEnum val)
		{
			return new IppEnumValue<TEnum>(val);
		}

		public static IppValue FromKeyword<TKeyword>(TKeyword val)
		{
			return new IppKeywordValue<TKeyword>(val);
		}

		public abstract T As<T>();
		public abstract bool Equals(IppValue other);

		public void Parse(ref SliceReader reader, IppValueTags type)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Reserves two bytes filled with 0xFF, writes the name, then patches the reserved slot
		/// with the count that WriteString returns; for example copies is written as 0x0006
		/// followed by six bytes.
		/// </summary>
		public static void WriteAttributeName<TName>(ref SliceWriter writer, TName name)
		{
			int patch = writer.Skip(2, 0xFF);
			AsciiString s = IppKeywords.AsAsciiString(name);
			int r = writer.WriteString(s);
			writer.PatchUInt16BE(patch, (ushort) r);
		}
	}

	/// <summary>
	/// Holds a 32-bit signed integer, serialized as a fixed four-byte value.
	/// </summary>
	public class IppIntValue : IppValue
	{
		public int Value { get; }

		public override IppValueTags Type { get; } = IppValueTags.Integer;

		internal IppIntValue(int val)
		{
			this.Value = val;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			// The cast to uint keeps the two's-complement bits, so -1 is written as FF FF FF FF.
			writer.WriteFixed16BE(4);
			writer.WriteFixed32BE((uint)Value);
		}

		public override T As<T>()
		{
			if (typeof(T) != typeof(int))
				throw new InvalidOperationException("cannot convert int to " + typeof(T).Name);

			return (T)(object)Value;
		}

		public override bool Equals(IppValue other)
		{
			// The exact GetType comparison means an instance of a derived class never equals a
			// plain IppIntValue.
			if (other == null || other.GetType() != typeof(IppIntValue))
				return false;

			return Value == ((IppIntValue)(object)other).Value;
		}
	}

	/// <summary>
	/// Out-of-band values carry only a tag and an empty payload; the four static instances are the
	/// ones that FromValue and the IppValue properties return.
	/// </summary>
	public class IppSpecialValue : IppValue
	{
		public static readonly IppSpecialValue Zero = new IppSpecialValue(IppValueTags.Zero);
		public static readonly IppSpecialValue Unsupported = new IppSpecialValue(IppValueTags.Unsupported);
		public static readonly IppSpecialValue NoValue = new IppSpecialValue(IppValueTags.NoValue);
		public static readonly IppSpecialValue Unknown = new IppSpecialValue(IppValueTags.Unknown);

		public override IppValueTags Type => this.Tag;
		public IppValueTags Tag { get; }

		internal IppSpecialValue(IppValueTags tag)
		{
			Tag = tag;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			// A zero length with no value bytes after it.
			writer.WriteFixed16BE(0);
		}

		public override T As<T>()
		{
			// Any T is accepted and the default is returned, so As<int>() gives 0 and As<string>()
			// gives null.
			return default(T);
		}

		public override bool Equals(IppValue other)
		{
			return other is IppSpecialValue && ((IppSpecialValue)(object)other).Tag == this.Tag;
		}
	}

	public class IppBoolValue: IppValue
	{
		public static readonly IppBoolValue False = new IppBoolValue(false);
		public static readonly IppBoolValue True = new IppBoolValue(true);
		public bool Value { get; }
		public override IppValueTags Type { get; } = IppValueTags.Boolean;

		internal IppBoolValue(bool val)
		{
			Value = val;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			// A one-byte value: 1 for true, 0 for false.
			writer.WriteFixed16BE(1);
			writer.WriteByte(Value ? (byte)1 : (byte)0);
		}

		public override T As<T>()
		{
			if (typeof(T) != typeof(bool))
				throw new InvalidOperationException("cannot convert bool to " + typeof(T).Name);

			return (T)(object)Value;
		}

		public override bool Equals(IppValue other)
		{
			if (other == null || other.GetType() != typeof(IppBoolValue))
				return false;

			// we don't need reference comparison as this is not an object type
			return Value == ((IppBoolValue)(object)other).Value;
		}
	}

	/// <summary>
	/// Wraps a CLR enum value; the constructor rejects any TEnum that is not an enum type.
	/// </summary>
	public class IppEnumValue<TEnum>: IppValue
	{
		public TEnum Value { get; }

		public override IppValueTags Type { get; } = IppValueTags.Enum;

		internal IppEnumValue(TEnum val)
		{
			if (!typeof(TEnum).IsEnum)
				throw new InvalidOperationException("cannot make IppEnumValue with type " + typeof(TEnum).Name);

			Value = val;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			writer.WriteFixed16BE(4);
			// The boxed enum is unboxed as int, so an enum whose underlying type is not int throws
			// InvalidCastException here.
			writer.WriteFixed32BE((uint)(int)(object)Value);
		}

		public override T As<T>()
		{
			// T may be int or an enum type; the value is returned through an unboxing cast from
			// the boxed enum.
			if (typeof(T) != typeof(int) && !typeof(T).IsEnum)
				throw new InvalidOperationException("cannot convert enum to " + typeof(T).Name);

			return (T)(object)Value;
		}

		public override bool Equals(IppValue other)
		{
			// The exact type check includes TEnum, so values of two different enum types are never
			// equal, even when their numbers match.
			if (other == null || other.GetType() != typeof(IppEnumValue<TEnum>))
				return false;

			// we don't need reference comparison as this is not an object type

			return Value.Equals(((IppEnumValue<TEnum>)(object)other).Value);
		}
	}
}
