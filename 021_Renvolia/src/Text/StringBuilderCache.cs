using System;
using System.Text;

namespace Renvolia.Text
{
	/// <summary>Keeps one StringBuilder per thread, so that building short strings allocates no new builder</summary>
	public static class StringBuilderCache
	{
		/// <summary>Builders that grew past this capacity are not kept</summary>
		private const int MAX_CACHED_CAPACITY = 512;

		[ThreadStatic]
		private static StringBuilder t_cached;

		/// <summary>Returns an empty builder: the cached one if it is large enough, else a new one</summary>
		public static StringBuilder Acquire(int capacity = 16)
		{
			if (capacity <= MAX_CACHED_CAPACITY)
			{
				var sb = t_cached;
				if (sb != null && capacity <= sb.Capacity)
				{
					t_cached = null;
					sb.Clear();
					return sb;
				}
			}
			return new StringBuilder(capacity);
		}

		/// <summary>Gives the builder back to the cache; it must no longer be used by the caller</summary>
		public static void Release(StringBuilder sb)
		{
			if (sb.Capacity <= MAX_CACHED_CAPACITY) t_cached = sb;
		}

		/// <summary>Returns the text of the builder, and gives the builder back to the cache</summary>
		public static string GetStringAndRelease(this StringBuilder sb)
		{
			string result = sb.ToString();
			Release(sb);
			return result;
		}

	}
}
