/*
 * Holds the IPP attribute value types for date-time, resolution, integer range, strings, keywords,
 * value sets and collections, and writes each one in its binary wire form through a SliceWriter.
 * Each class reports its value tag through Type, writes its length-prefixed payload in
 * SerializeValue, and converts through As<T>, which throws for any target type it does not handle.
 * Variable-length payloads reserve a two-byte length slot with Skip(2) and fill it with
 * PatchInt16BE once WriteString has returned the byte count. IppSetOfValues and IppCollection wrap
 * a list or a dictionary and expose it through IList and IDictionary. The set writes its members
 * as repeated values of one attribute, and the collection writes its members between begin and end
 * markers.
 */
namespace Renvolia.Spooling.IPP.Serialisation
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Serialization;
	using Renvolia.Spooling.IPP.Models;
	using NodaTime;

	public class IppDateTimeValue : IppValue
	{
		public OffsetDateTime Value { get; }

		public override IppValueTags Type { get; } = IppValueTags.DateTime;

		internal IppDateTimeValue(OffsetDateTime val)
		{
			this.Value = val;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			// The value length is 11: two bytes of year plus nine single bytes for month through
			// offset minutes.
			writer.WriteFixed16BE(11);
			WriteRFC2579Date(ref writer, this.Value);
		}

		/// <summary>
		/// Writes the date in eleven bytes, big-endian year first. For example, 14:05:09.750 at
		/// offset -05:30 gives deciseconds 750/100 = 7 and direction '-'. The absolute offset of
		/// 19,800,000 ms divided by 3,600,000 gives 5 hours with 1,800,000 ms left over, and
		/// 1,800,000/60,000 gives 30 minutes.
		/// </summary>
		public static void WriteRFC2579Date(ref SliceWriter writer, OffsetDateTime date)
		{
			//UInt16 Year;
			writer.WriteFixed16BE(date.Year);
			//Byte Month;
			writer.WriteByte((byte)date.Month);
			//Byte Day;
			writer.WriteByte((byte) date.Day); 
			//Byte Hour;
			writer.WriteByte((byte) date.Hour);
			//Byte Minutes;
			writer.WriteByte((byte) date.Minute);
			//Byte Seconds;
			writer.WriteByte((byte) date.Second);
			//Byte deciSeconds;
			writer.WriteByte((byte) (date.Millisecond / 100));
			//Byte Direction;
			writer.WriteByte((byte) (date.Offset.Milliseconds >= 0 ? '+' : '-'));
			//Byte UTCHours;
			var offsetHours = Math.DivRem(Math.Abs(date.Offset.Milliseconds), NodaConstants.MillisecondsPerHour, out int offsetRestMilliseconds);
			// The sign is already in the direction byte, so the hours and minutes are computed
			// from the absolute offset.
			writer.WriteByte((byte) offsetHours);
			//Byte UTCMin;
			writer.WriteByte((byte) (offsetRestMilliseconds / NodaConstants.MillisecondsPerMinute));
		}

		public override T As<T>()
		{
			// Only the exact OffsetDateTime type is accepted, with no widening to other date
			// types.
			if(typeof(T) != typeof(OffsetDateTime))
				throw new InvalidOperationException($"cannot convert OffsetDateTime to {typeof(T).Name}");

			return (T) (object) this.Value;
		}

		public override bool Equals(IppValue other)
		{
			if(other == null || other.GetType() != typeof(IppDateTimeValue))
				return false;

			var otherDate = ((IppDateTimeValue) other).Value;
			// Compares fields down to whole seconds only, so values that differ only in
			// milliseconds are equal. Offsets are compared as truncated whole minutes, matching
			// the precision that is serialized.
			return otherDate.Year == this.Value.Year
			       && otherDate.Month == this.Value.Month
			       && otherDate.Day == this.Value.Day
			       && otherDate.Hour == this.Value.Hour
			       && otherDate.Minute == this.Value.Minute
			       && otherDate.Second == this.Value.Second
			       && (otherDate.Offset.Milliseconds / NodaConstants.MillisecondsPerMinute) == (this.Value.Offset.Milliseconds / NodaConstants.MillisecondsPerMinute);
		}
	}

	public class IppResolutionValue : IppValue
	{
		public Resolution Value { get; }

		public override IppValueTags Type { get; } = IppValueTags.Resolution;

		internal IppResolutionValue(Resolution val)
		{
			this.Value = val;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			// The length is 9: two 32-bit resolutions and one unit byte.
			writer.WriteFixed16BE(9);
			writer.WriteFixed32BE(this.Value.CrossFeedDirectionResolution);
			writer.WriteFixed32BE(this.Value.FeedDirectionResolution);
			// The unit enum is narrowed to a single byte, cross-feed resolution first and feed
			// resolution second.
			writer.WriteByte((byte)this.Value.Unit);
		}

		public override T As<T>()
		{
			if(typeof(T) != typeof(Resolution))
				throw new InvalidOperationException($"cannot convert Resolution to {typeof(T).Name}");

			return (T) (object) this.Value;
		}

		public override bool Equals(IppValue other)
		{
			if(other == null || other.GetType() != typeof(IppResolutionValue))
				return false;

			// Equality is delegated entirely to Resolution.Equals.
			return this.Value.Equals(((IppResolutionValue) other).Value);
		}
	}

	public class IppRangeOfIntValue : IppValue
	{
		public RangeOfInt Value { get; }

		public override IppValueTags Type { get; } = IppValueTags.RangeOfInteger;

		internal IppRangeOfIntValue(RangeOfInt val)
		{
			this.Value = val;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			// The length is 8: Min then Max, each as a 32-bit big-endian integer.
			writer.WriteFixed16BE(8);
			writer.WriteFixed32BE(this.Value.Min);
			writer.WriteFixed32BE(this.Value.Max);
		}

		public override T As<T>()
		{
			if(typeof(T) != typeof(RangeOfInt))
				throw new InvalidOperationException($"cannot convert RangeOfInt to {typeof(T).Name}");

			return (T) (object) this.Value;
		}

		public override bool Equals(IppValue other)
		{
			if(other == null || other.GetType() != typeof(IppRangeOfIntValue))
				return false;

			return this.Value.Equals(((IppRangeOfIntValue) other).Value);
		}
	}

	public class IppStringWithLangValue : IppValue
	{
		public override IppValueTags Type { get; }

		public string LangCode { get; }

		public string Value { get; }

		public Encoding Encoding { get; }

		/// <summary>
		/// Only TextWithLang and NameWithLang are accepted, and any other tag throws. A null
		/// encoding is kept and becomes UTF-8 at serialization.
		/// </summary>
		internal IppStringWithLangValue(string val, string langCode, IppValueTags type, Encoding encoding = null)
		{
			if(type != IppValueTags.TextWithLang && type != IppValueTags.NameWithLang)
				throw new InvalidOperationException($"cannot make {type} to StringWithLangValue");

			this.Value = val;
			this.LangCode = langCode;
			this.Type = type;
			this.Encoding = encoding;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			// Layout: outer length, then the language length and its ASCII bytes, then the value
			// length and its bytes. For example, "en" and "abc" give inner lengths 2 and 3 and an
			// outer length of 2+3+4 = 9.
			var valueLengthPos = writer.Skip(2);
			var langCodeLengthPos = writer.Skip(2);
			var langCodeLength = writer.WriteString(this.LangCode, Encoding.ASCII);
			// The language length is patched right away because the outer length cannot be known
			// until the value has been written.
			writer.PatchInt16BE(langCodeLengthPos, (short)langCodeLength);

			var valLenghtPos = writer.Skip(2);
			var valLength = writer.WriteString(this.Value, this.Encoding ?? Encoding.UTF8);
			writer.PatchInt16BE(valLenghtPos, (short)valLength);
			// The +4 counts the two inner two-byte length fields, which sit inside the outer
			// length.
			writer.PatchInt16BE(valueLengthPos, (short)(langCodeLength + valLength + 4));
		}

		public override T As<T>()
		{
			if(typeof(T) != typeof(string))
				throw new InvalidOperationException($"cannot convert string to {typeof(T).Name}");

			return (T) (object) this.Value;
		}

		public override bool Equals(IppValue other)
		{
			// The tags must match, so a TextWithLang never equals a NameWithLang with the same
			// text. Encoding plays no part in equality.
			if(other == null || other.GetType() != typeof(IppStringWithLangValue) || this.Type != ((IppStringWithLangValue) other).Type)
				return false;

			// Value and language code are both compared with ordinal string equality.
			return this.Value == ((IppStringWithLangValue) other).Value && this.LangCode == ((IppStringWithLangValue) other).LangCode;
		}
	}

	public class IppStringWithoutLangValue : IppValue
	{
		public override IppValueTags Type { get; }

		public string Value { get; }

		public Encoding Encoding { get; }

		internal IppStringWithoutLangValue(string val, IppValueTags type, Encoding encoding = null)
		{
			// Accepts TextWithoutLang, NameWithoutLang and OctetString, and throws for any other
			// tag.
			if(type != IppValueTags.TextWithoutLang && type != IppValueTags.NameWithoutLang && type != IppValueTags.OctetString)
				throw new InvalidOperationException($"cannot make {type} to StringWithoutLangValue");

			this.Value = val;
			this.Type = type;
			this.Encoding = encoding;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			var lenPos = writer.Skip(2);
			// WriteString returns the encoded byte count, not the character count, and that count
			// is patched into the reserved slot.
			var len = writer.WriteString((this.Value), this.Encoding ?? Encoding.UTF8);
			writer.PatchInt16BE(lenPos, (short)len);
		}

		public override T As<T>()
		{
			if(typeof(T) != typeof(string))
				throw new InvalidOperationException($"cannot convert string to {typeof(T).Name}");

			return (T) (object) this.Value;
		}

		public override bool Equals(IppValue other)
		{
			if(other == null || other.GetType() != typeof(IppStringWithoutLangValue) || this.Type != ((IppStringWithoutLangValue) other).Type)
				return false;

			return this.Value == ((IppStringWithoutLangValue) other).Value;
		}
	}

	public class IppStringAsciiValue : IppValue
	{
		public override IppValueTags Type { get; }

		public string Value { get; }

		internal IppStringAsciiValue(string val, IppValueTags type)
		{
			// Six tags are accepted: Charset, NaturalLanguage, MimeType, Uri, UriScheme and
			// OctetString.
			if(type != IppValueTags.Charset && type != IppValueTags.NaturalLanguage && type != IppValueTags.MimeType && type != IppValueTags.Uri && type != IppValueTags.UriScheme && type != IppValueTags.OctetString)
				throw new InvalidOperationException($"cannot make {type} to StringAsciiValue");

			this.Type = type;
			this.Value = val;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			var lenPos = writer.Skip(2);
			// Always encoded as ASCII, unlike the other string values, which have no per-instance
			// encoding.
			var len = writer.WriteString((this.Value), Encoding.ASCII);
			writer.PatchInt16BE(lenPos, (short)len);
		}

		public override T As<T>()
		{
			if(typeof(T) != typeof(string))
				throw new InvalidOperationException($"cannot convert string to {typeof(T).Name}");

			return (T) (object) this.Value;
		}

		public override bool Equals(IppValue other)
		{
			if(other == null || other.GetType() != typeof(IppStringAsciiValue) || this.Type != ((IppStringAsciiValue) other).Type)
				return false;

			return this.Value == ((IppStringAsciiValue) other).Value;
		}
	}

	/// <summary>
	/// The As conversions below handle a TKeyword that is AsciiString, an enum, or string.
	/// </summary>
	public class IppKeywordValue<TKeyword> : IppValue
	{
		public TKeyword Value { get; }

		public override IppValueTags Type { get; } = IppValueTags.Keyword;

		internal IppKeywordValue(TKeyword value)
		{
			this.Value = value;
		}

		internal override void SerializeValue(ref SliceWriter writer)
		{
			/*
                3.9.2 keyword:
                This represents an ASCII string (containing only the US-ASCII aka ASCII printable
                characters).  Characters outside that range and control characters are not allowed in
                a keyword.  It is the Printer's policy to determine whether it has special significance or semantics for a particular attribute.
             */

			var keyword = IppKeywords.AsAsciiString(this.Value);
			// The length is taken from the AsciiString before writing, so no slot is reserved and
			// patched.
			writer.WriteFixed16BE((uint)keyword.Length);
			writer.WriteString(keyword);
		}

		public override T As<T>()
		{
			// For an AsciiString keyword, the allowed targets are AsciiString itself, any enum
			// (parsed through IppKeywords.AsKeywordEnum), or string.
			if(typeof(TKeyword) == typeof(AsciiString))
			{
				if(typeof(T) == typeof(AsciiString))
				{
					return (T) (object) this.Value;
				}
				if (typeof(T).IsEnum)
				{
					return IppKeywords.AsKeywordEnum<T>((AsciiString) (object) this.Value);
				}
				if(typeof(T) == typeof(string))
				{
					return (T) (object)((AsciiString)(object) this.Value).ToString();
				}
			}

			// For an enum keyword, the allowed targets are its ASCII form, the same enum type, or
			// the ASCII form as a string.
			if(typeof(TKeyword).IsEnum)
			{
				if(typeof(T) == typeof(AsciiString))
				{
					return (T) (object) IppKeywords.AsAsciiString(this.Value);
				}
				if(typeof(T) == typeof(TKeyword))
				{
					return (T) (object) this.Value;
				}
				if(typeof(T) == typeof(string))
				{
					return (T) (object) IppKeywords.AsAsciiString((TKeyword) (object) this.Value).ToString();
				}
			}

			// A string keyword is passed through a direct cast for whatever T is requested.
			if(typeof(TKeyword) == typeof(string))
			{
				return (T)(object)this.Value;
			}

			throw new InvalidOperationException($"cannot convert {typeof(TKeyword).Name} to {typeof(T).Name}");
		}

		/// <summary>
		/// Equal keyword types compare their values directly. When the other value holds an
		/// AsciiString, this value is converted to ASCII and compared. When only this side holds
		/// AsciiString, the call is reversed so the other side does that conversion. Any other
		/// pairing, such as two different enum types, is unequal.
		/// </summary>
		public override bool Equals(IppValue other)
		{
			if(other == null)
				return false;
			if(other.GetType() == typeof(IppKeywordValue<TKeyword>))
				return this.Value.Equals(((IppKeywordValue<TKeyword>) other).Value);
			if(other.GetType().IsGenericInstanceOf(typeof(IppKeywordValue<>)))
			{
				var valType = this.GetType().GetGenericArguments()[0];
				if(other.GetType().GetGenericArguments()[0] == typeof(AsciiString))
					return IppKeywords.AsAsciiString(this.Value).Equals(((IppKeywordValue<AsciiString>) other).Value);
				if(valType == typeof(AsciiString))
					return other.Equals(this);
			}

			return false;
		}
	}

	public class IppSetOfValues : IppValue, IList<IppValue>
	{

		public List<IppValue> Values { get; }

		/// <summary>
		/// Marks the value as multi-valued.
		/// </summary>
		public override bool IsSetOfVals => true;

		public override IppValueTags Type { get; } = IppValueTags.InternalSetOfVals;

		internal IppSetOfValues(List<IppValue> vals)
		{
			// A null list becomes an empty one. A list that is passed in is kept by reference, so
			// later changes to it show through this set.
			this.Values = vals ?? new List<IppValue>();
		}

		/// <summary>
		/// Produces "[]" when empty, or a form like "[ a, b ]", built from each member's own Dump.
		/// </summary>
		public override string Dump()
		{
			if(this.Values.Count == 0)
				return "[]";

			StringBuilder sb = new StringBuilder();
			sb.Append("[ ");
			var first = true;
			foreach(var ippValue in this.Values)
			{
				if(first)
					first = false;
				else
					sb.Append(", ");
				sb.Append(ippValue.Dump());
			}
			sb.Append(" ]");

			return sb.ToString();
		}

		/// <summary>
		/// Each member gets its own tag byte, and only the first carries the attribute name. Later
		/// members write a zero name length, which marks them as further values of the same
		/// attribute. An empty set writes nothing at all.
		/// </summary>
		public override void Serialize<TName>(ref SliceWriter writer, TName name)
		{
			for(int i=0;i<this.Values.Count;++i)
			{
				writer.WriteByte((byte) this.Values[i].Type);
				if (i == 0)
				{
					WriteAttributeName(ref writer, name);
				}
				else
				{
					writer.WriteFixed16BE(0);
				}

				this.Values[i].SerializeValue(ref writer);
			}
		}

		/// <summary>
		/// Only List&lt;IIppValue&gt; and List&lt;IppValue&gt; are supported. Each call returns a
		/// new list holding the same member objects.
		/// </summary>
		public override T As<T>()
		{
			if(typeof(T).IsGenericInstanceOf(typeof(List<>)))
			{
				var valsType = typeof(T).GetGenericArguments()[0];
				if(valsType == typeof(IIppValue))
				{
					var returnList = new List<IIppValue>(this.Values.Count);
					returnList.AddRange(this.Values);
					return (T) (object) returnList;
				}
				if(valsType == typeof(IppValue))
				{
					var returnList = new List<IppValue>(this.Values.Count);
					returnList.AddRange(this.Values);
					return (T) (object) returnList;
				}
			}

			throw new NotImplementedException($"conversion of {nameof(IppSetOfValues)} to {typeof(T).Name} is not implemented");
		}

		public override bool Equals(IppValue other)
		{
			if(other == null || other.GetType() != typeof(IppSetOfValues))
				return false;

			// Compares list references, so two sets with equal members in separate lists are
			// unequal.
			return this.Values == ((IppSetOfValues) other).Values;
		}

		/// <summary>
		/// Writes nothing. Members are written by Serialize or, inside a collection, by
		/// IppCollection.WriteMember.
		/// </summary>
		internal override void SerializeValue(ref SliceWriter writer)
		{
		}

		#region IList<IppValue> methods

		/// <inheritdoc />
		public IEnumerator<IppValue> GetEnumerator() => this.Values.GetEnumerator();

		/// <inheritdoc />
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

		/// <inheritdoc />
		public void Add(IppValue item) => this.Values.Add(item);

		/// <inheritdoc />
		public void Clear() => this.Values.Clear();

		/// <inheritdoc />
		public bool Contains(IppValue item) => this.Values.Contains(item);

		/// <inheritdoc />
		public void CopyTo(IppValue[] array, int arrayIndex) => this.Values.CopyTo(array, arrayIndex);

		/// <inheritdoc />
		public bool Remove(IppValue item) => this.Values.Remove(item);

		/// <inheritdoc />
		public int Count => this.Values.Count;

		/// <inheritdoc />
		public bool IsReadOnly => false;

		/// <inheritdoc />
		public int IndexOf(IppValue item) => this.Values.IndexOf(item);

		/// <inheritdoc />
		public void Insert(int index, IppValue item) => this.Values.Insert(index, item);

		/// <inheritdoc />
		public void RemoveAt(int index) => this.Values.RemoveAt(index);

		/// <inheritdoc />
		public IppValue this[int index] { get => this.Values[index]; set => this.Values[index] = value; }

		#endregion
	}

	public class IppCollection : IppValue, IDictionary<AsciiString, IppValue>
	{

		public IppValue this[AsciiString key]
		{
			get => this.Values[key];
			set => this.Values[key] = value;
		}

		public Dictionary<AsciiString, IppValue> Values { get; }

		public ICollection<AsciiString> Keys => this.Values.Keys;

		public int Count => this.Values.Count;

		public bool IsReadOnly => false;
		ICollection<IppValue> IDictionary<AsciiString, IppValue>.Values => this.Values.Values;

		public override IppValueTags Type { get; } = IppValueTags.CollectionAttribute;

		/// <summary>
		/// A null dictionary becomes an empty one. A dictionary that is passed in is kept by
		/// reference, not copied.
		/// </summary>
		public IppCollection(Dictionary<AsciiString, IppValue> vals)
		{
			this.Values = vals ?? new Dictionary<AsciiString, IppValue>();
		}

		/// <inheritdoc />
		public void Add(AsciiString key, IppValue value) => this.Values.Add(key, value);

		/// <inheritdoc />
		public void Add(KeyValuePair<AsciiString, IppValue> item) => this.Values.Add(item.Key, item.Value);

		/// <summary>
		/// The key type must be AsciiString, and the value type IIppValue or IppValue. The result
		/// is a new dictionary holding the same value objects.
		/// </summary>
		public override T As<T>()
		{
			if(typeof(T).IsGenericInstanceOf(typeof(Dictionary<,>)))
			{
				if(typeof(T).GetGenericArguments()[0] != typeof(AsciiString))
					throw new NotImplementedException($"conversion of {nameof(IppCollection)} to {typeof(T).Name} is not implemented");
				var valsType = typeof(T).GetGenericArguments()[1];
				if(valsType == typeof(IIppValue))
				{
					var returnDictionary = new Dictionary<AsciiString, IIppValue>(this.Values.Count);
					foreach(var keyValuePair in this.Values)
						returnDictionary.Add(keyValuePair.Key, keyValuePair.Value);
					return (T) (object) returnDictionary;
				}
				if(valsType == typeof(IppValue))
				{
					var returnDictionary = new Dictionary<AsciiString, IppValue>(this.Values.Count);
					foreach(var keyValuePair in this.Values)
						returnDictionary.Add(keyValuePair.Key, keyValuePair.Value);
					return (T) (object) returnDictionary;
				}
			}

			throw new NotImplementedException($"conversion of {nameof(IppCollection)} to {typeof(T).Name} is not implemented");
		}

		/// <inheritdoc />
		public void Clear() => this.Values.Clear();

		/// <inheritdoc />
		public bool Contains(KeyValuePair<AsciiString, IppValue> item)
		{
			return this.Values.Contains(item);
		}

		/// <inheritdoc />
		public bool ContainsKey(AsciiString key) => this.Values.ContainsKey(key);

		/// <inheritdoc />
		public void CopyTo(KeyValuePair<AsciiString, IppValue>[] array, int arrayIndex)
		{
			// Fills the array in sequence from arrayIndex, in the dictionary's enumeration order.
			foreach(var keyValuePair in this.Values)
			{
				array[arrayIndex] = keyValuePair;
				arrayIndex++;
			}
		}

		public override bool Equals(IppValue other)
		{
			// Any value whose Type is CollectionAttribute passes this check before the cast.
			if(other == null || other?.Type != IppValueTags.CollectionAttribute)
				return false;

			// Compares dictionary references, not contents.
			return this.Values == ((IppCollection) other).Values;
		}

		public IEnumerator<KeyValuePair<AsciiString, IppValue>> GetEnumerator() => this.Values.GetEnumerator();

		public bool Remove(AsciiString key)
		{
			return this.Values.Remove(key);
		}

		/// <inheritdoc />
		public bool Remove(KeyValuePair<AsciiString, IppValue> item) => this.Values.Remove(item.Key);

		/// <inheritdoc />
		public bool TryGetValue(AsciiString key, out IppValue value) => this.Values.TryGetValue(key, out value);

		/// <summary>
		/// The opening value length is zero. Each entry is then written as its own member, and the
		/// collection is closed by the end-collection tag with an empty name and an empty value.
		/// </summary>
		internal override void SerializeValue(ref SliceWriter writer)
		{
			writer.WriteFixed16BE(0);
			foreach (var kvp in this.Values)
			{
				WriteMember(kvp.Key, kvp.Value, ref writer);
			}
			writer.WriteByte(0x37); // end-collection
			writer.WriteFixed16BE(0);
			writer.WriteFixed16BE(0);
		}

		/// <summary>
		/// Writes the member name as the value of a MemberAttrName tag that has an empty name. The
		/// member's value follows under its own tag, also with an empty name.
		/// </summary>
		internal void WriteMember(AsciiString name, IppValue val, ref SliceWriter writer)
		{
			writer.WriteByte((byte) IppValueTags.MemberAttrName);
			writer.WriteFixed16BE(0);
			var lenPos = writer.Skip(2);
			// Uses the AsciiString overload of WriteString, so no encoding is passed, and the
			// returned count is patched into the slot.
			var len = writer.WriteString(name);
			writer.PatchInt16BE(lenPos, (short)len);

			// A set is flattened: each element gets its own tag and an empty name after a single
			// member name, which mirrors how IppSetOfValues.Serialize repeats values.
			if(val is IppSetOfValues set)
			{
				foreach(var member in set.Values)
				{
					writer.WriteByte((byte)member.Type);
					writer.WriteFixed16BE(0);
					member.SerializeValue(ref writer);
				}
				return;
			}

			writer.WriteByte((byte)val.Type);
			writer.WriteFixed16BE(0);
			val.SerializeValue(ref writer);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
