/*
 * A disposable replication transaction with an id and a state. Commit and Rollback take an error
 * flag, and Commit defaults it to false.
 */
namespace Renvolia.Data.Replication
{
	using System;

	public interface IDataReplicationTransaction : IDisposable
	{
		string Id { get; }

		DataTransactionState State { get; }

		void Commit(bool isError = false);

		void Rollback(bool isError);


		bool Source { get; }

		bool Completed { get; }

		bool InDoubt { get; }
	}

}
