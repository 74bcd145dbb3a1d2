/*
 * Builds an in-memory tree of ASN.1 values: containers (sequence, set, context-tagged), integers,
 * octet strings, object identifiers and the NULL and end-of-content atoms. Each node writes its
 * own encoding through an Asn1Writer and prints itself through a DebugStatementWriter. Callers
 * build trees with the Return, Compose, Constructed and Context factories, and Bind turns any
 * IAsn1Bindable into a node, mapping null to the NULL object. GetBytes or GetBuffer create a fresh
 * writer and call SerializeTo on the root, and container nodes pass that writer down to their
 * children. Equality and hashing are structural, so two separately built trees compare equal when
 * their tags and contents match in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.IO.Hashing;
using Renvolia.Serialization.Json;
using Renvolia.Tools;

namespace Renvolia.Serialization.Asn1
{

	/// <summary>
	/// Holds an ordered, mutable list of child nodes under one tag. Asn1Sequence and Asn1Set fix
	/// the tag, while Asn1Object.Constructed supplies context tags. Add(Asn1Object) rejects null,
	/// and the bindable overloads replace null with the NULL object.
	/// </summary>
	public class Asn1Constructed : Asn1Object, IEnumerable<Asn1Object>, IEquatable<Asn1Constructed>
	{
		protected readonly Asn1Tag m_tag;
		/// <summary>
		/// Protected so that subclasses can append to it directly, as Asn1Set.AddSequence does.
		/// </summary>
		protected readonly List<Asn1Object> m_items;

		public Asn1Constructed(Asn1Tag tag)
			: this(tag, 0)
		{ }

		public Asn1Constructed(Asn1Tag tag, int capacity)
		{
			m_tag = tag;
			m_items = new List<Asn1Object>(capacity);
		}

		/// <summary>
		/// When owner is true, the list passed in becomes the backing store with no copy, so
		/// changes the caller makes to it later show up in this node. The Return and Compose
		/// factories only pass lists they have just built. When owner is false, a copy is taken
		/// instead.
		/// </summary>
		internal Asn1Constructed(Asn1Tag tag, List<Asn1Object> items, bool owner)
		{
			m_tag = tag;
			m_items = owner ? items : new List<Asn1Object>(items);
		}

		public override Asn1Tag Tag
		{
			[DebuggerStepThrough]
			get
			{
				return m_tag;
			}
		}

		/// <summary>
		/// Gives internal code the backing list itself, not a copy; SerializeTo hands it to the
		/// writer as the children.
		/// </summary>
		internal List<Asn1Object> Items { [DebuggerStepThrough] get { return m_items; } }

		public Asn1Object this[int index]
		{
			[DebuggerStepThrough]
			get
			{
				// Negative indexes count from the end: with 3 items, -1 becomes 2. An index still
				// out of range after the shift makes List throw ArgumentOutOfRangeException.
				if (index < 0)
				{
					index += m_items.Count;
				}
				return m_items[index];
			}
		}

		public int Count
		{
			[DebuggerStepThrough]
			get
			{
				return m_items.Count;
			}
		}

		public void Add(Asn1Object item)
		{
			if (item == null) throw new ArgumentNullException("item");
			m_items.Add(item);
		}

		/// <summary>
		/// Bind turns a null item, or one whose ToAsn1Object yields null, into the NULL object, so
		/// this overload never adds null.
		/// </summary>
		public void Add(IAsn1Bindable item)
		{
			m_items.Add(Asn1Object.Bind(item));
		}

		public void AddRange(IEnumerable<Asn1Object> items)
		{
			if (items == null) throw new ArgumentNullException("items");
			m_items.AddRange(items);
		}

		public void AddRange(IEnumerable<IAsn1Bindable> items)
		{
			if (items == null) throw new ArgumentNullException("items");
			foreach (var item in items)
			{
				m_items.Add(Asn1Object.Bind(item));
			}
		}

		public override void SerializeTo(Asn1Writer writer)
		{
			// An empty container goes through WritePrimitive with the tag alone instead of being
			// written as an empty constructed value.
			if (Items.Count > 0)
				writer.WriteConstructed(m_tag, Items);
			else
				writer.WritePrimitive(m_tag);
		}

		/// <summary>
		/// Prints the tag, then each child indented between braces by Enter and Leave. An empty
		/// container prints as " { }" on the same line.
		/// </summary>
		public override void Explain(DebugStatementWriter writer)
		{
			writer.Write(m_tag.ToString());
			if (Items.Count > 0)
			{
				writer.WriteLine(" {");
				writer.Enter();
				foreach (var item in m_items)
				{
					item.Explain(writer);
				}
				writer.Leave();
				writer.WriteLine("}");
			}
			else
			{
				writer.WriteLine(" { }");
			}
		}

		/// <summary>
		/// Returns the List's struct enumerator, so a foreach over a typed Asn1Constructed avoids
		/// boxing. The two explicit interface versions serve callers that see only IEnumerable.
		/// </summary>
		public List<Asn1Object>.Enumerator GetEnumerator()
		{
			return m_items.GetEnumerator();
		}

		IEnumerator<Asn1Object> IEnumerable<Asn1Object>.GetEnumerator()
		{
			return m_items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_items.GetEnumerator();
		}

		public override string ToString()
		{
			return this.Tag.ToString();
		}

		/// <summary>
		/// Mixes the tag, the item count and each child's hash in order with a factor of 31.
		/// Reordered children usually give a different hash, in line with Equals, which depends on
		/// order.
		/// </summary>
		public override int GetHashCode()
		{
			int hc = m_tag.GetHashCode();
			hc = hc * 31 + m_items.Count;
			foreach (var item in m_items)
			{
				hc = hc * 31 + item.GetHashCode();
			}
			return hc;
		}

		public override bool Equals(Asn1Object obj)
		{
			return this.Equals(obj as Asn1Constructed);
		}

		/// <summary>
		/// Items are compared pairwise by position through Asn1Object.Equals, so order matters even
		/// for Asn1Set. Two containers with the same children but different tags are unequal.
		/// </summary>
		public bool Equals(Asn1Constructed other)
		{
			if (other == null) return false;
			if (!m_tag.Equals(other.m_tag)) return false;

			var lbuf = m_items;
			var rbuf = other.m_items;

			int n = lbuf.Count;
			if (n != rbuf.Count) return false;

			int p = 0;
			foreach (var item in m_items)
			{
				if (!Asn1Object.Equals(item, rbuf[p])) return false;
				p++;
			}

			return true;
		}

	}

	/// <summary>
	/// Wraps at most one value under an explicit tag; a null value means only the tag is written.
	/// </summary>
	public sealed class Asn1Context : Asn1Object, IEquatable<Asn1Context>
	{
		private readonly Asn1Tag m_tag;
		private readonly Asn1Object m_value;

		public Asn1Context(Asn1Tag tag, Asn1Object value = null)
		{
			m_tag = tag;
			m_value = value;
		}

		public Asn1Context(int index, bool constructed, Asn1Object value = null)
		{
			// Only indexes 0 to 127 are accepted before the tag is built by Asn1Tag.Context.
			if (index < 0 || index >= 128) throw new ArgumentOutOfRangeException("index");
			m_tag = Asn1Tag.Context(index, constructed);
			m_value = value;
		}

		public Asn1Object Value { [DebuggerStepThrough] get { return m_value; } }

		public override Asn1Tag Tag
		{
			[DebuggerStepThrough]
			get
			{
				return m_tag;
			}
		}

		public override void SerializeTo(Asn1Writer writer)
		{
			if (m_value == null)
			{
				writer.WritePrimitive(m_tag);
			}
			else
			{
				// The value's encoding is written between BeginContext and EndContext. The marker
				// returned by BeginContext is handed back, together with the tag, once the inner
				// bytes exist.
				var ctx = writer.BeginContext();
				m_value.SerializeTo(writer);
				writer.EndContext(m_tag, ctx); 
			}
		}

		public override void Explain(DebugStatementWriter writer)
		{
			// With a value, the tag and a colon are written without a line break, so the value's
			// own Explain output finishes the same line.
			if (m_value != null)
			{
				writer.Write("{0}: ", m_tag.ToString());
				m_value.Explain(writer);
			}
			else
			{
				writer.WriteLine(m_tag.ToString());
			}
		}

		public override string ToString()
		{
			return m_tag.ToString();
		}

		public override int GetHashCode()
		{
			// A null value hashes as 0 before the tag is mixed in.
			int hc = m_value != null ? m_value.GetHashCode() : 0;
			return hc * 31 + m_tag.GetHashCode();
		}

		public override bool Equals(Asn1Object obj)
		{
			return this.Equals(obj as Asn1Context);
		}

		public bool Equals(Asn1Context other)
		{
			if (other == null) return false;
			return m_tag.Equals(other.Tag) && Asn1Object.Equals(m_value, other.m_value);
		}

	}

	/// <summary>
	/// Base of three integer representations: Asn1UInt64 for non-negative values, Asn1Int64 for
	/// negative longs and Asn1BigInteger for values coming from a BigInteger. The Return factories
	/// pick the representation and reuse shared instances for a few small values.
	/// </summary>
	public abstract class Asn1Integer : Asn1Object
	{

		#region Boxed Values...

		public static readonly Asn1Integer Zero = new Asn1UInt64(0);
		public static readonly Asn1Integer One = new Asn1UInt64(1);
		public static readonly Asn1Integer Two = new Asn1UInt64(2);
		public static readonly Asn1Integer Three = new Asn1UInt64(3);
		public static readonly Asn1Integer MinusOne = new Asn1Int64(-1);
		public static readonly Asn1Integer MinusTwo = new Asn1Int64(-2);

		#endregion

		public static Asn1Integer Return(long value)
		{
			// Non-negative longs become Asn1UInt64, so Return(5L) and Return(5UL) produce the same
			// type. Values 0 to 3, -1 and -2 come back as the shared instances; anything else
			// allocates a new node.
			if (value >= 0)
			{
				switch (value)
				{
					case 0: return Asn1Integer.Zero;
					case 1: return Asn1Integer.One;
					case 2: return Asn1Integer.Two;
					case 3: return Asn1Integer.Three;
				}
				return new Asn1UInt64((ulong)value);
			}
			else
			{
				switch(value)
				{
					case -1: return Asn1Integer.MinusOne;
					case -2: return Asn1Integer.MinusTwo;
				}
				return new Asn1Int64(value);
			}
		}

		public static Asn1Integer Return(ulong value)
		{
			switch (value)
			{
				case 0: return Asn1Integer.Zero;
				case 1: return Asn1Integer.One;
				case 2: return Asn1Integer.Two;
				case 3: return Asn1Integer.Three;
			}
			return new Asn1UInt64(value);
		}

		public static Asn1Integer Return(BigInteger value)
		{
			// Only zero and one are shared here. Any other BigInteger, even a small one like 5,
			// stays an Asn1BigInteger, and Equals handles that mix.
			if (value.IsZero) return Asn1Integer.Zero;
			if (value.IsOne) return Asn1Integer.One;
			return new Asn1BigInteger(value);
		}

		public override Asn1Tag Tag
		{
			[DebuggerStepThrough]
			get
			{
				return Asn1Tag.Integer;
			}
		}

		public override bool Equals(Asn1Object obj)
		{
			return this.Equals(obj as Asn1Integer);
		}

		/// <summary>
		/// Compares in the widest form either side needs: BigInteger if either side is one or
		/// an Asn1Int64, else ulong.
		/// </summary>
		public bool Equals(Asn1Integer other)
		{
			if (other == null) return false;
			if (this is Asn1BigInteger || other is Asn1BigInteger)
			{
				return this.ToBigInteger() == other.ToBigInteger();
			}
			// A signed side forces the BigInteger path. For example, Asn1Int64(-1) against
			// Asn1UInt64(5) compares -1 with 5 and returns false, whereas comparing as ulong would
			// throw from the checked cast in Asn1Int64.ToUInt64.
			if (this is Asn1Int64 || other is Asn1Int64)
			{
				return this.ToBigInteger() == other.ToBigInteger();
			}
			else
			{
				// Both sides are Asn1UInt64 here, so ToUInt64 cannot overflow.
				return this.ToUInt64() == other.ToUInt64();
			}
		}

		public abstract long ToInt64();
		public abstract ulong ToUInt64();
		public abstract BigInteger ToBigInteger();

	}

	[DebuggerDisplay("Value={m_value}")]
	internal sealed class Asn1Int64 : Asn1Integer
	{
		private readonly long m_value;

		public Asn1Int64(long value)
		{
			m_value = value;
		}

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteInteger(m_value);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("INTEGER ({0})", m_value);
		}

		public override long ToInt64()
		{
			return m_value;
		}

		public override ulong ToUInt64()
		{
			// Throws OverflowException for negative values instead of wrapping, so -1 does not
			// turn into ulong.MaxValue.
			return checked((ulong)m_value);
		}

		public override BigInteger ToBigInteger()
		{
			return new BigInteger(m_value);
		}

		public override int GetHashCode()
		{
			return m_value.GetHashCode();
		}
	}

	[DebuggerDisplay("Value={m_value}")]
	internal sealed class Asn1UInt64 : Asn1Integer
	{
		private readonly ulong m_value;

		public Asn1UInt64(ulong value)
		{
			m_value = value;
		}

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteInteger(m_value);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("INTEGER ({0})", m_value);
		}

		public override long ToInt64()
		{
			// Throws OverflowException for values above long.MaxValue.
			return checked((long)m_value);
		}

		public override ulong ToUInt64()
		{
			return m_value;
		}

		public override BigInteger ToBigInteger()
		{
			return new BigInteger(m_value);
		}

		public override int GetHashCode()
		{
			return m_value.GetHashCode();
		}
	}

	[DebuggerDisplay("Value={m_value}")]
	internal sealed class Asn1BigInteger : Asn1Integer
	{
		private readonly BigInteger m_value;

		public Asn1BigInteger(BigInteger value)
		{
			m_value = value;
		}

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteInteger(m_value);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("INTEGER ({0})", m_value);
		}

		public override long ToInt64()
		{
			// BigInteger's explicit conversions throw OverflowException when the value does not
			// fit the target type.
			return (long)m_value;
		}

		public override ulong ToUInt64()
		{
			return (ulong)m_value;
		}

		public override BigInteger ToBigInteger()
		{
			return m_value;
		}

		public override int GetHashCode()
		{
			// Inside the long and ulong range, the hash is computed exactly as Asn1Int64
			// (negatives) or Asn1UInt64 (non-negatives) would compute it. An Asn1BigInteger
			// therefore hashes the same as an equal narrow integer, which Equals treats as equal.
			if (m_value >= long.MinValue && m_value <= ulong.MaxValue)
			{
				return m_value.Sign < 0 ? ((long)m_value).GetHashCode() : ((ulong)m_value).GetHashCode();
			}
			return m_value.GetHashCode();
		}
	}

	/// <summary>
	/// Base of every node: a tag, recursive serialization, debug output and structural equality. As
	/// an IAsn1Bindable it binds to itself.
	/// </summary>
	public abstract class Asn1Object : IAsn1Bindable, IAsn1Serializable
	{
		protected Asn1Object()
		{ }

		/// <summary>
		/// Tag-only nodes used for NULL and end-of-content; the name appears only in Explain
		/// output.
		/// </summary>
		private sealed class Asn1Atomic : Asn1Object, IEquatable<Asn1Atomic>
		{
			private readonly Asn1Tag m_tag;
			private readonly string m_name;

			public Asn1Atomic(Asn1Tag tag, string name)
			{
				m_tag = tag;
				m_name = name;
			}

			public override Asn1Tag Tag
			{
				[DebuggerStepThrough]
				get
				{
					return m_tag;
				}
			}

			public override void Explain(DebugStatementWriter writer)
			{
				writer.WriteLine(m_name);
			}

			public override void SerializeTo(Asn1Writer writer)
			{
				writer.WritePrimitive(m_tag);
			}

			public override bool Equals(Asn1Object obj)
			{
				return this.Equals(obj as Asn1Atomic);
			}

			public override int GetHashCode()
			{
				// Hash and equality look only at the tag value, so the name plays no part.
				return m_tag.Value;
			}

			public bool Equals(Asn1Atomic other)
			{
				return other != null && this.m_tag.Value == other.m_tag.Value;
			}

		}

		/// <summary>
		/// Shared instances; Bind returns NullObj for null input.
		/// </summary>
		public static Asn1Object NullObj = new Asn1Atomic(Asn1Tag.NullObj, "NULL");
		public static Asn1Object EndOfContent = new Asn1Atomic(Asn1Tag.EndOfContent, "EOC");

		#region Abstract abstract...

		public abstract Asn1Tag Tag { get; }

		public abstract void SerializeTo(Asn1Writer writer);

		public abstract void Explain(DebugStatementWriter writer);

		#endregion

		#region Binding...

		Asn1Object IAsn1Bindable.ToAsn1Object()
		{
			return this;
		}

		#endregion

		#region Serialization..

		public byte[] GetBytes()
		{
			// Each call creates a new writer and serializes the whole tree again, so repeated
			// calls repeat the work.
			var writer = new Asn1Writer();
			this.SerializeTo(writer);
			return writer.GetBytes();
		}

		public Slice GetBuffer()
		{
			var writer = new Asn1Writer();
			this.SerializeTo(writer);
			return writer.GetBuffer();
		}

		#endregion

		#region Equality...

		public abstract bool Equals(Asn1Object obj);

		public override bool Equals(object obj)
		{
			// Any object that is not an Asn1Object compares unequal; otherwise the abstract typed
			// overload decides.
			if (obj == null) return false;
			var asn1 = obj as Asn1Object;
			return asn1 != null ? this.Equals(asn1) : false;
		}

		public static bool Equals(Asn1Object left, Asn1Object right)
		{
			// Two nulls are equal and a null against a non-null is not; otherwise the left side's
			// Equals decides. This lets callers compare possibly null children, such as an
			// Asn1Context without a value.
			return left == null ? right == null : left.Equals(right);
		}

		public abstract override int GetHashCode();

		#endregion

		#region Constructors...

		/// <summary>
		/// Creates a context-tagged constructed container. The overload that takes an item adds it
		/// through Bind, so a null item becomes NULL.
		/// </summary>
		public static Asn1Constructed Constructed(int index)
		{
			return new Asn1Constructed(Asn1Tag.Context(index, true));
		}

		public static Asn1Constructed Constructed(int index, IAsn1Bindable item)
		{
			var x = new Asn1Constructed(Asn1Tag.Context(index, true));
			x.Add(item);
			return x;
		}

		public static Asn1Constructed Constructed(Asn1Tag tag)
		{
			return new Asn1Constructed(tag);
		}

		public static Asn1Context Context(int index, bool constructed, Asn1Object value = null)
		{
			return new Asn1Context(index, constructed, value);
		}

		public static Asn1Context Context(Asn1Tag tag, Asn1Object value = null)
		{
			return new Asn1Context(tag, value);
		}

		#endregion

		#region Binding...

		public static Asn1Object Bind(IAsn1Bindable item)
		{
			// A null item, or an item whose ToAsn1Object returns null, becomes NullObj, so the
			// result is never null.
			var obj = item != null ? item.ToAsn1Object() : null;
			return obj != null ? obj : Asn1Object.NullObj;
		}

		#endregion

	}

	[DebuggerDisplay("Size={m_data.Count}")]
	public sealed partial class Asn1OctetString : Asn1Object, IEquatable<Asn1OctetString>
	{
		private readonly Slice m_data;
		/// <summary>
		/// Set by Pack when the bytes are the encoding of another ASN.1 object. Only Explain reads
		/// it; serialization, hashing and equality ignore it.
		/// </summary>
		private readonly bool m_packed;
		
		internal Asn1OctetString(byte[] data, bool packed)
		{
			m_data = data.AsSlice();
			m_packed = packed;
		}

		internal Asn1OctetString(Slice data, bool packed)
		{
			m_data = data;
			m_packed = packed;
		}

		public static Asn1OctetString Return(byte[] data, bool packed = false)
		{
			if (data == null) throw new ArgumentNullException("data");
			// Zero-length input returns the shared Empty instance, whose Packed is false even when
			// packed was requested.
			if (data.Length == 0) return Asn1OctetString.Empty;
			return new Asn1OctetString(data, packed);
		}

		public static Asn1OctetString Return(byte[] data, int offset, int count, bool packed = false)
		{
			if (offset < 0 || count < 0) throw new ArgumentOutOfRangeException(offset < 0 ? "offset" : "count");
			// A null array is accepted only when count is 0, and that case yields Empty.
			if (data == null && count != 0) throw new ArgumentNullException("data");
			if (count == 0) return Asn1OctetString.Empty;
			return new Asn1OctetString(data.AsSlice(offset, count), packed);
		}

		public static Asn1OctetString Return(Slice data, bool packed = false)
		{
			if (data.Count == 0) return Asn1OctetString.Empty;
			return new Asn1OctetString(data, packed);
		}

		private static readonly Asn1OctetString Empty = new Asn1OctetString(Slice.Empty, false);

		/// <summary>
		/// Serializes obj and keeps its encoded bytes as the content, marked as packed; a null obj
		/// gives Empty.
		/// </summary>
		public static Asn1OctetString Pack(Asn1Object obj)
		{
			if (obj == null) return Asn1OctetString.Empty;
			return new Asn1OctetString(obj.GetBuffer(), true);
		}

		public override Asn1Tag Tag
		{
			[DebuggerStepThrough]
			get
			{
				return Asn1Tag.OctetString;
			}
		}

		public bool Packed { [DebuggerStepThrough] get { return m_packed; } }

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("OCTETSTRING[{0}]{1} '{2}'", m_data.Count, m_packed ? " packed" : "", m_data.ToHexaString());
		}

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteOctetString(m_data);
		}

		public override string ToString()
		{
			// Base64 of the content bytes; for example, the bytes 01 02 03 give "AQID".
			return Convert.ToBase64String(m_data.Array, m_data.Offset, m_data.Count);
		}

		public override int GetHashCode()
		{
			// Length times 31 plus an XxHash32 of the bytes. The packed flag is left out, as it is
			// in Equals.
			var count = m_data.Count;
			return count * 31 + (int)XxHash32.Compute(m_data);
		}

		public override bool Equals(Asn1Object obj)
		{
			return this.Equals(obj as Asn1OctetString);
		}

		public bool Equals(Asn1OctetString other)
		{
			if (other == null) return false;
			var x = this.m_data;
			var y = other.m_data;
			var count = x.Count;
			// Compares the lengths first, then the bytes of both slices at their own offsets.
			return count == y.Count && BinaryHelper.AreEqual(x.Array, x.Offset, y.Array, y.Offset, count);
		}

	}

	/// <summary>
	/// Object identifier stored as a segment of uint fragments. Only the constructors assign
	/// m_path; Append and ++ build new arrays, while GetParent shares the existing one.
	/// </summary>
	[DebuggerDisplay("{ToString()}")]
	public sealed class Asn1Oid : Asn1Object, IEquatable<Asn1Oid>, IEquatable<uint[]>
	{
		private ArraySegment<uint> m_path;
		/// <summary>
		/// Caches the dotted text built by ToString on first use.
		/// </summary>
		private string m_cache;

		internal Asn1Oid(ArraySegment<uint> path)
		{
			m_path = path;
		}

		internal Asn1Oid(uint[] path, int offset, int length)
		{
			m_path = new ArraySegment<uint>(path, offset, length);
		}

		/// <summary>Creates an OID object from a serie of unsigned integer</summary>
		/// <param name="path">Fragments of the OID</param>
		public static Asn1Oid FromFragments(params uint[] path)
		{
			// Wraps the caller's array directly instead of copying it.
			Contract.NotNull(path, "path");
			return new Asn1Oid(path, 0, path.Length);
		}

		/// <summary>Create an OID object from it serialized, human-readable numerical form (x.y.x.z.k.t...)</summary>
		/// <param name="oid">Serialized (x.y.z) numerical form of the ASN1 OID</param>
		public static Asn1Oid FromNumeric(string oid)
		{
			Contract.NotNull(oid, "oid");

			// Counting the dots first sizes the array exactly: "1.2.840" gives 3 fragments, which
			// ReadNext then reads in turn.
			var tk = new OidTokenizer(oid);
			int n = tk.GetCount();
			uint[] path = new uint[n];
			for (int i = 0; i < path.Length; i++)
			{
				path[i] = tk.ReadNext();
			}
			return new Asn1Oid(path, 0, n);
		}

		/// <summary>Create an OID object from the packed serialized form</summary>
		public static Asn1Oid FromBytes(Slice raw)
		{
			raw.EnsureSliceIsValid();
			var op = raw.Offset;
			var ep = op + raw.Count;

			// Starts with room for 4 fragments and doubles the array whenever it is full.
			uint[] path = new uint[4];
			byte[] buf = raw.Array;
			byte x = buf[op++]; // first byte = (x / 40):(x % 40)

			// the first byte, cannot be 0 (masked value ASN-based or really 0 ?!). Any OID '0.xyz' (i.e: oid.iso(0).foo.bar) is not valid.
			if (x == 0 && raw.Count == 1) throw new FormatException();

			// The first byte holds two fragments; for example, 43 splits into 1 (43 / 40) and 3
			// (43 % 40).
			uint a = (uint)(x / 40);
			uint b = (uint)(x % 40);
			path[0] = a;
			path[1] = b;
			int n = 2;
			int cp;
			while (op < ep)
			{
				if (n >= path.Length) Array.Resize(ref path, checked(path.Length * 2));
				// GetNextOidFragment returns the fragment and reports in cp where the next one
				// starts. A value too large for uint throws OverflowException from the checked
				// cast.
				var f = Asn1.GetNextOidFragment(buf, op, out cp);
				path[n++] = checked((uint)f);
				// Stops what would otherwise be an endless loop if the cursor did not move.
				if (op == cp) throw new InvalidOperationException("Internal error: Asn1.GetOidFrag did not advance the cursor!");
				op = cp;
			}

			return new Asn1Oid(new ArraySegment<uint>(path, 0, n));
		}

		internal ArraySegment<uint> Path { [DebuggerStepThrough] get { return m_path; } }

		public override Asn1Tag Tag
		{
			[DebuggerStepThrough]
			get
			{
				return Asn1Tag.Oid;
			}
		}

		public uint this[int index]
		{
			[DebuggerStepThrough]
			get
			{
				// A negative index counts from the end, so -1 is the last fragment. Anything still
				// out of range throws IndexOutOfRangeException.
				index = NormalizeIndex(index);
				if (index < 0 || index >= m_path.Count) throw new IndexOutOfRangeException();
				return m_path.Array[m_path.Offset + index];
			}
		}

		public Asn1Oid GetParent()
		{
			// An empty OID returns null, and a one-fragment OID returns an empty one. The parent
			// shares this OID's backing array.
			if (m_path.Count == 0) return null;
			return new Asn1Oid(m_path.Array, m_path.Offset, m_path.Count - 1);
		}

		public Asn1Oid Append(int value)
		{
			if (value < 0) ThrowOidFragmentCannotBeNegative("value");
			return Append((uint)value);
		}

		/// <summary>
		/// Copies the fragments into a new array one element longer, so the source OID is left
		/// unchanged.
		/// </summary>
		public Asn1Oid Append(uint value)
		{
			var path = this.m_path;
			int n = path.Count;
			uint[] x = new uint[n + 1];
			Array.Copy(path.Array, path.Offset, x, 0, n);
			x[n] = value;
			return new Asn1Oid(x, 0, x.Length);
		}

		public Asn1Oid Append(int value1, int value2)
		{
			if (value1 < 0) ThrowOidFragmentCannotBeNegative("value1");
			if (value2 < 0) ThrowOidFragmentCannotBeNegative("value2");
			return Append((uint)value1, (uint)value2);
		}

		public Asn1Oid Append(uint value1, uint value2)
		{
			var path = this.m_path;
			int n = path.Count;
			uint[] x = new uint[n + 2];
			Array.Copy(path.Array, path.Offset, x, 0, n);
			x[n] = value1;
			x[n + 1] = value2;
			return new Asn1Oid(x, 0, x.Length);
		}

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteObjectIdentifier(m_path);
		}

		public override void Explain(DebugStatementWriter writer)
		{
			writer.WriteLine("OID {0}", ToString());
		}

		/// <summary>
		/// A null OID on the left starts a new single-fragment OID, so null + 1 gives "1"; a
		/// negative int throws ArgumentException.
		/// </summary>
		public static Asn1Oid operator +(Asn1Oid oid, int value)
		{
			if (value < 0) ThrowOidFragmentCannotBeNegative("value");
			if (oid == null) return Asn1Oid.FromFragments(new uint[] { (uint)value });
			return oid.Append(value);
		}

		public static Asn1Oid operator +(Asn1Oid oid, uint value)
		{
			if (oid == null) return Asn1Oid.FromFragments(new uint[] { value });
			return oid.Append(value);
		}

		/// <summary>
		/// Returns a new OID whose last fragment is one higher; for example, 1.2.3 becomes 1.2.4.
		/// An empty OID throws ArgumentException, and a last fragment of uint.MaxValue throws
		/// OverflowException.
		/// </summary>
		public static Asn1Oid operator ++(Asn1Oid oid)
		{
			Contract.NotNull(oid, "oid");
			var path = oid.m_path;
			int n = path.Count;
			if (n <= 0) throw new ArgumentException("oid");
			uint[] x = new uint[n];
			Array.Copy(path.Array, path.Offset, x, 0, n - 1);
			var last = path.Array[path.Offset + (n - 1)];
			x[x.Length - 1] = checked(last + 1);
			return new Asn1Oid(x, 0, n);
		}

		#region Debug Output...

		/// <summary>
		/// Joins the fragments with dots and adds none after the last; an empty OID gives an empty
		/// string.
		/// </summary>
		private string GetNumerical()
		{
			var sb = new StringBuilder();
			uint[] buf = m_path.Array;
			int p = m_path.Offset;
			int n = m_path.Count;
			while (n-- > 0)
			{
				KTL.AppendNumber(sb, buf[p++]);
				if (n != 0) sb.Append('.');
			}
			return sb.ToString();
		}

		public override string ToString()
		{
			return m_cache ?? (m_cache = GetNumerical());
		}

		#endregion

		#region Equality...

		public override bool Equals(Asn1Object obj)
		{
			var oid = obj as Asn1Oid;
			return oid != null && this.Equals(oid);
		}

		public bool Equals(Asn1Oid other)
		{
			if (other == null) return false;

			var x = other.m_path;
			int n = m_path.Count;
			// Compares the lengths, then each fragment, so equal paths stored in different backing
			// arrays are equal.
			return n == x.Count && AreEqual(m_path.Array, m_path.Offset, x.Array, x.Offset, n); 
		}

		public bool Equals(uint[] other)
		{
			if (other == null) return false;
			int n = m_path.Count;
			return n == other.Length && AreEqual(m_path.Array, m_path.Offset, other, 0, n);
		}

		private static bool AreEqual(uint[] lb, int lp, uint[] rb, int rp, int count)
		{
			while (count-- > 0)
			{
				if (lb[lp++] != rb[rp++])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Seeds the hash with the fragment count, then computes hc*31 + fragment for each
		/// fragment: for 1.2 that is 2*31+1 = 63, then 63*31+2 = 1955.
		/// </summary>
		public override int GetHashCode()
		{
			int n = m_path.Count;
			uint hc = unchecked((uint)n);
			if (n > 0)
			{
				uint[] buf = m_path.Array;
				int p = m_path.Offset;
				while (n-- > 0)
				{
					hc = unchecked(hc * 31 + buf[p++]);
				}
			}
			return unchecked((int)hc);
		}

		#endregion

		/// <summary>
		/// Reads a dotted numeric string one fragment at a time, with m_index as the cursor. An
		/// empty fragment, as in "1..2", reads as 0. A trailing dot, as in "1.2.", counts one more
		/// fragment than exists, so the last ReadNext throws InvalidOperationException; an empty
		/// string fails the same way.
		/// </summary>
		private struct OidTokenizer
		{

			private readonly string m_text;
			private int m_index;
			private int m_end;

			public OidTokenizer(string text)
			{
				this.m_text = text;
				this.m_index = 0;
				this.m_end = text.Length;
			}

			public int GetCount()
			{
				var text = m_text;
				int p = m_index;
				int e = m_end;
				int n = 1;
				while (p < e)
				{
					if (text[p++] == '.') n++;
				}
				return n;
			}

			public bool HasMore { get { return m_index < m_end; } }

			public uint ReadNext()
			{
				var text = m_text;
				int p = m_index;
				int e = m_end;
				if (p >= e) throw new InvalidOperationException();

				uint x = 0;
				while (p < e)
				{
					char c = text[p++];
					if (c == '.') break;
					// Any non-digit throws FormatException, and a value above uint.MaxValue throws
					// OverflowException from the checked arithmetic.
					if (c < '0' || c > '9') throw new FormatException();
					x = checked(x * 10 + (uint)(c - '0'));
				}
				// The cursor stops just past the dot, so the next call starts at the following
				// fragment.
				m_index = p;
				return x;
			}

		}

		private static void ThrowOidFragmentCannotBeNegative(string paramName)
		{
			throw new ArgumentException("OID fragment cannot be a negative integer.", paramName);
		}

		private int NormalizeIndex(int index)
		{
			if (index < 0)
			{
				return index + m_path.Count;
			}
			return index;
		}

	}

	/// <summary>
	/// Container fixed to the Sequence tag. The Return factories reject null items, while the
	/// Compose factories turn null into NULL through Bind.
	/// </summary>
	public sealed class Asn1Sequence : Asn1Constructed
	{
		public Asn1Sequence()
			: base(Asn1Tag.Sequence)
		{ }

		public Asn1Sequence(int capacity) 
			: base(Asn1Tag.Sequence, capacity)
		{ }

		internal Asn1Sequence(List<Asn1Object> items, bool owner)
			: base(Asn1Tag.Sequence, items, owner)
		{ }

		public static Asn1Sequence Return(Asn1Object item)
		{
			if (item == null) throw new ArgumentNullException("item");
			return new Asn1Sequence(new List<Asn1Object>(1) { item }, owner: true);
		}

		public static Asn1Sequence Return(Asn1Object item1, Asn1Object item2)
		{
			if (item1 == null) throw new ArgumentNullException("item1");
			if (item2 == null) throw new ArgumentNullException("item2");
			return new Asn1Sequence(new List<Asn1Object>(2) { item1, item2 }, owner: true);
		}

		public static Asn1Sequence Return(params Asn1Object[] items)
		{
			if (items == null) throw new ArgumentNullException("items");
			// The array is copied into a new list that the sequence then owns, so later changes to
			// the array do not reach the sequence.
			return new Asn1Sequence(new List<Asn1Object>(items), owner: true);
		}

		public static Asn1Sequence Return(IEnumerable<Asn1Object> items)
		{
			if (items == null) throw new ArgumentNullException("items");
			return new Asn1Sequence(new List<Asn1Object>(items), owner: true);
		}

		public static Asn1Sequence Compose(IAsn1Bindable item)
		{
			return Asn1Sequence.Return(Asn1Object.Bind(item));
		}

		public static Asn1Sequence Compose(IAsn1Bindable item1, IAsn1Bindable item2)
		{
			return Asn1Sequence.Return(Asn1Object.Bind(item1), Asn1Object.Bind(item2));
		}

		public static Asn1Sequence Compose(params IAsn1Bindable[] items)
		{
			if (items == null) throw new ArgumentNullException("items");
			var tmp = new List<Asn1Object>(items.Length);
			foreach (var item in items)
			{
				tmp.Add(Asn1Object.Bind(item));
			}
			return new Asn1Sequence(tmp, owner: true);
		}

		public static Asn1Sequence Compose(IEnumerable<IAsn1Bindable> items)
		{
			if (items == null) throw new ArgumentNullException("items");
			var tmp = new List<Asn1Object>();
			foreach (var item in items)
			{
				tmp.Add(Asn1Object.Bind(item));
			}
			return new Asn1Sequence(tmp, owner: true);
		}

		/// <summary>
		/// Returns the same tag that the base constructor was given.
		/// </summary>
		public override Asn1Tag Tag
		{
			[DebuggerStepThrough]
			get
			{
				return Asn1Tag.Sequence;
			}
		}
	}

	/// <summary>
	/// Offers the same factories as Asn1Sequence under the Set tag. Items keep their insertion
	/// order, and Equals still compares them by position.
	/// </summary>
	public sealed class Asn1Set : Asn1Constructed
	{
		public Asn1Set()
			: base(Asn1Tag.Set)
		{ }

		public Asn1Set(int capacity)
			: base(Asn1Tag.Set, capacity)
		{ }

		internal Asn1Set(List<Asn1Object> items, bool owner)
			: base(Asn1Tag.Set, items, owner)
		{ }

		public static Asn1Set Return(Asn1Object item)
		{
			if (item == null) throw new ArgumentNullException("item");
			return new Asn1Set(new List<Asn1Object>(1) { item }, owner: true);
		}

		public static Asn1Set Return(Asn1Object item1, Asn1Object item2)
		{
			if (item1 == null) throw new ArgumentNullException("item1");
			if (item2 == null) throw new ArgumentNullException("item2");
			return new Asn1Set(new List<Asn1Object>(2) { item1, item2 }, owner: true);
		}

		public static Asn1Set Return(params Asn1Object[] items)
		{
			if (items == null) throw new ArgumentNullException("items");
			return new Asn1Set(new List<Asn1Object>(items), owner: true);
		}

		public static Asn1Set Return(IEnumerable<Asn1Object> items)
		{
			if (items == null) throw new ArgumentNullException("items");
			return new Asn1Set(new List<Asn1Object>(items), owner: true);
		}

		public static Asn1Set Compose(IAsn1Bindable item)
		{
			return Asn1Set.Return(Asn1Object.Bind(item));
		}

		public static Asn1Set Compose(IAsn1Bindable item1, IAsn1Bindable item2)
		{
			return Asn1Set.Return(Asn1Object.Bind(item1), Asn1Object.Bind(item2));
		}

		public static Asn1Set Compose(params IAsn1Bindable[] items)
		{
			if (items == null) throw new ArgumentNullException("items");
			var tmp = new List<Asn1Object>(items.Length);
			foreach (var item in items)
			{
				tmp.Add(Asn1Object.Bind(item));
			}
			return new Asn1Set(tmp, owner: true);
		}

		public static Asn1Set Compose(IEnumerable<IAsn1Bindable> items)
		{
			if (items == null) throw new ArgumentNullException("items");
			var tmp = new List<Asn1Object>();
			foreach (var item in items)
			{
				tmp.Add(Asn1Object.Bind(item));
			}
			return new Asn1Set(tmp, owner: true);
		}

		public void AddSequence(Asn1Object item)
		{
			// Wraps the item in a new Asn1Sequence and appends that sequence as one child; a null
			// item throws through Asn1Sequence.Return.
			m_items.Add(Asn1Sequence.Return(item));
		}

		public void AddSequence(Asn1Object item1, Asn1Object item2)
		{
			m_items.Add(Asn1Sequence.Return(item1, item2));
		}

		/// <summary>
		/// All the given items go into one new sequence, which is added as a single child instead
		/// of each item being added separately.
		/// </summary>
		public void AddSequence(params Asn1Object[] items)
		{
			m_items.Add(Asn1Sequence.Return(items));
		}

		public void AddSequence(IEnumerable<Asn1Object> items)
		{
			m_items.Add(Asn1Sequence.Return(items));
		}

	}

}
