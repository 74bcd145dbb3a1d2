namespace Renvolia.Memory
{
	using System;
	using System.Diagnostics;

	/// <summary>Fixed-size map of bits, stored in 64-bit words</summary>
	[DebuggerDisplay("Size={Size}")]
	public sealed class BitMap64
	{
		private readonly ulong[] m_words;

		/// <param name="size">Number of bits</param>
		public BitMap64(int size)
		{
			if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
			this.Size = size;
			m_words = new ulong[(size + 63) >> 6];
		}

		/// <summary>Number of bits</summary>
		public int Size { get; }

		public bool Test(int index) => (m_words[index >> 6] & (1UL << (index & 63))) != 0;

		public void Set(int index) => m_words[index >> 6] |= 1UL << (index & 63);

		public void Clear(int index) => m_words[index >> 6] &= ~(1UL << (index & 63));

		/// <summary>Clears a bit</summary>
		/// <returns>True if the bit was set</returns>
		public bool TestAndClear(int index)
		{
			ulong mask = 1UL << (index & 63);
			ref ulong word = ref m_words[index >> 6];
			bool set = (word & mask) != 0;
			word &= ~mask;
			return set;
		}

		/// <summary>Finds the first set bit from <paramref name="start"/> (included) to <paramref name="end"/> (excluded)</summary>
		/// <returns>Index of the bit, or -1 if none is set</returns>
		public long FindNext(int start, int end)
		{
			for (int i = start; i < end; i++)
			{
				ulong word = m_words[i >> 6] >> (i & 63);
				if (word == 0)
				{ // nothing more in this word
					i |= 63;
					continue;
				}
				if ((word & 1) != 0) return i;
			}
			return -1;
		}
	}
}
