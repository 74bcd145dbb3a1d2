/*
 * Carries one replication session's id, direction, connection transaction and local replication
 * objects; Dispose rolls back a session transaction that has not completed.
 */
using System;
using Renvolia.Data.Replication;
using Renvolia.Diagnostics;
using Renvolia.Web.Hosting;

namespace Renvolia.Watchdoc.Statistics.Replication
{
	public class SessionState : IDisposable
	{
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", nameof(SessionState));

		public string Id { get; set; }

		public bool IsSource { get; set; }

		public DspConnectionTransaction SessionTransaction { get; set; }

		public IDataReplicationTransaction LocalTransaction { get; set; }
		public DataReplicationManager ReplicationManager { get; set; }
		public void Dispose()
		{
			try
			{
				if(Sioux.IsInfo)
					Sioux.Info(SessionTransaction == null
						? "SessionState.Dispose called while transaction is null..."
						: "SessionState.Dispose called transaction is " + (SessionTransaction.Completed ? "completed" : SessionTransaction.Failed ? "failed" : "still pending..."));
				// A failed but not completed transaction is rolled back too.
				if(SessionTransaction != null && !SessionTransaction.Completed)
					SessionTransaction.Rollback();
			}
			finally
			{
				// Runs even if Rollback throws, so the references are always cleared.
				SessionTransaction = null;
				LocalTransaction = null;
				ReplicationManager = null;
			}
		}

	}
}
