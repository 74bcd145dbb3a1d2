/*
 * Stores the user, server, queue and job mapping as rows of one table, one row per job. Each
 * operation becomes a single SQL statement sent through the proxy. The exception is SetUserJobs,
 * which deletes and then re-inserts a user's jobs for one server in batches inside a transaction.
 * InitAsync must run before any query method, because each one checks IsOpen, which InitAsync sets
 * and Dispose clears. Arguments are validated through Contract before the open check and before
 * any query is built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Data;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.JobTicketManager
{
	/// <summary>Mapping of jobs by users using a SQL database</summary>
	public sealed class SqlJobTicketMapper : IJobTicketMapper
	{
		/// <summary>
		/// Table and column names used to build the delete filters and the select; the select in
		/// GetServersForUser spells the server column out directly.
		/// </summary>
		internal const string TABLE_USERJOBS = "userjobs";

		internal const string COL_USER = "ujUSER";
		internal const string COL_SERVER = "ujSERVER";
		internal const string COL_QUEUE = "ujQUEUE";
		internal const string COL_JOB = "ujJOB";

		public SqlJobTicketMapper(SqlProxy proxy)
		{
			// A null proxy is rejected here, so Proxy is never null afterwards.
			Contract.NotNull(proxy);
			this.Proxy = proxy;
		}

		public SqlProxy Proxy { get; }

		#region IDisposable...

		public void Dispose()
		{
			// Any later call that runs a query throws until InitAsync runs again.
			IsOpen = false;
		}

		#endregion

		/// <summary>Returns true if the object has been properly initialized</summary>
		public bool IsOpen { get; private set; }

		public Task InitAsync(CancellationToken ct)
		{
			this.IsOpen = true;
			return Task.CompletedTask;
		}

		/// <summary>Internal method that throws if the mapper has not been opened.</summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void EnsureIsOpen()
		{
			// Called after the argument checks in each public query method, so bad arguments are
			// reported before a closed mapper.
			if (!this.IsOpen) throw ThrowHelper.InvalidOperationException("JobTicket Mapper must be opened before using this method.");
		}

		/// <summary>Insert a new user job</summary>
		public Task AddUserJob(string serverId, string userId, string queueId, string jobId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(serverId, nameof(serverId));
			Contract.NotNullOrEmpty(userId, nameof(userId));
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			Contract.NotNullOrEmpty(jobId, nameof(jobId));

			EnsureIsOpen();

			var query = this.Proxy.CreateInsertQuery(TABLE_USERJOBS)
				.AddValue(userId) // ujUSER
				.AddValue(serverId) // ujSERVER
				.AddValue(queueId) // ujQUEUE
				.AddValue(jobId); // ujJOB

			return this.Proxy.ExecuteNonQueryAsync(query, ct);
		}

		/// <summary>Remove a existing user job</summary>
		public Task RemoveUserJob(string serverId, string userId, string queueId, string jobId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(serverId, nameof(serverId));
			Contract.NotNullOrEmpty(userId, nameof(userId));
			Contract.NotNullOrEmpty(queueId, nameof(queueId));
			Contract.NotNullOrEmpty(jobId, nameof(jobId));

			EnsureIsOpen();

			// Rows are matched on user, server and job; the queue id is checked but is not part of
			// the filter.
			var query = this.Proxy.CreateDeleteQuery(TABLE_USERJOBS)
				.AddWhereEQ(COL_USER, userId)
				.AddWhereEQ(COL_SERVER, serverId)
				.AddWhereEQ(COL_JOB, jobId);

			return this.Proxy.ExecuteNonQueryAsync(query, ct);
		}

		/// <summary>Update the list of jobs for a user</summary>
		public async Task SetUserJobs(string serverId, string userId, IEnumerable<(string QueueId, string JobId)> jobs, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(serverId, nameof(serverId));
			Contract.NotNullOrEmpty(userId, nameof(userId));
			Contract.NotNull(jobs, nameof(jobs));

			EnsureIsOpen();

			using (var cnx = await this.Proxy.ConnectAsync(true, ct))
			using (var tr = this.Proxy.CreateNewTransaction(cnx, IsolationLevel.ReadCommitted))
			{
				// Removes every existing row for this user and server first, so the inserts that
				// follow form the complete list; an empty jobs sequence leaves the user with no
				// rows for the server.
				var d = this.Proxy.CreateDeleteQuery(TABLE_USERJOBS)
					.AddWhereEQ(COL_USER, userId)
					.AddWhereEQ(COL_SERVER, serverId);
				await this.Proxy.ExecuteNonQueryAsync(d, ct).ConfigureAwait(false);

				var query = this.Proxy.CreateMultipleInsertQuery(TABLE_USERJOBS);

				foreach (var entry in jobs)
				{
					string queueId = entry.QueueId;
					string jobId = entry.JobId;

					query.Next()
						.AddValue(userId) // ujUSER
						.AddValue(serverId) // ujSERVER
						.AddValue(queueId) // ujQUEUE
						.AddValue(jobId); // ujJOB

					// Sends a batch once it holds 51 rows: 120 jobs go out as 51, then 51, and the
					// last 18 go in the final send below.
					if (query.Count > 50)
					{
						await this.Proxy.ExecuteNonQueryAsync(query, ct).ConfigureAwait(false);
						query.Flush();
					}
				}

				// Skipped when the list was empty or ended exactly on a batch boundary.
				if (query.Count > 0)
				{
					await this.Proxy.ExecuteNonQueryAsync(query, ct).ConfigureAwait(false);
				}

				// Commit comes only after every insert has been sent; an exception before this
				// line skips the commit.
				tr.Commit();
			}
		}

		/// <summary>Remove all jobs for a server (+ optionaly by queue)</summary>
		public Task ClearServerJobs(string serverId, string queueIdOrNull, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(serverId, nameof(serverId));

			EnsureIsOpen();

			var query = this.Proxy.CreateDeleteQuery(TABLE_USERJOBS)
				.AddWhereEQ(COL_SERVER, serverId);

			// Null clears every queue of the server; an empty string is rejected rather than
			// treated as null.
			if (queueIdOrNull != null)
			{
				Contract.NotNullOrEmpty(queueIdOrNull);
				query = query.AddWhereEQ(COL_QUEUE, queueIdOrNull);
			}

			return this.Proxy.ExecuteNonQueryAsync(query, ct);
		}

		/// <summary>Load the list of servers that a user need to listen</summary>
		public async Task<string[]> GetServersForUser(string userId, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(userId, nameof(userId));

			EnsureIsOpen();

			// DISTINCT returns each server once, even when the user has several jobs on it.
			var query = this.Proxy.CreateSelectQuery("DISTINCT ujSERVER", TABLE_USERJOBS)
				.AddWhereEQ(COL_USER, userId);

			// CloseConnection makes the connection close when the reader is disposed at the end of
			// this block.
			using (var reader = await this.Proxy.ExecuteReaderAsync(query, CommandBehavior.CloseConnection, ct).ConfigureAwait(false))
			{
				var res = new List<string>();

				while (await reader.ReadAsync(ct).ConfigureAwait(false))
				{
					// Column 0 is the only selected column, the server id.
					res.Add(SqlHelper.GetFieldString(reader, 0));
				}
				return res.ToArray();
			}
		}

		/// <summary>Stresses the database link to trigger any error that would happen afterwards during the lifetime of this object</summary>
		public Task AccessDistributedDatabase(CancellationToken ct)
		{
			EnsureIsOpen();

			// The count result is not read; running the statement is what brings connection or
			// table errors to light early.
			var query = this.Proxy.CreateSelectQuery("COUNT(*)", TABLE_USERJOBS);
			return this.Proxy.ExecuteNonQueryAsync(query, ct);
		}

	}
}
