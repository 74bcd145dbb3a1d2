/*
 * Base for repositories that run SQL through a SqlProxy, holding one store connection and one
 * current transaction that the commands it creates use by default. Open either reuses the
 * connection given at construction or gets one from the proxy, which it then owns; Dispose
 * disposes only an owned connection. BeginTransaction opens the connection and records the new
 * transaction as current. The single-query Execute methods build an EntitySqlCommand, log the
 * query when enabled, time the call, and report failures or slow calls through BenchSqlQuery.
 */
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;

namespace Renvolia.Data.Entities
{
	[DebuggerDisplay("Proxy={m_proxy}")]
	public abstract class EntitySqlRepository : EntityRepository, IEntitySqlRepository, IDisposable
	{
		/// <summary>
		/// One static log sink shared by all repositories. Its level flags gate the costly message
		/// building in BenchSqlQuery and the read-only debug messages.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "EntitySqlRepository");

		[AllowNull]
		private SqlProxy m_proxy;
		private Action<ISqlQuery>? m_logQueryHandler;

		/// <summary>
		/// True only when Open created the connection from the proxy. A connection passed to the
		/// constructor is never disposed by Dispose, and Close closes it but keeps the reference.
		/// </summary>
		private bool m_isConnectionOwner;
		private DbConnection? m_storeConnection;
		/// <summary>
		/// The transaction commands use by default; Close, Dispose and ClearCurrentTransaction set
		/// it back to null.
		/// </summary>
		private EntitySqlTransaction? m_currentTransaction;

		protected EntitySqlRepository(string name, SqlProxy proxy)
			: base(name)
		{
			Contract.NotNull(proxy, nameof(proxy));
			m_proxy = proxy;
		}

		/// <summary>
		/// Takes a caller's connection and, when a transaction is given, wraps it as the current
		/// transaction; m_isConnectionOwner stays false.
		/// </summary>
		protected EntitySqlRepository(string name, SqlProxy proxy, DbConnection cnx, DbTransaction transaction)
			: this(name, proxy)
		{
			m_storeConnection = cnx;
			m_currentTransaction = transaction != null ? new EntitySqlTransaction(this, transaction) : null;
		}

		#region IDisposable...

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Calls Rollback on any transaction still current, then disposes the connection only if
		/// this repository owns it. Both references are cleared even when disposing is false.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_currentTransaction?.Rollback();

				if (m_isConnectionOwner)
				{ // only close the connection if we are the ones that did the Open...
					m_storeConnection?.Dispose();
				}
			}

			m_storeConnection = null;
			m_currentTransaction = null;
		}

		#endregion

		#region Properties...

		public SqlProxy Proxy
		{
			[DebuggerStepThrough]
			get => m_proxy;
			[DebuggerStepThrough]
			set => m_proxy = Contract.ValueNotNull(value);
		}

		public DbConnection? Connection
		{
			[DebuggerStepThrough]
			get => m_storeConnection;
		}

		public EntitySqlTransaction? CurrentTransaction
		{
			[DebuggerStepThrough]
			get => m_currentTransaction;
		}

		[DebuggerStepThrough] // non AggressiveInlining is on purpose
		internal void ClearCurrentTransaction()
		{
			m_currentTransaction = null;
		}

		#endregion

		#region Connection management...

		[DebuggerNonUserCode]
		public void Open()
		{
			// A missing connection is created from the proxy and marked as owned, while an
			// existing one is reused. Only the Open and Closed states are handled, so any other
			// state reaches the throw below.
			if (m_storeConnection == null)
			{ // open a new connection...
				m_storeConnection = Proxy.Connect(true)!;
				m_isConnectionOwner = true;
			}

			switch (m_storeConnection.State)
			{
				case ConnectionState.Open: return;
				case ConnectionState.Closed:
				{
					m_storeConnection.Open();
					return;
				}
			}

			throw new InvalidOperationException($"Cannot reopen {m_storeConnection.State} connection");
		}

		[DebuggerNonUserCode]
		public void Close()
		{
			// Clears the current transaction first, so a later BeginTransaction can start. An
			// owned connection is also dropped, so the next Open asks the proxy for a new one; a
			// connection passed in is closed but kept.
			if (m_storeConnection != null)
			{
				ClearCurrentTransaction();
				switch (m_storeConnection.State)
				{
					case ConnectionState.Closed: break;
					default: m_storeConnection.Close(); break;
				}

				if (m_isConnectionOwner)
				{ // we open it in the first place, we close it...
					m_storeConnection = null;
					m_isConnectionOwner = false;
				}
			}
		}

		/// <summary>
		/// Checks reachability without changing state. With no connection, the proxy runs its own
		/// check; otherwise the server version is read on the existing connection. Any exception
		/// means false.
		/// </summary>
		public bool Exists()
		{
			if (m_storeConnection == null)
			{
				try
				{
					m_proxy.CheckConnection();
				}
				catch
				{
					return false;
				}
			}
			else
			{
				try
				{
					//HACKHACK: This does not always returns false for a drop database
					SqlHelper.GetServerVersion(m_storeConnection);
				}
				catch
				{
					return false;
				}
			}
			return true;
		}

		#endregion

		#region Transactions...

		public EntitySqlTransaction BeginTransaction()
		{
			return BeginTransaction(IsolationLevel.ReadCommitted);
		}

		/// <summary>
		/// Only one transaction at a time: a second call throws until the current one is cleared.
		/// Open runs first so that SqlHelper has an open connection to create the store transaction
		/// on.
		/// </summary>
		public EntitySqlTransaction BeginTransaction(IsolationLevel isolationLevel)
		{
			if (m_currentTransaction != null)
			{
				throw new InvalidOperationException("Transaction already started");
			}

			Open();
			var trans = SqlHelper.CreateTransaction(m_storeConnection!, isolationLevel);

			m_currentTransaction = new EntitySqlTransaction(this, trans);
			return m_currentTransaction;
		}

		#endregion

		#region Tracing & Queries...

		#region LogQueryHandler...

		public Action<ISqlQuery>? LogQueryHandler
		{
			[DebuggerStepThrough]
			get => m_logQueryHandler;
			[DebuggerStepThrough]
			set => m_logQueryHandler = value;
		}

		/// <summary>Logs a SQL query.</summary>
		[DebuggerStepThrough]
		public void LogSqlQuery(ISqlQuery query)
		{
			// The handler is read once into a local, so the value that was checked is the one
			// called. Exceptions that IsFatalError does not flag are logged as warnings and
			// swallowed, so a failing log handler does not fail the query.
			var handler = LogQueryHandler;
			if (handler != null)
			{
				try
				{
					handler(query);
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					Sioux.Warning("LogQueryHandler failed: [" + e.GetType().Name + "] " + e.Message);
				}
			}
		}

		#endregion

		[DebuggerStepThrough]
		public void BenchSqlQuery(string action, ISqlQuery query, TimeSpan duration, Exception error)
		{
			if (error != null)
			{
				if (Sioux.IsWarning)
				{
					Sioux.Warning(action + " failed after " + duration.TotalMilliseconds.ToString("N1", CultureInfo.InvariantCulture) + " ms with [" + error.GetType().Name + "] '" + error.Message + "' for : " + query.ToString()!.Replace(Environment.NewLine, Environment.NewLine + "> "));
				}
			}
			else if (Sioux.IsInfo)
			{
				Sioux.Info(action + " took " + duration.TotalMilliseconds.ToString("N1", CultureInfo.InvariantCulture) + " ms for : " + query.ToString()!.Replace(Environment.NewLine, Environment.NewLine + "> "));
			}
		}

		#endregion

		public EntitySqlCommand CreateCommand(ISqlQuery query)
		{
			return CreateCommand(query, m_currentTransaction);
		}

		public EntitySqlCommand CreateCommand(ISqlQuery query, EntitySqlTransaction? transaction)
		{
			// Every command starts with a fixed timeout of 60, passed unchanged to
			// SqlHelper.CreateCommand; callers can change CommandTimeout on the returned command.
			return new EntitySqlCommand(repository: this, query, timeout: 60, transaction);
		}

		public int ExecuteNonQuery(ISqlQuery query)
		{
			return ExecuteNonQuery(query, m_currentTransaction);
		}

		/// <summary>
		/// Validates the query, logs it, then skips the write entirely when IsReadOnly is set,
		/// returning 0 without touching any connection. The catch only records the exception and
		/// rethrows, so the finally block can report it.
		/// </summary>
		public int ExecuteNonQuery(ISqlQuery query, EntitySqlTransaction? transaction)
		{
			Contract.NotNull(query, nameof(query));
			if (Proxy == null) throw new InvalidOperationException("No SqlProxy defined for this provider");
			if (IsLogQueries)
			{ // notify loggers...
				LogSqlQuery(query);
			}

			if (IsReadOnly)
			{ // Read only
				if (Sioux.IsDebug) Sioux.Debug("Readonly database, skipping: " + query.ToString());
				return 0;
			}

			Exception? error = default;
			long t0 = HiPerfTimer.Ticks;
			try
			{
				return CreateCommand(query, transaction).ExecuteNonQuery();
			}
			catch (Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				var duration = HiPerfTimer.GetElapsedTimeSince(t0);
				// A call is reported when bench stats are on, on any error, or when it took at
				// least 2 seconds. For example, a 2.5 s success is reported even with stats off.
				if (IsBenchStats || error != null || duration.TotalSeconds >= 2)
				{
					// error is still null on success, and BenchSqlQuery treats null as success.
					BenchSqlQuery("ExecuteNonQuery", query, duration, error!);
				}
			}

		}

		public Task<int> ExecuteNonQueryAsync(ISqlQuery query, CancellationToken ct)
		{
			return ExecuteNonQueryAsync(query, m_currentTransaction, ct);
		}

		/// <summary>
		/// Async counterpart with the same read-only skip and 2-second threshold; cancellation is
		/// checked before logging.
		/// </summary>
		public async Task<int> ExecuteNonQueryAsync(ISqlQuery query, EntitySqlTransaction? transaction, CancellationToken ct)
		{
			Contract.NotNull(query, nameof(query));
			ct.ThrowIfCancellationRequested();
			if (Proxy == null) throw new InvalidOperationException("No SqlProxy defined for this provider");
			if (IsLogQueries)
			{ // notify loggers...
				LogSqlQuery(query);
			}

			if (IsReadOnly)
			{ // Read only
				if (Sioux.IsDebug) Sioux.Debug("Readonly database, skipping: " + query.ToString());
				return 0;
			}

			Exception? error = default;
			long t0 = HiPerfTimer.Ticks;
			try
			{
				return await CreateCommand(query, transaction).ExecuteNonQueryAsync(ct);
			}
			catch (Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				var duration = HiPerfTimer.GetElapsedTimeSince(t0);
				if (IsBenchStats || error != null || duration.TotalSeconds >= 2)
				{
					BenchSqlQuery("ExecuteNonQuery", query, duration, error!);
				}
			}
		}

		public object ExecuteScalar(ISqlQuery query)
		{
			return ExecuteScalar(query, m_currentTransaction);
		}

		/// <summary>
		/// Unlike ExecuteNonQuery, there is no read-only check, so scalar queries still run on a
		/// read-only repository.
		/// </summary>
		public object ExecuteScalar(ISqlQuery query, EntitySqlTransaction? transaction)
		{
			Contract.NotNull(query, nameof(query));
			if (Proxy == null) throw new InvalidOperationException("No SqlProxy defined for this provider");
			if (IsLogQueries)
			{ // notify loggers...
				LogSqlQuery(query);
			}

			Exception? error = default;
			long t0 = HiPerfTimer.Ticks;
			try
			{
				return CreateCommand(query, transaction).ExecuteScalar();
			}
			catch (Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				var duration = HiPerfTimer.GetElapsedTimeSince(t0);
				if (IsBenchStats || error != null || duration.TotalSeconds >= 2)
				{
					BenchSqlQuery("ExecuteScalar", query, duration, error!);
				}
			}
		}

		public Task<object?> ExecuteScalarAsync(ISqlQuery query, CancellationToken ct)
		{
			return ExecuteScalarAsync(query, m_currentTransaction, ct);
		}

		public async Task<object?> ExecuteScalarAsync(ISqlQuery query, EntitySqlTransaction? transaction, CancellationToken ct)
		{
			Contract.NotNull(query, nameof(query));
			ct.ThrowIfCancellationRequested();
			if (Proxy == null) throw new InvalidOperationException("No SqlProxy defined for this provider");
			if (IsLogQueries)
			{ // notify loggers...
				LogSqlQuery(query);
			}

			Exception? error = default;
			long t0 = HiPerfTimer.Ticks;
			try
			{
				return await CreateCommand(query, transaction).ExecuteScalarAsync(ct);
			}
			catch (Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				var duration = HiPerfTimer.GetElapsedTimeSince(t0);
				if (IsBenchStats || error != null || duration.TotalSeconds >= 2)
				{
					BenchSqlQuery("ExecuteScalar", query, duration, error!);
				}
			}
		}

		/// <summary>
		/// Runs query1 then query2 in one transaction and returns query2's scalar. With no
		/// transaction given, one is begun here, committed after both queries succeed and rolled
		/// back on any exception; a caller's transaction is left for the caller to finish. Passing
		/// null while a transaction is already current makes BeginTransaction throw. Logging, the
		/// read-only check and timing are not applied on this path.
		/// </summary>
		public object? ExecuteNonQueryThenScalar(ISqlQuery query1, ISqlQuery query2, EntitySqlTransaction? transaction)
		{
			bool interneTrans = false;
			if (transaction == null)
			{ // new "internal" transaction
				interneTrans = true;
				transaction = BeginTransaction();
			}

			try
			{
				CreateCommand(query1, transaction).ExecuteNonQuery();

				var rc = CreateCommand(query2, transaction).ExecuteScalar();

				if (interneTrans)
				{
					transaction.Commit();
				}

				return rc;
			}
			catch
			{
				if (interneTrans)
				{
					transaction.Rollback();
				}
				throw;
			}
		}

		/// <summary>
		/// Async counterpart of ExecuteNonQueryThenScalar; the internal transaction is still
		/// started with the synchronous BeginTransaction.
		/// </summary>
		public async Task<object?> ExecuteNonQueryThenScalarAsync(ISqlQuery query1, ISqlQuery query2, EntitySqlTransaction? transaction, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			bool interneTrans = false;
			if (transaction == null)
			{ // new "internal" transaction
				interneTrans = true;
				transaction = BeginTransaction();
			}

			try
			{
				await CreateCommand(query1, transaction).ExecuteNonQueryAsync(ct);

				var rc = await CreateCommand(query2, transaction).ExecuteScalarAsync(ct);

				if (interneTrans)
				{
					transaction.Commit();
				}

				return rc;
			}
			catch
			{
				if (interneTrans)
				{
					transaction.Rollback();
				}
				throw;
			}
		}

		public DbDataReader ExecuteReader(ISqlQuery query)
		{
			return ExecuteReader(query, m_currentTransaction, CommandBehavior.Default);
		}

		public DbDataReader ExecuteReader(ISqlQuery query, CommandBehavior behavior)
		{
			return ExecuteReader(query, m_currentTransaction, behavior);
		}

		/// <summary>
		/// Same wrapper as ExecuteScalar, with no read-only check, but the slow-call threshold is 5
		/// seconds. The reader is returned open; if the command had to open its own connection,
		/// closing the reader closes that connection.
		/// </summary>
		public DbDataReader ExecuteReader(ISqlQuery query, EntitySqlTransaction? transaction, CommandBehavior behavior)
		{
			Contract.NotNull(query, nameof(query));

			if (Proxy == null) throw new InvalidOperationException("No SqlProxy defined for this provider");
			if (IsLogQueries)
			{ // notify loggers...
				LogSqlQuery(query);
			}

			Exception? error = default;
			long t0 = HiPerfTimer.Ticks;
			try
			{
				return CreateCommand(query, transaction).ExecuteReader(behavior);
			}
			catch (Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - t0);
				if (IsBenchStats || error != null || duration.TotalSeconds >= 5)
				{
					BenchSqlQuery("ExecuteReader", query, duration, error!);
				}
			}
		}

		public Task<DbDataReader> ExecuteReaderAsync(ISqlQuery query, CommandBehavior behavior, CancellationToken ct)
		{
			return ExecuteReaderAsync(query, m_currentTransaction, behavior, ct);
		}

		public async Task<DbDataReader> ExecuteReaderAsync(ISqlQuery query, EntitySqlTransaction? transaction, CommandBehavior behavior, CancellationToken ct)
		{
			Contract.NotNull(query, nameof(query));

			ct.ThrowIfCancellationRequested();
			if (Proxy == null) throw new InvalidOperationException("No SqlProxy defined for this provider");
			if (IsLogQueries)
			{ // notify loggers...
				LogSqlQuery(query);
			}

			Exception? error = default;
			var t0 = HiPerfTimer.Ticks;
			try
			{
				return await CreateCommand(query, transaction).ExecuteReaderAsync(behavior, ct);
			}
			catch (Exception e)
			{
				error = e;
				throw;
			}
			finally
			{
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - t0);
				if (IsBenchStats || error != null || duration.TotalSeconds >= 5)
				{
					BenchSqlQuery("ExecuteReader", query, duration, error!);
				}
			}
		}

		public override string ToString()
		{
			return $"Repository[{Proxy.SecuredConnectionString}]";
		}
	}

}
