/*
 * Runs one SQL query text against a repository, inside the repository's current transaction when
 * there is one. Every execute path first checks the transaction through GetEntityTransaction. It
 * then uses the transaction's connection or the repository's, opening it if it is closed. When
 * neither exists, it gets a temporary connection from the repository proxy. SqlHelper builds a
 * fresh command for each call and disposes it afterwards. Dispose only drops references and closes
 * nothing.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Data.Entities
{

	[DebuggerDisplay("Transaction={m_transaction}, Query={m_query}")]
	public sealed class EntitySqlCommand : IDisposable
	{
		// Wraps and string SQL query against a given Repository

		[AllowNull]
		private EntitySqlRepository m_repository;
		[AllowNull]
		private EntitySqlTransaction m_transaction;
		[AllowNull]
		private ISqlQuery m_query;
		private int m_timeout;

		internal EntitySqlCommand(EntitySqlRepository repository, ISqlQuery query, int timeout, EntitySqlTransaction? transaction)
		{
			m_repository = repository;
			m_query = query;
			m_timeout = timeout;
			m_transaction = transaction;
		}

		[MaybeNull]
		public ISqlQuery Query
		{
			[DebuggerStepThrough]
			get { return m_query; }
			set { m_query = value; }
		}

		public int CommandTimeout
		{
			[DebuggerStepThrough]
			get { return m_timeout; }
			set { m_timeout = value; }
		}

		public EntitySqlRepository? Repository
		{
			[DebuggerStepThrough]
			get { return m_repository; }
			set { m_repository = value; }
		}

		public EntitySqlTransaction? Transaction
		{
			[DebuggerStepThrough]
			get { return m_transaction; }
			set { m_transaction = value; }
		}

		public int ExecuteNonQuery()
		{
			return Execute<int>(cmd => cmd.ExecuteNonQuery(), keepOpen: false);
		}

		public Task<int> ExecuteNonQueryAsync(CancellationToken ct)
		{
			return ExecuteAsync<int>((cmd, cancel) => cmd.ExecuteNonQueryAsync(cancel), keepOpen: false, ct);
		}

		public DbDataReader ExecuteReader(CommandBehavior behavior)
		{
			// ownConnection records that this call opened the connection itself and so must make
			// sure it gets closed.
			bool ownConnection = false;
			EntitySqlTransaction? trans = this.GetEntityTransaction();
			// A transaction's connection is preferred over the repository's.
			var cnx = trans?.Connection ?? m_repository!.Connection;

			if (cnx == null)
			{ //Note: this is UGLY !
				cnx = m_repository!.Proxy.Connect(true)!;
				trans = null; // the injected connection will not be part of the transaction
				ownConnection = true;
				behavior |= CommandBehavior.CloseConnection; // we must close the connection when done
			}
			else if (cnx.State == ConnectionState.Closed)
			{
				cnx.Open();
			}

			// failed stays true until the reader exists, so the finally block closes a temporary
			// connection only when creating or running the command threw. On success, the returned
			// reader's CloseConnection behaviour takes over closing it.
			bool failed = true;
			try
			{
				using (var cmd = SqlHelper.CreateCommand(cnx, m_query!.ToString()!, m_timeout, trans?.StoreTransaction))
				{
					var reader = cmd.ExecuteReader(behavior);
					failed = false;
					return reader;
				}
			}
			finally
			{
				if (ownConnection && failed)
				{
					cnx.Close();
				}
			}
		}

		public async Task<DbDataReader> ExecuteReaderAsync(CommandBehavior behavior, CancellationToken ct)
		{
			// Cancellation is checked before any connection work. The same token is then passed to
			// ConnectAsync, OpenAsync and ExecuteReaderAsync.
			ct.ThrowIfCancellationRequested();

			bool ownConnection = false;
			EntitySqlTransaction? trans = this.GetEntityTransaction();
			var cnx = trans?.Connection ?? m_repository!.Connection;

			if (cnx == null)
			{ //Note: this is UGLY !
				cnx = await m_repository!.Proxy.ConnectAsync(true, ct);
				trans = null; // the injected connection will not be part of the transaction
				ownConnection = true;
				behavior |= CommandBehavior.CloseConnection; // we must close the connection when done
			}
			else if (cnx.State == ConnectionState.Closed)
			{
				await cnx.OpenAsync(ct);
			}

			bool failed = true;
			try
			{
				using (var cmd = SqlHelper.CreateCommand(cnx, m_query!.ToString()!, m_timeout, trans?.StoreTransaction))
				{
					var reader = await cmd.ExecuteReaderAsync(behavior, ct);
					failed = false;
					return reader;
				}
			}
			finally
			{
				if (ownConnection && failed)
				{
					cnx.Close();
				}
			}
		}

		public object ExecuteScalar()
		{
			return this.Execute(cmd => cmd.ExecuteScalar(), keepOpen: false);
		}

		public Task<object?> ExecuteScalarAsync(CancellationToken ct)
		{
			return this.ExecuteAsync<object?>((cmd,cancel) => cmd.ExecuteScalarAsync(cancel), keepOpen: false, ct);
		}

		/// <summary>
		/// Always returns the repository's current transaction, never m_transaction itself. An
		/// explicit transaction is accepted only if it is that same object. For example, a stale
		/// transaction kept after the current one was cleared (current is null) fails
		/// ReferenceEquals and throws.
		/// </summary>
		private EntitySqlTransaction? GetEntityTransaction()
		{
			if (m_transaction is not null && !ReferenceEquals(m_transaction, m_repository!.CurrentTransaction))
			{
				throw new InvalidOperationException("Invalid transaction for this repository");
			}
			return m_repository!.CurrentTransaction;
		}

		/// <summary>
		/// Shared synchronous path for ExecuteNonQuery and ExecuteScalar; handler receives the
		/// prepared command and its result is returned unchanged. Both callers pass keepOpen false,
		/// so in debug builds the assertion is hit whenever a temporary connection is needed.
		/// </summary>
		private TReturn Execute<TReturn>(Func<DbCommand, TReturn> handler, bool keepOpen)
		{
			bool ownTransaction = false;
			EntitySqlTransaction? trans = this.GetEntityTransaction();
			var cnx = trans?.Connection ?? m_repository!.Connection;

			if (cnx == null)
			{ // Note: this is UGLY
				if (!keepOpen)
				{
					Debug.WriteLine(@"WARNING, ExecuteScalar called with closed connection");
					Debug.Assert(false);
				}
				cnx = m_repository!.Proxy.Connect(true)!;
				trans = null; // the temp connection will not be part of the transaction
				ownTransaction = true;
			}
			else if (cnx.State == ConnectionState.Closed)
			{
				cnx.Open();
			}

			bool failed = true;
			try
			{
				using (var cmd = SqlHelper.CreateCommand(cnx, m_query!.ToString()!, m_timeout, trans?.StoreTransaction))
				{
					var result = handler(cmd);
					failed = false;
					return result;
				}
			}
			finally
			{
				// Example: with keepOpen false and a successful call, ownTransaction is true and
				// !keepOpen is true, so the temporary connection closes. A connection taken from
				// the transaction or the repository is never closed here.
				if (ownTransaction && (!keepOpen || failed))
				{
					cnx.Close();
				}
			}

		}

		/// <summary>
		/// Async counterpart of Execute with the same connection and closing rules; the handler
		/// receives the token, which is checked once before any work.
		/// </summary>
		private async Task<TReturn> ExecuteAsync<TReturn>(Func<DbCommand, CancellationToken, Task<TReturn>> handler, bool keepOpen, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			bool ownTransaction = false;
			EntitySqlTransaction? trans = this.GetEntityTransaction();
			var cnx = trans?.Connection ?? m_repository!.Connection;

			if (cnx == null)
			{ // Note: this is UGLY
				if (!keepOpen)
				{
					Debug.WriteLine(@"WARNING, ExecuteScalar called with closed connection");
					Debug.Assert(false);
				}
				cnx = await m_repository!.Proxy.ConnectAsync(true, ct);
				trans = null; // the temp connection will not be part of the transaction
				ownTransaction = true;
			}
			else if (cnx.State == ConnectionState.Closed)
			{
				await cnx.OpenAsync(ct);
			}

			bool failed = true;
			try
			{
				using (var cmd = SqlHelper.CreateCommand(cnx, m_query!.ToString()!, m_timeout, trans?.StoreTransaction))
				{
					var result = await handler(cmd, ct);
					failed = false;
					return result;
				}
			}
			finally
			{
				if (ownTransaction && (!keepOpen || failed))
				{
					cnx.Close();
				}
			}
		}

		/// <summary>
		/// Only clears three references, leaving CommandTimeout as it was. The repository's
		/// connection and transaction are neither closed nor rolled back.
		/// </summary>
		public void Dispose()
		{
			this.Repository = null;
			this.Transaction = null;
			this.Query = null;
		}
	}
}
