/*
 * Holds the tracking record for one entity: the current instance, the original copy from the
 * database, a state, a commit state and sync times. SetEntity and CheckIfModified move an
 * Unchanged record to ModifiedLocally when the entity differs from its original. Commit writes the
 * pending change through the matching store, then either keeps a sticky record with a refreshed
 * original or detaches it from its TrackedDataContext. Records are ordered by entity priority,
 * then by last change time, then by tracking id.
 */
using System.Data.Common;
using System.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using System;

namespace Renvolia.Data.Entities
{

	[DebuggerDisplay("EntityType={m_entityType.Name}, TrackingId={m_trackingId}, State={m_state}, Sticky={m_sticky}, CommitState={m_commitState}, LastChange={m_lastChangeUtc}, LastSynch={m_lastSynchUtc}")]
	public sealed class TrackedEntity : IComparable<TrackedEntity>
	{
		private TrackedDataContext m_context;
		private TrackedState m_state;
		private ITrackableEntityInfo m_entity;
		private ITrackableEntityInfo m_original;
		private bool m_sticky;
		private DateTime m_lastSynchUtc;
		private string m_trackingId;
		private readonly Type m_entityType;
		private TrackedCommitState m_commitState;
		/// <summary>
		/// MaxValue marks a record with no pending change, and Commit resets it to that value.
		/// </summary>
		private DateTime m_lastChangeUtc = DateTime.MaxValue;

		internal TrackedEntity(TrackedDataContext context, ITrackableEntityInfo entity, ITrackableEntityInfo original, TrackedState state)
		{
			this.m_context = context;
			this.m_entity = entity;
			this.m_original = original;
			this.m_state = state;
			this.m_lastSynchUtc = DateTime.UtcNow;
			// The tracking id is read only here, so the entity must implement GetTrackingId; this
			// constructor does not set the entity's ChangeTracker, unlike the Entity setter.
			this.m_entityType = entity.GetType();
			this.m_trackingId = entity.GetTrackingId();
		}

		public TrackedDataContext DataContext
		{
			get { return m_context; }
			internal set { m_context = value; }
		}

		public TrackedState State
		{
			get { return m_state; }
			internal set { m_state = value; }
		}

		/// <summary>Retourne true si l'entité est en instance d'être sauvée dans la DB</summary>
		public bool IsCommitScheduled
		{
			get { return m_commitState != TrackedCommitState.None; }
		}

		/// <summary>Clé permettant de tracker l'entité</summary>
		public string TrackingId
		{
			get { return m_trackingId; }
			internal set { m_trackingId = value; }
		}

		internal TrackedCommitState CommitState
		{
			get { return m_commitState; }
			set { m_commitState = value; }
		}

		public DateTime LastSynchUtc
		{
			get { return m_lastSynchUtc; }
			internal set { m_lastSynchUtc = value; }
		}

		public DateTime LastChangeUtc
		{
			get { return m_lastChangeUtc; }
			set { m_lastChangeUtc = value; }
		}

		/// <summary>L'élément n'a jamais été sauvé, et n'existe que en mémoire</summary>
		public bool IsLocalOnly
		{
			get { return m_state == TrackedState.New || m_state == TrackedState.Dead; }
		}

		/// <summary>Contient l'entité</summary>
		public ITrackableEntityInfo Entity
		{
			get { return m_entity; }
			// Assigning also points the entity's ChangeTracker back at this record.
			internal set { if (value != null) value.ChangeTracker = this; m_entity = value; }
		}

		public void SetEntity(ITrackableEntityInfo value)
		{
			Contract.NotNull(value, "value");

			// When there is an original, the new value must keep its primary keys (IsSame), and if
			// it differs by Equals from an Unchanged original the state becomes ModifiedLocally.
			// Without an original, it is only checked against the current entity.
			if (m_original != null)
			{
				if (!value.IsSame(m_original))
				{
					throw new InvalidOperationException("Cannot change the primary keys of a tracked item!");
				}
				else if (m_state == TrackedState.Unchanged && !value.Equals(m_original))
				{
					m_state = TrackedState.ModifiedLocally;
				}
			}
			else if (m_entity != null && !value.IsSame(m_entity))
			{
				throw new InvalidOperationException("Cannot change the primary keys of a tracked item!");
			}

			this.Entity = value;
		}

		public void MarkAsDeleted()
		{
			// Deleted and Dead records are left alone; in every other state the deletion is handed
			// to the context with the current entity.
			if (m_state != TrackedState.Deleted && m_state != TrackedState.Dead)
			{
				m_context.Delete(m_entity);
			}
		}

		/// <summary>Version originelle de l'entité en DB</summary>
		public ITrackableEntityInfo Original
		{
			get { return m_original; }
			internal set { m_original = value; }
		}

		/// <summary>Empêche l'objet de la garbage-collecter automatiquement</summary>
		public bool IsSticky
		{
			get { return m_sticky; }
			set { m_sticky = value; }
		}

		public Type EntityType
		{
			get { return m_entityType; }
		}

		/// <summary>Vérifie si l'entité a été modifiée en comparaison de l'originale</summary>
		public bool CheckIfModified()
		{
			// Only Unchanged records are compared. A record already Modified reports true without
			// a comparison, and New or Deleted records report false.
			if (m_state == TrackedState.Unchanged && !m_entity.Equals(m_original))
			{
				m_state = TrackedState.ModifiedLocally;
				m_lastChangeUtc = DateTime.UtcNow;
			}
			return m_state == TrackedState.Modified || m_state == TrackedState.ModifiedLocally;
		}

		public TEntityInfo EntityAs<TEntityInfo>()
			where TEntityInfo : class, IEntityInfo
		{
			// A missing entity yields null, while an entity of another type throws rather than
			// returning null.
			if (object.ReferenceEquals(m_entity, null)) return default(TEntityInfo);
			var x = m_entity as TEntityInfo;
			if (object.ReferenceEquals(x, null)) throw new InvalidOperationException("Entity is not of type " + TypeHelper.GetFriendlyName(typeof(TEntityInfo)));
			return x;
		}

		public TEntityInfo OriginalAs<TEntityInfo>()
			where TEntityInfo : class, IEntityInfo
		{
			if (object.ReferenceEquals(m_original, null)) return default(TEntityInfo);
			var x = m_original as TEntityInfo;
			if (object.ReferenceEquals(x, null)) throw new InvalidOperationException("Original entity is not of type " + TypeHelper.GetFriendlyName(typeof(TEntityInfo)));
			return x;
		}

		#region Overrides...

		public override int GetHashCode()
		{
			return m_entity != null ? m_entity.GetHashCode() : 0;
		}

		#endregion

		#region Commit...

		internal void Commit(EntityRepository repository, DbTransaction transaction)
		{
			Contract.NotNull(repository, "repository");

			ITrackableEntityInfo entity;
			TrackedState state;
			// The commit state is set and the entity and state are captured under the lock; the
			// store calls below run outside it.
			lock (this)
			{
				this.m_commitState = TrackedCommitState.Processing;
				entity = m_entity;
				state = this.m_state;
			}

			var store = repository.GetStore(entity);
			if (store == null) throw new InvalidOperationException("Could not find matching table for tracked entity " + m_entity.ToString());

			bool changed = false;
			TrackedState newState = state;

			switch (m_state)
			{
				case TrackedState.New:
					{
						// The object returned by Insert replaces the tracked instance for the rest
						// of the commit.
						entity = (ITrackableEntityInfo)(store.Insert(entity));
						changed = true;
						newState = TrackedState.Unchanged;
						goto case TrackedState.Dead;
					}

				case TrackedState.UnknownState:
					{
						// An unknown state is settled against the database: insert when no row
						// exists, merge when the stored row differs, and nothing more when they
						// are equal.
						var existing = store.Select(entity);
						if (existing == null)
						{
							entity = (ITrackableEntityInfo)(store.Insert(entity));
						}
						else if (!entity.Equals(existing))
						{
							store.Merge(entity, existing);
						}
						changed = true;
						newState = TrackedState.Unchanged;
						goto case TrackedState.Dead;
					}

				case TrackedState.Deleted:
					{
						store.Delete(entity);
						// changed stays false, so a sticky deleted record keeps its previous
						// original.
						newState = TrackedState.Dead;
						goto case TrackedState.Dead;
					}

				case TrackedState.Modified:
					{
						store.Update(entity);
						changed = true;
						newState = TrackedState.Unchanged;
						goto case TrackedState.Dead;
					}

				case TrackedState.ModifiedLocally:
					{
						store.Merge(entity, m_original);
						changed = true;
						newState = TrackedState.Unchanged;
						goto case TrackedState.Dead;
					}

				default:
					{
						throw new InvalidOperationException("Unexpected state " + m_state.ToString() + " for tracked entity " + entity.ToString());
					}

				// Every handled state jumps here to share this tail. A record already Dead keeps
				// that state, and an Unchanged record falls to default and throws.
				case TrackedState.Dead:
					{
						this.m_state = newState;
						this.m_lastChangeUtc = DateTime.MaxValue;
						this.m_lastSynchUtc = DateTime.UtcNow;
						if (m_sticky)
						{ // mettre à jour l'entité...
							if (changed)
							{ //HACKHACK: par le hack pour notifier l'entité que c'est le nouvel original
								if (m_original != null && !ReferenceEquals(entity, m_original))
								{
									m_original.ChangeTracker = null;
								}
								// The copy becomes the new original, so later CheckIfModified
								// calls compare against what was just written.
								m_original = (ITrackableEntityInfo)entity.Copy();
								m_original.ChangeTracker = this;
							}

							m_entity = entity;
						}
						else
						{ // detach
							m_context.Detach(this);
						}

						break;
					}
			}
		}

		#endregion

		/// <summary>
		/// Each comparison takes other minus this, so the order is descending. Comparing a
		/// priority-1 record with a priority-3 one gives 3 - 1 = 2, so priority 3 sorts first.
		/// Likewise a later LastChangeUtc sorts first, including the MaxValue of records with no
		/// pending change.
		/// </summary>
		int IComparable<TrackedEntity>.CompareTo(TrackedEntity other)
		{
			Contract.NotNull(other, "other");

			if (object.ReferenceEquals(this, other)) return 0;

			int cmp = other.m_entity.GetEntityPriority() - m_entity.GetEntityPriority();
			if (cmp == 0)
			{
				cmp = other.m_lastChangeUtc.CompareTo(m_lastChangeUtc);
				if (cmp == 0)
				{
					cmp = String.Compare(other.m_trackingId, m_trackingId, StringComparison.Ordinal);
				}
			}
			return cmp;
		}
	}

}
