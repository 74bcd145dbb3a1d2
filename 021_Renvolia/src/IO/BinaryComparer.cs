/*
 * Compares byte arrays by content through one shared instance: ordering and equality go to
 * BinaryHelper, and hashing uses a Murmur3 pass seeded with zero.
 */
using System.Collections.Generic;

namespace Renvolia.IO
{
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.IO.Hashing;
	using Renvolia.Runtime;

	/// <summary>
	/// Helper class that allows the comparison of byte buffers
	/// </summary>
	[PublicAPI]
	public sealed class BinaryComparer : IComparer<byte[]>, IEqualityComparer<byte[]>
	{
		public static readonly BinaryComparer Default = new BinaryComparer();

		private BinaryComparer() { }

		[MustUseReturnValue]
		public int Compare(byte[]? x, byte[]? y) => BinaryHelper.Compare(x, y);

		public bool Equals(byte[]? x, byte[]? y)
		{
			return x == y || (x != null && y != null && BinaryHelper.AreEqual(x, y));
		}

		public int GetHashCode([DisallowNull] byte[] obj)
		{
			// Masking with int.MaxValue clears the sign bit, so hash codes are never negative.
			return unchecked((int) Murmur3Hash32.Continue(0, obj) & int.MaxValue);
		}
	}
}
