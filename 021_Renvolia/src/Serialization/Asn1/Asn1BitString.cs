/*
 * Holds an ASN.1 BIT STRING as a byte slice plus a count of meaningful bits, and that count may
 * end partway through the last byte. The Return factories check their input and share the Empty
 * instance for zero bits. SerializeTo passes the slice and the count to Asn1Writer.WriteBitString,
 * which derives the unused-bit byte. Equality and hashing both use the bit count and the bytes.
 */
namespace Renvolia.Serialization.Asn1
{
	using System;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Contracts;

	[DebuggerDisplay("Bits={m_bits}")]
	public sealed partial class Asn1BitString : Asn1Object, IEquatable<Asn1BitString>
	{
		public static readonly Asn1BitString Empty = new Asn1BitString(Slice.Empty, bits: 0);

		private readonly int m_bits;

		private readonly Slice m_data;

		/// <summary>
		/// Parses encoded content whose first byte gives the number of unused trailing bits: for 3
		/// bytes starting with 4, bits = (2 &lt;&lt; 3) - 4 = 12 and the data is the last 2 bytes.
		/// Empty input leaves 0 bits and a default slice.
		/// </summary>
		internal Asn1BitString(Slice data)
		{
			if (data.Count > 0)
			{
				m_bits = ((( data.Count - 1) << 3) - data[0]);
				m_data = data.Substring(1);
			}
		}

		public Asn1BitString(Slice data, int bits)
		{
			int bytes = ((bits + 7) >> 3); // number of bytes, contiguous
			if (bytes > data.Count) throw new ArgumentException("The buffer is too small for the specified number of bits", nameof(bits));

			m_data = data;
			m_bits = bits;
		}

		public static Asn1BitString Return(byte[] data)
		{
			Contract.NotNull(data, nameof(data));
			if (data.Length == 0) return Asn1BitString.Empty;
			// The cap keeps data.Length << 3 inside int: 268435455 bytes give 2147483640 bits.
			if (data.Length > (256 << 20) - 1) throw new ArgumentException("Buffer is too big", nameof(data));
			return Return(data.AsSlice(), data.Length << 3);
		}

		public static Asn1BitString Return(byte[] data, int bits)
		{
			Contract.NotNull(data, nameof(data));
			return Return(data.AsSlice(), bits);
		}

		public static Asn1BitString Return(Slice data, int bits)
		{
			// Zero bits returns Empty before the null check, so a slice with no array is accepted
			// in that case.
			if (bits == 0) return Asn1BitString.Empty;
			if (bits < 0) throw new ArgumentException("Bits cannot be a negative integer.", nameof(bits));
			if (data.Array == null) throw new ArgumentNullException(nameof(data));
			return new Asn1BitString(data, bits);
		}

		public static Asn1BitString Compose(IAsn1Bindable item)
		{
			return Return(Asn1Object.Bind(item).GetBytes());
		}

		public Asn1BitString Copy()
		{
			// Copies the whole slice, including any bytes past BitLength.
			byte[] data = new byte[m_data.Count];
			Array.Copy(m_data.Array, m_data.Offset, data, 0, m_data.Count);
			return new Asn1BitString(data.AsSlice(), m_bits);
		}

		public override Asn1Tag Tag => Asn1Tag.BitString;

		public int BitLength => m_bits;

		public override void SerializeTo(Asn1Writer writer)
		{
			writer.WriteBitString(m_data, m_bits);
		}

		public static void JsonSerialize(Renvolia.Serialization.Json.CrystalJsonWriter writer, Asn1BitString value)
		{
			var s = writer.BeginObject();
			writer.WriteField("Bits", value.m_bits);
			writer.WriteField("Data", value.m_data);
			writer.EndObject(s);
		}

		public override void Explain(Renvolia.Serialization.DebugStatementWriter writer)
		{
			writer.WriteLine("BITSTRING[{0}] '{1}'", m_bits, this.ToString());
		}

		public override string ToString()
		{
			return m_bits != 0 ? Convert.ToBase64String(m_data.Array, m_data.Offset, m_data.Count) : String.Empty;
		}

		public override int GetHashCode()
		{
			return m_bits ^ (int)Renvolia.IO.Hashing.XxHash32.Compute(m_data);
		}

		public override bool Equals(Asn1Object obj)
		{
			return Equals(obj as Asn1BitString);
		}

		/// <summary>Same number of bits, and same bytes</summary>
		public bool Equals(Asn1BitString other)
		{
			return other != null && other.m_bits == m_bits && other.m_data.Equals(m_data);
		}
	}
}
