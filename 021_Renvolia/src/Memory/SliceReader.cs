using System;
using System.Buffers.Binary;
using Renvolia.Memory.Text;

namespace Renvolia.Memory
{

	/// <summary>Reads binary data from a slice, moving forward</summary>
	/// <remarks>Reading past the end throws a <see cref="FormatException"/> and leaves the position where it was.</remarks>
	public struct SliceReader
	{

		/// <summary>Bytes read by this reader</summary>
		public readonly Slice Buffer;

		/// <summary>Position of the next byte to read, from the start of <see cref="Buffer"/></summary>
		public int Position;

		public SliceReader(Slice buffer)
		{
			this.Buffer = buffer.OrEmpty();
			this.Position = 0;
		}

		public SliceReader(byte[] buffer) : this(buffer.AsSlice())
		{ }

		public SliceReader(byte[] buffer, int offset, int count) : this(buffer.AsSlice(offset, count))
		{ }

		/// <summary>Number of bytes left to read</summary>
		public int Remaining => this.Buffer.Count - this.Position;

		/// <summary>True while there are bytes left to read</summary>
		public bool HasMore => this.Position < this.Buffer.Count;

		/// <summary>Throws if fewer than <paramref name="count"/> bytes are left to read</summary>
		/// <exception cref="FormatException">If the buffer is too short</exception>
		public void EnsureBytes(int count)
		{
			if (count < 0 || count > this.Remaining) throw new FormatException($"Cannot read {count} byte(s) at offset {this.Position}: only {this.Remaining} byte(s) left in the buffer.");
		}

		/// <summary>Moves the position forward by <paramref name="count"/> bytes</summary>
		public void Skip(int count)
		{
			EnsureBytes(count);
			this.Position += count;
		}

		public byte ReadByte()
		{
			EnsureBytes(1);
			return this.Buffer[this.Position++];
		}

		/// <summary>Returns the next byte without moving forward</summary>
		public byte PeekByte()
		{
			EnsureBytes(1);
			return this.Buffer[this.Position];
		}

		/// <summary>Returns the next <paramref name="count"/> bytes (a view, not a copy)</summary>
		public Slice ReadBytes(int count)
		{
			var bytes = PeekBytes(count);
			this.Position += count;
			return bytes;
		}

		/// <summary>Returns the next <paramref name="count"/> bytes without moving forward</summary>
		public Slice PeekBytes(int count)
		{
			EnsureBytes(count);
			return this.Buffer.Substring(this.Position, count);
		}

		/// <summary>Returns all the bytes left</summary>
		public Slice ReadToEnd() => ReadBytes(this.Remaining);

		private ReadOnlySpan<byte> Next(int count) => ReadBytes(count).Span;

		public ushort ReadFixed16() => BinaryPrimitives.ReadUInt16LittleEndian(Next(2));

		public ushort ReadFixed16BE() => BinaryPrimitives.ReadUInt16BigEndian(Next(2));

		public uint ReadFixed32() => BinaryPrimitives.ReadUInt32LittleEndian(Next(4));

		public uint ReadFixed32BE() => BinaryPrimitives.ReadUInt32BigEndian(Next(4));

		public ulong ReadFixed64() => BinaryPrimitives.ReadUInt64LittleEndian(Next(8));

		public ulong ReadFixed64BE() => BinaryPrimitives.ReadUInt64BigEndian(Next(8));

		/// <summary>Reads an unsigned integer written by <see cref="SliceWriter.WriteVarInt32"/></summary>
		public uint ReadVarInt32()
		{
			int start = this.Position;
			ulong value = ReadVarInt64();
			if (value > uint.MaxValue)
			{
				this.Position = start;
				throw new FormatException($"VarInt at offset {start} is too large for 32 bits.");
			}
			return (uint) value;
		}

		/// <summary>Reads an unsigned integer written by <see cref="SliceWriter.WriteVarInt64"/></summary>
		private ulong ReadVarInt64()
		{
			int start = this.Position;
			ulong value = 0;
			for (int shift = 0; shift < 64; shift += 7)
			{
				if (!this.HasMore)
				{
					this.Position = start;
					throw new FormatException($"Truncated VarInt at offset {start}.");
				}
				byte b = this.Buffer[this.Position++];
				value |= (ulong) (b & 0x7F) << shift;
				if (b < 0x80) return value;
			}
			this.Position = start;
			throw new FormatException($"Malformed VarInt at offset {start}.");
		}

		/// <summary>Reads bytes written by <see cref="SliceWriter.WriteVarBytes"/></summary>
		public Slice ReadVarBytes()
		{
			int start = this.Position;
			ulong count = ReadVarInt64();
			if (count > (ulong) this.Remaining)
			{
				this.Position = start;
				throw new FormatException($"Cannot read {count} byte(s) at offset {start}: only {this.Remaining} byte(s) left in the buffer.");
			}
			return ReadBytes((int) count);
		}

		/// <summary>Reads a string written by <see cref="SliceWriter.WriteVarStringUtf8"/></summary>
		public string ReadVarString() => ReadVarBytes().ToStringUtf8();

		/// <summary>Reads a string written by <see cref="SliceWriter.WriteVarStringUtf8"/>, without decoding it</summary>
		public Utf8String ReadVarStringUtf8() => Utf8String.FromBuffer(ReadVarBytes());

		/// <summary>Reads an identifier written by <see cref="SliceWriter.WriteUuid128"/></summary>
		public Uuid128 ReadUuid128() => Uuid128.Read(Next(16));

	}

}
