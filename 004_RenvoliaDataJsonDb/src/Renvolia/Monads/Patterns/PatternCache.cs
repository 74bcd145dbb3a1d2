namespace Renvolia.Monads.Patterns
{
	using System;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>Compiles patterns into matchers of <typeparamref name="TValue"/>, and keeps the compiled matchers in a cache</summary>
	/// <typeparam name="TPattern">Type of the patterns</typeparam>
	/// <typeparam name="TValue">Type of the values that a matcher tests</typeparam>
	/// <typeparam name="TOption">Type of the two options handed to the compiler</typeparam>
	public sealed class PatternCache<TPattern, TValue, TOption>
	{
		private readonly Func<TPattern, TOption, TOption, Func<TValue, bool>> m_compiler;
		private readonly ICache<TPattern, Func<TValue, bool>> m_cache;
		private readonly TOption m_first;
		private readonly TOption m_second;

		public PatternCache(Func<TPattern, TOption, TOption, Func<TValue, bool>> compiler, ICache<TPattern, Func<TValue, bool>> cache, TOption first, TOption second)
		{
			Contract.NotNull(compiler);
			Contract.NotNull(cache);
			m_compiler = compiler;
			m_cache = cache;
			m_first = first;
			m_second = second;
		}

		/// <summary>Returns the matcher of <paramref name="pattern"/>, compiled once</summary>
		public Func<TValue, bool> ToPattern(TPattern pattern)
		{
			return m_cache.GetOrAdd(pattern, (p) => m_compiler(p, m_first, m_second));
		}
	}
}
