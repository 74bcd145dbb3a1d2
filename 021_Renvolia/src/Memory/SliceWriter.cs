using System;
using System.Buffers.Binary;
using System.Text;
using Renvolia.Memory.Text;

namespace Renvolia.Memory
{

	/// <summary>Writes binary data into a buffer that grows as needed</summary>
	/// <remarks>This is a struct: pass it by reference. A default instance is usable, and allocates its buffer on the first write.</remarks>
	public struct SliceWriter
	{

		/// <summary>Buffer holding the written bytes (from 0 to <see cref="Position"/>); it is replaced when it grows</summary>
		public byte[] Buffer;

		/// <summary>Number of bytes written so far, which is also where the next byte goes</summary>
		public int Position;

		/// <summary>Creates a writer with a buffer of <paramref name="capacity"/> bytes</summary>
		public SliceWriter(int capacity)
		{
			if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity cannot be negative.");
			this.Buffer = capacity == 0 ? Array.Empty<byte>() : new byte[capacity];
			this.Position = 0;
		}

		/// <summary>Makes sure that the buffer has room for <paramref name="count"/> more bytes after <see cref="Position"/></summary>
		public void EnsureBytes(int count)
		{
			if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), "Count cannot be negative.");
			int needed = checked(this.Position + count);
			int size = this.Buffer?.Length ?? 0;
			if (needed <= size) return;
			int newSize = Math.Max(needed, Math.Max(16, size <= 0x3FFFFFFF ? size * 2 : int.MaxValue));
			var tmp = new byte[newSize];
			if (this.Position > 0) System.Buffer.BlockCopy(this.Buffer, 0, tmp, 0, this.Position);
			this.Buffer = tmp;
		}

		/// <summary>Reserves <paramref name="count"/> bytes (set to <paramref name="pad"/>), and returns the position where they start</summary>
		public int Skip(int count, byte pad = 0)
		{
			int p = this.Position;
			if (pad != 0) Next(count).Fill(pad); else Allocate(count);
			return p;
		}

		/// <summary>Reserves <paramref name="count"/> zero bytes, and returns them, to be filled by the caller</summary>
		public Slice Allocate(int count)
		{
			EnsureBytes(count);
			int p = this.Position;
			this.Position = p + count;
			return Slice.CreateUnsafe(this.Buffer, p, count);
		}

		private Span<byte> Next(int count)
		{
			var target = Allocate(count);
			return new Span<byte>(target.Array, target.Offset, count);
		}

		/// <summary>Rewinds the writer, keeping its buffer</summary>
		public void Reset()
		{
			this.Position = 0;
		}

		/// <summary>Rewinds the writer; unless <paramref name="reuseBuffer"/>, the next write takes a new buffer, so that the slices already taken from this one stay as they are</summary>
		public void Reset(bool reuseBuffer)
		{
			if (!reuseBuffer) this.Buffer = null;
			this.Position = 0;
		}

		/// <summary>Returns the written bytes (a view on the buffer, not a copy)</summary>
		public Slice ToSlice() => Slice.CreateUnsafe(this.Buffer ?? Array.Empty<byte>(), 0, this.Position);

		/// <summary>Returns the bytes written from <paramref name="offset"/> on (a view on the buffer, not a copy)</summary>
		public Slice Substring(int offset) => ToSlice().Substring(offset);

		/// <summary>Returns a copy of the written bytes</summary>
		public byte[] GetBytes() => ToSlice().GetBytes();

		#region Bytes...

		public void WriteByte(byte value)
		{
			EnsureBytes(1);
			this.Buffer[this.Position++] = value;
		}

		public void WriteBytes(params byte[] bytes) => WriteBytes(new ReadOnlySpan<byte>(bytes));

		public void WriteBytes(byte[] bytes, int offset, int count) => WriteBytes(new ReadOnlySpan<byte>(bytes, offset, count));

		public void WriteBytes(Slice bytes) => WriteBytes(bytes.Span);

		public void WriteBytes(ReadOnlySpan<byte> bytes)
		{
			AppendBytes(bytes);
		}

		/// <summary>Writes the bytes, and returns where they stand in the buffer</summary>
		public Slice AppendBytes(Slice bytes) => AppendBytes(bytes.Span);

		/// <summary>Writes the bytes, and returns where they stand in the buffer</summary>
		public Slice AppendBytes(ReadOnlySpan<byte> bytes)
		{
			int p = this.Position;
			bytes.CopyTo(Next(bytes.Length));
			return Slice.CreateUnsafe(this.Buffer, p, bytes.Length);
		}

		/// <summary>Writes the length of the bytes as a <see cref="WriteVarInt32">VarInt</see>, then the bytes</summary>
		public void WriteVarBytes(Slice bytes)
		{
			WriteVarInt32((uint) bytes.Count);
			WriteBytes(bytes);
		}

		#endregion

		#region Integers...

		public void WriteFixed16(short value) => BinaryPrimitives.WriteInt16LittleEndian(Next(2), value);

		public void WriteFixed16(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Next(2), value);

		/// <summary>Writes the low 16 bits of <paramref name="value"/>, big-endian</summary>
		public void WriteFixed16BE(int value) => BinaryPrimitives.WriteUInt16BigEndian(Next(2), unchecked((ushort) value));

		/// <summary>Writes the low 16 bits of <paramref name="value"/>, big-endian</summary>
		public void WriteFixed16BE(uint value) => BinaryPrimitives.WriteUInt16BigEndian(Next(2), unchecked((ushort) value));

		public void WriteFixed32(int value) => BinaryPrimitives.WriteInt32LittleEndian(Next(4), value);

		public void WriteFixed32(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Next(4), value);

		public void WriteFixed32BE(int value) => BinaryPrimitives.WriteInt32BigEndian(Next(4), value);

		public void WriteFixed32BE(uint value) => BinaryPrimitives.WriteUInt32BigEndian(Next(4), value);

		public void WriteFixed64(long value) => BinaryPrimitives.WriteInt64LittleEndian(Next(8), value);

		public void WriteFixed64(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Next(8), value);

		/// <summary>Writes an unsigned integer in 1 to 5 bytes, 7 bits at a time, low bits first; the high bit of each byte tells that another follows</summary>
		public void WriteVarInt32(uint value) => WriteVarInt64(value);

		/// <summary>Writes an unsigned integer in 1 to 10 bytes, 7 bits at a time, low bits first; the high bit of each byte tells that another follows</summary>
		public void WriteVarInt64(ulong value)
		{
			while (value >= 0x80)
			{
				WriteByte((byte) (value | 0x80));
				value >>= 7;
			}
			WriteByte((byte) value);
		}

		/// <summary>Overwrites 2 bytes already written at <paramref name="position"/>, big-endian</summary>
		public void PatchInt16BE(int position, short value) => BinaryPrimitives.WriteInt16BigEndian(Written(position, 2), value);

		/// <summary>Overwrites 2 bytes already written at <paramref name="position"/>, big-endian</summary>
		public void PatchUInt16BE(int position, ushort value) => BinaryPrimitives.WriteUInt16BigEndian(Written(position, 2), value);

		/// <summary>Overwrites 4 bytes already written at <paramref name="position"/>, little-endian</summary>
		public void PatchInt32(int position, int value) => BinaryPrimitives.WriteInt32LittleEndian(Written(position, 4), value);

		/// <summary>Overwrites 8 bytes already written at <paramref name="position"/>, little-endian</summary>
		public void PatchInt64(int position, long value) => BinaryPrimitives.WriteInt64LittleEndian(Written(position, 8), value);

		private Span<byte> Written(int position, int count)
		{
			if (position < 0 || position > this.Position - count) throw new ArgumentOutOfRangeException(nameof(position), "Cannot patch bytes that were not written yet.");
			return new Span<byte>(this.Buffer, position, count);
		}

		/// <summary>Writes the 16 bytes of a <see cref="Uuid128"/></summary>
		public void WriteUuid128(Uuid128 value) => WriteBytes(value.ToByteArray());

		#endregion

		#region Strings...

		/// <summary>Writes a string in the given encoding (UTF-8 by default), without its length, and returns the number of bytes written (0 for null)</summary>
		public int WriteString(string value, Encoding encoding = null)
		{
			if (string.IsNullOrEmpty(value)) return 0;
			encoding ??= Encoding.UTF8;
			int count = encoding.GetByteCount(value);
			var target = Allocate(count);
			return encoding.GetBytes(value, 0, value.Length, target.Array, target.Offset);
		}

		/// <summary>Writes the bytes of an ASCII string, without its length, and returns their number</summary>
		public int WriteString(AsciiString value)
		{
			var bytes = value.GetBytes() ?? Array.Empty<byte>();
			WriteBytes(bytes);
			return bytes.Length;
		}

		/// <summary>Writes a string in UTF-8, without its length</summary>
		public void WriteStringUtf8(string value) => WriteString(value, Encoding.UTF8);

		/// <summary>Writes the number of bytes as a <see cref="WriteVarInt32">VarInt</see>, then the string in UTF-8</summary>
		public void WriteVarStringUtf8(string value) => WriteVarBytes(Slice.FromStringUtf8(value ?? string.Empty));

		#endregion

	}

}
