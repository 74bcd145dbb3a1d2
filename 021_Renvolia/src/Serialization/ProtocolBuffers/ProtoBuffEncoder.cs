/*
 * Writes protobuf wire-format fields to a stream, wrapping any stream that is not already a
 * BufferedBinaryStream in one with a 4096-byte buffer. Each public Write method first emits a tag
 * built from the field number and the wire type through WriteTag, then the value's bytes. Varint
 * values go through WriteVarint32 or WriteVarint64, fixed-width values are written straight to the
 * buffered stream, and strings get a varint byte-length prefix. Signed types can first be mapped
 * through ZigZag so that small negative numbers stay short. Dispose closes the buffered stream
 * only when the encoder was created as its owner.
 */
namespace Renvolia.Serialization.ProtocolBuffers
{
	using System;
	using System.IO;
	using System.Text;
	using Renvolia.IO;

	public class ProtoBuffEncoder
	{

		public ProtoBuffEncoder(Stream stream, bool owner = false)
		{
			if (stream == null) throw new ArgumentNullException(nameof(stream));

			if (stream is BufferedBinaryStream stream1)
			{
				m_stream = stream1;
			}
			else
			{
				m_stream = new BufferedBinaryStream(stream, 4096, false, false);
			}
			m_owner = owner;
		}

		private readonly BufferedBinaryStream m_stream;

		private readonly bool m_owner;

		public BufferedBinaryStream Stream => m_stream;

		public bool Owner => m_owner;

		#region Write...

		#region WireType.Varint => int32, uint32, int64, uint64, sint32, sint64 or bool ...

		public void WriteBool(int fieldNumber, bool value)
		{
			WriteTag(fieldNumber, WireType.Varint);
			// The single bytes 0 and 1 are already complete varints, because neither has its
			// continuation bit set.
			m_stream.WriteByte(value ? (byte)1 : (byte) 0);
		}

		/// <summary>Encode un byte</summary>
		/// <remarks>Optimized for byte, since the uint32 encoding will encode any value >= 128 in more than one byte which will be about te same as an uint32</remarks>
		public void WriteByte(int fieldNumber, byte value)
		{
			WriteTag(fieldNumber, WireType.Varint);
			// Values below 128 are one-byte varints and are written directly. Larger values need
			// two varint bytes; for example, 200 becomes 0xC8 0x01.
			if (value < 128)
			{
				m_stream.WriteByte(value);
			}
			else
			{
				WriteVarint32(value);
			}
		}

		public void WriteInt32(int fieldNumber, int value)
		{
			WriteTag(fieldNumber, WireType.Varint);
			// A negative int32 is sign-extended to 64 bits before encoding, so -1 becomes
			// 0xFFFFFFFFFFFFFFFF and takes 10 bytes. This is the form that ReadVarint32 on the
			// decoding side truncates back to 32 bits.
			if (value < 0)
			{
				WriteVarint64((ulong) value);
			}
			else
			{
				WriteVarint32((uint) value);
			}

		}

		public void WriteInt64(int fieldNumber, Int64 value)
		{
			WriteTag(fieldNumber, WireType.Varint);
			WriteVarint64((ulong)value);
		}

		public void WriteUInt32(int fieldNumber, UInt32 value)
		{
			WriteTag(fieldNumber, WireType.Varint);
			WriteVarint32(value);
		}

		public void WriteUInt64(int fieldNumber, UInt64 value)
		{
			WriteTag(fieldNumber, WireType.Varint);
			WriteVarint64(value);
		}

		public void WriteSInt32(int fieldNumber, Int32 value)
		{
			WriteTag(fieldNumber, WireType.Varint);
			WriteVarint32(EncodeZigZag32(value));
		}

		public void WriteSInt64(int fieldNumber, Int64 value)
		{
			WriteTag(fieldNumber, WireType.Varint);
			WriteVarint64(EncodeZigZag64(value));
		}

		#endregion

		#region WireType.Fixed64 => fixed64, sfixed64, and double ...

		public void WriteDouble(int fieldNumber, Double value)
		{
			WriteTag(fieldNumber, WireType.Fixed64);
			m_stream.WriteDouble(value);
		}

		#endregion

		#region WireType.Fixed32 => fixed32, sfixed32, and float ...

		public void WriteFloat(int fieldNumber, Single value)
		{
			WriteTag(fieldNumber, WireType.Fixed32);
			m_stream.WriteFloat(value);
		}

		public void WriteFixed32(int fieldNumber, UInt32 value)
		{
			WriteTag(fieldNumber, WireType.Fixed32);
			m_stream.WriteDWord(value);
		}

		public void WriteFixed64(int fieldNumber, UInt64 value)
		{
			WriteTag(fieldNumber, WireType.Fixed64);
			m_stream.WriteQWord(value);
		}

		#endregion

		#region WireType.LengthDelimited => string, bytes, embedded messages or packed repeated fields ...

		public void WriteString(int fieldNumber, string value)
		{
			WriteTag(fieldNumber, WireType.LengthDelimited);
			// The length written is the UTF-8 byte count, so a string with non-ASCII characters
			// has a prefix larger than its Length.
			var bytes = Encoding.UTF8.GetBytes(value);
			WriteVarint32((uint) bytes.Length);
			m_stream.Write(bytes, 0, bytes.Length);
		}

		#endregion

		public void WriteEnum(int fieldNumber, int value)
		{
			WriteTag(fieldNumber, WireType.Varint);
			// Unlike WriteInt32, a negative value is cast to uint here and takes a 5-byte varint
			// rather than 10 bytes.
			WriteVarint32((uint) value);
		}

		private void WriteTag(int fieldNumber, WireType type)
		{
			// The field number fills the bits above the low three. Field 16 already shifts to 128,
			// so its tag needs two varint bytes, while small field numbers fit in the single-byte
			// path.
			uint tag = (uint) ((fieldNumber << 3) | (uint) type);
			if (tag < 128)
			{
				m_stream.WriteByte((byte) tag);
			}
			else
			{
				WriteVarint32(tag);
			}
		}

		#endregion

		#region Variants ...

		// http://code.google.com/intl/en-UK/apis/protocolbuffers/docs/encoding.html#varints

		/// <summary>Encode un entier 32-bit sous forme de 1 à 5 octets</summary>
		/// <param name="value">Valeur à encoder</param>
		/// <remarks>Algorithme inspiré de google/snappy://snappy.cc/io.h</remarks>
		private void WriteVarint32(UInt32 value)
		{
			while (true)
			{
				if (value < 128)
				{
					m_stream.WriteByte((byte) value);
					break;
				}
				// Each step emits the low 7 bits with the continuation bit set. For example, 300
				// gives 0xAC, then 300 >> 7 = 2 gives the final byte 0x02.
				m_stream.WriteByte((byte) (value & 0x7F | 0x80));
				value >>= 7;
			}
		}

		/// <summary>Encode un entier 64-bit sous forme de 1 à 10 octets</summary>
		/// <param name="value">Valeur à encoder</param>
		/// <remarks>Algorithme inspiré de google/snappy://snappy.cc/io.h</remarks>
		private void WriteVarint64(UInt64 value)
		{
			while (true)
			{
				if (value < 128)
				{
					m_stream.WriteByte((byte) value);
					break;
				}
				m_stream.WriteByte((byte) (value & 0x7F | 0x80));
				value >>= 7;
			}
		}

		#endregion

		#region Signed Integers...

		/// <summary>Encode a signed integer using ZigZag encoding</summary>
		public static UInt32 EncodeZigZag32(Int32 n)
		{
			// n >> 31 is an arithmetic shift, so it yields 0 for non-negative values and all ones
			// for negative ones. For example, -2 gives (-4) ^ (-1) = 3, and 1 gives 2.
			return (UInt32)((n << 1) ^ (n >> 31));
		}

		/// <summary>Encode a signed integer using ZigZag encoding</summary>
		public static UInt64 EncodeZigZag64(Int64 n)
		{
			// This is the 64-bit form of the same mapping; n >> 63 acts as the sign mask.
			return (UInt64)((n << 1) ^ (n >> 63));
		}

		#endregion

		#region IDisposable Members...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && m_stream != null && m_owner)
			{
				m_stream.Dispose();
			}
		}

		#endregion

	}

}
