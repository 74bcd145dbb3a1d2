/*
 * A SQL-backed repository that opens and closes its connection, starts transactions, and executes
 * queries for a row count, a scalar or a reader.
 */
namespace Renvolia.Data.Entities
{
	using System.Data;
	using System.Data.Common;

	public interface IEntitySqlRepository : IEntityRepository
	{

		SqlProxy Proxy { get; }

		void Open();
		void Close();

		EntitySqlTransaction BeginTransaction(IsolationLevel level);

		int ExecuteNonQuery(ISqlQuery query);
		object ExecuteScalar(ISqlQuery query);
		DbDataReader ExecuteReader(ISqlQuery query, CommandBehavior behavior);
	}
}
