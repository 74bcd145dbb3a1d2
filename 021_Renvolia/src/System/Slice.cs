using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Renvolia.Memory;

namespace System
{

	/// <summary>Delimits a read-only section of a byte array</summary>
	/// <remarks>A slice with a null <see cref="Array"/> is <see cref="Nil"/>; it is not the same as <see cref="Empty"/>.</remarks>
	public readonly struct Slice : IEquatable<Slice>
	{

		/// <summary>Null slice ("no segment"), which is not the same as an empty slice</summary>
		public static readonly Slice Nil = default;

		/// <summary>Empty slice ("segment of 0 bytes")</summary>
		public static readonly Slice Empty = new Slice(System.Array.Empty<byte>(), 0, 0);

		/// <summary>Underlying buffer (null for <see cref="Nil"/>)</summary>
		public readonly byte[] Array;

		/// <summary>Offset of the first byte of the slice in the buffer</summary>
		public readonly int Offset;

		/// <summary>Number of bytes in the slice</summary>
		public readonly int Count;

		internal Slice(byte[] array, int offset, int count)
		{
			this.Array = array;
			this.Offset = offset;
			this.Count = count;
		}

		#region Factories...

		/// <summary>Creates a slice over a buffer, without checking the arguments nor copying the bytes</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Slice CreateUnsafe(byte[] buffer, int offset, int count)
		{
			return new Slice(buffer, offset, count);
		}

		/// <summary>Creates a slice of <paramref name="count"/> zero bytes</summary>
		public static Slice Zero(int count)
		{
			if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), "Count cannot be negative.");
			return count == 0 ? Empty : new Slice(new byte[count], 0, count);
		}

		/// <summary>Creates a slice of <paramref name="count"/> random bytes</summary>
		public static Slice Random(RandomNumberGenerator rng, int count, bool nonZero = false)
		{
			if (rng == null) throw new ArgumentNullException(nameof(rng));
			if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), "Count cannot be negative.");
			var bytes = new byte[count];
			if (nonZero) rng.GetNonZeroBytes(bytes); else rng.GetBytes(bytes);
			return new Slice(bytes, 0, count);
		}

		/// <summary>Creates a slice holding a copy of a section of a buffer</summary>
		public static Slice Copy(byte[] source, int offset, int count)
		{
			return new Slice(source, offset, count).EnsureSliceIsValid().Memory.ToArray().AsSlice();
		}

		/// <summary>Creates a slice holding a copy of <paramref name="count"/> bytes of native memory</summary>
		public static Slice Copy(IntPtr source, int count)
		{
			var bytes = new byte[count];
			Marshal.Copy(source, bytes, 0, count);
			return new Slice(bytes, 0, count);
		}

		/// <summary>Creates a slice holding a single byte</summary>
		public static Slice FromByte(byte value)
		{
			return new Slice(new[] { value }, 0, 1);
		}

		/// <summary>Encodes a 32-bit integer in little-endian, using only the bytes that are needed (1 to 4; negative values always use 4)</summary>
		public static Slice FromInt32(int value)
		{
			return value >= 0 ? FromUInt32((uint) value) : FromFixed32(value);
		}

		/// <summary>Encodes a 32-bit unsigned integer in little-endian, using only the bytes that are needed (1 to 4)</summary>
		public static Slice FromUInt32(uint value)
		{
			int n = value <= 0xFF ? 1 : value <= 0xFFFF ? 2 : value <= 0xFFFFFF ? 3 : 4;
			var bytes = new byte[4];
			BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
			return new Slice(bytes, 0, n);
		}

		/// <summary>Encodes a 32-bit integer in 4 bytes, little-endian</summary>
		private static Slice FromFixed32(int value)
		{
			var bytes = new byte[4];
			BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
			return new Slice(bytes, 0, 4);
		}

		/// <summary>Encodes a 64-bit unsigned integer in 8 bytes, little-endian</summary>
		public static Slice FromFixedU64(ulong value)
		{
			var bytes = new byte[8];
			BinaryPrimitives.WriteUInt64LittleEndian(bytes, value);
			return new Slice(bytes, 0, 8);
		}

		/// <summary>Encodes a <see cref="Guid"/> in 16 bytes (the layout of <see cref="Guid.ToByteArray"/>)</summary>
		public static Slice FromGuid(Guid value)
		{
			return new Slice(value.ToByteArray(), 0, 16);
		}

		/// <summary>Encodes a string in UTF-8 (null gives <see cref="Nil"/>)</summary>
		public static Slice FromString(string text)
		{
			return FromStringUtf8(text);
		}

		/// <summary>Encodes a string in UTF-8, without a BOM (null gives <see cref="Nil"/>)</summary>
		public static Slice FromStringUtf8(string text)
		{
			if (text == null) return Nil;
			if (text.Length == 0) return Empty;
			var bytes = Encoding.UTF8.GetBytes(text);
			return new Slice(bytes, 0, bytes.Length);
		}

		/// <summary>Decodes a Base64 string (null gives <see cref="Nil"/>)</summary>
		/// <exception cref="FormatException">If the string is not valid Base64</exception>
		public static Slice FromBase64(string base64)
		{
			if (base64 == null) return Nil;
			var bytes = Convert.FromBase64String(base64);
			return new Slice(bytes, 0, bytes.Length);
		}

		/// <summary>Reads what remains of a stream into a new slice</summary>
		public static Slice FromStream(Stream stream)
		{
			if (stream == null) throw new ArgumentNullException(nameof(stream));
			if (!stream.CanRead) throw new InvalidOperationException("Cannot read from the stream.");
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			return new Slice(ms.GetBuffer(), 0, checked((int) ms.Length));
		}

		#endregion

		#region Properties...

		/// <summary>True if the slice is <see cref="Nil"/></summary>
		public bool IsNull => this.Array == null;

		/// <summary>True if the slice is not <see cref="Nil"/></summary>
		public bool HasValue => this.Array != null;

		/// <summary>True if the slice holds no bytes (<see cref="Nil"/> included)</summary>
		public bool IsEmpty => this.Count == 0;

		/// <summary>True if the slice is <see cref="Nil"/> or holds no bytes</summary>
		public bool IsNullOrEmpty => this.Count == 0;

		/// <summary>Bytes of the slice</summary>
		public ReadOnlySpan<byte> Span => new ReadOnlySpan<byte>(this.Array, this.Offset, this.Count);

		/// <summary>Bytes of the slice</summary>
		public ReadOnlyMemory<byte> Memory => new ReadOnlyMemory<byte>(this.Array, this.Offset, this.Count);

		/// <summary>Returns the byte at <paramref name="index"/></summary>
		/// <exception cref="IndexOutOfRangeException">If the index is outside the slice</exception>
		public byte this[int index]
		{
			get
			{
				if ((uint) index >= (uint) this.Count) throw new IndexOutOfRangeException("Index is outside the slice.");
				return this.Array[this.Offset + index];
			}
		}

		#endregion

		#region Methods...

		/// <summary>Returns this slice, or <see cref="Empty"/> if it is <see cref="Nil"/></summary>
		public Slice OrEmpty() => this.Array == null ? Empty : this;

		/// <summary>Checks that the bounds of the slice fit in its buffer</summary>
		/// <exception cref="FormatException">If the slice is malformed</exception>
		public Slice EnsureSliceIsValid()
		{
			if (this.Array == null ? this.Count != 0 || this.Offset != 0 : this.Count < 0 || this.Offset < 0 || this.Offset > this.Array.Length - this.Count)
			{
				throw new FormatException("The slice is malformed.");
			}
			return this;
		}

		/// <summary>Returns the part of the slice that starts at <paramref name="offset"/></summary>
		public Slice Substring(int offset)
		{
			if ((uint) offset > (uint) this.Count) throw new ArgumentOutOfRangeException(nameof(offset), "Offset is outside the slice.");
			return new Slice(this.Array, this.Offset + offset, this.Count - offset);
		}

		/// <summary>Returns the <paramref name="count"/> bytes of the slice that start at <paramref name="offset"/></summary>
		public Slice Substring(int offset, int count)
		{
			if ((uint) offset > (uint) this.Count) throw new ArgumentOutOfRangeException(nameof(offset), "Offset is outside the slice.");
			if ((uint) count > (uint) (this.Count - offset)) throw new ArgumentOutOfRangeException(nameof(count), "Count goes past the end of the slice.");
			return new Slice(this.Array, this.Offset + offset, count);
		}

		/// <summary>Returns the offset of the first <paramref name="value"/> in the slice, or -1</summary>
		public int IndexOf(byte value) => this.Span.IndexOf(value);

		/// <summary>Returns the offset of the first <paramref name="value"/> at or after <paramref name="startIndex"/> in the slice, or -1</summary>
		public int IndexOf(byte value, int startIndex)
		{
			int p = Substring(startIndex).Span.IndexOf(value);
			return p < 0 ? -1 : startIndex + p;
		}

		/// <summary>Returns the offset of the first occurrence of <paramref name="value"/> in the slice, or -1</summary>
		public int IndexOf(Slice value) => this.Span.IndexOf(value.Span);

		/// <summary>True if the slice starts with the bytes of <paramref name="prefix"/></summary>
		public bool StartsWith(Slice prefix) => this.Span.StartsWith(prefix.Span);

		/// <summary>True if the slice ends with the bytes of <paramref name="suffix"/></summary>
		public bool EndsWith(Slice suffix) => this.Span.EndsWith(suffix.Span);

		/// <summary>Returns a copy of the bytes (null for <see cref="Nil"/>)</summary>
		public byte[] GetBytes() => this.Array == null ? null : this.Span.ToArray();

		/// <summary>Returns a copy of the bytes (an empty array for <see cref="Nil"/>)</summary>
		public byte[] GetBytesOrEmpty() => this.Span.ToArray();

		/// <summary>Returns the underlying buffer, if the slice covers all of it</summary>
		public bool TryGetBytesUnsafe(out byte[] bytes)
		{
			bytes = this.Array != null && this.Offset == 0 && this.Count == this.Array.Length ? this.Array : null;
			return bytes != null;
		}

		/// <summary>Returns a reference to the first byte, for a <c>fixed</c> statement (a null reference if the slice is empty)</summary>
		public ref byte DangerousGetPinnableReference() => ref MemoryMarshal.GetReference(new ReadOnlySpan<byte>(this.Array, this.Offset, this.Count));

		/// <summary>Copies the bytes to <paramref name="ptr"/>, and returns the position just after them</summary>
		/// <exception cref="ArgumentException">If the bytes go past <paramref name="end"/></exception>
		public unsafe byte* CopyToUnsafe(byte* ptr, byte* end)
		{
			if (ptr + this.Count > end) throw new ArgumentException("The destination buffer is too small.");
			this.Span.CopyTo(new Span<byte>(ptr, this.Count));
			return ptr + this.Count;
		}

		/// <summary>Copies the bytes to <paramref name="ptr"/>, a buffer of <paramref name="count"/> bytes</summary>
		/// <exception cref="ArgumentException">If the bytes go past the end of the buffer</exception>
		public unsafe void CopyTo(IntPtr ptr, long count)
		{
			byte* start = (byte*) ptr.ToPointer();
			CopyToUnsafe(start, start + count);
		}

		/// <summary>Copies the bytes into <paramref name="buffer"/> from <paramref name="offset"/> on</summary>
		public void CopyTo(byte[] buffer, int offset)
		{
			this.Span.CopyTo(new Span<byte>(buffer, offset, buffer.Length - offset));
		}

		/// <summary>Returns a reader positioned at the start of the slice</summary>
		public SliceReader ToSliceReader() => new SliceReader(this);

		/// <summary>Returns a read-only stream over the bytes</summary>
		public MemoryStream ToStream() => new SliceStream(this);

		/// <summary>Returns a read-only stream over the bytes</summary>
		public Stream ToSliceStream() => new SliceStream(this);

		/// <summary>Decodes the bytes as UTF-8 (null for <see cref="Nil"/>)</summary>
		public string ToStringUtf8() => this.Array == null ? null : Encoding.UTF8.GetString(this.Array, this.Offset, this.Count);

		/// <summary>Decodes the bytes as ASCII (null for <see cref="Nil"/>)</summary>
		public string ToStringAscii() => this.Array == null ? null : Encoding.ASCII.GetString(this.Array, this.Offset, this.Count);

		/// <summary>Returns the bytes in Base64 (null for <see cref="Nil"/>)</summary>
		public string ToBase64() => this.Array == null ? null : Convert.ToBase64String(this.Array, this.Offset, this.Count);

		/// <summary>Returns the bytes in hexadecimal, lowercase unless told otherwise (null for <see cref="Nil"/>)</summary>
		public string ToHexaString(bool useLowerCase = true)
		{
			if (this.Array == null) return null;
			var sb = new StringBuilder(this.Count * 2);
			for (int i = 0; i < this.Count; i++) sb.Append(this.Array[this.Offset + i].ToString(useLowerCase ? "x2" : "X2"));
			return sb.ToString();
		}

		#endregion

		#region Integers...

		// Integer decoders accept 0 to N bytes (missing high bytes are 0); the floating point ones need exactly N bytes.

		internal static ulong DecodeLittleEndian(ReadOnlySpan<byte> bytes, int max)
		{
			if (bytes.Length > max) throw new FormatException($"Cannot decode an integer of {max} bytes or less from {bytes.Length} bytes.");
			ulong value = 0;
			for (int i = bytes.Length - 1; i >= 0; i--) value = (value << 8) | bytes[i];
			return value;
		}

		internal static ulong DecodeBigEndian(ReadOnlySpan<byte> bytes, int max)
		{
			if (bytes.Length > max) throw new FormatException($"Cannot decode an integer of {max} bytes or less from {bytes.Length} bytes.");
			ulong value = 0;
			for (int i = 0; i < bytes.Length; i++) value = (value << 8) | bytes[i];
			return value;
		}

		private ReadOnlySpan<byte> ExactBytes(int size)
		{
			if (this.Count != size) throw new FormatException($"Cannot decode a big-endian value of {size} bytes from {this.Count} bytes.");
			return this.Span;
		}

		/// <summary>Decodes a little-endian 16-bit integer of 0 to 2 bytes</summary>
		public short ToInt16() => unchecked((short) DecodeLittleEndian(this.Span, 2));

		/// <summary>Decodes a little-endian 24-bit unsigned integer of 0 to 3 bytes</summary>
		public uint ToUInt24() => (uint) DecodeLittleEndian(this.Span, 3);

		/// <summary>Decodes a little-endian 32-bit integer of 0 to 4 bytes</summary>
		public int ToInt32() => unchecked((int) DecodeLittleEndian(this.Span, 4));

		/// <summary>Decodes a little-endian 64-bit integer of 0 to 8 bytes</summary>
		public long ToInt64() => unchecked((long) DecodeLittleEndian(this.Span, 8));

		/// <summary>Decodes a little-endian 64-bit unsigned integer of 0 to 8 bytes</summary>
		public ulong ToUInt64() => DecodeLittleEndian(this.Span, 8);

		/// <summary>Decodes a little-endian 16-bit unsigned integer of <paramref name="bytes"/> bytes at <paramref name="offset"/></summary>
		public ushort ReadUInt16(int offset, int bytes) => (ushort) DecodeLittleEndian(Substring(offset, bytes).Span, 2);

		/// <summary>Decodes a little-endian 32-bit unsigned integer of <paramref name="bytes"/> bytes at <paramref name="offset"/></summary>
		public uint ReadUInt32(int offset, int bytes) => (uint) DecodeLittleEndian(Substring(offset, bytes).Span, 4);

		/// <summary>Decodes a big-endian 16-bit integer of 0 to 2 bytes</summary>
		public short ToInt16BE() => unchecked((short) DecodeBigEndian(this.Span, 2));

		/// <summary>Decodes a big-endian 16-bit unsigned integer of 0 to 2 bytes</summary>
		public ushort ToUInt16BE() => (ushort) DecodeBigEndian(this.Span, 2);

		/// <summary>Decodes a big-endian 32-bit integer of 0 to 4 bytes</summary>
		public int ToInt32BE() => unchecked((int) DecodeBigEndian(this.Span, 4));

		/// <summary>Decodes a big-endian 32-bit unsigned integer of 0 to 4 bytes</summary>
		public uint ToUInt32BE() => (uint) DecodeBigEndian(this.Span, 4);

		/// <summary>Decodes a big-endian 64-bit integer of 0 to 8 bytes</summary>
		public long ToInt64BE() => unchecked((long) DecodeBigEndian(this.Span, 8));

		/// <summary>Decodes a big-endian IEEE 754 single of 4 bytes</summary>
		public float ToSingleBE()
		{
			int bits = BinaryPrimitives.ReadInt32BigEndian(ExactBytes(4));
			return Unsafe.As<int, float>(ref bits);
		}

		/// <summary>Decodes a big-endian IEEE 754 double of 8 bytes</summary>
		public double ToDoubleBE() => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(ExactBytes(8)));

		#endregion

		#region Equality...

		/// <summary>True if both slices hold the same bytes (<see cref="Nil"/> is only equal to <see cref="Nil"/>)</summary>
		public bool Equals(Slice other) => this.Array == null ? other.Array == null : other.Array != null && this.Span.SequenceEqual(other.Span);

		public override bool Equals(object obj) => obj is Slice other && Equals(other);

		/// <summary>Hash of the bytes, so that equal slices over different buffers have the same hash</summary>
		public override int GetHashCode()
		{
			if (this.Array == null) return 0;
			// FNV-1a
			uint h = 2166136261;
			var span = this.Span;
			for (int i = 0; i < span.Length; i++) h = (h ^ span[i]) * 16777619;
			return unchecked((int) h);
		}

		public static bool operator ==(Slice left, Slice right) => left.Equals(right);

		public static bool operator !=(Slice left, Slice right) => !left.Equals(right);

		public static implicit operator Slice(ArraySegment<byte> segment) => new Slice(segment.Array, segment.Offset, segment.Count);

		public static explicit operator ArraySegment<byte>(Slice slice) => slice.Array == null ? default : new ArraySegment<byte>(slice.Array, slice.Offset, slice.Count);

		#endregion

	}

}
