using System;
using System.Diagnostics;
using System.Text;

namespace Renvolia.IO
{
	/// <summary>Byte array that grows as bytes are written at its end. The Unsafe methods expect the room to be reserved by EnsureBytes first.</summary>
	[DebuggerDisplay("Position={Position}, Capacity={Buffer.Length}")]
	public sealed class BinaryWriteBuffer
	{
		/// <summary>Array that holds the bytes written so far, from 0 to Position. It is replaced when the buffer grows.</summary>
		public byte[] Buffer { get; private set; }

		/// <summary>Offset where the next byte will be written</summary>
		public int Position { get; set; }

		public BinaryWriteBuffer(int capacity)
		{
			this.Buffer = new byte[capacity];
		}

		/// <summary>Starts writing again from the start, keeping the array</summary>
		public void Reset()
		{
			this.Position = 0;
		}

		/// <summary>Makes room for count more bytes after Position</summary>
		public void EnsureBytes(int count)
		{
			EnsureOffsetAndSize(this.Position, count);
		}

		/// <summary>Makes room for size bytes at offset</summary>
		public void EnsureOffsetAndSize(int offset, int size)
		{
			int required = checked(offset + size);
			if (required > this.Buffer.Length)
			{
				var tmp = new byte[Math.Max(required, Math.Max(16, this.Buffer.Length * 2))];
				System.Buffer.BlockCopy(this.Buffer, 0, tmp, 0, this.Position);
				this.Buffer = tmp;
			}
		}

		/// <summary>Reserves count bytes, and returns the offset where they start</summary>
		public int Skip(int count)
		{
			EnsureBytes(count);
			int p = this.Position;
			this.Position = p + count;
			return p;
		}

		/// <summary>Copy of the bytes written so far</summary>
		public byte[] GetBytes()
		{
			var bytes = new byte[this.Position];
			System.Buffer.BlockCopy(this.Buffer, 0, bytes, 0, bytes.Length);
			return bytes;
		}

		public void UnsafeWriteByte(byte value)
		{
			this.Buffer[this.Position++] = value;
		}

		public void UnsafeWriteBytes(byte value1, byte value2)
		{
			this.Buffer[this.Position] = value1;
			this.Buffer[this.Position + 1] = value2;
			this.Position += 2;
		}

		public void UnsafeWriteBytes(byte value1, byte value2, byte value3)
		{
			UnsafeWriteBytes(value1, value2);
			UnsafeWriteByte(value3);
		}

		public void UnsafeWriteBytes(byte value1, byte value2, byte value3, byte value4)
		{
			UnsafeWriteBytes(value1, value2);
			UnsafeWriteBytes(value3, value4);
		}

		public void UnsafeWriteBytes(byte value1, byte value2, byte value3, byte value4, byte value5)
		{
			UnsafeWriteBytes(value1, value2, value3);
			UnsafeWriteBytes(value4, value5);
		}

		public void UnsafeWriteBytes(byte[] bytes)
		{
			System.Buffer.BlockCopy(bytes, 0, this.Buffer, this.Position, bytes.Length);
			this.Position += bytes.Length;
		}

		public void UnsafeWriteBytes(Slice bytes)
		{
			UnsafeWriteBytes(bytes, bytes.Count);
		}

		/// <summary>Writes the first count bytes of the slice</summary>
		public void UnsafeWriteBytes(Slice bytes, int count)
		{
			if (count > 0) System.Buffer.BlockCopy(bytes.Array, bytes.Offset, this.Buffer, this.Position, count);
			this.Position += count;
		}

		/// <summary>The bytes written so far, in the array of the buffer (not copied)</summary>
		public Slice ToSlice()
		{
			return this.Buffer.AsSlice(0, this.Position);
		}

		public void WriteByte(byte value)
		{
			EnsureBytes(1);
			UnsafeWriteByte(value);
		}

		public void WriteTwoBytes(byte value1, byte value2)
		{
			EnsureBytes(2);
			UnsafeWriteBytes(value1, value2);
		}

		public void WriteThreeBytes(byte value1, byte value2, byte value3)
		{
			EnsureBytes(3);
			UnsafeWriteBytes(value1, value2);
			UnsafeWriteByte(value3);
		}

		public void WriteFourBytes(byte value1, byte value2, byte value3, byte value4)
		{
			EnsureBytes(4);
			UnsafeWriteBytes(value1, value2);
			UnsafeWriteBytes(value3, value4);
		}

		public void WriteFiveBytes(byte value1, byte value2, byte value3, byte value4, byte value5)
		{
			EnsureBytes(5);
			UnsafeWriteBytes(value1, value2);
			UnsafeWriteBytes(value3, value4);
			UnsafeWriteByte(value5);
		}

		/// <summary>Writes a 16-bit integer, most significant byte first</summary>
		public void WriteInt16BE(short value)
		{
			WriteTwoBytes((byte) (value >> 8), (byte) value);
		}

		/// <summary>Writes a 32-bit integer, most significant byte first</summary>
		public void WriteInt32BE(int value)
		{
			WriteFourBytes((byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value);
		}

		/// <summary>Writes the text in the given encoding, with no length prefix</summary>
		public void WriteString(string value, Encoding encoding)
		{
			WriteStringUnsafe(value, encoding.GetByteCount(value), encoding);
		}

		/// <summary>Writes the text in the given encoding; byteCount must be its size in that encoding</summary>
		public void WriteStringUnsafe(string value, int byteCount, Encoding encoding)
		{
			EnsureBytes(byteCount);
			this.Position += encoding.GetBytes(value, 0, value.Length, this.Buffer, this.Position);
		}

		/// <summary>Writes a protocol literal, one byte per character (its low 8 bits)</summary>
		public void WriteMagicString(string value)
		{
			EnsureBytes(value.Length);
			foreach (char c in value) this.Buffer[this.Position++] = (byte) c;
		}

	}
}
