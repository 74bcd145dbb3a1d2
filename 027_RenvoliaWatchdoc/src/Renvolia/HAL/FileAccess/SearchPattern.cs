namespace Renvolia.HAL.FileAccess
{
	/// <summary>Byte pattern searched in an editable file, with the tables that a search may use to skip ahead (forward) or back (reverse)</summary>
	public sealed class SearchPattern
	{
		/// <summary>Bytes of the pattern</summary>
		public byte[] Pattern;

		/// <summary>Number of bytes of the pattern</summary>
		public int Length;

		public ulong BloomTable;

		public ulong ReverseBloomTable;

		public int[] Skip;

		public int[] ReverseSkip;

		/// <summary>The same pattern over its pinned bytes</summary>
		public unsafe UnsafeSearchPattern ToUnsafe(byte* pattern)
		{
			return new UnsafeSearchPattern
			{
				SPattern = this.Pattern.AsSlice(),
				PPattern = pattern,
				Length = this.Length,
				BloomTable = this.BloomTable,
				ReverseBloomTable = this.ReverseBloomTable,
				Skip = this.Skip,
				ReverseSkip = this.ReverseSkip,
			};
		}
	}

	/// <summary><see cref="SearchPattern"/> whose bytes are pinned while a search runs</summary>
	public unsafe struct UnsafeSearchPattern
	{
		public Slice SPattern;

		/// <summary>Pinned bytes of the pattern</summary>
		public byte* PPattern;

		public int Length;

		public ulong BloomTable;

		public ulong ReverseBloomTable;

		public int[] Skip;

		public int[] ReverseSkip;
	}

	/// <summary>Finds a pattern in a block of memory</summary>
	public static unsafe class BinarySearcher
	{
		/// <summary>Offset of the first occurrence of the pattern in the <paramref name="length"/> bytes at <paramref name="data"/>, or -1</summary>
		public static long Search(UnsafeSearchPattern pattern, byte* data, long length)
		{
			for (long i = 0; i + pattern.Length <= length; i++)
			{
				if (Matches(pattern, data + i)) return i;
			}
			return -1;
		}

		/// <summary>Offset of the last occurrence of the pattern in the <paramref name="length"/> bytes at <paramref name="data"/>, or -1</summary>
		public static long ReverseSearch(UnsafeSearchPattern pattern, byte* data, long length)
		{
			for (long i = length - pattern.Length; i >= 0; i--)
			{
				if (Matches(pattern, data + i)) return i;
			}
			return -1;
		}

		private static bool Matches(UnsafeSearchPattern pattern, byte* at)
		{
			for (int j = 0; j < pattern.Length; j++)
			{
				if (at[j] != pattern.PPattern[j]) return false;
			}
			return true;
		}
	}
}
