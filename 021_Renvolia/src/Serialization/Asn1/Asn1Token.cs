/*
 * Wraps a Mono.Security ASN1 node in a read-only value-type view. It splits the tag byte into
 * class, type index and constructed flag, and exposes children as a list whose mutating members
 * throw NotSupportedException. Typed readers pass the value bytes, or the whole token, to
 * Asn1Reader parsers and throw FormatException or OverflowException when parsing or range checks
 * fail. Children are wrapped in new tokens on each indexer or enumerator access, over the same
 * underlying node.
 */
#define USE_MEMORY

namespace Renvolia.Serialization.Asn1
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Numerics;
	using System.Runtime.CompilerServices;
	using System.Security.Cryptography;
	using System.Text;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.IO.Compression;
	using Renvolia.Memory;
	using Mono.Security;

	/// <summary>Core ASN.1 parser</summary>
	[DebuggerDisplay("T={Tag}, L={Length}")]
	public struct Asn1Token : IList<Asn1Token>
	{
		/// <summary>
		/// Low five bits, 0x1F. Example: tag 0x30 gives index 16, class 0 and constructed true; tag
		/// 0xA0 gives index 0, class (0xA0 &amp; 0xC0) &gt;&gt; 6 = 2 and constructed true.
		/// </summary>
		internal const byte MASK_INDEX = (1 << 5) - 1;
		/// <summary>
		/// Top two bits, 0xC0, shifted down by SHIFT_CLASS to a class number from 0 to 3.
		/// </summary>
		internal const byte MASK_CLASS = (3 << 6);
		internal const int SHIFT_CLASS = 6;
		/// <summary>
		/// Bit 5 of the tag byte; Primitive and Constructed are exact opposites of this bit.
		/// </summary>
		internal const byte FLAG_CONSTRUCTED = 0x20;

		/// <summary>
		/// A default(Asn1Token) holds no node, so every member that reads m_item needs a token
		/// built through a constructor.
		/// </summary>
		private readonly ASN1 m_item;

		public Asn1Token(ASN1 item)
		{
			m_item = item;
		}

		/// <summary>Create a new ASN.1 token from a byte array</summary>
		public static Asn1Token FromBytes(byte[] data)
		{
			// Null is rejected here before it reaches the ASN1 constructor.
			Contract.NotNull(data, nameof(data));
			return new Asn1Token(new ASN1(data));
		}

		/// <summary>Complete Tag byte</summary>
		public Asn1Tag Tag
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => new Asn1Tag(this.m_item.Tag);
		}

		/// <summary>Tag Class (2 high bits of the tag byte)</summary>
		public Asn1TagClass TagClass
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (Asn1TagClass) ((this.m_item.Tag & MASK_CLASS) >> SHIFT_CLASS);
		}

		/// <summary>Tag Type (5 low bits of the tag byte)</summary>
		public Asn1TagType TagType
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (Asn1TagType) (this.m_item.Tag & MASK_INDEX);
		}

		/// <summary>Tag Index (5 low bits of the tag byte)</summary>
		public int TagIndex
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.m_item.Tag & MASK_INDEX;
		}

		/// <summary>True if the tag is primitive</summary>
		public bool Primitive
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.m_item.Tag & FLAG_CONSTRUCTED) == 0;
		}

		/// <summary>True if the tag is constructed</summary>
		public bool Constructed
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (this.m_item.Tag & FLAG_CONSTRUCTED) != 0;
		}

		/// <summary>Length of this tag's value</summary>
		public int Length
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.m_item.Length;
		}

		/// <summary>Number of children node of this tag</summary>
		public int Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => this.m_item.Count;
		}

		/// <summary>Returns one of this tag's children</summary>
		public Asn1Token this[int index]
		{
			// Primitive tags throw InvalidOperationException instead of indexing; constructed tags
			// wrap the child node at that index. The setter always throws.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => !this.Primitive ? new Asn1Token(this.m_item[index]) : FailPrimitiveTag();
			set => throw new NotSupportedException();
		}

		/// <summary>
		/// Declared to return Asn1Token so it can be one branch of the conditional in the indexer;
		/// it never returns.
		/// </summary>
		private static Asn1Token FailPrimitiveTag()
		{
			throw new InvalidOperationException("Primive ASN.1 tags don't have any child");
		}

		bool ICollection<Asn1Token>.IsReadOnly => true;

		/// <summary>
		/// Has no bounds check: the array must have Count free slots from arrayIndex, or the array
		/// store throws IndexOutOfRangeException.
		/// </summary>
		void ICollection<Asn1Token>.CopyTo(Asn1Token[] array, int arrayIndex)
		{
			int p = this.m_item.Count;
			for (int i = 0; i < p; i++)
			{
				array[arrayIndex++] = new Asn1Token(this.m_item[i]);
			}
		}

		int IList<Asn1Token>.IndexOf(Asn1Token item)
		{
			throw new NotSupportedException();
		}

		bool ICollection<Asn1Token>.Contains(Asn1Token item)
		{
			throw new NotSupportedException();
		}

		void IList<Asn1Token>.Insert(int index, Asn1Token item)
		{
			throw new NotSupportedException();
		}

		void IList<Asn1Token>.RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		void ICollection<Asn1Token>.Add(Asn1Token item)
		{
			throw new NotSupportedException();

		}

		void ICollection<Asn1Token>.Clear()
		{
			throw new NotSupportedException();
		}

		bool ICollection<Asn1Token>.Remove(Asn1Token item)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Walks m_item directly and skips the indexer's Primitive check, so enumeration never
		/// throws InvalidOperationException.
		/// </summary>
		public IEnumerator<Asn1Token> GetEnumerator()
		{
			int p = this.m_item.Count;
			for (int i = 0; i < p; i++)
			{
				yield return new Asn1Token(this.m_item[i]);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		public override string ToString()
		{
			return this.Tag.ToString();
		}

		/// <summary>
		/// The generic return type lets each typed reader write `return Fail...&lt;T&gt;(ref this)`
		/// in its own result type. The message shows the token through ToString, which is its tag.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static T FailIsNotValidForThisType<T>(ref Asn1Token token)
		{
			throw new FormatException($"ASN.1 tag {token} is not a valid {TypeHelper.GetFriendlyName(typeof(T))}");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static T FailIsOverflow<T>(ref Asn1Token token)
		{
			throw new OverflowException($"ASN.1 tag {token} value overflows the capacity of type {TypeHelper.GetFriendlyName(typeof(T))}");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Int32 ReadInt32()
		{
			// The parsed value is a ulong and is reinterpreted as long, so negative numbers
			// survive. For example 0xFFFFFFFFFFFFFFFF becomes -1 and passes, while 0x80000000 is
			// 2147483648, fails the check and throws OverflowException.
			if (!Asn1Reader.TryParseShortInteger(this.TagType, this.GetValueBytes(), out var value)) return FailIsNotValidForThisType<Int32>(ref this);
			long accu = unchecked((long) value);
			if (accu < int.MinValue || accu > int.MaxValue)
			{
				return FailIsOverflow<Int32>(ref this);
			}

			return (Int32) accu;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public UInt32 ReadUInt32()
		{
			if (!Asn1Reader.TryParseShortInteger(this.TagType, this.GetValueBytes(), out var value)) return FailIsNotValidForThisType<UInt32>(ref this);
			// The unsigned comparison also rejects negative numbers, since -1 parses as
			// 0xFFFFFFFFFFFFFFFF, which is above uint.MaxValue.
			if (value > uint.MaxValue)
			{
				return FailIsOverflow<UInt32>(ref this);
			}

			return (UInt32) value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Int64 ReadInt64()
		{
			if (!Asn1Reader.TryParseShortInteger(this.TagType, this.GetValueBytes(), out var value)) return FailIsNotValidForThisType<Int64>(ref this);
			// Has no range check: a parsed value above long.MaxValue wraps, so 0x8000000000000000
			// becomes long.MinValue.
			return unchecked((Int64) value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public UInt64 ReadUInt64()
		{
			if (!Asn1Reader.TryParseShortInteger(this.TagType, this.GetValueBytes(), out var value)) return FailIsNotValidForThisType<UInt64>(ref this);
			return value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public BigInteger ReadBigInteger()
		{
			if (!Asn1Reader.TryParseBigInteger(this.TagType, this.GetValueBytes(), out var value)) return FailIsNotValidForThisType<BigInteger>(ref this);
			return value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool ReadBoolean()
		{
			// The boolean, string and OID parsers take the whole token rather than the tag type
			// plus value bytes.
			if (!Asn1Reader.TryParseBoolean(this, out var value)) return FailIsNotValidForThisType<bool>(ref this);
			return value;
		}
	
		[MethodImpl(MethodImplOptions.NoInlining)]
		public string ReadString()
		{
			// this is supposed to be a UTF-8 encoded string
			if (!Asn1Reader.TryParseString(this, Encoding.UTF8, out var value)) return FailIsNotValidForThisType<string>(ref this);
			return value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Asn1Oid ReadOid()
		{
			if (!Asn1Reader.TryParseOid(this, out var oid)) return FailIsNotValidForThisType<Asn1Oid>(ref this);
			return oid;

		}

		public Slice GetValueBytes()
		{
			// Every typed reader above parses from this slice of the node's value.
			return this.m_item.Value.AsSlice();
		}

		/// <summary>
		/// Gives code in the same assembly the underlying Mono node.
		/// </summary>
		internal ASN1 GetItem() => this.m_item;

	}
}
