/*
 * Holds one IPP attribute value as its tag plus its undecoded wire bytes, with the big-endian
 * 16-bit length prefix kept at the front of those bytes. The TryParse and Parse methods cut a
 * value off a stream or slice reader, and hand collection tags to LazyIppCollectionAttribute.
 * Fixed-width types are sized by constant byte counts and the rest by the peeked prefix. Decoding
 * happens only when As, AsString, AsJson or Dump is called, each conversion skipping or reading
 * the two prefix bytes before the payload. Serialize writes the stored bytes back unchanged after
 * the tag and attribute name, so the value goes out exactly as it was read.
 */
namespace Renvolia.Spooling.IPP.Serialisation
{
	using System;
	using System.Linq;
	using NodaTime;
	using Renvolia;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Spooling.IPP.Models;
	using Renvolia.Serialization.Json;
	using Renvolia.IO;


	/// <summary>Primitive IPP value, kept as its raw bytes and decoded on demand</summary>
	[System.Diagnostics.DebuggerDisplay("Type={Type}, Value={Value.ToString('X')}")]
	public struct LazyIppValue : Renvolia.Spooling.IPP.Serialisation.ILazyIppValue
	{
		#region Public Members

		/// <summary>
		/// Tag as read from the wire. The byte constructor casts without checking, so an unknown
		/// byte keeps its numeric value. Such a value is rejected by As and AsJson and gives null
		/// from Dump.
		/// </summary>
		public IppValueTags Type { get; private set; }

		/// <summary>
		/// Byte representation of the value
		/// </summary>
		public Slice Value { get; private set; }

		#endregion

		#region Interfaces Implementation

		/// <summary>
		/// Constant false for a single value. SetOfLazyValues answers true, so callers can tell the
		/// two apart without a type check.
		/// </summary>
		public bool IsSetOfVals
		{
			get { return false; }
		}

		#region Ctors
		/// <summary>
		/// The slice is stored as given and must start with the two-byte length prefix, since every
		/// decoder below skips or reads those two bytes first.
		/// </summary>
		public LazyIppValue(byte type, Slice value)
			: this()
		{
			this.Type = (IppValueTags)type;
			this.Value = value;
		}

		public LazyIppValue(IppValueTags type, Slice value)
			: this()
		{
			this.Type = type;
			this.Value = value;
		}
		#endregion

		/// <summary>
		/// Writes the tag byte, then the attribute name through IppValue.WriteAttributeName, then
		/// the stored bytes. Those bytes already contain the length prefix, so no length is
		/// computed here.
		/// </summary>
		public void Serialize<TName>(ref SliceWriter writer, TName name)
		{
			writer.WriteByte((byte)this.Type);
			IppValue.WriteAttributeName(ref writer, name);
			writer.WriteBytes(this.Value);
		}

		/// <summary>
		/// Writes only the stored bytes, prefix included, with no tag or name. SetOfLazyValues
		/// writes the tags itself and uses this for each value of a multi-valued attribute.
		/// </summary>
		public void SerializeValue(ref SliceWriter writer)
		{
			writer.WriteBytes(this.Value.Span);
		}

		#region Parsing

		/// <summary>
		/// Reads one value whose tag byte and name have already been consumed, leaving the stream
		/// just after it. Returns false without throwing in two cases: an out-of-band tag whose
		/// length is not zero, and an unrecognised tag. In both cases the bytes are still consumed
		/// and val is still set, so the caller can skip the value and keep reading.
		/// </summary>
		public static bool TryParse(BufferedBinaryStream stream, IppValueTags type, out Renvolia.Spooling.IPP.Serialisation.ILazyIppValue val)
		{
			switch (type)
			{
				case IppValueTags.Zero:
				case IppValueTags.Unsupported:
				case IppValueTags.Unknown:
				case IppValueTags.NoValue:
				{
					// Out-of-band tags carry no payload. The value is read as prefix plus length
					// bytes either way, and only a zero length counts as success. Example: prefix
					// 00 00 reads 2 bytes and returns true, while 00 03 reads 5 bytes and returns
					// false.
					int length = stream.PeekWordBEAt(0);
					val = new LazyIppValue(type, stream.ReadBuffer(length + 2).AsSlice());
					if (length == 0)
						return true;
					return false;
				}
				case IppValueTags.OctetString:
				case IppValueTags.TextWithoutLang:
				case IppValueTags.NameWithoutLang:
				case IppValueTags.Keyword:
				case IppValueTags.Uri:
				case IppValueTags.UriScheme:
				case IppValueTags.Charset:
				case IppValueTags.NaturalLanguage:
				case IppValueTags.MimeType:
				{
					// The prefix is peeked rather than read, so that ReadBuffer takes it along
					// with the payload. A prefix of 00 05 reads 7 bytes.
					int length = stream.PeekWordBEAt(0);
					val = new LazyIppValue(type, stream.ReadBuffer(length + 2).AsSlice());
					return true;
				}
				case IppValueTags.Boolean:
				{
					// Fixed-size types read a constant count without checking the prefix. The
					// count is 2 prefix bytes plus 1 payload byte here, plus 4 for integer and
					// enum, 11 for dateTime, 8 for a range and 9 for a resolution.
					val = new LazyIppValue(type, stream.ReadBuffer(3).AsSlice());
					return true;
				}
				case IppValueTags.Integer:
				case IppValueTags.Enum:
				{
					val = new LazyIppValue(type, stream.ReadBuffer(6).AsSlice());
					return true;
				}
				case IppValueTags.DateTime:
				{
					val = new LazyIppValue(type, stream.ReadBuffer(13).AsSlice());
					return true;
				}
				case IppValueTags.RangeOfInteger:
				{
					val = new LazyIppValue(type, stream.ReadBuffer(10).AsSlice());
					return true;
				}
				case IppValueTags.Resolution:
				{
					val = new LazyIppValue(type, stream.ReadBuffer(11).AsSlice());
					return true;
				}
				case IppValueTags.TextWithLang:
				case IppValueTags.NameWithLang:
				{
					// The prefix covers the whole compound value, both inner length-prefixed parts
					// included, so one read captures it. AsString splits it later.
					int length = stream.PeekWordBEAt(0);
					val = new LazyIppValue(type, stream.ReadBuffer(length + 2).AsSlice());
					return true;
				}
				case IppValueTags.CollectionAttribute:
				{
					// Collections span several records, so both the parsing and the result are
					// left to LazyIppCollectionAttribute.
					return LazyIppCollectionAttribute.TryParse(stream, type, out val);
				}
				default:
				{
					// Unknown tags are read with the usual length-prefixed layout so that their
					// bytes can be skipped.
					int length = stream.PeekWordBEAt(0);
					val = new LazyIppValue(type, stream.ReadBuffer(length + 2).AsSlice());
					return false;
				}
			}
		}

		/// <summary>
		/// Follows the same rules and byte counts as the stream overload. The returned slices come
		/// from ReadBytes on this reader.
		/// </summary>
		public static bool TryParse(ref SliceReader reader, IppValueTags type, out Renvolia.Spooling.IPP.Serialisation.ILazyIppValue val)
		{
			switch (type)
			{
				case IppValueTags.Zero:
				case IppValueTags.Unsupported:
				case IppValueTags.Unknown:
				case IppValueTags.NoValue:
				{
					var p = reader.PeekBytes(2);
					var length = p.ToInt16BE();
					val = new LazyIppValue(type, reader.ReadBytes(length + 2));
					if (length == 0)
						return true;
					return false;
				}
				case IppValueTags.OctetString:
				case IppValueTags.TextWithoutLang:
				case IppValueTags.NameWithoutLang:
				case IppValueTags.Keyword:
				case IppValueTags.Uri:
				case IppValueTags.UriScheme:
				case IppValueTags.Charset:
				case IppValueTags.NaturalLanguage:
				case IppValueTags.MimeType:
				{
					var p = reader.PeekBytes(2);
					var length = p.ToInt16BE();
					val = new LazyIppValue(type, reader.ReadBytes(length + 2));
					return true;
				}
				case IppValueTags.Boolean:
				{
					val = new LazyIppValue(type, reader.ReadBytes(3));
					return true;
				}
				case IppValueTags.Integer:
				case IppValueTags.Enum:
				{
					val = new LazyIppValue(type, reader.ReadBytes(6));
					return true;
				}
				case IppValueTags.DateTime:
				{
					val = new LazyIppValue(type, reader.ReadBytes(13));
					return true;
				}
				case IppValueTags.RangeOfInteger:
				{
					val = new LazyIppValue(type, reader.ReadBytes(10));
					return true;
				}
				case IppValueTags.Resolution:
				{
					val = new LazyIppValue(type, reader.ReadBytes(11));
					return true;
				}
				case IppValueTags.TextWithLang:
				case IppValueTags.NameWithLang:
				{
					var p = reader.PeekBytes(2);
					var length = p.ToInt16BE();
					val = new LazyIppValue(type, reader.ReadBytes(length + 2));
					return true;
				}
				case IppValueTags.CollectionAttribute:
				{
					return LazyIppCollectionAttribute.TryParse(ref reader, type, out val);
				}
				default:
				{
					var p = reader.PeekBytes(2);
					var length = p.ToInt16BE();
					val = new LazyIppValue(type, reader.ReadBytes(length + 2));
					return false;
				}
			}
		}

		/// <summary>
		/// Throws whenever TryParse returns false, which includes a non-empty out-of-band value.
		/// The bytes have already been consumed when it throws.
		/// </summary>
		public static IIppValue Parse(BufferedBinaryStream stream, IppValueTags type)
		{
			if (!LazyIppValue.TryParse(stream, type, out var val))
				throw new InvalidOperationException("Parse error : Unknown value type " + type);
			return val;
		}

		/// <summary>
		/// Unlike TryParse, this accepts an out-of-band value of any length. For an unknown tag it
		/// throws before reading, instead of skipping the value.
		/// </summary>
		public static ILazyIppValue Parse(ref SliceReader reader, IppValueTags type)
		{
			switch (type)
			{
				case IppValueTags.Zero:
				case IppValueTags.Unsupported:
				case IppValueTags.Unknown:
				case IppValueTags.NoValue:
				{
					short length = reader.PeekBytes(2).ToInt16BE();
					return new LazyIppValue(type, reader.ReadBytes(length + 2));
				}
				case IppValueTags.OctetString:
				case IppValueTags.TextWithoutLang:
				case IppValueTags.NameWithoutLang:
				case IppValueTags.Keyword:
				case IppValueTags.Uri:
				case IppValueTags.UriScheme:
				case IppValueTags.Charset:
				case IppValueTags.NaturalLanguage:
				case IppValueTags.MimeType:
				{
					// Reads the prefix as an unsigned 16-bit value and steps back two bytes, which
					// amounts to a peek. A prefix of 00 05 then reads 7 bytes.
					var p = reader.ReadFixed16BE();
					reader.Position -= 2;
					return new LazyIppValue(type, reader.ReadBytes(p + 2));
				}
				case IppValueTags.Boolean:
				{
					return new LazyIppValue(type, reader.ReadBytes(3));
				}
				case IppValueTags.Integer:
				case IppValueTags.Enum:
				{
					return new LazyIppValue(type, reader.ReadBytes(6));
				}
				case IppValueTags.DateTime:
				{
					return new LazyIppValue(type, reader.ReadBytes(13));
				}
				case IppValueTags.RangeOfInteger:
				{
					return new LazyIppValue(type, reader.ReadBytes(10));
				}
				case IppValueTags.Resolution:
				{
					return new LazyIppValue(type, reader.ReadBytes(11));
				}
				case IppValueTags.TextWithLang:
				case IppValueTags.NameWithLang:
				{
					short length = reader.PeekBytes(2).ToInt16BE();
					return new LazyIppValue(type, reader.ReadBytes(length + 2));
				}
				case IppValueTags.CollectionAttribute:
				{
					if (LazyIppCollectionAttribute.TryParse(ref reader, type, out var val))
						return val;
					throw new InvalidOperationException("parse error");
				}
				default:
				{
					throw new InvalidOperationException("Parse error: unknown value type " + type);
				}
			}
		}
		#endregion

		/// <summary>
		/// Picks a decoder from the requested type. Empty bytes give default(T), so a missing value
		/// reads as false, 0 or null instead of throwing. A target type that does not match the tag
		/// throws InvalidOperationException from the chosen decoder.
		/// </summary>
		public T As<T>()
		{
			if (this.Value.IsNullOrEmpty)
				return default;

			var reader = this.Value.ToSliceReader();

			if (typeof(T) == typeof(bool))
			{
				return (T)(object)AsBool();
			}
			if (typeof(T) == typeof(int))
			{
				return (T)(object)this.AsInt();
			}
			if (typeof(T) == typeof(RangeOfInt))
			{
				return (T)(object)AsRangeOfInt();
			}
			if (typeof(T) == typeof(Resolution))
			{
				return (T)(object)AsResolution();
			}
			if (typeof(T) == typeof(OffsetDateTime))
			{
				return (T)(object)AsDate();
			}
			if (typeof(T) == typeof(AsciiString))
			{
				return (T)(object)AsAsciiString();
			}
			if (typeof(T) == typeof(string))
			{
				return (T)(object)AsString();
			}
			// An enum target takes its number from an enum-tagged value, or maps the keyword text
			// through IppKeywords for a keyword-tagged one. Any other tag throws.
			if (typeof(T).IsEnum)
			{
				if (this.Type == IppValueTags.Enum)
				{
					// Skips the prefix and reads the 4-byte big-endian number. Boxing the int and
					// unboxing it as T succeeds only for enums backed by int.
					reader.Skip(2);
					return (T)(object)(int)reader.ReadFixed32BE();
				}
				if (this.Type == IppValueTags.Keyword)
				{
					return IppKeywords.AsKeywordEnum<T>(AsAsciiString());
				}
				throw new InvalidOperationException("InvalidConversion, trying to convert value of type " + this.Type + " to enum");
			}

			throw new InvalidOperationException("InvalidConversion, trying to convert value of type " + this.Type + " to " + typeof(T).Name);
		}

		/// <summary>
		/// Out-of-band tags map to fixed JSON values without touching the bytes. The other tags
		/// decode through As&lt;T&gt;, with ranges and resolutions becoming JSON objects. Any other
		/// tag throws, with Dump's text in the message.
		/// </summary>
		public JsonValue AsJson()
		{
			switch (this.Type)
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
					return JsonValue.FromValue<string>(this.As<string>());

				case IppValueTags.Boolean:
					return JsonValue.FromValue<bool>(this.As<bool>());

				case IppValueTags.Integer:
				case IppValueTags.Enum:
					return JsonValue.FromValue<int>(this.As<int>());

				case IppValueTags.DateTime:
					return JsonValue.FromValue<OffsetDateTime>(this.As<OffsetDateTime>());

				case IppValueTags.RangeOfInteger:
					return JsonObject.FromObject<RangeOfInt>(this.As<RangeOfInt>());

				case IppValueTags.Resolution:
					return JsonObject.FromObject<Resolution>(this.As<Resolution>());

				default:
					throw new NotImplementedException("Unknow IppValue type " + this.Type + " value was " + this.Dump());
			}
		}

		/// <summary>
		/// Produces a text form that decodes like AsJson. It returns null instead of throwing for
		/// out-of-band and unknown tags.
		/// </summary>
		public string Dump()
		{
			switch (this.Type)
			{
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
					return this.As<string>();

				case IppValueTags.Boolean:
					return this.As<bool>().ToString();

				case IppValueTags.Integer:
				case IppValueTags.Enum:
					return this.As<int>().ToString();

				case IppValueTags.DateTime:
					return this.As<OffsetDateTime>().ToString();

				case IppValueTags.RangeOfInteger:
					return this.As<RangeOfInt>().ToString();

				case IppValueTags.Resolution:
					return this.As<Resolution>().ToString();

				default:
					return null;
			}
		}

		#endregion

		/// <summary>
		/// Decodes text-like tags. Each branch trusts an inner length only up to the bytes that
		/// remain, so an oversized length yields truncated text instead of an exception. Example: a
		/// keyword stored as 00 07 followed by 3 bytes decodes just those 3 bytes.
		/// </summary>
		public string AsString(System.Text.Encoding encoding = null)
		{
			if (this.Value.IsNullOrEmpty)
				return null;

			var reader = this.Value.ToSliceReader();

			switch (this.Type)
			{
				// These tags are decoded as ASCII, and the encoding argument is ignored.
				case IppValueTags.Keyword:
				case IppValueTags.Uri:
				case IppValueTags.UriScheme:
				case IppValueTags.Charset:
				case IppValueTags.NaturalLanguage:
				case IppValueTags.MimeType:
				{
					ushort len = reader.ReadFixed16BE();
					if (reader.Remaining < len) len = (ushort)reader.Remaining;
					return reader.ReadBytes(len).ToStringAscii();
				}

				// Example: 00 0A | 00 02 'e' 'n' | 00 04 't' 'e' 'x' 't'. The code skips the outer
				// length and the 'en' part, then decodes the last four bytes as "text" with UTF-8
				// unless another encoding is passed.
				case IppValueTags.TextWithLang:
				case IppValueTags.NameWithLang:
				{
					// skip [ushort:TAGS][(ushort:LEN)(LEN:data)]
					if (this.Value.IsNull || this.Value.IsEmpty) return null;

					// tags
					reader.ReadFixed16BE();
					// charset
					var charsetLen = reader.ReadFixed16BE();
					reader.Skip(charsetLen);
					// value
					var valLen = reader.ReadFixed16BE();
					if (encoding == null) encoding = System.Text.Encoding.UTF8;

					if (reader.Remaining < valLen) valLen = (ushort)reader.Remaining;
					return encoding.GetString(reader.ReadBytes(valLen).GetBytes());
				}
				// Octet strings are decoded as text too, using UTF-8 unless an encoding is given.
				case IppValueTags.OctetString:
				case IppValueTags.TextWithoutLang:
				case IppValueTags.NameWithoutLang:
				{
					if (this.Value.IsNull || this.Value.IsEmpty) return null;
					var len = reader.ReadFixed16BE();
					encoding = encoding ?? System.Text.Encoding.UTF8;

					if (reader.Remaining < len) len = (ushort)reader.Remaining;
					return encoding.GetString(reader.ReadBytes(len).GetBytes());
				}
				default:
					throw new InvalidOperationException("InvalidConversion, trying to convert value of type " + this.Type + " to string");
			}
		}

		/// <summary>
		/// Accepts keywords only. It reads the prefix and then that many bytes, without the clamp
		/// to the remaining length that AsString applies.
		/// </summary>
		private AsciiString AsAsciiString()
		{
			if (this.Type != IppValueTags.Keyword)
				throw new InvalidOperationException("Trying to convert " + this.Type + " to ascii string");

			if (this.Value.IsNullOrEmpty)
				return AsciiString.Empty;

			var reader = this.Value.ToSliceReader();
			ushort len = reader.ReadFixed16BE();
			return AsciiString.FromBuffer(reader.ReadBytes(len), false);
		}

		/// <summary>
		/// Skips the 2-byte prefix and reads the next 4 bytes big-endian. Example: 00 04 00 00 01
		/// 2C gives 300.
		/// </summary>
		private int AsInt()
		{
			if (this.Type != IppValueTags.Integer && this.Type != IppValueTags.Enum)
				throw new InvalidOperationException("InvalidConversion, trying to convert value of type " + this.Type + " to int");

			Slice data = this.Value;
			data = data.Substring(2, 4);

			return data.ToInt32BE();
		}

		/// <summary>
		/// The byte after the prefix holds the flag, and any non-zero byte counts as true.
		/// </summary>
		private bool AsBool()
		{
			if (this.Type != IppValueTags.Boolean)
			{
				throw new InvalidOperationException("InvalidConversion, trying to convert value of type " + this.Type + " to bool");
			}

			return this.Value[2] != 0;
		}

		/// <summary>
		/// Reads the lower bound and then the upper bound, each 4 bytes big-endian, after the
		/// prefix. That makes 2 + 4 + 4 = 10 bytes, the size TryParse reads.
		/// </summary>
		private RangeOfInt AsRangeOfInt()
		{
			if (this.Type != IppValueTags.RangeOfInteger)
				throw new InvalidOperationException("InvalidConversion, trying to convert value of type " + this.Type + " to rangeOfInt");

			var reader = this.Value.ToSliceReader();
			reader.Skip(2);
			var min = reader.ReadFixed32BE();
			var max = reader.ReadFixed32BE();
			return new RangeOfInt((int)min, (int)max);
		}

		/// <summary>
		/// After the prefix come x and y, 4 bytes each big-endian, and one unit byte. This matches
		/// the 11 bytes TryParse reads, and the unit byte is cast to ResolutionUnits unchecked.
		/// </summary>
		private Resolution AsResolution()
		{
			if (this.Type != IppValueTags.Resolution)
				throw new InvalidOperationException("InvalidConversion, trying to convert value of type " + this.Type + " to resolution");

			var reader = this.Value.ToSliceReader();
			reader.Skip(2);
			var xRes = reader.ReadFixed32BE();
			var yRes = reader.ReadFixed32BE();
			var unit = (ResolutionUnits)reader.ReadByte();
			return new Resolution((int)xRes, (int)yRes, unit);
		}

		/// <summary>
		/// The 11 bytes after the prefix give year, month, day, hour, minute, second, deciseconds,
		/// sign and offset. Deciseconds are dropped, so the result has whole-second precision.
		/// NodaTime throws if a field is out of range, such as month 13.
		/// </summary>
		private OffsetDateTime AsDate()
		{
			if (this.Type != IppValueTags.DateTime)
				throw new InvalidOperationException("InvalidConversion, trying to convert value of type " + this.Type + " to date");

			var reader = this.Value.ToSliceReader();
			// [ushort:len][ushort:year][BYTE:month][BYTE:day][BYTE:hour][BYTE:minu][BYTE:secu][BYTE:dsec][BYTE:+/-][BYTE:utch][BYTE:utcm]
			reader.Skip(2);
			int year = reader.ReadFixed16BE();
			int month = reader.ReadByte();
			int day = reader.ReadByte();
			int hour = reader.ReadByte();
			int minute = reader.ReadByte();
			int second = reader.ReadByte();
			reader.Skip(1); // skip 10th of second
			var sign = reader.ReadByte();
			int offsetHour = reader.ReadByte();
			int offsetMinute = reader.ReadByte();

			// Only an ASCII '-' makes the offset negative, and it negates hours and minutes
			// together. For example, '-', 5, 30 gives minus 5 hours 30 minutes. Any other sign
			// byte is taken as positive.
			if (sign == '-')
			{
				offsetMinute *= -1;
				offsetHour *= -1;
			}

			return new OffsetDateTime(
				new LocalDateTime(year, month, day, hour, minute, second),
				Offset.FromHoursAndMinutes(offsetHour, offsetMinute)
				);
		}

	}
}
