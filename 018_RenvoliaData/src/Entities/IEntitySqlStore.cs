namespace Renvolia.Data.Entities
{
	using System.Data.Common;

	/// <summary>
	/// A SQL-backed store that also builds the statements it runs. The update and delete builders
	/// may return null when nothing needs writing, so check before executing.
	/// </summary>
	public interface IEntitySqlStore : IEntityStore
	{

		// metadata

		EntitySqlSchema Schema { get; }

		/// <summary>
		/// The builders take their own SqlProxy, so they can build for a proxy other than this one.
		/// </summary>
		SqlProxy Proxy { get; }

		/// <summary>Builds a SQL INSERT command for this entity</summary>
		/// <param name="entity">Entity to insert into the table</param>
		/// <returns>SQL text of the command</returns>
		SqlInsertQuery GetInsertQuery(SqlProxy proxy, IEntityInfo entity);

		/// <summary>Builds a SQL UPDATE command that will update all fields of an entity</summary>
		/// <param name="entity">Entity to update in table (current state)</param>
		/// <returns>SQL text of the command, or null if no update is required</returns>
		SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, IEntityInfo entity);

		/// <summary>Builds a SQL UPDATE command that will update only the modified fields of an entity, by comparing it with its previous state.</summary>
		/// <param name="entity">Entity to update in table (current state)</param>
		/// <param name="previousState">Entity to _update in table (previous state)</param>
		/// <returns>SQL text of the command, or null if no update is required</returns>
		SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, IEntityInfo entity, IEntityInfo previousState);

		/// <summary>Builds a SQL DELETE command for this entity</summary>
		/// <param name="entity">Entity to delete from the table</param>
		/// <returns>SQL text of the command, or null if no update is required</returns>
		SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, IEntityInfo entity);

		/// <summary>Builds a SQL SELECT command to select this entity</summary>
		SqlSelectQuery GetSelectAllQuery(SqlProxy proxy);

	}
}
