using System;
using System.Collections.Generic;
using System.Text;

namespace Renvolia.Memory.Text
{

	/// <summary>String of ASCII characters, kept as its bytes</summary>
	/// <remarks>Two instances are equal if they hold the same bytes; <see cref="Nil"/> is only equal to itself.</remarks>
	public readonly struct AsciiString : IEquatable<AsciiString>
	{

		/// <summary>Null string</summary>
		public static readonly AsciiString Nil = default;

		/// <summary>Empty string</summary>
		public static readonly AsciiString Empty = new AsciiString(Slice.Empty);

		private readonly Slice m_bytes;

		private AsciiString(Slice bytes)
		{
			m_bytes = bytes;
		}

		/// <summary>Encodes a string in ASCII (null gives <see cref="Nil"/>)</summary>
		/// <param name="value">String to encode</param>
		/// <param name="noPadding">Not used: the bytes are always an exact copy of the string, without padding</param>
		/// <param name="isReadOnly">Not used: the bytes are always a new copy</param>
		public static AsciiString FromString(string value, bool noPadding = true, bool isReadOnly = true)
		{
			return value == null ? Nil : new AsciiString(Encoding.ASCII.GetBytes(value).AsSlice());
		}

		/// <summary>Encodes each string of an array (null items give <see cref="Nil"/>)</summary>
		public static AsciiString[] FromStrings(string[] values, bool isReadOnly = true)
		{
			if (values == null) throw new ArgumentNullException(nameof(values));
			var result = new AsciiString[values.Length];
			for (int i = 0; i < values.Length; i++) result[i] = FromString(values[i]);
			return result;
		}

		/// <summary>Wraps bytes that hold ASCII characters</summary>
		/// <param name="buffer">Bytes of the string</param>
		/// <param name="copy">If true, the bytes are copied</param>
		/// <param name="isReadOnly">If false, the buffer may change later, so the bytes are copied</param>
		public static AsciiString FromBuffer(Slice buffer, bool copy = false, bool isReadOnly = true)
		{
			if (buffer.IsNull) return Nil;
			return new AsciiString(copy || !isReadOnly ? buffer.GetBytes().AsSlice() : buffer);
		}

		/// <summary>Wraps bytes that hold ASCII characters</summary>
		public static AsciiString FromBuffer(byte[] buffer, int offset, int count, bool copy = false, bool isReadOnly = true)
		{
			return FromBuffer(buffer.AsSlice(offset, count), copy, isReadOnly);
		}

		/// <summary>Number of characters (which is also the number of bytes)</summary>
		public int Length => m_bytes.Count;

		/// <summary>True for <see cref="Nil"/> and for an empty string</summary>
		public bool IsNullOrEmpty => m_bytes.Count == 0;

		/// <summary>Returns a copy of the bytes (null for <see cref="Nil"/>)</summary>
		public byte[] GetBytes() => m_bytes.GetBytes();

		/// <summary>Decodes the string (null for <see cref="Nil"/>)</summary>
		public override string ToString() => m_bytes.ToStringAscii();

		public bool Equals(AsciiString other) => m_bytes.Equals(other.m_bytes);

		public override bool Equals(object obj) => obj is AsciiString other && Equals(other);

		/// <summary>Hash of the bytes, each one xored then multiplied by 31 from 0, xored with the length at the end: the IPP keyword tables (KeywordArrays) place each keyword by it</summary>
		public override int GetHashCode()
		{
			int h = 0;
			var bytes = m_bytes.Span;
			for (int i = 0; i < bytes.Length; i++) h = unchecked((h ^ bytes[i]) * 31);
			return h ^ bytes.Length;
		}

		/// <summary>Comparers of <see cref="AsciiString"/></summary>
		public sealed class Comparer : IEqualityComparer<AsciiString>
		{

			/// <summary>Compares the bytes, case-sensitive</summary>
			public static Comparer Ordinal { get; } = new Comparer();

			private Comparer()
			{ }

			public bool Equals(AsciiString x, AsciiString y) => x.Equals(y);

			public int GetHashCode(AsciiString obj) => obj.GetHashCode();

		}

	}

}
