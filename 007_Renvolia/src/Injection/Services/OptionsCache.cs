#nullable enable

using System;
using System.Collections.Concurrent;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Injection.Services
{

	public class OptionsCache<TOptions> where TOptions : class
	{

		/// <summary>
		/// Keys are ordinal, so names are case-sensitive. Values are Lazy so the factory runs at
		/// most once per stored entry, even when GetOrAdd races: ConcurrentDictionary may build
		/// several wrappers, but only the stored one is evaluated.
		/// </summary>
		private ConcurrentDictionary<string, Lazy<TOptions>> Cache { get; } = new ConcurrentDictionary<string, Lazy<TOptions>>(StringComparer.Ordinal);

		/// <summary>
		/// Clears all options instances from the cache.
		/// </summary>
		public void Clear() => this.Cache.Clear();

		/// <summary>
		/// Gets a named options instance, or adds a new instance created with the provided factory.
		/// </summary>
		/// <param name="name">The name of the options instance.</param>
		/// <param name="createOptions">The factory used to create the options instance.</param>
		/// <returns>The options instance.</returns>
		public virtual TOptions GetOrAdd(string? name, Func<TOptions> createOptions)
		{
			Contract.NotNull(createOptions);
			// null and "" share one entry.
			name = name ?? string.Empty;
			// If createOptions throws, the default Lazy caches that exception. Later calls for the
			// same name rethrow it until the entry is removed.
			return this.Cache.GetOrAdd(name, new Lazy<TOptions>(createOptions)).Value;
		}

		/// <summary>
		/// Tries to adds a new option to the cache.
		/// </summary>
		/// <param name="name">The name of the options instance.</param>
		/// <param name="options">The options instance.</param>
		/// <returns><c>true</c> if the options was added to the cache.</returns>
		public virtual bool TryAdd(string? name, TOptions options)
		{
			Contract.NotNull(options);
			name = name ?? string.Empty;
			// An existing entry for the name is left untouched and false is returned.
			return this.Cache.TryAdd(name, new Lazy<TOptions>(() => options));
		}

		/// <summary>
		/// Tries to remove an options instance.
		/// </summary>
		/// <param name="name">The name of the options instance.</param>
		/// <returns><c>true</c> if the options was removed from the cache.</returns>
		public virtual bool TryRemove(string? name)
		{
			name = name ?? string.Empty;
			return this.Cache.TryRemove(name, out _);
		}

	}

}
