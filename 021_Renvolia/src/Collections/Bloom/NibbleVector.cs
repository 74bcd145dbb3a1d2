namespace Renvolia.Collections.Bloom
{
	using System.Runtime.CompilerServices;
	using Renvolia.Diagnostics.Contracts;
	using SystemBuffer = System.Buffer;

	/// <summary>Bit-map where every element is a nibble</summary>
	/// <remarks>Optimized for counting filters</remarks>
	public sealed class NibbleVector : IBloomBitmap
	{

		private byte[] m_buffer;
		private int m_offset;
		private int m_size;
		private int m_capacity;

		/// <summary>Create a new nibble bitmap with a specified element count</summary>
		/// <param name="capacity">Number of 4-bit counters in this vector</param>
		public NibbleVector(int capacity)
		{
			Contract.Positive(capacity, nameof(capacity));

			m_capacity = capacity;
			// Two counters fit per byte, rounded up: 5 counters need (5 + 1) >> 1 = 3 bytes.
			m_size = (capacity + 1) >> 1;
			m_buffer = new byte[m_size];
		}

		/// <summary>Create a vector from an existing buffer</summary>
		/// <param name="buffer">Pre-existing buffer</param>
		public NibbleVector(byte[] buffer)
		{
			Contract.NotNull(buffer, nameof(buffer));
			// Capacity is twice the byte length, and this cap keeps buffer.Length << 1 within int
			// range.
			Contract.LessOrEqual(buffer.Length, 1024 * 1024 * 1024 - 1, nameof(buffer), "Buffer size cannot exceed 1GB");
			m_buffer = buffer;
			m_size = buffer.Length;
			// A capacity derived from a raw buffer is always even, since each byte holds two
			// counters.
			m_capacity = buffer.Length << 1;
		}

		/// <summary>Create a vector from an existing buffer</summary>
		/// <param name="buffer">Pre-existing buffer</param>
		/// <remarks>The buffer will be liked for future use, and thus must not be mutable!</remarks>
		public NibbleVector(Slice buffer)
		{
			Contract.NotNull(buffer.Array, nameof(buffer));
			Contract.LessOrEqual(buffer.Count, 1024 * 1024 * 1024 - 1, nameof(buffer), "Buffer size cannot exceed 1GB");

			// The caller's array is shared rather than copied, and every index computation adds
			// m_offset.
			m_buffer = buffer.Array;
			m_offset = buffer.Offset;
			m_size = buffer.Count;
			m_capacity = buffer.Count << 1;
		}

		/// <summary>Number of bits used to count each pseudo-element of the bitmap (equal to 4)</summary>
		public int BitSize => 4;

		/// <summary>Gets the number of counters (capacity) of this bitmap</summary>
		public int Capacity => m_capacity;

		/// <summary>Gets the size, in bytes, of the bitmap buffer</summary>
		public int Bytes => m_size;

		/// <summary>Resize the bitmap</summary>
		/// <param name="newCapacity">New capacity of the bitmap</param>
		/// <remarks>This method preserves existing counters, but any added space is reset to all O's</remarks>
		public void Resize(int newCapacity)
		{
			if (newCapacity < 0) throw new System.ArgumentException("New capacity must be a positive integer", nameof(newCapacity));

			m_capacity = newCapacity;
			var newByteSize = (newCapacity + 1) >> 1;
			// A capacity change within the same byte count, such as 5 to 6, keeps the current
			// buffer and offset without reallocating.
			if (newByteSize == m_size) return;

			var newBuffer = new byte[newByteSize];
			// Only what fits is copied, so growing zero-fills the new counters and shrinking drops
			// trailing bytes.
			SystemBuffer.BlockCopy(m_buffer, m_offset, newBuffer, 0, System.Math.Min(m_size, newByteSize));
			m_buffer = newBuffer;
			m_offset = 0;
			m_size = newByteSize;
		}

		/// <summary>Increment the value of the counter at a specific index.</summary>
		/// <param name="index">The index of the counter within this bitmap to increment (must be a valid index in the vector)</param>
		/// <exception cref="System.InvalidOperationException">If the value of the counter is already equal to 15.</exception>
		public void Increment(int index)
		{
			// Even indices use the high nibble and odd indices the low one. Index 3 is byte 1, low
			// nibble.
			int offset = (index >> 1) + m_offset;
			var buffer = m_buffer;
			int counters = buffer[offset];
			if ((index & 1) != 0)
			{ // low
				// A low nibble at 15 would carry into the neighbouring high nibble, so this throws
				// instead.
				if ((counters & 0xF) == 0xF) FailCounterOverflow(index);
				buffer[offset] = (byte)(counters + 0x1);
			}
			else
			{ // high
				// The high nibble is 15 exactly when the byte is 0xF0 or more, and adding 0x10
				// would wrap the byte.
				if (counters >= 0xF0) FailCounterOverflow(index);
				buffer[offset] = (byte)(counters + 0x10);
			}
		}

		/// <summary>Increment the value of multiple counters at once (only if unset)</summary>
		/// <param name="indexes">One or more indices that must be incremented atomically</param>
		/// <exception cref="System.InvalidOperationException">If the value of at least one of the counters is already equal to 15.</exception>
		public void Increment(int[] indexes)
		{
			// Indices are applied one by one, so a duplicate index is incremented twice.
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

		/// <summary>Decrement the value of the counter at a specific index.</summary>
		/// <param name="index">The index of the counter within this bitmap to safely decrement (must be a valid index in the vector)</param>
		/// <exception cref="System.InvalidOperationException">If the value of the counter is already equal to zero.</exception>
		public void Decrement(int index)
		{
			int offset = (index >> 1) + m_offset;
			var buffer = m_buffer;
			int counters = buffer[offset];
			if ((index & 1) != 0)
			{ // low
				// A low nibble at 0 would borrow from the neighbouring high nibble.
				if ((counters & 0xF) == 0) FailCounterUnderflow(index);
				buffer[offset] = (byte)(counters - 0x1);
			}
			else
			{ // high
				// The high nibble is zero exactly when the byte is below 0x10.
				if (counters < 0x10) FailCounterUnderflow(index);
				buffer[offset] = (byte)(counters - 0x10);
			}
		}

		/// <summary>Decrement the value of multiple counters at once</summary>
		/// <param name="indexes">One or more indices that must be decremented atomically</param>
		/// <exception cref="System.InvalidOperationException">If the value of at least one of the counters already equal to zero.</exception>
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

		/// <summary>Set the counter at a specific index</summary>
		/// <param name="index">Index of the counter to set (must be a valid index in the vector)</param>
		public void Set(int index)
		{
			int offset = (index >> 1) + m_offset;
			var buffer = m_buffer;
			int counters = buffer[offset];
			// The counter is overwritten with exactly 1 and the other nibble is kept. A counter at
			// 15 throws instead.
			if ((index & 1) != 0)
			{ // low
				if ((counters & 0xF) == 0xF) FailCounterOverflow(index);
				buffer[offset] = (byte)((counters & 0xF0) + 0x1);
			}
			else
			{ // high
				if (counters >= 0xF0) FailCounterOverflow(index);
				buffer[offset] = (byte)((counters & 0xF) + 0x10);
			}
		}

		/// <summary>Set all the counters at specific indices</summary>
		/// <param name="indexes">Indices of the counters to increment</param>
		public void Set(int[] indexes)
		{
			foreach (var index in indexes)
			{
				Set(index);
			}
		}

		/// <summary>Clear the counter at a specific index</summary>
		/// <param name="index">Index of the counter to clear (must be a valid index in the vector)</param>
		public void Clear(int index)
		{
			int offset = (index >> 1) + m_offset;
			var buffer = m_buffer;
			int counters = buffer[offset];
			if ((index & 1) != 0)
			{ // low
				// Only the addressed nibble is zeroed. The neighbouring counter in the same byte
				// is kept.
				buffer[offset] = (byte)(counters & 0xF0);
			}
			else
			{ // high
				buffer[offset] = (byte)(counters & 0xF);
			}
		}

		/// <summary>Clear all the counters at specific indices</summary>
		/// <param name="indexes">Indices of the counters to reset</param>
		public void Clear(int[] indexes)
		{
			foreach (var index in indexes)
			{
				Clear(index);
			}
		}

		/// <summary>Test if the counter at the specified index is set</summary>
		/// <param name="index">Index of the counter to check (must be a valid index in the vector)</param>
		public bool Test(int index)
		{
			var x = m_buffer[(index >> 1) + m_offset];
			// The high nibble is non-zero exactly when the byte exceeds 0xF.
			if ((index & 1) == 0) { return x > 0xF; } else { return (x & 0xF) > 0; }
		}

		/// <summary>Test if all the counters at the specified indices are set</summary>
		/// <param name="indexes">Array of indices to check (must be valid indexes in the vector)</param>
		public bool Test(int[] indexes)
		{
			foreach (int index in indexes)
			{
				if (!Test(index))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>Read the value of the counter at a specific index</summary>
		/// <param name="index">Index of the counter to read (must be within 0 and the size of the vector minus one)</param>
		/// <returns>Value (0..15) of the counter at position index</returns>
		public int Read(int index)
		{
			var x = m_buffer[(index >> 1) + m_offset];
			// For byte 0xA3, index 0 reads 10 and index 1 reads 3.
			if ((index & 1) == 0) { return x >> 4; } else { return x & 0xF; }
		}

		/// <summary>Read multiple values from the vector</summary>
		/// <param name="indexes">Array of indices to fetch (must be valid indexes in the vector)</param>
		/// <param name="results">Array receiving the value read at each corresponding index in <paramref name="indexes"/></param>
		public void Read(int[] indexes, int[] results)
		{
			for (int i = 0; i < indexes.Length; i++)
			{
				results[i] = Read(indexes[i]);
			}
		}

		/// <summary>Returns a copy of the vector</summary>
		public byte[] ToArray()
		{
			var bytes = new byte[m_size];
			System.Array.Copy(m_buffer, m_offset, bytes, 0, m_size);
			return bytes;
		}

		/// <summary>Exceptional condition triggered when we try increment a counter that is already 15</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void FailCounterOverflow(int index)
		{
			// The throw is kept out of line so the counter paths stay small.
			throw new System.InvalidOperationException($"Cannot increment counter above value 15 at {index}");
		}

		/// <summary>Exceptional condition triggered when we try decrement a counter that is already 0</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void FailCounterUnderflow(int index)
		{
			throw new System.InvalidOperationException($"Cannot decrement counter below value 0 at {index}");
		}

	}

}
