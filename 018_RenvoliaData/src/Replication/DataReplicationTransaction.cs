using Renvolia.Diagnostics;
using System;
using System.Diagnostics;

namespace Renvolia.Data.Replication
{

	/// <summary>Base class for a database transaction object used during replication</summary>
	[DebuggerDisplay("Id={m_id}, State={m_state}, IsSource={m_source}")]
	public abstract class DataReplicationTransaction : IDataReplicationTransaction, IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "DataReplicationTransaction");

		protected readonly string m_id;
		protected readonly bool m_source;
		/// <summary>
		/// Volatile because State, Completed, InDoubt, Rollback and Dispose read it without taking
		/// the lock.
		/// </summary>
		protected volatile DataTransactionState m_state;

		protected DataReplicationTransaction(bool isSource)
		{
			m_source = isSource;
			m_id = Guid.NewGuid().ToString();
		}

		public void Commit(bool isError = false)
		{
			lock (this)
			{
				// must not already be commited or rolled back!
				if (m_state != DataTransactionState.Active)
				{
					switch (m_state)
					{
						case DataTransactionState.Disposed:
							throw new ObjectDisposedException(GetType().Name);
						case DataTransactionState.Committed:
							throw new InvalidOperationException("Transaction has already been comitted");
						case DataTransactionState.Canceled:
							throw new InvalidOperationException("Transaction has already been rolled back");
						default:
							throw new InvalidOperationException(String.Format("Transaction cannot be comitted because it is in state {0}", m_state));
					}
				}

				try
				{
					InternalCommit();
					m_state = DataTransactionState.Committed;
				}
				catch (Exception e)
				{
					// Set before deciding whether to rethrow, so even a tolerated timeout leaves
					// the transaction in doubt and any later Commit throws.
					m_state = DataTransactionState.CommitFailed;
					if (isError && SqlHelper.IsLocalTimeout(e))
					{ // the transaction has been aborted on the local server (wait queue timeout, lock timeout, etc...) and will be retried later => the replication manager will log the error
						return;
					}
					throw;
				}
			}

		}

		public void Rollback(bool isError)
		{
			if (isError)
			{
				if (Sioux.IsWarning) Sioux.Warning($"Rolling back failed transaction #{m_id} ({m_state})");
			}
			else
			{
				if (Sioux.IsDebug) Sioux.Debug($"Rolling back transaction #{m_id} ({m_state})");
			}
			// Unlocked fast path for repeated calls; the state is checked again under the lock
			// because another thread may change it in between. The logging above still happens on
			// every call.
			if (m_state != DataTransactionState.Active) return; // probably already rollbacked (and replication queue can call it multiple time in case of a transaction failure!)
			lock (this)
			{
				if (m_state != DataTransactionState.Active) return;
				try
				{
					InternalRollback(isError);
					m_state = DataTransactionState.Canceled;
				}
				catch
				{
					m_state = DataTransactionState.RollbackFailed;
					throw;
				}
			}
		}

		protected abstract void InternalCommit();

		protected abstract void InternalRollback(bool error);

		protected abstract void InternalCompleted();

		public string Id
		{
			get { return m_id; }
		}

		public DataTransactionState State
		{
			get { return m_state; }
		}

		public bool Source
		{
			get { return m_source; }
		}

		public bool Completed
		{
			// Relies on the enum order: every state declared after Active counts as completed.
			get { return m_state > DataTransactionState.Active; }
		}

		public bool InDoubt
		{
			get { return m_state == DataTransactionState.RollbackFailed || m_state == DataTransactionState.CommitFailed; }
		}

		#region IDisposable...

		/// <summary>Cleanup the transaction (if not commited)</summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Cleanup an transaction (implements the Dispose pattern)</summary>
		/// <param name="disposing">True if called from Dispose(), false if called by the finalizer</param>
		protected virtual void Dispose(bool disposing)
		{
			// Not locked. Disposed is set in finally, so a second call does nothing even if the
			// rollback or cleanup threw; the finalizer path only marks the state.
			if (m_state == DataTransactionState.Disposed) return;
			try
			{
				if (disposing)
				{
					if (m_state == DataTransactionState.Active) Rollback(true);
					InternalCompleted();
				}
			}
			finally
			{
				m_state = DataTransactionState.Disposed;
			}
		}

		#endregion
	}

}
