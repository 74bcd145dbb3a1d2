using System.Collections;
using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Data.Entities
{
	/// <summary>Set of <see cref="EntityInfo">EntityInfo</see></summary>
	public class EntitySet<TEntity> : HashSet<TEntity>
		where TEntity : EntityInfo
	{

		/// <summary>Create a new empty set</summary>
		public EntitySet(EntityStore<TEntity> store)
			: base(EntityComparer<TEntity>.KeyComparer)
		{
			// Members compare by KeyComparer, so two instances with the same key count once. When
			// built from a collection, the first of such duplicates is kept.
			Contract.NotNull(store, nameof(store));
			this.Store = store;
		}

		/// <summary>Create a new set populated with a collection</summary>
		public EntitySet(EntityStore<TEntity> store, IEnumerable<TEntity> collection)
			: base(collection, EntityComparer<TEntity>.KeyComparer)
		{
			Contract.NotNull(store, nameof(store));
			this.Store = store;
		}

		public EntityStore<TEntity> Store { get; }

	}
}
