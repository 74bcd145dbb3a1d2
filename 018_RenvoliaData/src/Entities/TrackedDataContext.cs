namespace Renvolia.Data.Entities
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data.Common;
	using System.Diagnostics;
	using System.Threading;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
    using Renvolia.Serialization;
    using Renvolia.Threading.Tasks;
    using Renvolia.Tools;

	/// <summary>
	/// Keeps one TrackedEntity per entity type and tracking id. It records which entries have
	/// pending changes and wakes threads blocked in WaitForChange when something changes.
	/// </summary>
	[DebuggerDisplay("Count={m_trackedEntites.Count}, ChangeCounter={m_changeCounter}, LastUpdateCounter={m_lastUpdateCounter}, IsCommiting={m_isCommiting}")]
	public sealed class TrackedDataContext
	{

		#region Private Members...

		/// <summary>
		/// Guards the per-type stores. When both locks are needed, m_pulse is taken first and
		/// m_lock inside it, as in CommitChanges. Nothing takes them in the reverse order, because
		/// Track releases m_lock before it notifies.
		/// </summary>
		private readonly object m_lock = new object();
		// we need a special object to be used as a "Pulse Monitor"
		private readonly object m_pulse = new object();

		// The tracked info is stored in memory as a Dictionary<Type, Dictionnary<string, TrackEntity>>
		// Which maps { TypeOfInfoClass => { TrackedId => Tracking }
		// There is a default Comparer for Types
		private readonly Dictionary<Type, Dictionary<string, TrackedEntity>> m_trackedEntites = new Dictionary<Type, Dictionary<string, TrackedEntity>>(TypeEqualityComparer.Default);

		/// <summary>
		/// Bumped once each time an entity goes from not scheduled to scheduled. When it equals
		/// m_lastUpdateCounter, nothing is pending.
		/// </summary>
		private long m_changeCounter;

		/// <summary>
		/// Set to m_changeCounter when a commit takes its snapshot. Any later bump makes the two
		/// differ again.
		/// </summary>
		private long m_lastUpdateCounter;

		private bool m_disallowDeletion;

		private bool m_isCommiting;

		#endregion

		#region Properties...

		public object Lock { get { return m_lock; } }

		public bool DisallowDeletion { get { return m_disallowDeletion; } set { m_disallowDeletion = value; } }

		#endregion

		#region Helper Methods...

		/// <summary>Throws an error if the entity is already tracked by another context</summary>
		private void CheckIsNotTracked(ITrackableEntityInfo entity)
		{
			Contract.NotNull(entity, nameof(entity));
			if (entity.ChangeTracker != null)
				throw new InvalidOperationException("Entity '" + entity.GetTrackingId() + "'is already tracked");
		}

		/// <summary>Throws an error if the entity is not currently tracker by us</summary>
		private void CheckIsTrackedByUs(ITrackableEntityInfo entity)
		{
			Contract.NotNull(entity, nameof(entity));
			var tracked = entity.ChangeTracker;
			if (tracked == null)
				throw new InvalidOperationException("Entity '" + entity.GetTrackingId() + "'is currently not tracked");
			if (!object.ReferenceEquals(tracked.DataContext, this))
				throw new InvalidOperationException("Entity '" + entity.GetTrackingId() + "'is tracked by another tracker");
		}

		/// <summary>Thros an exception if the entity is currently traked by another tracker</summary>
		private void CheckIsNotTrackedByAnother(ITrackableEntityInfo entity)
		{
			Contract.NotNull(entity, nameof(entity));
			var tracked = entity.ChangeTracker;
			if (tracked != null && !object.ReferenceEquals(tracked.DataContext, this))
				throw new ArgumentException("Entity is tracked by another tracker", nameof(entity));
		}

		/// <summary>Notify the tracker that an entity (or its pending operation) has changed</summary>
		/// <param name="tracked"></param>
		private void NotifyChange(TrackedEntity tracked)
		{
			// Only pending operations are timestamped. An Unchanged entity keeps its previous
			// LastChangeUtc.
			if (tracked.State != TrackedState.Unchanged) tracked.LastChangeUtc = DateTime.UtcNow;
			if (m_pulse == null) return;
			lock (m_pulse)
			{
				// Repeated changes to an already scheduled entity do not bump the counter. For
				// example, three updates before a commit add 1, not 3.
				if (!tracked.IsCommitScheduled)
				{ // mark as dirti so that it is included in the next commit
					tracked.CommitState = TrackedCommitState.Scheduled;
					Interlocked.Increment(ref m_changeCounter);
				}
				// we can always pluse, because commiting thread will check changes state
				Monitor.Pulse(m_pulse);
			}
		}

		#endregion

		public TrackedEntity Track(ITrackableEntityInfo entity, ITrackableEntityInfo original, TrackedState state, bool sticky)
		{
			// The entity and its original snapshot both point to the same TrackedEntity, so either
			// one can reach the tracker.
			var tracked = new TrackedEntity(this, entity, original, state);
			if (sticky) tracked.IsSticky = true;

			entity.ChangeTracker = tracked;
			if (original != null) original.ChangeTracker = tracked;
			lock (m_lock)
			{
				var id = tracked.TrackingId;
				if (id == null) throw new InvalidOperationException("Cannot track entities that do not have a tracking id");
				// The indexer replaces any existing entry with the same type and id, so the newest
				// TrackedEntity wins in the store.
				GetStoreForEntityType(tracked.EntityType)[id] = tracked;
			}

			// notify only if pending operations
			if (state != TrackedState.Unchanged)
			{
				NotifyChange(tracked);
			}

			return tracked;
		}

		/// <summary>
		/// Creates an empty store the first time a type is seen, so callers never get null back.
		/// Ids are compared ordinally, so "a" and "A" are different entries.
		/// </summary>
		private IDictionary<string, TrackedEntity> GetStoreForEntityType(Type entityType)
		{
			if (m_trackedEntites.TryGetValue(entityType, out var store))
			{
				return store;
			}
			store = new Dictionary<string, TrackedEntity>(StringComparer.Ordinal);
			m_trackedEntites[entityType] = store;
			return store;

		}

		#region Attach...

		/// <summary>Attach an entity to the tracker, so that it can be tracked for future changes</summary>
		/// <see cref="Attach(ITrackableEntityInfo, TrackedState, bool)"/>
		public TrackedEntity Attach(ITrackableEntityInfo entity)
		{
			return Attach(entity, TrackedState.Unchanged, true);
		}

		/// <summary>Attach an entity to the tracker, so that it can be tracked for future changes</summary>
		/// <param name="entity">Database Entity to attach to the current context</param>
		/// <param name="state">Initial State of this entity (default: Unchanged)</param>
		/// <param name="sticky">If true, the entity will not be released when it is no longer of interest</param>
		/// <returns>Tracking object that can be used for further interactions with the current tracker</returns>
		public TrackedEntity Attach(ITrackableEntityInfo entity, TrackedState state, bool sticky)
		{
			CheckIsNotTracked(entity);
			ITrackableEntityInfo original = null;
			// New and UnknownState entities get no original snapshot. For all other states the
			// entity must override Copy, since EntityInfo.Copy throws.
			if (state != TrackedState.UnknownState && state != TrackedState.New)
				original = (ITrackableEntityInfo)entity.Copy();
			return Track(entity, original, state, sticky);
		}

		#endregion

		#region Detach...

		/// <summary>Detach an entity from this tracker</summary>
		/// <param name="entity">Tracked entity that must be either Dead, Unchanged or Sticky in order to be released from the context.</param>
		public void Detach(ITrackableEntityInfo entity)
		{
			CheckIsTrackedByUs(entity);
			Detach(entity.ChangeTracker);
		}

		/// <summary>Detach an entity from this tracker</summary>
		/// <param name="tracked">Tracking object corresponding to a tracked entity (from Track/Attach/Insert/Update/Delete)</param>
		/// <returns>True if the entity was successfully detached, or False if it is still tracked because of pending commits</returns>
		public bool Detach(TrackedEntity tracked)
		{
			Contract.NotNull(tracked, nameof(tracked));
			if (!object.ReferenceEquals(tracked.DataContext, this)) throw new InvalidOperationException("Cannot detach an entity from another context");
			// An entity with a pending write is not removed here. It stays in the store with
			// IsSticky cleared, and the method returns false.
			if (tracked.IsCommitScheduled
				&& tracked.State != TrackedState.Unchanged
				&& tracked.State != TrackedState.Dead)
			{ // this entity has pending change, and it's no longer usefull ==> will be disposed by the committing thread
				tracked.IsSticky = false;
				return false;
			}
			// Unlinking both the entity and the original, and clearing DataContext, makes both
			// Contains overloads return false afterwards.
			lock (m_lock)
			{
				if (tracked.Entity != null) tracked.Entity.ChangeTracker = null;
				if (tracked.Original != null) tracked.Original.ChangeTracker = null;
				tracked.DataContext = null;
				if (tracked.TrackingId != null) GetStoreForEntityType(tracked.EntityType).Remove(tracked.TrackingId);
				return true;
			}
		}

		/// <summary>Immedialy detach an entity from this tracker, regardless of coomit state</summary>
		public void Forget(TrackedEntity tracked)
		{
			Contract.NotNull(tracked, nameof(tracked));
			if (!object.ReferenceEquals(tracked.DataContext, this)) 
				throw new InvalidOperationException("Cannot detach an entity from another context");
			// Setting Dead first lets Detach's pending-change check pass, and it makes
			// CommitChanges skip the entry without writing it.
			tracked.State = TrackedState.Dead; // do not allow this entity to be committed
			tracked.IsSticky = false; // release this entity as soon as possible
			Detach(tracked);
		}

		#endregion

		#region Attach/Insert/Update/Delete...

		public void AttachOrUpdate(ref TrackedEntity tracker, ITrackableEntityInfo entity, TrackedState stateIfMissing, bool stickyIfMissing = false)
		{
			// Attach throws if the entity is already tracked by any context, including this one
			// through another TrackedEntity.
			if (tracker == null || !Contains(entity))
			{ // track this
				tracker = Attach(entity, stateIfMissing, stickyIfMissing);
			}
			else
			{ // update the entity
				tracker.SetEntity(entity);
			}
		}

		public TrackedEntity Insert(ITrackableEntityInfo entity, bool sticky)
		{
			CheckIsNotTracked(entity);
			return Track(entity, null, TrackedState.New, sticky);
		}

		public TrackedEntity Delete(ITrackableEntityInfo entity)
		{
			if (m_disallowDeletion) throw new InvalidOperationException("Deletion is not allowed");
			CheckIsNotTrackedByAnother(entity);
			var tracked = entity.ChangeTracker;
			if (tracked == null)
			{ // track this for deletion
				return Track(entity, null, TrackedState.Deleted, false);
			}
			// Deleting twice, or deleting a dropped entity, is an error rather than a no-op.
			if (tracked.State == TrackedState.Deleted || tracked.State == TrackedState.Dead)
				throw new InvalidOperationException("Cannot Delete dead entity " + TypeHelper.GetFriendlyName(entity.GetType()));

			// A New entity was never written, so deleting it only needs to drop it. It becomes
			// Dead with no original and is detached unless sticky.
			if (tracked.State == TrackedState.New)
			{ // kill this entity
				tracked.Entity = entity;
				tracked.State = TrackedState.Dead;
				if (tracked.Original != null) tracked.Original.ChangeTracker = null;
				tracked.Original = null;
				if (!tracked.IsSticky) Detach(tracked);
				NotifyChange(tracked);
			}
			else
			{ // upgrade to 'Deleted'
				tracked.Entity = entity;
				tracked.State = TrackedState.Deleted;
				NotifyChange(tracked);
			}
			return tracked;
		}

		public TrackedEntity Update(ITrackableEntityInfo entity)
		{
			// Keeps the existing sticky flag. An untracked entity defaults to non-sticky.
			if (entity.ChangeTracker != null)
			{ // reuse tracking state
				return Update(entity, entity.ChangeTracker.IsSticky);
			}
			// else use default
			return Update(entity, false);
		}

		public TrackedEntity Update(ITrackableEntityInfo entity, bool sticky)
		{
			CheckIsNotTrackedByAnother(entity);
			var tracked = entity.ChangeTracker;
			if (tracked == null)
			{ // track this
				// An untracked entity is assumed to exist already. It is tracked as Modified, with
				// a copy of its current values as the original.
				return Track(entity, (ITrackableEntityInfo)entity.Copy(), TrackedState.Modified, sticky);
			}
			switch (tracked.State)
			{
				case TrackedState.Dead: throw new InvalidOperationException("Cannot update dead entity " + TypeHelper.GetFriendlyName(entity.GetType()));
				case TrackedState.Deleted: throw new InvalidOperationException("Cannot update deleted entity " + TypeHelper.GetFriendlyName(entity.GetType()));
                case TrackedState.New:
					tracked.Entity = entity;
					break;
				case TrackedState.UnknownState:
                case TrackedState.Modified:
                case TrackedState.ModifiedLocally:
                    tracked.Entity = entity;
					break;
                // Only Unchanged changes state. New stays New so it is still inserted, and
                // Modified states stay as they are.
                case TrackedState.Unchanged:
                    tracked.Entity = entity;
					tracked.State = TrackedState.ModifiedLocally;
					break;
			}
			// Every accepted update notifies, even if nothing else changed, so waiters are pulsed
			// each time.
			NotifyChange(tracked);
			return tracked;
		}

		#endregion

		/// <summary>Execute an entity query, and fetch all entities (if they are not already in the tracker</summary>
		public void Fetch<TEntityInfo>(EntityRepository provider, EntityQuery<TEntityInfo> query)
			where TEntityInfo : EntityInfo, ITrackableEntityInfo
		{
			foreach (var info in query.ToList())
			{
				// Entities already tracked, by reference or by type and id, are skipped. Their
				// in-memory values win over the queried ones.
				if (!Contains(info)) Attach(info, TrackedState.Unchanged, true);
			}
		}

		/// <summary>Check if the specified entity is currently tracked by this tracker</summary>
		public bool Contains(ITrackableEntityInfo entity)
		{
			Contract.NotNull(entity, nameof(entity));
			var tracked = entity.ChangeTracker;
			if (tracked != null && object.ReferenceEquals(tracked.DataContext, this)) return true;
			// Falls back to the type and id lookup, so a different instance with the same tracking
			// id also counts as tracked.
			lock (m_lock)
			{
				return GetStoreForEntityType(entity.GetType()).ContainsKey(entity.GetTrackingId());
			}
		}

		/// <summary>Check if the specified entity is currently tracked by this tracker</summary>
		public bool Contains(TrackedEntity trackedEntity)
		{
			Contract.NotNull(trackedEntity, nameof(trackedEntity));
			return object.ReferenceEquals(trackedEntity.DataContext, this);
		}

		/// <summary>Select a tracked entity (without querying the datasource)</summary>
		public TrackedEntity Select(Type entityType, string trackingId)
		{
			Contract.NotNull(entityType, nameof(entityType));
			Contract.NotNull(trackingId, nameof(trackingId));
			lock (m_lock)
			{
				var store = GetStoreForEntityType(entityType);
				if (store == null || store.Count == 0) return null;
				return store.GetValueOrDefault(trackingId, null);
			}
		}

		public TrackedEntity Select<TEntityInfo>(string trackingId)
			where TEntityInfo : class, ITrackableEntityInfo
		{
			return Select(typeof(TEntityInfo), trackingId);
		}

		public TrackedEntity SelectFirstWhere<TEntityInfo>(Predicate<TEntityInfo> matching)
			where TEntityInfo : class, ITrackableEntityInfo
		{
			// The predicate runs while m_lock is held, which blocks Track and Detach on other
			// threads until it returns.
			lock (m_lock)
			{
				var store = GetStoreForEntityType(typeof(TEntityInfo));
				if (store == null || store.Count == 0) return null;

				// Dictionary order is unspecified, so "first" means any matching entry.
				foreach (var track in store.Values)
				{
					var info = track.Entity as TEntityInfo;
					if (info != null && matching(info)) return track;
				}
			}
			return null;
		}

		#region Changes

		/// <summary>Check that at least some entities need their changes to be saved to the remote database</summary>
		public bool HasChanged()
		{
			lock (m_pulse)
			{
				return HasPendingChanges;
			}
		}

		private bool HasPendingChanges => m_lastUpdateCounter != m_changeCounter;

		/// <summary>Wait for change, by blocking the current thread</summary>
		/// <param name="timeout">Max amount of time to wait</param>
		/// <returns>True if at least one change is pending; false if we waited for more than <paramref name="timeout"/> with no changes</returns>
		public bool WaitForChange(TimeSpan timeout)
		{
			// Checking before waiting catches changes made before this call. Pulses sent while no
			// one is waiting are lost.
			lock (m_pulse)
			{
				if (HasPendingChanges) return true;
				// Wait returns false on timeout. After a wake-up the counters are checked again,
				// because a pulse may come from an entity that was already scheduled.
				return Monitor.Wait(m_pulse, timeout) && HasPendingChanges;
			}
		}

		public void CommitChanges(EntityRepository repository)
		{
			// A second call, nested or concurrent, throws. The flag is always reset in finally.
			if (m_isCommiting) throw new InvalidOperationException("Cannot commit changes while another commit operation is running");
			m_isCommiting = true;
			try
			{
				IList<TrackedEntity> changes;
				lock (m_pulse)
				{ // no changes can happen in the middle of the commit
					if (!HasPendingChanges) return; // nothing to do
					lock (m_lock)
					{ // we want to save a snapshot of the current state, sorterd according to dependencies
						// The snapshot is taken under both locks, so no entity can be tracked,
						// detached or notified while entries are being marked Pending.
						changes = GetSortedPendingChanges(true);
					}
					// we have some data to save, so mark this batch starting with the current change
					m_lastUpdateCounter = m_changeCounter;
				}
				if (changes.Count == 0)
				{
					return;
				}

				// Commit all pending changes
				DbTransaction trans = null;
				List<Exception> errors = null;
				foreach (var track in changes)
				{
					try
					{
						// Dead and Unchanged entries are cleared without any database call.
						if (track.State != TrackedState.Dead && track.State != TrackedState.Unchanged)
						{
							track.Commit(repository, trans);
						}
						track.CommitState = TrackedCommitState.None;
					}
					catch (Exception e)
					{
						// Failed is not None, so the entry appears in the next snapshot. That
						// happens only once a new change bumps the counter, because CommitChanges
						// returns early when the counters are equal.
						track.CommitState = TrackedCommitState.Failed; // will allow it to be retried later
						// A fatal error stops the loop immediately, and entries not yet visited
						// remain Pending.
						if (e.IsFatalError()) throw; // do not mask fatal errors
						if (errors == null) errors = new List<Exception>();
						errors.Add(e);
					}
				}
				// Every entry is attempted before the errors are reported together.
				if (errors != null && errors.Count > 0)
				{
					if (trans != null) trans.Rollback();
					throw new AggregateException("One or more errors occurred while persisting local changes to the remote database", errors);
				}
			}
			finally
			{
				m_isCommiting = false;
			}
		}

		private IEnumerable<TrackedEntity> GetChangedItems()
		{
			if (HasPendingChanges)
			{
				foreach (var store in m_trackedEntites.Values)
				{
					foreach (var entity in store.Values)
					{
						// This includes Scheduled, Pending and Failed entries.
						if (entity.CommitState != TrackedCommitState.None) yield return entity;
					}
				}
			}
		}

		private IList<TrackedEntity> GetSortedPendingChanges(bool markPending)
		{
			// we want to sort the changes in a consistent order to better manage dependencies between them
			var sorted = new SortedList<TrackedEntity, TrackedEntity>();
			foreach (var track in GetChangedItems())
			{
				if (markPending) track.CommitState = TrackedCommitState.Pending;
				sorted.Add(track, track);
			}
			return sorted.Values;
		}
		#endregion
	}

}
