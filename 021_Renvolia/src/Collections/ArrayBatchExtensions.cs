namespace Renvolia.Collections
{
	using System;
	using System.Collections.Generic;

	/// <summary>Splits arrays into consecutive batches</summary>
	public static class ArrayBatchExtensions
	{
		/// <summary>Returns the items of an array, in order, as arrays of at most <paramref name="batchSize"/> items; only the last one may be shorter</summary>
		public static IEnumerable<T[]> BatchArray<T>(this T[] items, int batchSize)
		{
			if (items == null) throw new ArgumentNullException(nameof(items));
			if (batchSize <= 0) throw new ArgumentOutOfRangeException(nameof(batchSize), batchSize, "The batch size must be positive");
			for (int i = 0; i < items.Length; i += batchSize)
			{
				var batch = new T[Math.Min(batchSize, items.Length - i)];
				Array.Copy(items, i, batch, 0, batch.Length);
				yield return batch;
			}
		}
	}
}
