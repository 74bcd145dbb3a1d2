/*
 * Routes buffer requests to a set of BufferPool instances, each serving buffers of one size. The
 * constructor sorts the pools by size once and keeps a parallel size array for binary search. A
 * request goes to the smallest pool whose buffers are at least as large, and requests beyond every
 * pool get an unpooled ByteBuffer. Scrape and Dispose go through every pool in turn.
 */
namespace Renvolia.Collections.Caching
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Diagnostics;
	using System.Linq;
	using Renvolia.Diagnostics.Contracts;
	using JetBrains.Annotations;

	/// <summary>Collection de plusieurs <see cref="BufferPool"/> gérant des buffers de différentes tailles</summary>
	[DebuggerDisplay("Pools={m_pools.Length}")]
	[PublicAPI]
	public class BufferPoolCollection : IDisposable
	{

		/// <summary>Tableau contenant les tailles des buffers associées aux pools, triées dans l'ordre croissant</summary>
		private readonly int[] m_poolSizes;

		/// <summary>Liste des pools disponibles</summary>
		private readonly BufferPool[] m_pools;

		public BufferPoolCollection([NotNull] IEnumerable<BufferPool> pools)
		{
			Contract.NotNull(pools, nameof(pools));

			var arr = pools.OrderBy(p => p.BufferSize).ToArray();
			if (arr.Length == 0) throw new ArgumentException("There must be at least one pool in the list", nameof(pools));

			m_pools = arr;
			m_poolSizes = arr.Select(p => p.BufferSize).ToArray();
		}

		internal ICollection<BufferPool> Pools => m_pools;

		public BufferPoolCleanup ClearBuffers { get; private set; }

		private BufferPool FindPool(int bufferSize)
		{
			var sizes = m_poolSizes;
			// A miss returns the complement of the next larger size's index: with sizes {256,
			// 1024, 4096}, 1000 maps to 1 (the 1024 pool), and 5000 maps to 3, past the end, so
			// the method returns null.
			var idx = Array.BinarySearch(sizes, bufferSize);
			if (idx < 0) idx = ~idx; // complement
			if (idx >= sizes.Length) return null; // too big!
			return m_pools[idx];
		}

		public BufferPool GetPool(int bufferSize)
		{
			return FindPool(bufferSize);
		}

		public ByteBuffer TakeBuffer(int bufferSize)
		{
			var pool = FindPool(bufferSize);
			if (pool == null) return ByteBuffer.Create(bufferSize);
			return pool.Take();
		}

		public void Scrape()
		{
			foreach (var pool in m_pools)
			{
				pool.Scrape();
			}
		}

		public void Dispose()
		{
			if (m_pools.Length != 0)
			{
				foreach (var pool in m_pools)
				{
					// The null check lets a second Dispose pass over entries cleared by the first.
					pool?.Dispose();
				}
				Array.Clear(m_pools, 0, m_pools.Length);
			}
		}

	}

}
