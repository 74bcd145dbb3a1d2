namespace Renvolia.Data.Entities
{
	using System;
	using System.Collections.Generic;

	/// <summary>CRUD operations on a type of entities</summary>
	public interface IEntityStore
	{
		string TableName { get; }

		int Version { get; }

		string PrimaryKey { get; }

		/// <summary>
		/// Insert may return a different instance than the one passed in, so keep the returned one
		/// because only it carries the new identity. InsertMultiple leaves identities unset, so use
		/// Insert or InsertMultipleWithIdentity when keys are needed. Update and Merge return false
		/// both when nothing changed and when nothing was needed, so false is not an error.
		/// </summary>
		Type EntityType { get; }

		/// <summary>Inserts a new entity in the store</summary>
		/// <param name="entity">Entity to be inserted</param>
		/// <returns>If a DB identity is returned, a clone of <paramref name="entity"/> with the Identity field set to its new value. Otherwise, <paramref name="entity"/> instance itself is returned.</returns>
		IEntityInfo Insert(IEntityInfo entity);

		/// <summary>Inserts multiple entities into the store, without identity management</summary>
		/// <param name="entities">Collection of entities to be inserted (if identity management is desired, call multiple times with one entity at a time)</param>
		/// <returns>Number of entities inserted</returns>
		int InsertMultiple(ICollection<IEntityInfo> entities);

		/// <summary>Inserts multiple entities into the store, with identity management</summary>
		/// <param name="entities">Collection of entities to be inserted (NOTE: a new clone will be returned with the identity field set to its newly generated value)</param>
		/// <returns>Number of entities inserted</returns>
		int InsertMultipleWithIdentity(ICollection<IEntityInfo> entities);

		/// <summary>Deletes the entity from the store</summary>
		/// <param name="entity">Entity to be deleted</param>
		/// <returns>True if the deletion was successfull, False if the entity did not exist in the store (or has already be deleted)</returns>
		bool Delete(IEntityInfo entity);

		/// <summary>Overwrites the entity in the store (must identify an existing entity)</summary>
		/// <param name="entity">Entity to be updated</param>
		/// <returns>True if the entity was updated and effectively modified, False if no change was made or no entity update was required</returns>
		bool Update(IEntityInfo entity);

		/// <summary>Updates only the fields that have been modified from a previous state of the entity.</summary>
		/// <param name="entity">New state of the entity</param>
		/// <param name="previousState">Previous state of the entity</param>
		/// <returns>Trie if the entity was effectively updated, False if no change or no entity update was required</returns>
		bool Merge(IEntityInfo entity, IEntityInfo previousState);

		/// <summary>Selects or retrieves an unique entity, from this store, by using a lookup entity</summary>
		/// <param name="local">The lookup entity (stores a search query to use, or contains its identity)</param>
		/// <returns>The newly selected entity, or null of none matched the search query</returns>
		IEntityInfo Select(IEntityInfo local);
	}
}
