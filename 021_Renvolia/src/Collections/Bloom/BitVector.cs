namespace Renvolia.Collections.Bloom
{
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;
	using SystemBuffer = System.Buffer;

	/// <summary>Bitmap of bits</summary>
	public sealed class BitVector : IBloomBitmap
	{
		private byte[] m_buffer;
		private int m_offset;
		private int m_size;
		private int m_capacity;

		/// <summary>Create a new bitmap of a specific capacity</summary>
		/// <param name="capacity">Size of the bitmap, in bits. This will be rounded up to the next byte</param>
		public BitVector(int capacity)
		{
			// Zero is accepted and gives an empty buffer. Negative capacity is rejected here
			// rather than failing inside the array allocation.
			if (capacity < 0) throw new System.ArgumentException("Capacity must be a positive interger", "capacity");

			m_capacity = capacity;
			// Bits are rounded up to whole bytes: 9 bits need (9 + 7) >> 3 = 2 bytes.
			m_size = (capacity + 7) >> 3;
			m_buffer = new byte[m_size];
		}

		/// <summary>Create a bitmap from an existing buffer</summary>
		/// <param name="buffer">Pre-existing buffer</param>
		public BitVector(byte[] buffer)
		{
			Contract.NotNull(buffer, nameof(buffer));
			// The caller's array is kept, not copied, so writes through this bitmap change it.
			m_buffer = buffer;
			m_size = buffer.Length;
			m_capacity = buffer.Length * 8;
		}

		/// <summary>Create a bitmap from an existing buffer</summary>
		/// <param name="buffer">Pre-existing buffer</param>
		/// <remarks>The buffer will be liked for future use, and thus must not be mutable!</remarks>
		public BitVector(Slice buffer)
		{
			Contract.NotNull(buffer.Array, nameof(buffer));

			// Only the window [Offset, Offset + Count) is meant to be addressed, and every index
			// computation adds m_offset.
			m_buffer = buffer.Array;
			m_offset = buffer.Offset;
			m_size = buffer.Count;
			m_capacity = buffer.Count * 8;
		}

		/// <summary>Number of bits per pseudo-element of the bitmap (equal to 1)</summary>
		public int BitSize => 1;

		/// <summary>Gets the number of bits (capacity) of this bitmap</summary>
		public int Capacity => m_capacity;

		/// <summary>Gets the size, in bytes, of the bitmap buffer</summary>
		public int Bytes => m_size;

		/// <summary>Resize the bitmap</summary>
		public void Resize(int newSize)
		{
			Contract.Positive(newSize, nameof(newSize));

			// This uses the same rounding as the constructor: 20 bits give (20 + 7) >> 3 = 3
			// bytes.
			var newByteSize = (newSize + 7) >> 3;
			var newBuffer = new byte[newByteSize];
			// Only what fits is copied, so shrinking drops trailing bytes and growing leaves the
			// added bytes zero. Afterwards the bitmap owns a fresh buffer at offset 0, detached
			// from any array or slice it wrapped.
			SystemBuffer.BlockCopy(m_buffer, m_offset, newBuffer, 0, System.Math.Min(m_size, newByteSize));
			m_capacity = newSize;
			m_buffer = newBuffer;
			m_offset = 0;
			m_size = newByteSize;
		}

		/// <summary>Increment the value of the bloom filter at a specific index x.</summary>
		/// <param name="index">The index of the bit within this bitmap to increment (must be a valid index in the vector)</param>
		/// <exception cref="System.InvalidOperationException">If the value of the counter is already set.</exception>
		public void Increment(int index)
		{
			// Bit i lives in byte i / 8 at position i % 8, least significant first. Index 10 gives
			// byte 1, mask 0x04.
			int offset = (index >> 3) + m_offset;
			int mask = (byte)(1 << (index & 7));

			int previous = m_buffer[offset];
			// A 1-bit counter can only go from 0 to 1, so incrementing a set bit throws instead of
			// saturating.
			if ((previous & mask) != 0) FailCounterOverflow(index);

			m_buffer[offset] = (byte)(previous | mask);
		}

		/// <summary>Increment the value of multiple bits at once (only if unset)</summary>
		/// <param name="indexes">One or more indices that must be incremented atomically</param>
		/// <exception cref="System.InvalidOperationException">If the value of at least one of the counters is already set.</exception>
		public void Increment(int[] indexes)
		{
			// Indices are applied one by one in order, so a duplicate index in the array hits the
			// overflow check on its second occurrence.
			int done = 0;
			try
			{
				foreach (var index in indexes)
				{
					Increment(index);
					done++;
				}
			}
			catch
			{
				for (int i = done - 1; i >= 0; i--) Decrement(indexes[i]);
				throw;
			}
		}

		/// <summary>Increment the value of the bloom filter at a specific index x.</summary>
		/// <param name="index">The index of the bit within this bitmap to increment (must be a valid index in the vector)</param>
		/// <exception cref="System.InvalidOperationException">If the value of the counter is already set.</exception>
		public void Decrement(int index)
		{
			int offset = (index >> 3) + m_offset;
			int mask = (byte)(1 << (index & 7));

			int previous = m_buffer[offset];
			// Decrementing a clear bit throws, mirroring Increment.
			if ((previous & mask) == 0) FailCounterUnderflow(index);

			m_buffer[offset] = (byte)(previous & ~mask);
		}

		/// <summary>Decrement the value of multiple bits at once (only if set)</summary>
		/// <param name="indexes">One or more indices that must be incremented atomically</param>
		/// <exception cref="System.InvalidOperationException">If the value of at least one of the counters is already cleared.</exception>
		public void Decrement(int[] indexes)
		{
			int done = 0;
			try
			{
				foreach (var index in indexes)
				{
					Decrement(index);
					done++;
				}
			}
			catch
			{
				for (int i = done - 1; i >= 0; i--) Increment(indexes[i]);
				throw;
			}
		}

		/// <summary>Set the bit at a specific index in the bitmap</summary>
		/// <param name="index">Index of the bit in the bitmap (must be a valid index in the bloom filter)</param>
		public void Set(int index)
		{
			// Unlike Increment and Decrement, Set and Clear never look at the current state and
			// never throw on it.
			m_buffer[(index >> 3) + m_offset] |= (byte)(1 << (index & 7));
		}

		/// <summary>Set the bit at specific indices in the bitmap</summary>
		/// <param name="indexes">Indices of the bits to set</param>
		public void Set(int[] indexes)
		{
			foreach (var index in indexes)
			{
				Set(index);
			}
		}

		/// <summary>Clear (unset) the bit at a specific index in the bitmap</summary>
		/// <param name="index">Index of the bit in the bitmap (must be a valid index in the bloom filter)</param>
		public void Clear(int index)
		{
			m_buffer[(index >> 3) + m_offset] &= (byte)~(1 << (index & 7));
		}

		/// <summary>Clear (unset) bits at a specific indices in the bitmap</summary>
		/// <param name="indexes">Indices of the bits to clear</param>
		public void Clear(int[] indexes)
		{
			foreach (var index in indexes)
			{
				Clear(index);
			}
		}

		/// <summary>Test if the bit at the specified index is set</summary>
		/// <param name="index">Index of the bit to check (must be a valid index in the bloom filter)</param>
		public bool Test(int index)
		{
			// There is no bounds check beyond the array's own, so callers must keep indices below
			// Capacity.
			return (m_buffer[(index >> 3) + m_offset] & (1 << (index & 7))) != 0;
		}

		/// <summary>Test if all the bits at the specified indices are set</summary>
		/// <param name="indexes">Array of indices to check (must be valid indexes in the bloom filter)</param>
		public bool Test(int[] indexes)
		{
			// The loop stops at the first clear bit. An empty array returns true.
			foreach (int index in indexes)
			{
				if (!Test(index))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>Read the value of the bloom filter at a specific index</summary>
		/// <param name="index">Index of the counter to read (must be within 0 and the size of the bloom filter minus one)</param>
		/// <returns>Zero if the bit at position index is clear, non-zero if it is set</returns>
		public int Read(int index)
		{
			// This returns the masked bit, not 0 or 1: if bit 5 is set, the result is 32.
			return m_buffer[(index >> 3) + m_offset] & (1 << (index & 7));
		}

		/// <summary>Read multiple values from the bloom filter</summary>
		/// <param name="indexes">Array of indices to fetch (must be valid indexes in the bloom filter)</param>
		/// <param name="results">Array receiving the value read at each corresponding index in <paramref name="indexes"/></param>
		public void Read(int[] indexes, int[] results)
		{
			for (int i = 0; i < indexes.Length; i++)
			{
				results[i] = Read(indexes[i]);
			}
		}

		/// <summary>Returns a copy of the bitmap</summary>
		public byte[] ToArray()
		{
			// Only the slice window is copied, so the result starts at index 0 whatever m_offset
			// is.
			var bytes = new byte[m_size];
			System.Array.Copy(m_buffer, m_offset, bytes, 0, m_size);
			return bytes;
		}

		/// <summary>Exceptional condition triggered when we try set a bit that is already set</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void FailCounterOverflow(int index)
		{
			// The throw lives in a non-inlined method so the hot Increment path stays small.
			throw new System.InvalidOperationException($"Cannot increment counter that is already set {index}");
		}

		/// <summary>Exceptional condition triggered when we try clear a bit that is already clear</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void FailCounterUnderflow(int index)
		{
			throw new System.InvalidOperationException($"Cannot decrement counter that is already cleared at {index}");
		}

	}

}
