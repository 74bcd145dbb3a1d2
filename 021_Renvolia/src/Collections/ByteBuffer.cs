using System;
using System.Runtime.CompilerServices;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Collections
{

	/// <summary>Represent a rented bytes buffer</summary>
	/// <remarks>This instance wraps a bytes buffer that was rented from a pool. Disposing this instance will return the buffer back to tthe pool, so that it can be reused.</remarks>
	public sealed class ByteBuffer : BufferBase<byte>
	{

		/// <summary>Construct a new instance of a rented buffer</summary>
		/// <param name="data">Rented buffer</param>
		/// <param name="size">Number of valid bytes in the buffer</param>
		/// <param name="registration">If not null, method that will be called to release the buffer in the pool</param>
		internal ByteBuffer(byte[] data, int size, Action<byte[]> registration) : base(data, size, registration)
		{ }

		/// <summary>Returns the underlying byte[] buffer</summary>
		/// <remarks>
		/// Might have a size GREATER than Count!
		/// Modifying the content of this array will affect the content of this instance, and vice-versa.
		/// After this instance has been disposed or defused, it will throw an InvalidOperationException.
		/// If you need to give the ownership of the underlying buffer to another instance, you must first defuse this instance (see <see cref="IPool{T}.Defuse"/> or <see cref="IPool.Defuse"/>).
		/// </remarks>
		public byte[] Bytes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Buffer; }
		}

		/// <summary>Gets the starting offset of the valid data in the buffer (0 for a buffer)</summary>
		public int Offset
		{
			// Always 0: the valid data of a ByteBuffer starts at the first byte of the array.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return 0; }
		}

		/// <summary>Gets the number of valid bytes in the buffer</summary>
		public int Count
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.Size;  }
		}

		/// <summary>Returns the underlying buffer</summary>
		/// <remarks>The returned <see cref="Slice"/> must not be modified once out !</remarks>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Slice GetBuffer()
		{
			// The slice covers only the first Size bytes, not the full length of the array.
			return Slice.CreateUnsafe(this.Buffer, this.Offset, this.Size);
		}

		/// <summary>Create a new byte[] buffer of the specified size</summary>
		/// <param name="size">Size of the buffer in bytes</param>
		public static ByteBuffer Create(int size)
		{
			// A zero size reuses the shared empty array instead of allocating. With a null
			// registration, Dispose never returns the array to a pool.
			return new ByteBuffer(size == 0 ? Array.Empty<byte>() : new byte[size], size, null);
		}

		/// <summary>Wrap an existing byte[] buffer in a <see cref="ByteBuffer"/> instance</summary>
		/// <param name="data">Buffer to wrapped</param>
		public static ByteBuffer Create(byte[] data)
		{
			Contract.NotNull(data, nameof(data));
			// Wrapping treats the whole array as valid data and attaches no pool, so Dispose
			// releases nothing.
			return new ByteBuffer(data, data.Length, null);
		}

	}

}
