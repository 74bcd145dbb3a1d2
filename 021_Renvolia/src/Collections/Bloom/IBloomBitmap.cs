namespace Renvolia.Collections.Bloom
{
	/// <summary>Slots of a Bloom filter: one bit each, or a small counter each for the filters that support deletion</summary>
	public interface IBloomBitmap
	{
		/// <summary>Number of bits of each slot</summary>
		int BitSize { get; }

		/// <summary>Number of slots</summary>
		int Capacity { get; }

		/// <summary>Size of the bitmap, in bytes</summary>
		int Bytes { get; }

		void Resize(int newCapacity);

		void Increment(int index);

		void Increment(int[] indexes);

		void Decrement(int index);

		void Decrement(int[] indexes);

		void Set(int index);

		void Set(int[] indexes);

		void Clear(int index);

		void Clear(int[] indexes);

		/// <summary>True if the slot is not zero</summary>
		bool Test(int index);

		/// <summary>True if none of the slots is zero</summary>
		bool Test(int[] indexes);

		int Read(int index);

		void Read(int[] indexes, int[] results);

		byte[] ToArray();
	}
}
