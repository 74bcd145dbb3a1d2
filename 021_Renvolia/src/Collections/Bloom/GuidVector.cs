namespace Renvolia.Collections.Bloom
{
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Fake bloom map encapsulating a single Guid</summary>
	public sealed class GuidVector : IBloomBitmap
	{
		/// <summary>
		/// The 16 bytes of the Guid are the bitmap. Guid is a value type, so every update must be
		/// written back to this field.
		/// </summary>
		private System.Guid m_buffer;

		/// <summary>Create a bitmap of a fixed size of 128 bits (1 Guid)</summary>
		public GuidVector() { }

		/// <summary>Create a bitmap of a fixed size of 128 bits (1 Guid) with an existing value</summary>
		/// <param name="buffer">Initial value of the bitmap</param>
		public GuidVector(System.Guid buffer)
		{
			m_buffer = buffer;
		}

		/// <summary>Number of bits per pseudo-element of the bitmap (equal to 1)</summary>
		public int BitSize => 1;

		/// <summary>Gets the number of bits (capacity) of this bitmap (always 128)</summary>
		public int Capacity => 128;

		/// <summary>Gets the size, in bytes, of the bitmap buffer (always 16)</summary>
		public int Bytes => 16;

		/// <summary>Throws unless the new size is 128 bits (cannot resize a Guid)</summary>
		public void Resize(int newSize)
		{
			// Any size other than 128 throws. A size of 128 is accepted and changes nothing.
			if (newSize != 128) throw ThrowHelper.ArgumentException(nameof(newSize), "GuidVector can only be resize to 128 bits (16 bytes)");
		}

		/// <summary>
		/// Update works on a by-value copy and returns the modified copy, so callers must store the
		/// result or the change is lost.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static unsafe System.Guid Update(System.Guid buffer, int index, bool bit, bool checkOverflow)
		{
			var offset = index >> 3;
			byte mask = (byte) (1 << (index & 7));
			// This addresses a byte inside the Guid's in-memory layout. There is no bounds check,
			// so the index must stay within 0..127; any higher index gives a byte offset of 16 or
			// more, past the struct.
			byte* guid = (byte*) &buffer + offset;

			int previous = *guid;
			if (bit)
			{
				// checkOverflow separates Increment and Decrement, which throw when nothing would
				// change, from Set and Clear, which always succeed.
				if (checkOverflow && (previous & mask) != 0) FailCounterOverflow(index);
				*guid = (byte)(previous | mask);
			}
			else
			{
				if (checkOverflow && (previous & mask) == 0) FailCounterUnderflow(index);
				*guid = (byte)(previous & ~mask);
			}
			return buffer;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static unsafe int Read(System.Guid buffer, int index)
		{
			var offset = index >> 3;
			byte mask = (byte) (1 << (index & 7));
			byte* guid = (byte*) &buffer + offset;

			// This returns the masked bit value (1, 2, 4 ... 128), not 0 or 1.
			return *guid & mask;
		}

		/// <summary>Increment the value of the bloom filter at a specific index x.</summary>
		/// <param name="index">The index of the bit within this bitmap to increment (must be a valid index in the vector)</param>
		/// <exception cref="System.InvalidOperationException">If the value of the counter is already set.</exception>
		public void Increment(int index)
		{
			m_buffer = Update(m_buffer, index, true, true);
		}

		/// <summary>Increment the value of multiple bits at once (only if unset)</summary>
		/// <param name="indexes">One or more indices that must be incremented atomically</param>
		/// <exception cref="System.InvalidOperationException">If the value of at least one of the counters is already set.</exception>
		public void Increment(int[] indexes)
		{
			// The batch works on a local copy that is stored only at the end. If any index throws,
			// m_buffer keeps its previous value, so the batch is all-or-nothing.
			var buffer = m_buffer;
			foreach (var index in indexes)
			{
				buffer = Update(buffer, index, true, true);
			}
			m_buffer = buffer;
		}

		/// <summary>Increment the value of the bloom filter at a specific index x.</summary>
		/// <param name="index">The index of the bit within this bitmap to increment (must be a valid index in the vector)</param>
		/// <exception cref="System.InvalidOperationException">If the value of the counter is already set.</exception>
		public void Decrement(int index)
		{
			m_buffer = Update(m_buffer, index, false, true);
		}

		/// <summary>Decrement the value of multiple bits at once (only if set)</summary>
		/// <param name="indexes">One or more indices that must be incremented atomically</param>
		/// <exception cref="System.InvalidOperationException">If the value of at least one of the counters is already cleared.</exception>
		public void Decrement(int[] indexes)
		{
			// This uses the same all-or-nothing local copy as the batch Increment.
			var buffer = m_buffer;
			foreach (var index in indexes)
			{
				buffer = Update(buffer, index, false, true);
			}
			m_buffer = buffer;
		}

		/// <summary>Set the bit at a specific index in the bitmap</summary>
		/// <param name="index">Index of the bit in the bitmap (must be a valid index in the bloom filter)</param>
		public void Set(int index)
		{
			m_buffer = Update(m_buffer, index, true, false);
		}

		/// <summary>Set the bit at specific indices in the bitmap</summary>
		/// <param name="indexes">Indices of the bits to set</param>
		public void Set(int[] indexes)
		{
			// This uses the same local-copy pattern, but nothing here can throw on bit state.
			var buffer = m_buffer;
			foreach (var index in indexes)
			{
				buffer = Update(buffer, index, true, false);
			}
			m_buffer = buffer;
		}

		/// <summary>Clear (unset) the bit at a specific index in the bitmap</summary>
		/// <param name="index">Index of the bit in the bitmap (must be a valid index in the bloom filter)</param>
		public void Clear(int index)
		{
			m_buffer = Update(m_buffer, index, false, false);
		}

		/// <summary>Clear (unset) bits at a specific indices in the bitmap</summary>
		/// <param name="indexes">Indices of the bits to clear</param>
		public void Clear(int[] indexes)
		{
			var buffer = m_buffer;
			foreach (var index in indexes)
			{
				buffer = Update(buffer, index, false, false);
			}
			m_buffer = buffer;
		}

		/// <summary>Test if the bit at the specified index is set</summary>
		/// <param name="index">Index of the bit to check (must be a valid index in the bloom filter)</param>
		public bool Test(int index)
		{
			return Read(m_buffer, index) != 0;
		}

		/// <summary>Test if all the bits at the specified indices are set</summary>
		/// <param name="indexes">Array of indices to check (must be valid indexes in the bloom filter)</param>
		public bool Test(int[] indexes)
		{
			foreach (int index in indexes)
			{
				// The loop stops at the first clear bit. An empty array returns true.
				if (Read(index) == 0) return false;
			}
			return true;
		}

		/// <summary>Read the value of the bloom filter at a specific index</summary>
		/// <param name="index">Index of the counter to read (must be within 0 and the size of the bloom filter minus one)</param>
		/// <returns>Zero if the bit at position index is clear, non-zero if it is set</returns>
		public int Read(int index)
		{
			return Read(m_buffer, index);
		}

		/// <summary>Read multiple values from the bloom filter</summary>
		/// <param name="indexes">Array of indices to fetch (must be valid indexes in the bloom filter)</param>
		/// <param name="results">Array receiving the value read at each corresponding index in <paramref name="indexes"/></param>
		public void Read(int[] indexes, int[] results)
		{
			// The struct is copied once so every read sees the same snapshot.
			var buffer = m_buffer;
			for (int i = 0; i < indexes.Length; i++)
			{
				results[i] = Read(buffer, indexes[i]);
			}
		}

		/// <summary>Returns a copy of the bitmap</summary>
		public byte[] ToArray()
		{
			// This returns a new 16-byte array, so callers cannot change the bitmap through it.
			return m_buffer.ToByteArray();
		}

		/// <summary>Exceptional condition triggered when we try set a bit that is already set</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void FailCounterOverflow(int index)
		{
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
