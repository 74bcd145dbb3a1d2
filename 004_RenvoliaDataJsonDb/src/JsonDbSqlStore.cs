using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
using Renvolia.Tools;
using NodaTime;

namespace Renvolia.Data.JsonDb
{
	/// <summary>Implementation of a SQL-backed storage for a JSON Database</summary>
	[DebuggerDisplay("Name={" + nameof(Name) + "}")]
	public sealed class JsonDbSqlStore : IJsonDataStorage, IDisposable, IAsyncDisposable
	{
		private static readonly SiouxSink Sioux = new("JSONDB", nameof(JsonDbSqlStore));

		/// <summary>List of all keys than should not be cached</summary>
		public static List<string> ExcludedKeysFromCache = new()
		                                                   {
			                                                   "*:*:*:Security", // All Security files should not be loaded in memory because it also does a lot of Memory.Get()
		                                                   };

		public JsonDbSqlConfiguration Configuration { get; }

		/// <summary>Optional in-memory cache for this instance</summary>
		public JsonDbInMemoryStore? Cache { get; }

		public IClock Clock { get; }

		/// <summary>First time we came in CanUseCache() and we caught an error</summary>
		private Instant? m_firstFailInstant;

		/// <summary>Last time we notified there was unable to reach DB and so using the cache </summary>
		private Instant? m_lastCacheEvent;

		/// <summary>Last time we notified that we were unable to reach the DB</summary>
		private Instant? m_lastErrorEvent;

		/// <summary>First success after some error(s) were caught. This is used to notify the db is back online.</summary>
		private Instant? m_firstSuccess;

		/// <summary>Number of requests to Interserver DB that does not throw any errors after some errors return by Interserver</summary>
		private int? m_successReqsNb;

		/// <summary>Storage engine type</summary>
		public string Type => "sql";

		/// <summary>Name for debugging</summary>
		public string Name { get; }

		/// <summary>Database connection provider</summary>
		private DbProviderFactory? Provider { get; set; }

		/// <summary>Create a new instance of the Sql-backed storage that will work on the specified path</summary>
		public JsonDbSqlStore(string name, JsonDbSqlConfiguration configuration, IClock? clock = null)
		{
			Contract.NotNull(name);
			Contract.NotNull(configuration);

			this.Name = name;
			this.Configuration = configuration;
			this.Clock = clock ?? SystemClock.Instance;
			if (configuration.CacheEnabled)
			{ // the SQL backend will have an in-memory instance of the same kind to use as a cache

				// The cache is a separate in-memory store created with an empty memory
				// configuration.
				this.Cache = new JsonDbInMemoryStore(name, JsonDbMemoryConfiguration.Empty());
			}
		}

		/// <summary>Try to convert a scalar value into an integer</summary>
		private static int? AsInteger(object? scalar)
		{
			if (scalar is int i) return i;
			// A value outside the Int32 range throws instead of being truncated.
			if (scalar is long l)
			{ 
				// special case for SQLite which only supports int64 ...
				if (l < int.MinValue || l > int.MaxValue) throw new OverflowException("Could not convert scalar because it would overflow on Int32!");
				return (int) l;
			}
			// No row maps to null, so the "== 1" checks in the callers read a missing key as
			// false.
			if (scalar == null || scalar == DBNull.Value)
			{ // no results
				return default(int?);
			}
			throw new FormatException("Could not convert scalar of type " + scalar.GetType().GetFriendlyName() + " into an Int32!");
		}

		/// <summary>Try to convert a scalar value into a byte[]</summary>
		private static Slice AsBlob(object? scalar)
		{
			if (scalar is byte[] blob) return blob.AsSlice();
			if (scalar == null || scalar == DBNull.Value)
			{ // no results
				// Slice.Nil is what Get and DeleteAndReturnAsync return to mean the key does not
				// exist.
				return Slice.Nil;
			}
			throw new FormatException("Could not convert scalar of type " + scalar.GetType().GetFriendlyName() + " into a byte array!");
		}

		/// <summary>Try to convert a scalar value into a string</summary>
		private static string? AsString(object? scalar)
		{
			if (scalar is string str) return str;
			if (scalar == null || scalar == DBNull.Value)
			{ // no results
				return null;
			}
			throw new FormatException("Could not convert scalar of type " + scalar.GetType().GetFriendlyName() + " into a string!");
		}

		/// <summary>Create the SQL provider</summary>
		[MemberNotNull(nameof(Provider))]
		private void SetupProvider()
		{
			// Fails with a configuration hint when the invariant name is not registered.
			this.Provider = DbProviderFactories.GetFactory(this.Configuration.ProviderInvariantName) ?? throw new InvalidOperationException($"Could not find DbProvider with invariant name '{this.Configuration.ProviderInvariantName}'. Are you missing some configuration in your App.config?");
		}

		/// <summary>Create a new connection to the database</summary>
		private DbConnection CreateConnection()
		{
			ThrowIfDisposed();
			var cnx = this.Provider!.CreateConnection()!;
			cnx.ConnectionString = this.Configuration.ConnectionString;
			return cnx;
		}

		/// <summary>Create a new SQL command</summary>
		private DbCommand CreateCommand(DbConnection cnx, string sql)
		{
			var cmd = this.Provider!.CreateCommand()!;
			cmd.CommandText = sql;
			cmd.Connection = cnx;
			return cmd;
		}

		/// <summary>Create a new SQL command</summary>
		private DbCommand CreateCommand(DbConnection cnx, DbTransaction trans, string sql)
		{
			var cmd = this.Provider!.CreateCommand()!;
			cmd.CommandText = sql;
			cmd.Connection = cnx;
			cmd.Transaction = trans;
			return cmd;
		}

		/// <summary>Execute a task using a new connection</summary>
		private TResult Execute<TResult>(Func<DbConnection, TResult> handler)
		{
			using (var cnx = CreateConnection())
			{
				cnx.Open();
				return handler(cnx);
			}
		}

		/// <summary>Execute a task using a new connection and transaction</summary>
		private TResult Execute<TResult>(Func<DbConnection, DbTransaction, TResult> handler)
		{
			using (var cnx = CreateConnection())
			{
				cnx.Open();
				// The handler must call Commit itself. A transaction disposed without Commit rolls
				// back.
				using (var trans = cnx.BeginTransaction())
				{
					return handler(cnx, trans);
				}
			}
		}

		/// <summary>Create a new SQL paramter</summary>
		private DbParameter CreateParameter(string name, DbType type, object value)
		{
			var arg = this.Provider!.CreateParameter()!;
			arg.ParameterName = name;
			arg.DbType = type;
			arg.Value = value;
			return arg;
		}

		/// <summary>Add a key argument to a command object</summary>
		private DbCommand WithKey(DbCommand cmd, string key)
		{
			// The key is bound as AnsiString, which is a non-Unicode string type.
			cmd.Parameters.Add(CreateParameter("@Key", System.Data.DbType.AnsiString, key));
			return cmd;
		}

		/// <summary>Add a value argument to a command object</summary>
		private DbCommand WithValue(DbCommand cmd, Slice value)
		{
			byte[] bytes;
			// A slice covering the whole array is bound directly. Only a partial slice goes
			// through GetBytesOrEmpty.
			if (value.Offset == 0 && value.Count == value.Array.Length)
			{ // value is just a wrapper around the whole buffer
				bytes = value.Array;
			}
			else
			{ // value is a partial
				bytes = value.GetBytesOrEmpty();
			}

			cmd.Parameters.Add(CreateParameter("@Value", System.Data.DbType.Binary, bytes));
			return cmd;
		}

		/// <summary>Execute a SQL command and return the number of affected rows</summary>
		private int ExecuteNonQuery(string sql, string? key = null)
		{
			using (var cnx = CreateConnection())
			using (var cmd = CreateCommand(cnx, sql))
			{
				if (key != null)
				{
					WithKey(cmd, key);
				}

				cnx.Open();
				int nb = cmd.ExecuteNonQuery();
				return nb;
			}
		}

		/// <summary>Execute a SQL command and return the number of affected rows</summary>
		private async Task<int> ExecuteNonQueryAsync(string sql, CancellationToken ct, string? key = null)
		{
			using (var cnx = CreateConnection())
			using (var cmd = CreateCommand(cnx, sql))
			{
				if (key != null)
				{
					WithKey(cmd, key);
				}
				await cnx.OpenAsync(ct).ConfigureAwait(false);
				return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
			}
		}

		/// <summary>Execute a SQL scalar command and return the single result</summary>
		private object? ExecuteScalar(string sql, string? key = null)
		{
			using (var cnx = CreateConnection())
			using (var cmd = CreateCommand(cnx, sql))
			{
				if (key != null)
				{
					WithKey(cmd, key);
				}

				cnx.Open();

				var res = cmd.ExecuteScalar();
				// A NULL column and an empty result both come back as null, so callers cannot tell
				// them apart.
				return res != DBNull.Value ? res : null;
			}
		}

		/// <summary>Execute a SQL scalar command and return the single result</summary>
		private async Task<object?> ExecuteScalarAsync(string sql, CancellationToken ct, string? key = null)
		{
			using (var cnx = this.CreateConnection())
			using (var cmd = this.CreateCommand(cnx, sql))
			{
				if (key != null)
				{
					WithKey(cmd, key);
				}

				await cnx.OpenAsync(ct).ConfigureAwait(false);

				var res = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
				return res != DBNull.Value ? res : null;
			}
		}

		private async Task<TResult> ExecuteAsync<TResult>(Func<DbConnection, Task<TResult>> handler, CancellationToken ct)
		{
			using (var cnx = CreateConnection())
			{
				await cnx.OpenAsync(ct).ConfigureAwait(false);

				return await handler(cnx).ConfigureAwait(false);
			}
		}

		private async Task<TResult> ExecuteAsync<TResult>(Func<DbConnection, DbTransaction, Task<TResult>> handler, CancellationToken ct)
		{
			using (var cnx = CreateConnection())
			{
				await cnx.OpenAsync(ct).ConfigureAwait(false);

				using (var trans = cnx.BeginTransaction())
				{
					return await handler(cnx, trans).ConfigureAwait(false);
				}
			}
		}

		private async Task<TResult> ExecuteAsync<TResult>(string sql, Func<DbCommand, Task<TResult>> handler, CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
			using (var cnx = CreateConnection())
			using (var cmd = CreateCommand(cnx, sql))
			{
				return await handler(cmd).ConfigureAwait(false);
			}
		}

		/// <summary>Always complete operations synchronously</summary>
		public bool AlwaysCompleteImmediately => false;

		public string Uri => "sql://";

		/// <summary>Reset failure timer when an operation completed successfully</summary>
		public void ResetFailureTimer()
		{
			// This does nothing unless a failure has been recorded, so normal traffic never raises
			// the back-online event.
			if (m_firstFailInstant != null)
			{ // we have already noticed that the database was down.
				if (this.m_successReqsNb == null) this.m_successReqsNb = 0;
				var currentTime = this.Clock.GetCurrentInstant();

				if (this.m_firstSuccess == null) this.m_firstSuccess = currentTime;

				// Back online needs both NbSuccessBeforeSwitch successes in a row and more than
				// DelayBeforeBackOnline since the first success of the streak. Example: with 3 and
				// 30 s, three successes within 10 s do not switch; the first success after the 30
				// s mark does. The counter keeps growing until then.
				if (++this.m_successReqsNb >= this.Configuration.NbSuccessBeforeSwitch)
				{
					if (currentTime - this.m_firstSuccess > this.Configuration.DelayBeforeBackOnline)
					{
						if (Sioux.IsInfo) Sioux.Info("Interserver database is back online!");
						Sioux.EventLog("Interserver database is back online", EventLogEntryType.Information);

						// Send an event to say database is back online
						this.Configuration.SendBackOnlineEvent?.Invoke();

						// Reset fail variables
						m_firstFailInstant = null;
						this.m_successReqsNb = null;
						this.m_firstSuccess = null;
					}
				}
			}
		}

		/// <summary>Check if the data store should fall back on the cache when something goes wrong with the database</summary>
		/// <param name="e">Exception caught when trying to access data store (optional)</param>
		public bool CanUseCache(Exception? e = null)
		{
			// Any failure breaks the current success streak, so the back-online count in
			// ResetFailureTimer starts again from zero at the next success.
			this.m_successReqsNb = null;
			this.m_firstSuccess = null;

			bool useCache;

			var currentTime = this.Clock.GetCurrentInstant();
			// The cache is used while no failure has been recorded yet or while less than
			// FuseDuration has passed since the first one. Example: with a 5 min fuse and a first
			// failure at 10:00, a failure at 10:04 falls back to the cache but one at 10:06
			// rethrows. With no cache, m_firstFailInstant is never set, so ResetFailureTimer never
			// raises the back-online event.
			if (this.Cache != null && (this.m_firstFailInstant == null || (currentTime - this.m_firstFailInstant) < this.Configuration.FuseDuration))
			{ // the cache is enabled and the fuse duration is not expired => we use the memory cache
				useCache = true;
			}
			else
			{ // the cache is not enabled or the fuse duration is expired => we do not use the cache
				useCache = false;
			}

			// fail !
			if (useCache && this.m_firstFailInstant == null)
			{
				if (Sioux.IsWarning && e != null) Sioux.Warning($"First error: {e.Message}, will use memory cache for at most {this.Configuration.FuseDuration}");

				if (e != null)
				{
					Sioux.EventLog($"SQL Interserver Database is down, caught '{e.GetType().Name}: {e.Message} while trying to access it, will use cache for {this.Configuration.FuseDuration}", EventLogEntryType.Warning);
				}

				this.Configuration.SendGoToCacheEvent?.Invoke(null, e, this.Configuration.FuseDuration);
				this.m_lastCacheEvent = currentTime;
				this.m_firstFailInstant = currentTime;
			}

			// we don't use cache
			if (!useCache)
			{
				if (e != null)
				{
					Sioux.EventLog("SQL Interserver database is down, caught '" + e.GetType().Name + ": " + e.Message + " while trying to access it, cannot use cache, it is disable or fuse duration is expired...", EventLogEntryType.Error);
				}

				// The error event is raised at most once per ErrorNotificationInterval, while the
				// event log entry above is written on every failure.
				if (this.m_lastErrorEvent == null || currentTime - this.m_lastErrorEvent.Value > this.Configuration.ErrorNotificationInterval)
				{
					this.m_lastErrorEvent = currentTime;
					this.Configuration.SendErrorEvent?.Invoke(null, e);
				}
			}
			// we use cache
			else
			{
				if (this.m_lastCacheEvent == null || currentTime - this.m_lastCacheEvent.Value > this.Configuration.CacheNotificationInterval)
				{
					this.m_lastCacheEvent = currentTime;
					// Reports the time left on the fuse. Example: with a 5 min fuse and 2 min
					// since the first failure, 3 min is passed.
					this.Configuration.SendGoToCacheEvent?.Invoke(null, e, this.Configuration.FuseDuration - (currentTime - this.m_firstFailInstant));
				}
			}

			if (Sioux.IsDebug && e != null) Sioux.Debug($"Caught error {e.Message}, useCache={useCache}");

			return useCache;
		}

		/// <summary>Check if a key can be included in the cache</summary>
		/// <param name="key">Key to test</param>
		public bool CanBeIncludedInCache(string key)
		{
			foreach (var pattern in ExcludedKeysFromCache)
			{
				if (IsMatch(pattern, key))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>Check if a key match a pattern</summary>
		public bool IsMatch(string patternStr, string keyStr)
		{
			// Matching is done segment by segment on ':'. A '*' matches exactly one whole segment,
			// the segment counts must be equal, and other segments compare ordinally and
			// case-sensitively. Example: "*:*:*:Security" matches "a:b:c:Security" but not
			// "a:b:Security".
			var patternParts = patternStr.Split(':');
			var keyParts = keyStr.Split(':');
			if (patternParts.Length != keyParts.Length)
			{
				return false;
			}

			for (int i = 0; i < patternParts.Length; i++)
			{
				if (patternParts[i] != "*" && patternParts[i] != keyParts[i])
				{
					return false;
				}
			}

			return true;
		}

		public void Open(CancellationToken ct)
		{
			// Must run before any other operation, because the connection, command and parameter
			// factories all use Provider. The token is not used.
			SetupProvider();
		}

		public Task OpenAsync(CancellationToken ct)
		{
			SetupProvider();
			return Task.CompletedTask;
		}

		public (bool Success, string? Error) CheckConnection()
		{
			using var cnx = CreateConnection();
			try
			{
				cnx.Open();
				// A successful open counts toward the back-online streak. A failure here does not
				// call CanUseCache, so it neither starts the fuse nor breaks the streak.
				ResetFailureTimer();
				return (true, null);
			}
			catch (Exception e)
			{
				return (false, e.Message);
			}
		}

		public async Task<(bool Success, string? Error)> CheckConnectionAsync(CancellationToken ct)
		{
			using var cnx = CreateConnection();
			try
			{
				await cnx.OpenAsync(ct).ConfigureAwait(false);
				ResetFailureTimer();
				return (true, null);
			}
			catch (Exception e)
			{
				return (false, e.Message);
			}
		}

		/// <summary>Simulates a flush of all data to the disk</summary>
		public void Flush(CancellationToken ct)
		{
			// Each write commits its own transaction, so there is nothing to flush beyond
			// honouring cancellation.
			ct.ThrowIfCancellationRequested();
		}

		/// <summary>Simulates a flush of all data to the disk</summary>
		public Task FlushAsync(CancellationToken ct)
		{
			return ct.IsCancellationRequested ? Task.FromCanceled(ct) : Task.CompletedTask;
		}

		/// <summary>Deletes all the items in this instance</summary>
		public void DeleteEverything(CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();
			try
			{
				// The cache is cleared before TRUNCATE. If the database then fails and the fuse
				// allows it, the call returns normally with only the cache emptied.
				this.Cache?.DeleteEverything(ct);

				ExecuteNonQuery("TRUNCATE TABLE " + Configuration.TableName);
				ResetFailureTimer();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e))
				{
					return;
				}

				throw new JsonDbException($"Failed to delete all data files from SQL JSON store '{Name}'", e);
			}
		}

		/// <summary>Deletes all the items in this instance</summary>
		public async Task DeleteEverythingAsync(CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();
			try
			{
				this.Cache?.DeleteEverything(ct);

				await ExecuteNonQueryAsync("TRUNCATE TABLE " + Configuration.TableName, ct).ConfigureAwait(false);
				ResetFailureTimer();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e))
				{
					return;
				}

				throw new JsonDbException($"Failed to delete all data files from SQL JSON store '{Name}'", e);
			}
		}

		/// <summary>Returns true if <paramref name="key"/> exists in database and false otherwise.</summary>
		public bool Exists(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			try
			{
				bool res = AsInteger(ExecuteScalar("SELECT 1 FROM " + Configuration.TableName + " WHERE jsKEY=@Key", key)) == 1;
				ResetFailureTimer();
				return res;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e))
				{
					return this.Cache?.Exists(key, ct) ?? false;
				}

				throw new JsonDbException($"Failed to check existence of a key in SQL JSON store '{Name}'", e);
			}
		}

		/// <summary>Returns true if <paramref name="key"/> exists in database and false otherwise.</summary>
		public async Task<bool> ExistsAsync(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();
			try
			{
				bool res = AsInteger(await ExecuteScalarAsync("SELECT 1 FROM " + Configuration.TableName + " WHERE jsKEY=@Key", ct, key).ConfigureAwait(false)) == 1;
				ResetFailureTimer();
				return res;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e))
				{
					return this.Cache?.Exists(key, ct) ?? false;
				}

				throw new JsonDbException($"Failed to check existence of a key in SQL JSON store '{Name}'", e);
			}
		}

		/// <summary>Retrieves value stored in database identified with key given as param.
		/// If item with <paramref name="key"/> does not exist an null slice is returned.</summary>
		public Slice Get(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();
			try
			{
				Slice val = AsBlob(ExecuteScalar("SELECT jsBLOB FROM " + Configuration.TableName + " WHERE jsKEY=@Key", key));

				// Every successful read refreshes the cache, including a missing key, which is
				// passed on as Slice.Nil. Keys matching ExcludedKeysFromCache are never cached.
				if( Cache != null && CanBeIncludedInCache(key) ) Cache.Put(key, val, ct);
				ResetFailureTimer();
				return val;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e) && this.Cache != null)
				{
					return this.Cache.Get(key, ct);
				}

				throw;
			}
		}

		/// <summary>Retrieves value stored in database identified with key given as param.
		/// If item with <paramref name="key"/> does not exist an null slice is returned.</summary>
		public async Task<Slice> GetAsync(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			try
			{
				var val = AsBlob(await ExecuteScalarAsync("SELECT jsBLOB FROM " + Configuration.TableName + " WHERE jsKEY=@Key", ct, key).ConfigureAwait(false));

				if (Cache != null && CanBeIncludedInCache(key)) Cache.Put(key, val, ct);
				ResetFailureTimer();
				return val;
			}
			catch (Exception e)
			{
				if (CanUseCache(e) && this.Cache != null)
				{
					return this.Cache.Get(key, ct);
				}

				throw;
			}
		}

		/// <summary>Updates data store to hold a new (<paramref name="key"/>,<paramref name="value"/>).
		/// If key already exist in database the old entry is overwritten otherwise it is created.</summary>
		/// <remarks>Return true if key did not already exist in database</remarks>
		public bool Put(string key, Slice value, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			bool cacheRes = false;
			// The cache is written before the database. If the database then fails and the fuse
			// allows it, the cached value stands and its result is returned instead.
			if (Cache != null && CanBeIncludedInCache(key)) cacheRes = Cache.Put(key, value, ct);

			try
			{
				// Check and write run in one transaction. The result is true only when the row was
				// inserted.
				var res = Execute<bool>((cnx, trans) =>
				{
					ct.ThrowIfCancellationRequested();
					bool exists;
					using (var cmd = CreateCommand(cnx, trans, "SELECT 1 FROM " + Configuration.TableName + " WHERE jsKEY=@Key"))
					{
						WithKey(cmd, key);
						exists = AsInteger(cmd.ExecuteScalar()) == 1;
					}

					ct.ThrowIfCancellationRequested();
					if (exists)
					{
						using (var cmd = CreateCommand(cnx, trans, "UPDATE " + Configuration.TableName + " SET jsBLOB=@Value WHERE jsKEY=@Key"))
						{
							WithKey(cmd, key);
							WithValue(cmd, value);
							cmd.ExecuteNonQuery();
						}
					}
					else
					{
						// The INSERT lists no columns, so the table must have exactly the key and
						// blob columns, in that order.
						using (var cmd = CreateCommand(cnx, trans, "INSERT INTO " + Configuration.TableName + " VALUES(@Key, @Value)"))
						{
							WithKey(cmd, key);
							WithValue(cmd, value);
							cmd.ExecuteNonQuery();
						}
					}

					// Cancellation is checked between steps. Throwing before Commit leaves the
					// transaction uncommitted, and disposing it rolls the write back.
					ct.ThrowIfCancellationRequested();
					trans.Commit();

					return !exists;
				});
				ResetFailureTimer();
				return res;

			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e))
				{
					return cacheRes;
				}

				throw;
			}
		}

		/// <summary>Updates data store to hold a new (<paramref name="key"/>,<paramref name="value"/>).
		/// If key already exist in database the old entry is overwritten otherwise it is created.</summary>
		/// <remarks>Return true if key did not already exist in database</remarks>
		public async Task<bool> PutAsync(string key, Slice value, CancellationToken ct)
		{
			ThrowIfDisposed();

			bool cacheRes = false;
			if (Cache != null && CanBeIncludedInCache(key)) cacheRes = Cache.Put(key, value, ct);

			try
			{
				var res = await ExecuteAsync<bool>(async (cnx, trans) =>
				{
					ct.ThrowIfCancellationRequested();
					DbCommand cmd;

					cmd = CreateCommand(cnx, trans, "SELECT 1 FROM " + Configuration.TableName + " WHERE jsKEY=@Key");
					bool exists;
					try
					{
						WithKey(cmd, key);
						exists = AsInteger(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) == 1;
					}
					finally
					{
						if (cmd != null)
							((IDisposable)cmd).Dispose();
					}

					ct.ThrowIfCancellationRequested();
					if (exists)
					{
						cmd = CreateCommand(cnx, trans, "UPDATE " + Configuration.TableName + " SET jsBLOB=@Value WHERE jsKEY=@Key");
						try
						{
							WithKey(cmd, key);
							WithValue(cmd, value);
							await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
						}
						finally
						{
							if (cmd != null)
								((IDisposable)cmd).Dispose();
						}
					}
					else
					{
						cmd = CreateCommand(cnx, trans, "INSERT INTO " + Configuration.TableName + " VALUES(@Key, @Value)");
						try
						{
							WithKey(cmd, key);
							WithValue(cmd, value);
							await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
						}
						finally
						{
							if (cmd != null)
								((IDisposable)cmd).Dispose();
						}
					}

					ct.ThrowIfCancellationRequested();
					trans.Commit();

					return !exists;
				}, ct);
				ResetFailureTimer();
				return res;

			}
			catch (Exception e)
			{
				if (CanUseCache(e))
				{
					return cacheRes;
				}

				throw;
			}
		}

		/// <summary>Deletes entry with given <paramref name="key"/> from store. Does nothing if key does not exist in store.</summary>
		/// <remarks>Return true if key existed in database</remarks>
		public bool Delete(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			// The cache entry is removed first, whatever the database outcome.
			bool cacheRes = this.Cache?.Delete(key, ct) ?? false;
			try
			{
				bool res = ExecuteNonQuery("DELETE FROM " + Configuration.TableName + " WHERE jsKEY=@Key", key) != 0;
				ResetFailureTimer();
				return res;
			}
			catch (Exception e)
			{
				if (CanUseCache(e))
				{
					return cacheRes;
				}

				throw;
			}
		}

		/// <summary>Deletes entry with given <paramref name="key"/> from store. Does nothing if key does not exist in store.</summary>
		/// <remarks>Return true if key existed in database</remarks>
		public async Task<bool> DeleteAsync(string key, CancellationToken ct)
		{
			ThrowIfDisposed();

			bool cacheHit = this.Cache?.Delete(key, ct) ?? false;
			try
			{
				int nb = await ExecuteNonQueryAsync("DELETE FROM " + Configuration.TableName + " WHERE jsKEY=@Key", ct, key).ConfigureAwait(false);
				bool res = nb != 0;
				ResetFailureTimer();
				return res;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e))
				{
					return cacheHit;
				}

				throw;
			}
		}

		/// <summary>Deletes entry with given <paramref name="key"/> from store and return the previously associated value.</summary>
		/// <remarks>Returns null if key does not exist in store </remarks>
		public Slice DeleteAndReturn(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			// The cache entry is removed first, whatever the database outcome.
			Slice cacheRes = this.Cache?.DeleteAndReturn(key, ct) ?? default;
			try
			{
				var res = Execute<Slice>((cnx, trans) =>
				{
					Slice val;
					using (var cmd = CreateCommand(cnx, trans, "SELECT jsBLOB FROM " + Configuration.TableName + " WHERE jsKEY=@Key"))
					{
						WithKey(cmd, key);
						val = AsBlob(cmd.ExecuteScalar());
						if (val.IsNull) return default;
					}
					using (var cmd = CreateCommand(cnx, trans, "DELETE FROM " + Configuration.TableName + " WHERE jsKEY=@Key"))
					{
						WithKey(cmd, key);
						cmd.ExecuteNonQuery();
					}
					trans.Commit();
					return val;
				});

				ResetFailureTimer();
				return res;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e))
				{
					return cacheRes;
				}

				throw;
			}
		}

		/// <summary>Deletes entry with given <paramref name="key"/> from store and return the previously associated value.</summary>
		/// <remarks>Returns null if key does not exist in store </remarks>
		public async Task<Slice> DeleteAndReturnAsync(string key, CancellationToken ct)
		{
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			// The cache entry is removed first, whatever the database outcome.
			Slice cacheRes = this.Cache?.DeleteAndReturn(key, ct) ?? default;
			try
			{
				var res = await ExecuteAsync<Slice>(async (cnx, trans) =>
				{
					ct.ThrowIfCancellationRequested();
					Slice val;
					using (var cmd = CreateCommand(cnx, trans, "SELECT jsBLOB FROM " + Configuration.TableName + " WHERE jsKEY=@Key"))
					{
						WithKey(cmd, key);
						val = AsBlob(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
						// A missing key returns before the DELETE, so the transaction is never
						// committed and nothing changes.
						if (val.IsNull)
						{
							return default;
						}
					}
					ct.ThrowIfCancellationRequested();
					using (var cmd = CreateCommand(cnx, trans, "DELETE FROM " + Configuration.TableName + " WHERE jsKEY=@Key"))
					{
						WithKey(cmd, key);
						await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
					}
					ct.ThrowIfCancellationRequested();
					trans.Commit();
					
					return val;
				}, ct);

				ResetFailureTimer();
				return res;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e))
				{
					return cacheRes;
				}
				
				throw;
			}
		}

		/// <summary>List of all the items that we so in this instance and matching the pattern</summary>
		public List<string> List(string pattern, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(pattern);
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			// Only patterns of the form "prefix:*" are accepted, and other patterns throw before
			// any cache or database access.
			if (!pattern.EndsWith(":*", StringComparison.Ordinal))
			{
				throw new NotSupportedException("Only 'xxxx:*' is supported");
			}

			// The cache listing is taken before the query, so it is already at hand if the
			// database fails.
			List<string>? cacheResult = this.Cache?.List(pattern, ct);
			try
			{
				// Only the trailing '*' is removed and the ':' is kept. Example: "Users:*" gives
				// the prefix "Users:" and the filter LIKE "Users:%".
				string prefix = pattern.Substring(0, pattern.Length - 1);

				var res = Execute((cnx) =>
				{
					ct.ThrowIfCancellationRequested();
					var result = new List<string>();
					using (var cmd = CreateCommand(cnx, "SELECT jsKEY FROM " + Configuration.TableName + " WHERE jsKEY LIKE @Key"))
					{
						WithKey(cmd, prefix + "%");
						using (var reader = cmd.ExecuteReader())
						{
							while (reader.Read())
							{
								ct.ThrowIfCancellationRequested();
								// notes: executing DB queries with like "SCHEMA:TABLE:*" returns both 'SCHEMA:TABLE:*' AND 'SCHEMA:TABLE:FOO' (which also start with "SCHEMA:TABLE")
								result.Add(AsString(reader[0])?.Substring(prefix.Length)!);
							}

							return result;
						}
					}
				});
				ResetFailureTimer();
				return res;
			}
			catch (Exception e)
			{
				if (CanUseCache(e))
				{
					return cacheResult!;
				}

				throw;
			}
		}

		/// <summary>List of all the items that we so in this instance and matching the pattern</summary>
		public async Task<List<string>> ListAsync(string pattern, CancellationToken ct)
		{
			Contract.NotNullOrEmpty(pattern);
			ThrowIfDisposed();
			ct.ThrowIfCancellationRequested();

			if (!pattern.EndsWith(":*", StringComparison.Ordinal))
			{
				throw new NotSupportedException("Only 'xxxx:*' is supported");
			}

			List<string>? cacheResult = this.Cache?.List(pattern, ct);
			try
			{
				string prefix = pattern.Substring(0, pattern.Length - 1);

				var res = await ExecuteAsync<List<string>>(async (cnx) =>
				{
					ct.ThrowIfCancellationRequested();
					var result = new List<string>();
					using (var cmd = CreateCommand(cnx, "SELECT jsKEY FROM " + Configuration.TableName + " WHERE jsKEY LIKE @Key"))
					{
						WithKey(cmd, prefix + "%");
						using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
						{
							while (await reader.ReadAsync(ct).ConfigureAwait(false))
							{
								ct.ThrowIfCancellationRequested();
								// notes: executing DB queries with like "SCHEMA:TABLE:*" returns both 'SCHEMA:TABLE:*' AND 'SCHEMA:TABLE:FOO' (which also start with "SCHEMA:TABLE")
								result.Add(AsString(reader[0])?.Substring(prefix.Length)!);
							}

							return result;
						}
					}
				}, ct);
				ResetFailureTimer();
				return res;
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (CanUseCache(e))
				{
					return cacheResult!;
				}

				throw;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void ThrowIfDisposed()
		{
			if (m_disposed)
			{
				ThrowHelper.ThrowObjectDisposedException(this, $"Data store {this.Name} already disposed");
			}
		}

		public void Dispose()
		{
			// Only marks the store as disposed. Connections are opened and disposed within each
			// call, so the store keeps none open.
			m_disposed = true;
		}

		ValueTask IAsyncDisposable.DisposeAsync()
		{
			m_disposed = true;
			return default;
		}

		private bool m_disposed;

	}
}
