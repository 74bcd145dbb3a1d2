namespace Renvolia.Web.Hosting.Profiling
{
	using System;
	using System.Linq;
	using Renvolia.Collections.Caching;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Time;
	using JetBrains.Annotations;

	/// <summary>Storage for profiling sessions, that writes them to an in-memory cache</summary>
	/// <remarks>Use the <see cref="ProfilerGuiManager"/> to read the resulting sessions</remarks>
	[UsedImplicitly]
	public class MemoryProfilingStore : IProfilingDataStore
	{

		// Various methods used to access and search for profiling data

		/// <summary>Cache of all completed sessions</summary>
		internal DynamicCache<ProfilingReport> CompletedSessions { get; }

		public MemoryProfilingStore(TimeSpan lifetime)
		{
			// Ids compare ordinally. Expiry is driven by the cache on the global clock, with the
			// sliding option passed in.
			this.CompletedSessions = new DynamicCache<ProfilingReport>(lifetime, options: DynamicCacheOptions.ExtendLifetimeWithSlidingExpiration, comparer: StringComparer.Ordinal, time: GlobalTime.Default);
		}

		/// <inheritdoc />
		public void Store(string id, ProfilingReport report)
		{
			Contract.NotNull(id, nameof(id));
			Contract.NotNull(report, nameof(report));

			// Every access locks the cache instance itself, so Store, Retrieve and Clear do not
			// interleave.
			lock(this.CompletedSessions)
			{
				this.CompletedSessions[id] = report;
			}
		}

		/// <inheritdoc />
		public ProfilingReport Retrieve(string id)
		{
			Contract.NotNull(id, nameof(id));

			lock(this.CompletedSessions)
			{
				// An unknown or expired id gives null.
				return this.CompletedSessions.TryGetValue(id, out var report) ? report : null;
			}
		}

		/// <summary>Remove all reports from the store</summary>
		public void Clear()
		{
			lock (this.CompletedSessions)
			{
				this.CompletedSessions.Clear();
			}
		}

		/// <inheritdoc />
		public IQueryable<ProfilingReport> Reports => this.CompletedSessions.Items.Select(x => x.Value).AsQueryable();

	}

}
