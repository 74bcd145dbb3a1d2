namespace Renvolia.Mathematics
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Walks the indexes 0 to count - 1 in a pseudo-random order: the powers of a generator of the multiplicative group modulo a prime above count</summary>
	public static class CyclicGroupIterator
	{

		/// <summary>Part of the walk that one worker takes in one shard</summary>
		/// <remarks>
		/// The shards cut the cycle into consecutive slices, and the workers of a shard take its elements in turn,
		/// so that all shards and workers together give every index once. The seed picks the generator and the
		/// starting point, so that the same seed gives the same order.
		/// </remarks>
		public static CyclicGroupIterator<T> Iterate<T>(ulong count, Func<ulong, T> selector, int shard, int shards, int worker, int workers, int seed)
		{
			Contract.NotNull(selector, nameof(selector));
			Contract.Positive(shards, nameof(shards));
			Contract.Positive(workers, nameof(workers));
			if (shard < 0 || shard >= shards) throw new ArgumentOutOfRangeException(nameof(shard));
			if (worker < 0 || worker >= workers) throw new ArgumentOutOfRangeException(nameof(worker));

			ulong prime = NextPrime(count);
			ulong length = prime - 1;
			ulong generator = FindGenerator(prime, (uint) seed);
			ulong first = 1 + ((uint) seed * 2654435761UL) % length;
			ulong from = length * (ulong) shard / (ulong) shards;
			ulong to = length * (ulong) (shard + 1) / (ulong) shards;
			return new CyclicGroupIterator<T>(count, selector, prime, generator, first, from, to, worker, workers);
		}

		internal static ulong MulMod(ulong a, ulong b, ulong m)
		{
			// operands stay under 2^32, so the product fits
			return (a * b) % m;
		}

		internal static ulong PowMod(ulong x, ulong n, ulong m)
		{
			ulong r = 1 % m;
			x %= m;
			while (n > 0)
			{
				if ((n & 1) != 0) r = MulMod(r, x, m);
				x = MulMod(x, x, m);
				n >>= 1;
			}
			return r;
		}

		/// <summary>Smallest prime strictly above value (2 for 0 and 1)</summary>
		private static ulong NextPrime(ulong value)
		{
			ulong p = value + 1;
			if (p <= 2) return 2;
			if ((p & 1) == 0) p++;
			while (!IsPrime(p)) p += 2;
			return p;
		}

		private static bool IsPrime(ulong n)
		{
			if (n < 2) return false;
			for (ulong d = 2; d * d <= n; d++)
			{
				if (n % d == 0) return false;
			}
			return true;
		}

		/// <summary>A generator of the group modulo prime: g^((p-1)/q) is not 1 for any prime factor q of p - 1. The seed chooses where the search starts.</summary>
		private static ulong FindGenerator(ulong prime, uint seed)
		{
			if (prime <= 3) return prime - 1;

			var factors = new List<ulong>();
			ulong rest = prime - 1;
			for (ulong d = 2; d * d <= rest; d++)
			{
				if (rest % d != 0) continue;
				factors.Add(d);
				while (rest % d == 0) rest /= d;
			}
			if (rest > 1) factors.Add(rest);

			ulong candidates = prime - 2; // 2 .. p-1
			for (ulong i = 0; i < candidates; i++)
			{
				ulong g = 2 + (seed + i) % candidates;
				bool ok = true;
				foreach (var q in factors)
				{
					if (PowMod(g, (prime - 1) / q, prime) == 1) { ok = false; break; }
				}
				if (ok) return g;
			}
			throw new InvalidOperationException("No generator found modulo " + prime);
		}

	}

	/// <summary>One worker's part of a shard of a cyclic walk (see <see cref="CyclicGroupIterator.Iterate{T}"/>)</summary>
	public sealed class CyclicGroupIterator<T> : IEnumerable<T>
	{
		private readonly ulong m_count;
		private readonly Func<ulong, T> m_selector;
		private readonly ulong m_prime;
		private readonly ulong m_generator;
		private readonly ulong m_first;
		private readonly ulong m_from;
		private readonly ulong m_to;
		private readonly ulong m_worker;
		private readonly ulong m_workers;

		internal CyclicGroupIterator(ulong count, Func<ulong, T> selector, ulong prime, ulong generator, ulong first, ulong from, ulong to, int worker, int workers)
		{
			m_count = count;
			m_selector = selector;
			m_prime = prime;
			m_generator = generator;
			m_first = first;
			m_from = from;
			m_to = to;
			m_worker = (ulong) worker;
			m_workers = (ulong) workers;
		}

		public IEnumerator<T> GetEnumerator()
		{
			// position k of the cycle holds first * g^k (mod p), a value from 1 to p - 1 whose index is that value minus one;
			// values past count are skipped
			ulong k = m_from + m_worker;
			if (k >= m_to) yield break;
			ulong step = CyclicGroupIterator.PowMod(m_generator, m_workers, m_prime);
			ulong x = CyclicGroupIterator.MulMod(m_first, CyclicGroupIterator.PowMod(m_generator, k, m_prime), m_prime);
			for (; k < m_to; k += m_workers)
			{
				if (x - 1 < m_count) yield return m_selector(x - 1);
				x = CyclicGroupIterator.MulMod(x, step, m_prime);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
