/*
 * Holds an IPP collection value as a dictionary of member names to lazily parsed values, and
 * exposes it as an IDictionary by forwarding to that dictionary. Two TryParse overloads read the
 * same wire layout from a buffered stream or a slice reader, and SerializeValue writes that layout
 * back. A member name that repeats is merged into a SetOfLazyValues. Because this is a struct
 * holding a reference, every copy shares one dictionary, so a change made through any copy is seen
 * by all.
 */
namespace Renvolia.Spooling.IPP.Serialisation
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Renvolia.Collections;
	using Renvolia.Diagnostics;
	using Renvolia.IO;
	using Renvolia.Memory;
	using Renvolia.Memory.Text;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

	public struct LazyIppCollectionAttribute : ILazyIppValue, IDictionary<AsciiString, ILazyIppValue>
	{

		public Dictionary<AsciiString, ILazyIppValue> Values { get; }

		public IppValueTags Type => IppValueTags.CollectionAttribute;

		public bool IsSetOfVals => false;


		public LazyIppCollectionAttribute(Dictionary<AsciiString, ILazyIppValue> vals)
		{
			// A null argument becomes an empty dictionary, but default(LazyIppCollectionAttribute)
			// skips this constructor and leaves Values null.
			this.Values = vals ?? new System.Collections.Generic.Dictionary<AsciiString, ILazyIppValue>();
		}


		/// <summary>
		/// Only two dictionary shapes are supported: a shallow copy keyed by AsciiString, or a
		/// string-keyed copy whose values are cast to IIppValue, which throws InvalidCastException
		/// for a member that does not implement it. Any other T throws.
		/// </summary>
		public T As<T>()
		{
			if (TypeHelper.IsGenericInstanceOf(typeof(T), typeof(Dictionary<,>)))
			{
				var k = typeof(T).GetGenericArguments()[0];
				var v = typeof(T).GetGenericArguments()[1];
				if (k == typeof(AsciiString) && v == typeof(ILazyIppValue))
				{
					return (T)(object)new Dictionary<AsciiString, ILazyIppValue>(this.Values);
				}
				if (k == typeof(string) && v == typeof(IIppValue))
				{
					return (T)(object)this.Values.ToDictionary(kvp => kvp.Key.ToString(), kvp => (IIppValue)kvp.Value);
				}
			}
			throw new NotImplementedException("conversion of SetOfLazyValues to " + typeof(T).Name + " is not implemented");
		}


		public JsonValue AsJson()
		{
			// Keys become strings, and each member renders itself through its own AsJson, so
			// nested collections are rendered recursively.
			return new JsonObject(from kvp in this.Values select KeyValuePair.Create(kvp.Key.ToString(), kvp.Value.AsJson()));
		}
		public string Dump()
		{
			return CrystalJson.Serialize(this.AsJson(), CrystalJsonSettings.JsonIndented);
		}

		/// <summary>
		/// Writes the whole attribute: the collection tag, the name, then the member body from
		/// SerializeValue.
		/// </summary>
		public void Serialize<TName>(ref SliceWriter writer, TName name)
		{
			writer.WriteByte((byte)this.Type);
			IppValue.WriteAttributeName(ref writer, name);
			this.SerializeValue(ref writer);
		}

		private static readonly SiouxSink Sioux = new(nameof(IPP), nameof(LazyIppCollectionAttribute));

		/// <summary>
		/// The caller has already read the collection tag and name; this reads a zero value length,
		/// then members up to EndCollectionAttribute and its two zero lengths. Any nonzero length
		/// or failed member parse returns false with val null, leaving the stream wherever reading
		/// stopped.
		/// </summary>
		public static bool TryParse(BufferedBinaryStream stream, IppValueTags type, out ILazyIppValue val)
		{
			//value-tag length is always 0
			var len = stream.ReadFixed16BE();
			val = null;

			if (len != 0)
			{
				if (Sioux.IsProfile) Sioux.Profile($"Malformed Ipp collection attribute at {stream.Position}, value len is not 0");
				return false;
			}
			var tag = stream.ReadByte(); //memberValueTag now

			var members = new Dictionary<AsciiString, ILazyIppValue>();
			// A value tag not preceded by MemberAttrName is filed under the last member name read,
			// which is how extra values of a multi-valued member arrive. If the first tag is a
			// value, the key is default.
			AsciiString currentMemberName = default(AsciiString);
			while (tag != (byte)IppValueTags.EndCollectionAttribute)
			{
				if (tag == (byte)IppValueTags.MemberAttrName)
				{
					len = stream.ReadFixed16BE();
					if (len != 0)
					{
						if (Sioux.IsProfile) Sioux.Profile($"Malformed collection attribute at {stream.Position}, member name length is not 0");
						return false;
					}
					// The member name travels as the value of the MemberAttrName entry, so this
					// length is its byte count.
					len = stream.ReadFixed16BE();
					currentMemberName = AsciiString.FromBuffer(stream.ReadBuffer(len), 0, len, isReadOnly: false);
					tag = stream.ReadByte();
				}
				//value-tag len always 0
				len = stream.ReadFixed16BE();
				if (len != 0)
				{
					if (Sioux.IsProfile) Sioux.Profile($"Malformed collection attribute at {stream.Position}, value name length is not 0");
					return false;
				}
				//memberValue
				ILazyIppValue memberVal;
				// The member's tag picks how LazyIppValue reads the rest of the value, which may
				// itself be a nested collection.
				if (!LazyIppValue.TryParse(stream, (IppValueTags)tag, out memberVal))
				{
					if (Sioux.IsProfile) Sioux.Profile($"Malformed collection attribute at {stream.Position}, parse error for member");
					return false;
				}
				ILazyIppValue testVal;
				// The first repeat replaces the single value with a SetOfLazyValues of the old and
				// new values, and later repeats append to it. So three values for one member end
				// up as one set of three, in wire order.
				if (members.TryGetValue(currentMemberName, out testVal))
				{
					//key already there
					//if it is set of we add it in it else create gthe setof value and replace it
					if (testVal is SetOfLazyValues)
					{
						((SetOfLazyValues)testVal).AddValue(memberVal);
					}
					else
					{
						testVal = new SetOfLazyValues(new List<ILazyIppValue>() { testVal, memberVal });
						members[currentMemberName] = testVal;
					}
				}
				else
				{
					//else add it
					members[currentMemberName] = memberVal;
				}
				tag = stream.ReadByte();
			}
			//EndAttributeParsing
			ushort endLen = stream.ReadFixed16BE();
			if (endLen != 0)
			{
				if (Sioux.IsProfile) Sioux.Profile($"malformed collection expecting end name length (0) at pos {stream.Position}, but got {endLen} instead");
				return false;
			}
			endLen = stream.ReadFixed16BE();
			if (endLen != 0)
			{
				if (Sioux.IsProfile) Sioux.Profile($"malformed collection expecting end value length (0) at pos {stream.Position}, but got {endLen} instead");
				return false;
			}
			//end of colelction read
			val = new LazyIppCollectionAttribute(members);
			return true;
		}


		/// <summary>
		/// Same algorithm as the stream overload over a SliceReader passed by ref, so the caller's
		/// position moves past the collection.
		/// </summary>
		public static bool TryParse(ref SliceReader reader, IppValueTags type, out ILazyIppValue val)
		{
			//value-tag length is always 0
			var len = reader.ReadFixed16BE();
			val = null;

			if (len != 0)
			{
				if (Sioux.IsProfile) Sioux.Profile($"Malformed Ipp collection attribute at {reader.Position}, value len is not 0");
				return false;
			}
			var tag = reader.ReadByte(); //memberValueTag now

			var members = new Dictionary<AsciiString, ILazyIppValue>();
			var currentMemberName = default(AsciiString);
			while (tag != (byte)IppValueTags.EndCollectionAttribute)
			{
				if (tag == (byte)IppValueTags.MemberAttrName)
				{
					len = reader.ReadFixed16BE();
					if (len != 0)
					{
						if (Sioux.IsProfile) Sioux.Profile($"Malformed collection attribute at {reader.Position}, member name length is not 0");
						return false;
					}
					len = reader.ReadFixed16BE();
					currentMemberName = AsciiString.FromBuffer(reader.ReadBytes(len), isReadOnly: false);
					tag = reader.ReadByte();
				}
				//value-tag len always 0
				len = reader.ReadFixed16BE();
				if (len != 0)
				{
					if (Sioux.IsProfile) Sioux.Profile($"Malformed collection attribute at {reader.Position}, value name length is not 0");
					return false;
				}
				//memberValue
				ILazyIppValue memberVal;
				if (!LazyIppValue.TryParse(ref reader, (IppValueTags)tag, out memberVal))
				{
					if (Sioux.IsProfile) Sioux.Profile($"Malformed collection attribute at {reader.Position}, parse error for member");
					return false;
				}
				ILazyIppValue testVal;
				if (members.TryGetValue(currentMemberName, out testVal))
				{
					//key already there
					//if it is set of we add it in it else create gthe setof value and replace it
					if (testVal is SetOfLazyValues)
					{
						((SetOfLazyValues)testVal).AddValue(memberVal);
					}
					else
					{
						testVal = new SetOfLazyValues(new List<ILazyIppValue>() { testVal, memberVal });
						members[currentMemberName] = testVal;
					}
				}
				else
				{
					//else add it
					members[currentMemberName] = memberVal;
				}
				tag = reader.ReadByte();
			}
			//EndAttributeParsing
			ushort endLen = reader.ReadFixed16BE();
			if (endLen != 0)
			{
				if (Sioux.IsProfile) Sioux.Profile($"malformed collection expecting end name length (0) at pos {reader.Position}, but got {endLen} instead");
				return false;
			}
			endLen = reader.ReadFixed16BE();
			if (endLen != 0)
			{
				if (Sioux.IsProfile) Sioux.Profile($"malformed collection expecting end value length (0) at pos {reader.Position}, but got {endLen} instead");
				return false;
			}
			//end of colelction read
			val = new LazyIppCollectionAttribute(members);
			return true;
		}

		/// <summary>
		/// Mirrors TryParse. It writes a zero value length, then for each member the MemberAttrName
		/// tag, a zero name length, the name's length and bytes, the value tag, a zero name length
		/// and the value body, and finally the end tag with two zero lengths.
		/// </summary>
		public void SerializeValue(ref SliceWriter writer)
		{
			writer.WriteFixed16BE(0);
			foreach (var kvp in this.Values)
			{
				writer.WriteByte((byte)IppValueTags.MemberAttrName);
				writer.WriteFixed16BE(0); //name len is 0
				var memberName = kvp.Key.GetBytes();
				writer.WriteFixed16BE(memberName.Length);
				writer.WriteBytes(memberName);
				var currentType = kvp.Value.Type;
				if (kvp.Value.IsSetOfVals)
				{
					//only need to test one of them since they are all of the same type
					if (kvp.Value is SetOfLazyValues setValue)
					{
						// The set's first element supplies the tag written here, and the set's own
						// SerializeValue then writes its values. An empty set would throw at this
						// index.
						currentType = setValue[0].Type;
					}
					else
					{
						throw new InvalidOperationException($"Property[{kvp.Key}] got {kvp.Value.GetType().Name} when expecting {nameof(SetOfLazyValues)}..");
					}
				}
				writer.WriteByte((byte)currentType);
				writer.WriteFixed16BE(0);
				kvp.Value.SerializeValue(ref writer);
			}
			writer.WriteByte((byte)IppValueTags.EndCollectionAttribute);
			// Zero is the same in either byte order, so these match the big-endian lengths written
			// elsewhere.
			writer.WriteFixed16(0);
			writer.WriteFixed16(0);
		}

		public bool ContainsKey(AsciiString key) { return Values.ContainsKey(key); }

		public void Add(AsciiString key, ILazyIppValue value) { Values.Add(key, value); }

		public bool Remove(AsciiString key) { return Values.Remove(key); }

		public bool TryGetValue(AsciiString key, out ILazyIppValue value) { return Values.TryGetValue(key, out value); }

		public ICollection<AsciiString> Keys => Values.Keys;

		ICollection<ILazyIppValue> IDictionary<AsciiString, ILazyIppValue>.Values => Values.Values;

		public int Count => Values.Count;

		public bool IsReadOnly => false;

		public ILazyIppValue this[AsciiString key]
		{
			get => Values[key];
			set => Values[key] = value;
		}

		public void Add(KeyValuePair<AsciiString, ILazyIppValue> item) { Values.Add(item.Key, item.Value); }

		public void Clear() { Values.Clear(); }

		public bool Contains(KeyValuePair<AsciiString, ILazyIppValue> item) { return Values.Contains(item); }

		/// <summary>
		/// Copies in enumeration order from arrayIndex on; a short array throws
		/// IndexOutOfRangeException partway through.
		/// </summary>
		public void CopyTo(KeyValuePair<AsciiString, ILazyIppValue>[] array, int arrayIndex)
		{
			foreach (var kvp in Values)
			{
				array[arrayIndex] = kvp;
				++arrayIndex;
			}
		}

		/// <summary>
		/// Removes by key alone; the value in item is not compared.
		/// </summary>
		public bool Remove(KeyValuePair<AsciiString, ILazyIppValue> item) { return Values.Remove(item.Key); }

		public IEnumerator<KeyValuePair<AsciiString, ILazyIppValue>> GetEnumerator() { return Values.GetEnumerator(); }

		IEnumerator IEnumerable.GetEnumerator() { return Values.GetEnumerator(); }

	}

}
