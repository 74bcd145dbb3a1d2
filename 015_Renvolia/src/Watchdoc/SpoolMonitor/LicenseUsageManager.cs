/*
 * Tracks how many license units are in use in each named category and grants or refuses new ones
 * against that category's LicenseCounter. SetMeters builds one UsageMeter per category under a
 * global write lock and bumps a generation number. AllocateOne finds the meter under a global read
 * lock, then counts one unit under the meter's own lock. It returns a Registration stamped with
 * the current generation. Disposing that Registration calls Release, which gives the unit back
 * only if no SetMeters call has happened since.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Licensing;
using Renvolia.Threading;

namespace Renvolia.Watchdoc.SpoolMonitor
{

	/// <summary>Manages all licensing problems within WatchDoc</summary>
	[DebuggerDisplay("Generation={m_generation}")]
	public sealed class LicenseUsageManager
	{
		/// <summary>
		/// Shared log sink. Each log call below first checks its level flag, so the message string
		/// is only built when that level is on.
		/// </summary>
		private static readonly SiouxSink Sioux =  new SiouxSink("LIC", "LicenseUsageManager");

		#region Private Classes...

		/// <summary>Holds the information about a license counter category</summary>
		[DebuggerDisplay("Category={m_category}, Used={m_used}, Counter={m_counter.ToString(),nq}")]
		sealed class UsageMeter 
		{
			private readonly string m_category;
			private readonly LicenseCounter m_counter;
			/// <summary>
			/// Guarded by m_lock. It never goes below zero, because TryReleaseOne refuses to
			/// decrement at zero.
			/// </summary>
			private int m_used;
			/// <summary>
			/// Each meter has its own lock, so counting in one category takes only this lock and
			/// not the manager's global lock.
			/// </summary>
			private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

			public UsageMeter(string category, LicenseCounter counter) 
			{
				m_category = category;
				m_counter = counter;
			}

			/// <summary>Category name</summary>
			public string Category
			{
				get { return m_category; }
			}

			/// <summary>Token bucket for the category count</summary>
			public LicenseCounter Counter
			{
				get { return m_counter; }
			}

			/// <summary>Amount of counters currently allocated</summary>
			public int InUse
			{
				get
				{
					// Tells an attached debugger that evaluating this getter may wait on another
					// thread, since it takes the meter's lock.
					Debugger.NotifyOfCrossThreadDependency();
					using (ThreadMaster.GetReadLock(m_lock))
					{
						return m_used;
					}
				}
			}

			/// <summary>Amount of meters that can still be used</summary>
			public int? Remaining
			{
				get
				{
					Debugger.NotifyOfCrossThreadDependency();
					using (ThreadMaster.GetReadLock(m_lock))
					{
						LicenseCounter counter = this.m_counter;
						return counter.Remaining(this.m_used);
					}
				}
			}

			/// <summary>
			/// The candidate count is tested and stored under one write lock, so two threads cannot
			/// both pass the check for the last unit. With m_used = 2, the counter is asked about
			/// 3, and m_used becomes 3 only if CanSatisfy accepts it.
			/// </summary>
			public bool TryAllocateOne()
			{
				bool success = false;
				{
					using (ThreadMaster.GetWriteLock(m_lock))
					{
						int newUsed = m_used + 1;
						if (m_counter.CanSatisfy(newUsed))
						{
							m_used = newUsed;
							success = true;
						}
					}
				}
				return success;
			}

			/// <summary>
			/// Returns false rather than going negative when nothing is allocated. An extra release
			/// therefore only produces an error log in Release.
			/// </summary>
			public bool TryReleaseOne()
			{
				bool success = false;
				using (ThreadMaster.GetWriteLock(m_lock))
				{
					if (m_used > 0)
					{
						m_used -= 1;
						success = true;
					}
				}

				return success;
			}
		}

		#endregion

		#region Private Fields...

		/// <summary>Thread safety for access to global objects</summary>
		readonly ReaderWriterLockSlim m_globalLock = new ReaderWriterLockSlim();

		/// <summary>Map of counters per categories</summary>
		readonly Dictionary<string, UsageMeter> m_categories = new Dictionary<string, UsageMeter>(StringComparer.Ordinal);

		/// <summary>Generation ID of the license, to invalidate registrations when a license is updated</summary>
		private int m_generation;

		#endregion

		#region Public Methods...

		/// <summary>
		/// Reached only from Registration.Dispose. A registration from an older generation is
		/// ignored, so it cannot decrement meters that SetMeters has rebuilt with fresh counts. A
		/// category missing from the current map throws.
		/// </summary>
		private void Release(Registration reg)
		{
			if (reg.Generation != m_generation) return; // a new license has been registered since; this is a no-op

			UsageMeter meter;
			using (ThreadMaster.GetReadLock(m_globalLock))
			{
				if (!m_categories.TryGetValue(reg.Category, out meter))
				{
					throw new InvalidOperationException("Unknown license counter category '"+reg.Category+"'");
				}
			}

			if (!meter.TryReleaseOne())
			{
				if (Sioux.IsError) Sioux.Error("Failed to release the license of category " + meter.Category + " and key " + reg.Key);
			}
			else if (Sioux.IsDebug)
			{
				Sioux.Debug($"The license of category '{meter.Category}' has been successfully released : in use={meter.InUse}, remaining={meter.Remaining} (key={reg.Key})");
			}
		}

		/// <summary>
		/// Never returns null. An unknown category yields a denied Registration unless
		/// throwIfDenied is set. The meter is captured under the global read lock but allocated
		/// after it is released, so a concurrent SetMeters may discard that meter. Its registration
		/// then carries the old generation and its release is ignored.
		/// </summary>
		public Registration AllocateOne(string category, string key, bool throwIfDenied = false)
		{
			Contract.NotNull(category, nameof(category));
			Contract.NotNull(key, nameof(key));

			UsageMeter meter;
			using (ThreadMaster.GetReadLock(m_globalLock))
			{
				if (!m_categories.TryGetValue(category, out meter))
				{
					if (throwIfDenied)
					{
						throw new InvalidOperationException("Cannot grant license to " + key + " in non-existing category " + category);
					}
					return new Registration(category, key, false, this, m_generation);
				}
			}

			bool success = meter.TryAllocateOne();

			if (!success && throwIfDenied)
			{
				throw new InvalidOperationException("Cannot grant any more license in category " + category + " to " + key);
			}

			if (success)
			{
				if (Sioux.IsDebug) Sioux.Debug($"The license of category '{meter.Category}' has been successfully allocated : in use={meter.InUse}, remaining={meter.Remaining} (key={key})");
			}
			else
			{
				if (Sioux.IsWarning) Sioux.Warning($"License allocation failed : category '{meter.Category}', in use={meter.InUse}, remaining={meter.Remaining} (key={key})");
			}

			// Stamped with the generation read now. Both granted and denied results are returned,
			// and only granted ones give a unit back on Dispose.
			return new Registration(category, key, success, this, m_generation);
		}

		/// <summary>
		/// Returns -1 for an unknown category, unless throwIfDenied is set. Otherwise it returns
		/// whatever the category's counter computes from the current usage, which may be null.
		/// </summary>
		public int? Remaining(string category, bool throwIfDenied = false)
		{
			Contract.NotNull(category, nameof(category));

			UsageMeter meter;
			using (ThreadMaster.GetReadLock(m_globalLock))
			{
				if (!m_categories.TryGetValue(category, out meter))
				{
					if (throwIfDenied)
					{
						throw new InvalidOperationException("Cannot return remaining license count for non-existing category " + category);
					}
					return -1;
				}
			}
			return meter.Remaining;
		}

		/// <summary>
		/// Returns -1 for an unknown category unless throwIfDenied is set. Otherwise it returns the
		/// meter's current count taken under its lock.
		/// </summary>
		public int InUse(string category, bool throwIfDenied = false)
		{
			UsageMeter meter;
			using (ThreadMaster.GetReadLock(m_globalLock))
			{
				if (!m_categories.TryGetValue(category, out meter))
				{
					if (throwIfDenied)
					{
						throw new InvalidOperationException("Cannot return in use license count for non-existing category " + category);
					}
					return -1;
				}
			}
			return meter.InUse;
		}

		/// <summary>
		/// Returns the configured limit rather than the usage: null for an infinite counter, and -1
		/// for an unknown category.
		/// </summary>
		public int? Counter(string category, bool throwIfDenied = false)
		{
			Contract.NotNull(category, nameof(category));

			UsageMeter meter;
			using (ThreadMaster.GetReadLock(m_globalLock))
			{
				if (!m_categories.TryGetValue(category, out meter))
				{
					if (throwIfDenied)
					{
						throw new InvalidOperationException("Cannot return in use license count for non-existing category " + category);
					}
					return -1;
				}
			}

			return meter.Counter.IsInfinite ? null : (int?) meter.Counter.Value;
		}

		/// <summary>
		/// Replaces every meter at once, so all usage counts restart at zero and earlier
		/// registrations become inert through the generation bump. After the loop a "ProxyQueue"
		/// meter with an infinite counter is always added, overwriting any supplied counter of that
		/// name.
		/// </summary>
		public void SetMeters(IEnumerable<KeyValuePair<string, LicenseCounter>> counters)
		{
			Contract.NotNull(counters, nameof(counters));

			using (ThreadMaster.GetWriteLock(m_globalLock))
			{
				++m_generation;
				m_categories.Clear();

				foreach (var pair in counters)
				{
					var meter = new UsageMeter(pair.Key, pair.Value);
					// The indexer is used rather than Add, so a duplicate key keeps the last pair
					// instead of throwing.
					m_categories[meter.Category] = meter;
				}

				// Virtual categories
				m_categories["ProxyQueue"] = new UsageMeter("ProxyQueue", LicenseCounter.Infinite);
			}
		}

		#endregion

		#region Nested Class: Registration

		/// <summary>Represents a registration into this service</summary>
		[DebuggerDisplay("Category={Category}, Key={Key}, Granted={Granted}, Disposed={m_disposed}")]
		public sealed class Registration : IDisposable
		{
			/// <summary>
			/// Holds STATE_ACTIVE (0) until the first Dispose, then STATE_RELEASED (1). It is
			/// changed only through Interlocked and read through Volatile.
			/// </summary>
			private int m_disposed;

			internal Registration(string category, string key, bool granted, LicenseUsageManager mgr, int generation)
			{
				this.Category = category;
				this.Key = key;
				this.Granted = granted;
				this.Manager = mgr;
				this.Generation = generation;
			}

			public void Dispose()
			{
				// The atomic swap returns the previous state, so only the first of several or
				// concurrent Dispose calls sees STATE_ACTIVE and releases.
				if (Interlocked.Exchange(ref m_disposed, STATE_RELEASED) == STATE_ACTIVE)
				{ // first time only !
					if (this.Granted)
					{
						// Cleared before Release, so Granted reads false once the unit has been
						// handed back.
						this.Granted = false;
						this.Manager.Release(this);
					}
				}
			}

			private LicenseUsageManager Manager { get; }

			/// <summary>Category name of the license</summary>
			public string Category { get; }

			/// <summary>Client-specific key</summary>
			public string Key { get; }

			/// <summary>True is the license has been granted</summary>
			public bool Granted { get; private set; }

			/// <summary>Generation of the license in use</summary>
			internal int Generation { get; set; }

			/// <summary>
			/// Becomes false as soon as Dispose starts, even for a registration that was never
			/// granted.
			/// </summary>
			public bool Active => Volatile.Read(ref this.m_disposed) == STATE_ACTIVE;

			private const int STATE_ACTIVE = 0;
			private const int STATE_RELEASED = 1;
		}

		#endregion

	}

}
