/*
 * Wraps a SQL select built for one entity store and loads its rows lazily. The first access that
 * needs results (Count, Items, the MapBy methods, enumeration, Execute) runs FetchData or its
 * async twin, which turns each reader row into an entity through the store's LoadItem and caches
 * the list. The m_bound flag gates everything: Select and OrderBy may only edit the shared query
 * before binding, and Refresh clears the cache so the query runs again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Data.Entities
{
	/// <summary>
	/// Enumerating the query triggers the load, so a foreach over an unbound instance hits the
	/// database once and later passes reuse the cached list.
	/// </summary>
	public class EntityQuery<TEntityInfo> : IEnumerable<TEntityInfo>
		where TEntityInfo : EntityInfo
	{

		internal EntityQuery(EntityStore<TEntityInfo> table, SqlSelectQuery query)
		{
			Contract.NotNull(table, nameof(table));
			Contract.NotNull(query, nameof(query));
			
			m_table = table;
			m_query = query;
		}

		public EntityStore<TEntityInfo> Table
		{
			get { return m_table; }
		}

		public EntitySqlRepository Repository
		{
			get { return m_table.Repository; }
		}

		public SqlSelectQuery Query
		{
			get { return m_query; }
		}

		public bool IsBound
		{
			get { return m_bound; }
		}

		public long Count
		{
			// BindIfNeeded either fills m_items or throws, so the count is never read from a null
			// list.
			get { BindIfNeeded(); return m_items.Count; }
		}

		public List<TEntityInfo> Items
		{
			// Items hands back the cached list object itself, so changes a caller makes to it are
			// seen by later Count, Contains and MapBy calls.
			get { BindIfNeeded(); return m_items ?? new List<TEntityInfo>(0); }
		}

		/// <summary>Transform the list of entities into a Dictionary</summary>
		public IDictionary<TKey, TEntityInfo> MapByKey<TKey>(string field)
		{
			Contract.NotNull(field, nameof(field));

			BindIfNeeded();

			var table = new Dictionary<TKey, TEntityInfo>(m_items.Count);
			foreach (var item in m_items)
			{
				// Assigning through the indexer means that when two rows share a key value, the
				// later row silently replaces the earlier one instead of throwing, so the
				// dictionary may hold fewer entries than Count.
				table[(TKey)item.GetField(field)] = item;
			}
			return table;
		}

		public IDictionary<TKey, TEntityInfo> MapByKey<TKey>(Func<TEntityInfo, TKey> predicate)
		{
			Contract.NotNull(predicate, nameof(predicate));

			BindIfNeeded();

			var table = new Dictionary<TKey, TEntityInfo>(m_items.Count);
			foreach (var item in m_items)
			{
				table[predicate(item)] = item;
			}
			return table;
		}

		/// <summary>Transforme la liste des entités en un Dictionary par ID</summary>
		public IDictionary<long, TEntityInfo> MapByIdentity()
		{
			// TEntityInfo is only constrained to EntityInfo, so the key type is checked at run
			// time; the cast through object below is what lets the compiler accept the conversion
			// that this check guarantees.
			if (!typeof(IdentityBasedEntityInfo).IsAssignableFrom(typeof(TEntityInfo)))
				throw new InvalidOperationException("Entity must derive from IdentityBasedEntityInfo");

			BindIfNeeded();

			var dic = new Dictionary<long, TEntityInfo>(m_items.Count);
			foreach (var item in m_items)
			{
				dic[((IdentityBasedEntityInfo)(object)item).Id] = item;
			}
			return dic;
		}

		/// <summary>Transforme la liste des entités en un Dictionary par GUID</summary>
		public IDictionary<Guid, TEntityInfo> MapByGuid()
		{
			if (!typeof(GuidBasedEntityInfo).IsAssignableFrom(typeof(TEntityInfo)))
				throw new InvalidOperationException("Entity must derive from GuidBasedEntityInfo");

			BindIfNeeded();

			var dic = new Dictionary<Guid, TEntityInfo>(m_items.Count);
			foreach (var item in m_items)
			{
				dic[((GuidBasedEntityInfo)(object)item).Id] = item;
			}
			return dic;
		}

		public bool Contains(TEntityInfo info)
		{
			// Contains never triggers a load: before binding, or after a failed refresh leaves
			// m_items null, it answers false. Otherwise it scans linearly using IsSame rather than
			// reference equality.
			if (m_items == null || info == null) return false;
			foreach (var item in m_items)
			{
				if (info.IsSame(item)) return true;
			}
			return false;
		}

		protected void BindIfNeeded()
		{
			if (!m_bound) FetchData();
		}

		public void FetchData()
		{
			// A second call is a no-op, so the query runs at most once until Refresh or
			// RefreshAsync resets the flag.
			if (m_bound) return;
			if (Sioux.IsProfile) Sioux.Profile("Fetching data from database: " + this.Query.ToString());

			var res = new List<TEntityInfo>(32);
			using (var reader = Repository.ExecuteReader(this.Query, CommandBehavior.Default))
			{
				while (reader.Read())
				{
					res.Add(m_table.LoadItem(reader));
				}
			}
			// The list and flag are published only after the reader is fully consumed; if LoadItem
			// or the reader throws, the query stays unbound and the next access retries the whole
			// query.
			m_items = res;
			m_bound = true;
			if (Sioux.IsProfile)
				Sioux.Profile(String.Format("Got {0:N0} results back for query: {1}", m_items.Count, this.Query));
		}

		public void Refresh()
		{
			// Clearing both fields first forces FetchData past its guard; if that fetch then
			// fails, the query is left unbound with no items.
			m_bound = false;
			m_items = null;
			FetchData();
		}

		public async Task FetchDataAsync(CancellationToken ct)
		{
			if (m_bound) return;
			if (Sioux.IsProfile) Sioux.Profile("Fetching data from database: " + this.Query.ToString());

			var list = new List<TEntityInfo>(32);
			using (var reader = await Repository.ExecuteReaderAsync(this.Query, CommandBehavior.Default, ct))
			{
				while (await reader.ReadAsync(ct))
				{
					list.Add(m_table.LoadItem(reader));
				}
			}

			m_items = list;
			m_bound = true;

			if (Sioux.IsProfile)
				Sioux.Profile(String.Format("Got {0} results back for query: {1}", m_items.Count, this.Query));
		}

		public Task RefreshAsync(CancellationToken ct)
		{
			// An already cancelled token returns a cancelled task before the cache is cleared, so
			// the previous results stay usable.
			if (ct.IsCancellationRequested)
			{
				return Task.FromCanceled(ct);
			}

			m_bound = false;
			m_items = null;
			return FetchDataAsync(ct);
		}

		IEnumerator<TEntityInfo> IEnumerable<TEntityInfo>.GetEnumerator()
		{
			return this.Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.Items.GetEnumerator();
		}

		public EntityQuery<TEntityInfo> Execute()
		{
			BindIfNeeded();
			return this;
		}

		public async Task<EntityQuery<TEntityInfo>> ExecuteAsync(CancellationToken ct)
		{
			if (!m_bound)
			{
				await FetchDataAsync(ct);
			}
			return this;
		}

		/// <summary>Specify which fields should be fetched when generating the SQL query</summary>
        /// <param name="fields"> String listing the fields</param>
		/// <returns>The current query object</returns>
		/// <exception cref="System.InvalidOperationException">If the query has already been bound to the DB</exception>
		/// <remarks>This method must be called before the query is executed</remarks>
		public EntityQuery<TEntityInfo> Select(string fields)
		{
			// Select and OrderBy edit the shared m_query in place and return this for chaining, so
			// they must come before any call that binds the query.
			if (m_bound) throw new InvalidOperationException("Cannot re-order an already bound list! Move the call to Select() before FetchData()");

			m_query.Select = fields;
			return this;
		}

		/// <summary>Specify that the list must be sorted according to the specified fields</summary>
		/// <param name="sortKeys">String listing the fields. '-' in front means DESC</param>
		/// <returns>The current query object</returns>
		/// <exception cref="System.InvalidOperationException">If the query has already been bound to the DB</exception>
		/// <remarks>This method must be called before the query is executed</remarks>
		public EntityQuery<TEntityInfo> OrderBy(string sortKeys)
		{
			if (m_bound) throw new InvalidOperationException("Cannot re-order an already bound list! Move the call to OrderBy() before FetchData()");

			m_query.OrderBy = sortKeys;
			return this;
		}

		public List<TEntityInfo> ToList()
		{
			return this.Items;
		}

		protected readonly EntityStore<TEntityInfo> m_table;
		protected readonly SqlSelectQuery m_query;
		protected bool m_bound;
		protected List<TEntityInfo> m_items;

		/// <summary>
		/// Being a static field of a generic class, one sink exists per closed TEntityInfo, so
		/// profiling output is labelled with the entity type name.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "EntityQuery<" + typeof(TEntityInfo).Name + ">");

	}

}
