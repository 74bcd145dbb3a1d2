/*
 * Reads protobuf wire-format values from a stream, first wrapping any stream that is not already a
 * BufferedBinaryStream in one with a 4096-byte buffer. Varint values go through ReadVarint32 or
 * ReadVarint64, and the public readers then treat the result as signed, unsigned, boolean or
 * ZigZag-decoded. Fixed-width and string values are read directly from the buffered stream. The
 * public methods read bare values without tags, so the caller must know each value's type and read
 * in the same order the values were written. Disposing closes the buffered stream only when the
 * decoder was created as its owner.
 */
namespace Renvolia.Serialization.ProtocolBuffers
{
	using System;
	using System.IO;
	using System.Text;
	using Renvolia.IO;

	/// <summary>Decoder for the Google.ProtocolBuffers serialization format</summary>
	/// <remarks>See http://code.google.com/intl/en-UK/apis/protocolbuffers/docs/encoding.html </remarks>
	public class ProtoBuffDecoder : IDisposable
	{

		public ProtoBuffDecoder(Stream stream, bool owner = false)
		{
			if (stream == null) throw new ArgumentNullException(nameof(stream));

			if (stream is BufferedBinaryStream stream1)
			{
				m_stream = stream1;
			}
			else
			{
				// A BufferedBinaryStream passed in is used as is; any other stream gets a new
				// wrapper. When owner is true, Dispose disposes whichever of the two ends up in
				// m_stream.
				m_stream = new BufferedBinaryStream(stream, 4096, false, false);
			}
			m_owner = owner;
		}

		private readonly BufferedBinaryStream m_stream;

		private readonly bool m_owner;

		public BufferedBinaryStream Stream => m_stream;

		public bool Owner => m_owner;

		private uint m_lastTag = 0;

		#region Read ...

		#region WireType.Varint => int32, uint32, int64, uint64, sint32, sint64 or bool ...

		public bool ReadBool()
		{
			return ReadVarint32() != 0;
		}

		public int ReadInt32()
		{
			// A negative int32 arrives as a 10-byte varint, but ReadVarint32 keeps only the low 32
			// bits, so -1 comes back as 0xFFFFFFFF and the cast turns it back into -1.
			return (int) ReadVarint32();
		}

		public long ReadInt64()
		{
			return (long) ReadVarint64();
		}

		public uint ReadUInt32()
		{
			return ReadVarint32();
		}

		public ulong ReadUInt64()
		{
			return ReadVarint64();
		}

		public int ReadSInt32()
		{
			return DecodeZigZag32(ReadVarint32());
		}

		public long ReadSInt64()
		{
			return DecodeZigZag64(ReadVarint64());
		}

		#endregion

		#region WireType.Fixed32 => fixed32, sfixed32, or float ...

		public uint ReadFixed32()
		{
			return (uint) m_stream.ReadDWord();
		}

		public float ReadFloat()
		{
			return m_stream.ReadFloat();
		}

		#endregion

		#region WireType.Fixed64 => fixed64, sfixed64, or double ...

		public ulong ReadFixed64()
		{
			return m_stream.ReadQWord();
		}

		public double ReadDouble()
		{
			return m_stream.ReadDouble();
		}

		#endregion

		#region WireType.LengthDelimited => string, bytes, embedded messages or packed repeated fields ...

		public string ReadString()
		{
			// The length prefix is a byte count, not a character count, and a zero length returns
			// without reading anything more.
			int size = (int) ReadVarint32();
			if (size == 0) return string.Empty;
			return Encoding.UTF8.GetString(m_stream.ReadBuffer(size));
		}

		#endregion

		private uint ReadTag()
		{
			// At end of stream the method returns 0 instead of throwing, and 0 never appears as a
			// real tag because a zero read from the data is rejected just below.
			if (m_stream.IsEof) return 0;

			uint tag = ReadVarint32();
			if (tag == 0) throw new InvalidOperationException("Invalid null tag");
			m_lastTag = tag;

			return tag;
		}

		#endregion

		#region Variants ...

		// http://code.google.com/intl/en-UK/apis/protocolbuffers/docs/encoding.html#varints
		// 
		// int32, int64, uint32, uint64, sint32, sint64, or bool

		private uint ReadVarint32()
		{
			uint result = 0;
			int shift = 0;
			while (true)
			{
				if (m_stream.IsEof) throw new InvalidOperationException("Reached end of stream");
				int c = m_stream.ReadByte();
				// Bytes past the fifth are still consumed but not merged. The guard is needed
				// because C# masks a uint shift count to 5 bits, so a shift of 35 would act as 3
				// and corrupt the low bits.
				if (shift < 32) result |= ((uint) (c & 0x7F)) << shift;
				// The byte is read as an int, so a value below 128 means its high continuation bit
				// is clear and this is the last byte.
				if (c < 128) return result;
				shift += 7;
			}
		}

		private UInt64 ReadVarint64()
		{
			UInt64 result = 0;
			int shift = 0;
			while (true)
			{
				if (m_stream.IsEof) throw new InvalidOperationException("Reached end of stream");
				int c = m_stream.ReadByte();
				// The same rule applies here with 64 bits: C# masks a ulong shift count to 6 bits,
				// so bytes past the tenth must not be shifted in.
				if (shift < 64) result |= ((UInt64) (c & 0x7F)) << shift;
				if (c < 128) return result;
				shift += 7;
			}
		}

		#endregion

		#region Signed Integers ...

		/// <summary>Decode a signed integer using ZigZag encoding</summary>
		public static int DecodeZigZag32(uint value)
		{
			// Example: 3 gives (3 >> 1) = 1, and the low bit 1 gives a mask of all ones, so 1 ^
			// 0xFFFFFFFF = 0xFFFFFFFE, which is -2. Even inputs use a zero mask, so 4 gives 2.
			return (int)((value >> 1) ^ (uint)(-(int)(value & 1)));
		}

		/// <summary>Decode a signed integer using ZigZag encoding</summary>
		public static long DecodeZigZag64(ulong value)
		{
			return (long)((value >> 1) ^ (ulong)(-(long)(value & 1)));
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
