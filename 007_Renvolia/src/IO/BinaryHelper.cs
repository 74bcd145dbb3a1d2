using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;

namespace Renvolia.IO
{
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Helpers for manipulating streams of bytes</summary>
	public static class BinaryHelper
	{
		/// <summary>Compare two byte arrays, unsigned</summary>
		/// <param name="left">Left byte array</param>
		/// <param name="right">Right byte array</param>
		/// <returns>Negative value if <paramref name="left"/> is less than <paramref name="right"/>. Zero if both are equal. Positive is <paramref name="left"/> is greater then <paramref name="right"/>.</returns>
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public static unsafe int Compare(byte[]? left, byte[]? right)
		{
			if (left == right) return 0; // covers case where both are null !
			// A null array orders before any non-null array, even an empty one.
			if (left is null) return -1;
			if (right is null) return +1;

			fixed (byte* pa = left)
			fixed (byte* pb = right)
			{
				int len = Math.Min(left.Length, right.Length);
				// An empty array pins as a null pointer, but then len is 0 and nothing is read.
				// The result is the difference of the first unequal bytes, in -255..255.
				int c = CompareUnsafe(pa, pb, (uint) len);

				// When the common prefix is equal, the shorter input sorts first. For example,
				// {1,2} against {1,2,3} gives 2 - 3 = -1. Both lengths are non-negative ints, so
				// the difference cannot overflow.
				if (c == 0) return left.Length - right.Length;
				return c;
			}
		}

		/// <summary>Compare two operands, unsigned</summary>
		/// <param name="left">Left operand</param>
		/// <param name="right">Right operand</param>
		/// <returns>Negative value if <paramref name="left"/> is less than <paramref name="right"/>. Zero if both are equal. Positive is <paramref name="left"/> is greater then <paramref name="right"/>.</returns>
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public static unsafe int Compare(Slice left, Slice right)
		{
			// A null Array orders before any non-null one, and two null arrays compare equal
			// whatever Offset and Count hold.
			if (left.Array is null)
			{
				return right.Array is null ? 0 : -1;
			}
			if (right.Array is null)
			{
				return 1;
			}

			// Slices over the same array need only one pin, and the same offset and count means
			// the same bytes.
			if (object.ReferenceEquals(left.Array, right.Array))
			{
				if (left.Offset == right.Offset && left.Count == right.Count) return 0;

				fixed (byte* pa = left.Array)
				{
					int len = Math.Min(left.Count, right.Count);
					int c = CompareUnsafe(pa + left.Offset, pa + right.Offset, (uint) len);
					if (c == 0) return left.Count - right.Count;
					return c;
				}
			}
			else
			{
				fixed (byte* pa = left.Array)
				fixed (byte* pb = right.Array)
				{
					int len = Math.Min(left.Count, right.Count);
					int c = CompareUnsafe(pa + left.Offset, pb + right.Offset, (uint) len);

					if (c == 0) return left.Count - right.Count;
					return c;
				}
			}
		}

		///<summary>Compares two segments of a memory buffer</summary>
		/// <param name="left">Pointer to the beginning of the first buffer</param>
		/// <param name="right">Pointer to the beginning of the second buffer</param>
		/// <param name="count">Number of bytes to compare</param>
		/// <returns>0 if the all the bytes are equal, &lt; 0 if <paramref name="left"/> is less than <paramref name="right"/>; and &gt; 0 if <paramref name="left"/> is bigger than <paramref name="right"/></returns>
		/// <remarks>This method assumes that <paramref name="left"/> and <paramref name="right"/> are not null and that <paramref name="count"/> is positive non-zero.</remarks>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[SecurityCritical]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		public static unsafe int Compare(byte* left, byte* right, int count)
		{
			Contract.PointerNotNull(left, nameof(left));
			Contract.PointerNotNull(right, nameof(right));
			Contract.Positive(count);

			// The same address holds the same bytes, so the scan is skipped.
			return left == right ? 0 : CompareUnsafe(left, right, (uint) count);
		}

		/// <summary>Compares two segments of memory</summary>
		/// <param name="left">Pointer to the beginning of the first buffer</param>
		/// <param name="right">Pointer to the beginning of the second buffer</param>
		/// <param name="count">Number of bytes to compare</param>
		/// <returns>0 if the all the bytes are equal, &lt; 0 if <paramref name="left"/> is less than <paramref name="right"/>; and &gt; 0 if <paramref name="left"/> is bigger than <paramref name="right"/></returns>
		/// <remarks>This method assumes that <paramref name="left"/> and <paramref name="right"/> are not null and that <paramref name="count"/> is positive non-zero.</remarks>
		[SecurityCritical]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public static unsafe int CompareUnsafe(byte* left, byte* right, uint count)
		{
			// Reads 8 bytes at a time from any address. The caller guarantees count readable bytes
			// behind both pointers.
			while (count >= 8)
			{
				ulong xor;
				if ((xor = (ulong) (*(long*) left ^ *(long*) right)) != 0)
				{ // at least one byte is not equal

					// On a little-endian platform the lowest-addressed byte is the low-order byte
					// of the loaded value. Counting the zero low bytes of the XOR therefore gives
					// the first unequal byte. For example, xor 0xFF00 gives offset 1.
					int byteOffset = 0;
					while ((xor & 0xFF) == 0)
					{
						++byteOffset;
						xor >>= 8;
					}

					// Byte operands promote to int, so this is the unsigned byte difference, the
					// same ordering the byte loop below produces.
					return left[byteOffset] - right[byteOffset];
				}

				left += 8;
				right += 8;
				count -= 8;
			}

			// count < 8

			if (count >= 4 && *(int*) left == *(int*) right)
			{
				// Only an equal 4-byte block is skipped. If it differs, the byte loop below
				// locates the exact byte.
				left += 4;
				right += 4;
				count -= 4;
			}

			while (count-- > 0)
			{
				int c = *left++ - *right++;
				if (c != 0) return c;
			}

			return 0;
		}

		/// <summary>Check if two buffers are equal</summary>
		/// <param name="left">the first buffer to compare</param>
		/// <param name="right">the second buffer to compare</param>
		/// <returns>true if both buffers have the same content, otherwise false</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		public static bool AreEqual(byte[] left, byte[] right)
		{
			Contract.NotNull(left);
			Contract.NotNull(right);

			// Different lengths are never equal, and once lengths match the range checks in the
			// delegated overload always pass.
			return left.Length == right.Length && AreEqual(left, 0, right, 0, left.Length);
		}

		/// <summary>Check if two slices are equal</summary>
		/// <param name="left">the first slice to compare</param>
		/// <param name="right">the second slice to compare</param>
		/// <returns>true if both slices have the same content, otherwise false</returns>
		[Obsolete("Use Slice.Equals(Slice) instead")]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		public static bool AreEqual(Slice left, Slice right)
		{
			Contract.NotNull(left.Array);
			Contract.NotNull(right.Array);
			int count = left.Count;
			if (count < 0) Contract.Positive(count, nameof(left), "Size of left must be positive");
			if (left.Offset < 0 || left.Array.Length - left.Offset < count) ThrowHelper.ThrowArgumentException(nameof(left), "Offset of left must be inside the buffer");
			if (right.Offset < 0 || right.Array.Length - right.Offset < right.Count) ThrowHelper.ThrowArgumentException(nameof(right), "Offset of right must be inside the buffer");

			if (count != right.Count) return false;
			// Counts are equal here, so the same array and offset means the same bytes, and a zero
			// count is equal without reading anything.
			if (count == 0 || (left.Offset == right.Offset && left.Array == right.Array)) return true;

			return AreEqualInline(left.Array, left.Offset, right.Array, right.Offset, count);
		}

		/// <summary>Check if two segments of a buffer are equal</summary>
		/// <param name="left">the first buffer to compare</param>
		/// <param name="leftIndex">the index of the first element to compare in <paramref name="left"/></param>
		/// <param name="right">the second buffer to compare</param>
		/// <param name="rightIndex">the index of the first element to compare in <paramref name="right"/></param>
		/// <param name="count">Number of elements to compare</param>
		/// <returns>true if both segments have the same content, otherwise false</returns>
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		public static bool AreEqual(byte[] left, int leftIndex, byte[] right, int rightIndex, int count)
		{
			Contract.NotNull(left);
			Contract.NotNull(right);
			Contract.Positive(count);

			// Empty ranges, and a range compared with itself, are equal without reading memory.
			if (count == 0 || (leftIndex == rightIndex && left == right)) return true;
			if (leftIndex < 0 || left.Length - leftIndex < count) ThrowHelper.ThrowArgumentException(nameof(leftIndex));
			if (rightIndex < 0 || right.Length - rightIndex < count) ThrowHelper.ThrowArgumentException(nameof(rightIndex));

			return AreEqualInline(left, leftIndex, right, rightIndex, count);
		}

		/// <summary>
		/// Requires count &gt;= 1 and both ranges inside their arrays. Only the first and last
		/// bytes go through bounds-checked indexing, and checking both ends first rejects many
		/// unequal inputs before pinning.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public static unsafe bool AreEqualInline(byte[] left, int leftIndex, byte[] right, int rightIndex, int count)
		{
			if (left[leftIndex] != right[rightIndex]) return false;
			if (count == 1) return true;
			if (left[leftIndex + count - 1] != right[rightIndex + count - 1]) return false;
			if (count == 2) return true;

			fixed (byte* pLeft = left)
			fixed (byte* pRight = right)
			{
				// The large path's do-while compares one 32-byte block before testing its
				// condition, so it needs at least 32 bytes.
				return count < 32
					? AreEqualImpl(pLeft + leftIndex, pRight + rightIndex, count)
					: AreEqualImplLarge(pLeft + leftIndex, pRight + rightIndex, count);
			}
		}

		/// <summary>Check if two segments of a memory buffer are equal</summary>
		/// <param name="left">first buffer to compare</param>
		/// <param name="right">second buffer to compare</param>
		/// <param name="count">Number of bytes to compare</param>
		/// <returns>true if both segments have the same content, otherwise false</returns>
		[SecurityCritical]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		public static unsafe bool AreEqual(byte* left, byte* right, int count)
		{
			Contract.PointerNotNull(left, nameof(left));
			Contract.PointerNotNull(right, nameof(right));
			Contract.Positive(count);

			return AreEqualImpl(left, right, count);
		}

		/// <summary>
		/// Accepts any count from 0: 8-byte blocks, then at most one 4-, one 2- and one 1-byte
		/// step. For example, 15 = 8 + 4 + 2 + 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[SecurityCritical]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		private static unsafe bool AreEqualImpl(byte* left, byte* right, int count)
		{
			// Comparaisons par bloc de 8

			while (count >= 8)
			{
				if (*(long*) left != *(long*) right) return false;
				left += 8;
				right += 8;
				count -= 8;
			}

			// count < 8

			if (count >= 4)
			{ // bloc de 4
				if (*(int*) left != *(int*) right) return false;
				left += 4;
				right += 4;
				count -= 4;
			}

			if (count >= 2)
			{ // bloc de 2 à la fin
				if (*(short*) left != *(short*) right) return false;
				left += 2;
				right += 2;
				count -= 2;
			}

			// 1 byte max

			return count == 0 || (*left) == (*right);

		}

		/// <summary>
		/// Requires count &gt;= 32, because the first block is compared unconditionally.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[SecurityCritical]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		private static unsafe bool AreEqualImplLarge(byte* left, byte* right, int count)
		{
			{ // Comparaison par block de 32

				do
				{
					if (*(long*) left != *(long*) right || *(long*) (left + 8) != *(long*) (right + 8) || ((long*) left)[2] != ((long*) right)[2] || ((long*) left)[3] != ((long*) right)[3])
						return false;
					left += 32;
					right += 32;
					count -= 32;
				} while (count >= 32);
				// reste entre 0 et 31 octets

				while (count >= 8)
				{
					if (*(long*) left != *(long*) right) return false;
					left += 8;
					right += 8;
					count -= 8;
				}
				// reste entre 0 et 7 octets

				if (count == 0) return true;

				// Between 1 and 7 bytes remain here.
				while (count-- > 0)
				{
					if (*left != *right) return false;
					++left;
					++right;
				}

				return true;
			}
		}

		/// <summary>Search the location inside two buffers where they differs</summary>
		/// <param name="left">the first buffer to compare</param>
		/// <param name="right">the second buffer to compare</param>
		/// <returns>The index of the first different byte, or -1 if the buffers are equivalent (using the minimum of their sizes is they are different</returns>
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		public static unsafe int FindFirstDifference(byte[] left, byte[] right)
		{

			Contract.NotNull(left);
			Contract.NotNull(right);

			int len = left.Length;

			fixed (byte* pA = left)
			fixed (byte* pB = right)
			{
				int lenB = right.Length;
				if (lenB == len)
				{ // ne compare uniquement ce qu'il y a en commun

					// Same length: -1 means the buffers are identical.
					return FindFirstDifferenceImpl(pA, pB, len);
				}
				else
				{
					// The common prefix is equal, so the first difference is where the shorter
					// buffer ends. For example, {1,2,3} against {1,2} gives 2.
					if (lenB < len) len = lenB;

					lenB = FindFirstDifferenceImpl(pA, pB, len);
					if (lenB != -1) return lenB;
					return len;
				}
			}
		}

		/// <summary>Search the location inside two buffers where they differs</summary>
		/// <param name="left">Pointer to the beginning of the first buffer</param>
		/// <param name="right">Pointer to the beginning of the second buffer</param>
		/// <param name="count">Number of bytes to compare</param>
		/// <returns>The index of the first different byte, or -1 if the buffers are equivalent (using the minimum of their sizes is they are different</returns>
		[SecurityCritical]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		public static unsafe int FindFirstDifference(byte* left, byte* right, int count)
		{
			Contract.PointerNotNull(left, nameof(left));
			Contract.PointerNotNull(right, nameof(right));
			Contract.Positive(count);

			return FindFirstDifferenceImpl(left, right, count);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[SecurityCritical]
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		private static unsafe int FindFirstDifferenceImpl(byte* left, byte* right, int count)
		{
			// A zero or negative count has nothing to compare and reports no difference.
			if (count <= 0) return -1;

			byte* start = left;
			// end is the last address where an 8-byte read still fits. For count < 8 it lies
			// before start and the loop does not run.
			byte* end = start + count - 8;
			while (left <= end)
			{
				if (*(long*) left != *(long*) right)
				{
					// il y a une différence dans un bloc de 8, on passe en mode recherche
					break;
				}
				left += 8;
				right += 8;
			}
			// end becomes start + count - 4, the last address for a 4-byte read. With count 13:
			// one 8-byte read at 0, one 4-byte read at 8, then the byte loop checks offset 12.
			end += 4;
			while (left <= end)
			{
				if (*(int*) left != *(int*) right)
					break;
				left += 4;
				right += 4;
			}
			// on limite notre recherche aux buffers communs
			end = start + count;
			// A block that differed is rescanned byte by byte from its start, so the index is
			// exact, and reads stop at start + count.
			while (left < end)
			{
				if (*left != *right) return (int) (left - start);
				left++;
				right++;
			}

			return -1;

		}

	}
}
