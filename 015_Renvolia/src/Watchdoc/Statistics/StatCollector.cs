/*
 * Collects storage and metadata facts about the statistics database, cleans up leftover job rows,
 * controls the collector's shutdown and reboot, and wraps every SQL call in shared helpers.
 * UpdateStorageStats picks a size query by server family, stores the result and the metadata map
 * in shared fields, and logs a summary. Shutdown flushes pending batch updates, aborts migration
 * or replication, then clears IsReady; Reboot runs Shutdown, ChangeApplicationSessionId and Init
 * in that order under one lock. The Execute helpers log each query to disk, choose the query's own
 * proxy or the collector's, and time the call. Slow (five seconds or more) or benchmarked calls
 * are logged at debug level.
 */
namespace Renvolia.Watchdoc.Statistics
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia;
	using Renvolia.Charting;
	using Renvolia.Configuration;
	using Renvolia.Collections.Caching;
	using Renvolia.Data;
	using Renvolia.Data.MsSql;
	using Renvolia.Data.PostgreSql;
	using Renvolia.Serialization.Json;
	using Renvolia.Data.Sqlite;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Logging;
	using Renvolia.Integration;
	using Renvolia.Tools;
	using Renvolia.Watchdoc.Statistics.Entities;
	using Renvolia.Watchdoc.Statistics.Entities.V54;

	/// <summary>Service that collects and store print job statistics</summary>
	public partial class StatCollector
	{

		/// <summary>
		/// Refreshes s_dbStorageInfo and s_dbMetadata. It returns quietly when the collector is not
		/// ready or has no proxy, and logs failures instead of throwing them.
		/// </summary>
		internal void UpdateStorageStats()
		{
			if (!this.IsReady)
			{
				return;
			}
			var sqlProxy = this.SQLProxy;
			if (sqlProxy == null)
			{
				return;
			}
			try
			{
				// Both flags are cleared before any query runs, so a failure part way leaves them
				// false. The timestamp is set even when the refresh fails.
				this.s_dbStorageKnown = false;
				this.s_dbMetadataKnown = false;
				this.s_dbStorageLastUpdate = DateTime.Now;

				SqlDatabaseStorageInfo info;
				// SQLite gets only database-wide figures. MSSQL and PostgreSQL also get per-table
				// figures for each table of the current schema version, but only if the
				// database-wide info is valid.
				switch (sqlProxy.Type.Family)
				{
					case SqlServerFamily.MSSQL:
					{
						info = MsSqlUtility.GetDatabaseStorageInfo(sqlProxy);
						if (info.IsValid)
						{
							info.Tables = new Dictionary<string, SqlTableStorageInfo>();
							foreach (var table in Tables.GetTablesForVersion(this.DatabaseVersion))
							{
								info.Tables[table] = MsSqlUtility.GetTableStorageInfo(sqlProxy, table);
							}
						}
						break;
					}
					case SqlServerFamily.SQLite:
					{
						info = SqliteUtility.GetDatabaseStorageInfo(sqlProxy);
						break;
					}
					case SqlServerFamily.PostgreSQL:
					{
						info = PgSqlUtility.GetDatabaseStorageInfo(sqlProxy);
						if (info.IsValid)
						{
							info.Tables = new Dictionary<string, SqlTableStorageInfo>();
							foreach (var table in Tables.GetTablesForVersion(this.DatabaseVersion))
							{
								info.Tables[table] = PgSqlUtility.GetTableStorageInfo(sqlProxy, table);
							}
						}
						break;
					}
					default:
					{
						info = new SqlDatabaseStorageInfo { IsValid = false };
						break;
					}
				}
				// Stored before the validity check, so readers see invalid info too, with
				// s_dbStorageKnown left false.
				this.s_dbStorageInfo = info;

				if (info.IsValid)
				{
					if (Sioux.IsInfo)
					{
						var msg = new StringBuilder("Statistics storage status: Disk usage = {total: " + KTL.FormatSize(info.TotalSize) + "; free: " + KTL.FormatSize(info.UnallocatedSpace) + "}, Allocation = {data: " + KTL.FormatSize(info.DataSize) + "; index: " + KTL.FormatSize(info.IndexSize) + "}");
						// Tables is null in the SQLite and default cases, so the Documents row
						// count and size are added only for MSSQL and PostgreSQL.
						if (info.Tables != null && info.Tables.ContainsKey(Tables.Documents))
						{
							var documentTable = info.Tables[Tables.Documents];
							msg.Append($"; Documents = {{rows: {documentTable.RowCount:N0}; size: {KTL.FormatSize(documentTable.UsedSize)}}}");
						}
						msg.Append(" for " + sqlProxy.SecuredConnectionString);
						Sioux.Info(msg.ToString());
					}
					this.s_dbStorageKnown = true;
				}
				else
				{
					Sioux.Info("No storage infos available for " + sqlProxy.SecuredConnectionString);
					this.s_dbStorageKnown = false;
				}

				// Metadata is read only for schema V5_4 and later. Older databases keep
				// s_dbMetadataKnown false and the previous s_dbMetadata value.
				if (this.DatabaseVersion >= StatDbVersion.V5_4)
				{
					try
					{
						var query = sqlProxy.CreateSelectQuery("metaID, metaVALUE", Tables.Metadata);
						var meta = new Dictionary<string, string>(StringComparer.Ordinal);
						// CloseConnection makes disposing the reader also close the connection it
						// opened.
						using (var datasource = this.ExecuteReader(query, CommandBehavior.CloseConnection))
						{
							while (datasource.Read())
							{
								var metaEntity = Metadata54Table.FromReader(datasource);
								// A later row with the same ordinal id overwrites an earlier one
								// instead of throwing.
								meta[metaEntity.Id] = metaEntity.Value;
							}
						}
						this.s_dbMetadata = meta;
						this.s_dbMetadataKnown = true;
					}
					catch (Exception)
					{
						this.s_dbMetadataKnown = false;
						// Rethrown after clearing the flag so the outer handler below logs it like
						// any other SQL failure.
						throw;
					}
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				if (SqlHelper.IsSqlError(e))
				{
					// SQL Server error number 262 gets the permission warning naming VIEW DATABASE
					// STATE. All other SQL errors are logged as errors with their formatted
					// message.
					if (e is System.Data.SqlClient.SqlException && ((System.Data.SqlClient.SqlException)e).Number == 262 && Sioux.IsWarning)
					{
						Sioux.Warning("Failed to update storage statistics on " + sqlProxy.SecuredConnectionString + " - Permissions denied. You must consider giving the user the VIEW DATABASE STATE permission");
					}
					else
					{
						Sioux.Error("Failed to update storage statistics on " + sqlProxy.SecuredConnectionString + " : " + SqlHelper.GetErrorMessage(e));
					}
				}
				else
				{
					Sioux.Error("Failed to update storage statistics on " + sqlProxy.SecuredConnectionString, e);
				}
			}
		}

		/// <summary>
		/// Deletes this server's Documents rows still in 'NotPrinted' status. Errors are logged as
		/// warnings and swallowed. In read-only mode ExecuteNonQuery returns 0, so nothing is
		/// deleted or logged.
		/// </summary>
		public void ScrapeNotPrintedJobs()
		{
			try
			{
				var query = this.SQLProxy.CreateDeleteQuery(Tables.Documents);
				query.AddWhereEQ("docSTATUS", "NotPrinted", true);
				// Limiting to docQSITE = this server's id keeps rows written by other servers
				// sharing the database.
				query.AddWhereEQ("docQSITE", this.Context.ServerId, true);

				var rows = this.ExecuteNonQuery(query);
				if (rows > 0)
				{
					Sioux.Info($"Deleted {rows:N0} 'lost' blocked job(s) from the statistics");
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("ScrapeNotPrintedJobs failure: " + SqlHelper.GetErrorMessage(e, this.SQLProxy));
			}
		}

		/// <summary>
		/// Marks this server's Documents rows left in 'Unblocked' or 'Printing' as printed, sets
		/// docSTATUS to 'Printed' and clears docMOVED. Failures are logged as warnings and
		/// swallowed.
		/// </summary>
		public void ScrapeUnblockedJobs()
		{
			try
			{
				var query = this.SQLProxy.CreateUpdateQuery(Tables.Documents);
				// The OR is built as one WHERE term, so the later docQSITE condition applies to
				// both statuses.
				query.AddWhere(query.GetWhereOR(
					query.GetWhereEQ("docSTATUS", "Unblocked", true),
					query.GetWhereEQ("docSTATUS", "Printing", true)));
				query.AddSetValue("docPRINTED", true);
				query.AddSetValueAscii("docSTATUS", "Printed");
				query.AddSetNULL("docMOVED");
				query.AddWhereEQ("docQSITE", this.Context.ServerId, true);

				var rows = this.ExecuteNonQuery(query);
				if (rows > 0)
				{
					Sioux.Info("Converted " + rows + " 'lost' unblocked job(s) to 'Printed' status!");
				}
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				Sioux.Warning("ScrapeNotPrintedJobs failure: " + SqlHelper.GetErrorMessage(e, this.SQLProxy));
			}
		}

		/// <summary>
		/// Does nothing when the collector is not ready, so a second call is a no-op.
		/// </summary>
		public void Shutdown()
		{
			if (!this.IsReady)
			{
				return;
			}
			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("Stopping Stat Collector...");
			}

			// The batch is flushed before any abort, and a flush failure is logged without
			// stopping the rest of the shutdown.
			if (this.LevelsIsBatch)
			{
				try
				{
					this.LevelsEndUpdate();
				}
				catch (Exception e) when (!e.IsFatalError())
				{
					// if we are currently rebooting while we still have unsaved batch operations, the StatDB may not accept these updates anymore, EVEN IF the database type is unchanged !
					Sioux.Error("Batch flush failed while shutting down the StatCollector", e);
				}
			}

			if (this.IsDataMigrationRunning)
			{
				Sioux.Fatal("Data migration is currently running, but must be aborted because the statistics subsystem is restarting!");
				this.DataMigrationAbort(true);
			}

			if (this.IsDataReplicationRunning)
			{
				Sioux.Fatal("Data replication is currently running, but must be aborted because the statistics subsystem is restarting!");
				this.DataReplicationAbort(true);
			}

			// stop using this instance...
			this.IsReady = false;

			if (Sioux.IsDebug)
			{
				Sioux.Debug("Stat Collector stopped");
			}
		}

		public void Reboot()
		{
			// Locking on the type object serializes reboots across all StatCollector instances, so
			// no two Shutdown/Init sequences interleave.
			lock (typeof(StatCollector))
			{
				this.Shutdown();
				this.ChangeApplicationSessionId();
				this.Init();
			}
		}

		/// <summary>
		/// Tests a connection and returns the database status found by CheckDB. The keyword
		/// "current" reuses the collector's own proxy and ignores the other arguments; any other
		/// keyword builds a new proxy from them.
		/// </summary>
		public StatsCheckDbStatus Check(string dbmtype, string server, string path, int port, string database, string login, string password, string options, bool useSspi, int cnxTimeout, int cmdTimeout)
		{

			var proxy = dbmtype == "current" ? this.SQLProxy : new SqlProxy(SqlServerType.FromKeyword(dbmtype), server, port, path, database, login, password, options, useSspi, cnxTimeout, cmdTimeout);
			// The tick count makes each test connection's application name unique.
			proxy.ApplicationName = this.DefaultConnectionStringApplicationName + " (TEST " + DateTime.Now.Ticks + ")";

			StatsCheckDbStatus status;
			using (var cnx = proxy.Connect(true))
			{
				CheckDB(proxy, cnx, false, out status);
			}

			// Checked after the connection is disposed, so an invalid version throws without
			// leaving the connection open.
			if (status.Version == StatDbVersion.Invalid)
			{
				throw new InvalidOperationException("The version of the database is invalid");
			}

			return status;
		}

		public bool IsEnabled => this.ConfigStats.Exists && this.ConfigStats.GetBoolean("stats-enabled", false);

		public bool IsReady { get; private set; }

		public bool IsReadOnly { get; private set; }

		/// <summary>
		/// Returns false when statistics are disabled, no proxy exists, or CheckConnection throws;
		/// returns true otherwise.
		/// </summary>
		public bool Ping()
		{
			if (!this.IsEnabled)
			{
				return false;
			}

			var proxy = this.SQLProxy;
			if (proxy == null)
			{
				return false;
			}

			try
			{
				proxy.CheckConnection();
			}
			catch (Exception e) when (!e.IsFatalError())
			{
				try
				{
					Sioux.Error("The periodic statistics database check has failed with the following error: " + SqlHelper.GetErrorMessage(e, proxy));
				}
				catch (Exception e2) when (!e2.IsFatalError()) { }
				return false;
			}

			return true;
		}

		/// <summary>
		/// These counters read the current proxy and fall back to zero, false or TimeSpan.Zero when
		/// there is none.
		/// </summary>
		public long RequestsCount => this.SQLProxy?.RequestsCount ?? 0L;

		public long FailuresCount => this.SQLProxy?.FailuresCount ?? 0L;

		public long FreezesCount => this.SQLProxy?.FreezesCount ?? 0L;

		public TimeSpan FreezesDuration => this.SQLProxy?.FreezesDuration ?? TimeSpan.Zero;

		public TimeSpan TotalDuration => this.SQLProxy?.TotalDuration ?? TimeSpan.Zero;

		public TimeSpan MaxDuration => this.SQLProxy?.MaxDuration ?? TimeSpan.Zero;

		public bool IsServerDeprecated => this.SQLProxy?.IsVersionDeprecated ?? false;

		/// <summary>
		/// Removed counts come from comparing Count before and after Scrape. For example, 12 items
		/// before and 9 after gives i = 3. A cache that loses nothing is not logged.
		/// </summary>
		public void RefreshCache()
		{
			var i = this.s_graphCache.Count;
			this.s_graphCache.Scrape();
			i -= this.s_graphCache.Count;
			if (i > 0 && Sioux.IsProfile)
			{
				Sioux.Profile("Cleaned " + i + " item(s) from GraphCache, with " + this.s_graphCache.Count + " item(s) remaining");
			}

			i = this.s_xmlQueryCache.Count;
			this.s_xmlQueryCache.Scrape();
			i -= this.s_xmlQueryCache.Count;
			if (i > 0 && Sioux.IsProfile)
			{
				Sioux.Profile("Cleaned " + i + " item(s) from XmlQueryCache, with " + this.s_xmlQueryCache.Count + " item(s) remaining");
			}

			i = this.s_objectQueryCache.Count;
			this.s_objectQueryCache.Scrape();
			i -= this.s_objectQueryCache.Count;
			if (i > 0 && Sioux.IsProfile)
			{
				Sioux.Profile("Cleaned " + i + " item(s) from ObjectQueryCache, with " + this.s_objectQueryCache.Count + " item(s) remaining");
			}
		}

		/// <summary>
		/// Besides emptying the three caches, it resets the proxy's profiling data, which is
		/// skipped when there is no proxy.
		/// </summary>
		public void ClearCache()
		{
			this.s_graphCache.Clear();
			this.s_xmlQueryCache.Clear();
			this.s_objectQueryCache.Clear();

			this.SQLProxy?.ProfilingReset();

			if (Sioux.IsVerbose)
			{
				Sioux.Verbose("Cleared statistics and graphs cache");
			}
		}

		/// <summary>
		/// Returns null on a cache miss, so callers must compute and store the graph themselves.
		/// </summary>
		private GraphData GetGraphDataFromCache(string key)
		{
			if (this.s_graphCache.Check(key, out var res))
			{
				return res;
			}

			return null;
		}

		/// <summary>
		/// A query bound to its own proxy runs there; otherwise it runs on the collector's current
		/// proxy.
		/// </summary>
		private SqlProxy GetQueryProxy(ISqlQuery query)
		{
			return query.Proxy ?? this.SQLProxy;
		}

		/// <summary>
		/// The timing sits in finally, so a failing query's duration is still logged when slow or
		/// benchmarked.
		/// </summary>
		private DataSet ExecuteDataSetQuery(SqlSelectQuery query)
		{
			this.LogSqlQueryToDisk(query);
			var start = HiPerfTimer.Ticks;
			try
			{
				return this.GetQueryProxy(query).ExecuteDataSet(query);
			}
			finally
			{
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - start);
				if (Sioux.IsDebug)
				{
					if (duration.TotalSeconds >= 5 || this.IsBenchStats)
					{
						Sioux.Debug("ExecuteDataSetQuery() took " + duration.TotalMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms for : " + query);
					}
				}
			}
		}

		/// <summary>
		/// The shorter overloads pass start 0 and count -1, and later depths -1, which adds no
		/// paging attributes to the root.
		/// </summary>
		private string ExecuteXMLQuery(SqlSelectQuery query, string root, string row, bool asAttributes, string tablePrefix)
		{
			return this.ExecuteXMLQuery(query, root, row, 0, -1, asAttributes, tablePrefix);
		}

		private string ExecuteXMLQuery(SqlSelectQuery query, string root, string row, bool asAttributes)
		{
			return this.ExecuteXMLQuery(query, root, row, 0, -1, asAttributes, null);
		}

		/// <summary>
		/// Builds the empty result without touching the database, keeping the same root shape with
		/// count="0".
		/// </summary>
		private string ExecuteXMLEmptyQuery(string root, long start)
		{
			if (Sioux.IsDebug && this.IsBenchStats)
			{
				Sioux.Debug("ExecuteXmlEmptyQuery(" + root + "," + start + ") took 0 ms");
			}
			return "<" + root + " start=\"" + start + "\" count=\"0\" />";
		}

		private string ExecuteXMLQuery(SqlSelectQuery query, string rootName, string rowName, int start, int count, bool asAttributes, string tablePrefix = null)
		{
			return this.ExecuteXMLQuery(query, rootName, rowName, start, count, asAttributes, tablePrefix, -1, -1);
		}

		/// <summary>
		/// Converts the first result table to XML text. The root element is named rootName and each
		/// row rowName, with optional attribute columns and prefix normalization. Paging and depth
		/// attributes and a timing comment are then added.
		/// </summary>
		private string ExecuteXMLQuery(SqlSelectQuery query, string rootName, string rowName, int start, int count, bool asAttributes, string tablePrefix, int minDepth, int maxDepth)
		{
			this.LogSqlQueryToDisk(query);
			// The builder starts at 128 KB to limit regrowth on large results.
			var sb = new StringBuilder(128 * 1024);
			var startTicks = HiPerfTimer.Ticks;
			try
			{
				using (var ds = this.GetQueryProxy(query).ExecuteDataSet(query))
				{
					ds.DataSetName = rootName;
					var x = ds.Tables[0];
					x.TableName = rowName;

					var hasTablePrefix = !string.IsNullOrEmpty(tablePrefix);
					var hasObjectColumn = false;
					// The column loop runs only when attributes or a prefix are requested, so
					// object-typed columns are detected only in that case.
					if (asAttributes || hasTablePrefix)
					{
						foreach (DataColumn column in x.Columns)
						{
							if (hasTablePrefix && column.ColumnName.StartsWith(tablePrefix, StringComparison.Ordinal))
							{
								// Keeps the prefix and upper-cases the rest. With prefix "doc",
								// column "docStatus" becomes "docSTATUS". Matching is ordinal and
								// case-sensitive.
								column.ColumnName = tablePrefix + column.ColumnName.Substring(tablePrefix.Length).ToUpperInvariant();
							}
							if (asAttributes)
							{
								column.ColumnMapping = MappingType.Attribute;
							}
							if (column.DataType == typeof(object))
							{
								hasObjectColumn = true;
							}
						}
					}

					// Only SQLite results are remapped. Each object column becomes double, the
					// other columns keep their type, and all rows are copied across with ImportRow
					// before writing.
					if (hasObjectColumn && query.Type.IsSQLite)
					{
						// Note: SqlLite sometimes return DbType.Object when using function or operators like AVG(...) which are not supported by DataTable/DataColumn
						// So we have to remap the table or the columns to a compatible

						if (Sioux.IsProfile) Sioux.Profile("Must remap DataSet because some columns are DbType.Object for query: " + query);

						using (var newDataSet = new DataSet(ds.DataSetName))
						{
							newDataSet.Locale = ds.Locale;
							var newTable = new DataTable(x.TableName, x.Namespace);
							newDataSet.Tables.Add(newTable);
							foreach (DataColumn column in x.Columns)
							{
								DataColumn newColumn;
								if (column.DataType == typeof(object))
								{
									newColumn = new DataColumn(column.ColumnName, typeof(double), column.Expression, column.ColumnMapping);
								}
								else
								{
									newColumn = new DataColumn(column.ColumnName, column.DataType, column.Expression, column.ColumnMapping);
								}
								newTable.Columns.Add(newColumn);
							}

							foreach (DataRow row in x.Rows)
							{
								newTable.ImportRow(row);
							}
							newDataSet.WriteXml(new StringWriter(sb), XmlWriteMode.IgnoreSchema);
						}
					}
					else
					{
						ds.WriteXml(new StringWriter(sb), XmlWriteMode.IgnoreSchema);
					}
				}

				var extraAttributes = "";
				// Attributes are added only when paging or depth is requested. start 20, count 10
				// gives start="20" count="10". start 0, count 10 still writes start="0" because
				// count meets the condition. The defaults 0, -1, -1, -1 add nothing.
				if (count >= 0 || start > 0 || minDepth > 0 || maxDepth > 0)
				{
					if (start >= 0)
					{
						extraAttributes += string.Format(" start=\"{0}\"", start);
					}
					if (count >= 0)
					{
						extraAttributes += string.Format(" count=\"{0}\"", count);
					}
					if (minDepth >= 0)
					{
						extraAttributes += string.Format(" mindepth=\"{0}\"", minDepth);
					}
					if (maxDepth >= 0)
					{
						extraAttributes += string.Format(" maxdepth=\"{0}\"", maxDepth);
					}
					KTL.HackXMLText(sb, rootName, extraAttributes);
				}

				// The timing comment is appended after the root element, so it follows the XML
				// body.
				sb.Append("<!-- Time: " + HiPerfTimer.FormatDurationMs(HiPerfTimer.Ticks - startTicks, 1) + " -->");
				var xml = sb.ToString();
				// KTL.RemoveXMLHexaEntities is called only when "&#x" appears, which skips it for
				// most results.
				if (xml.IndexOf("&#x", StringComparison.Ordinal) >= 0)
				{
					xml = KTL.RemoveXMLHexaEntities(xml);
				}

				return xml;
			}
			finally
			{
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - startTicks);
				if (Sioux.IsDebug)
				{
					if (duration.TotalSeconds >= 5 || this.IsBenchStats)
					{
						Sioux.Debug("ExecuteXMLQuery(" + rootName + "," + rowName + "," + start + "," + count + ") took " + duration.TotalMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms for : " + query);
					}
				}
			}
		}

		/// <summary>
		/// Serves XML from s_xmlQueryCache when the filter allows caching and the cache is enabled.
		/// Otherwise it runs the query. cacheKey stays null when caching is off and is used only in
		/// that guarded case.
		/// </summary>
		private string ExecuteCachedXMLQuery(SearchFiltersQuery filter, string cachePrefix, SqlSelectQuery query, string root, string row, bool asAttributes)
		{
			string cacheKey = null;
			var isCachingAllowed = filter.IsCachingAllowed && this.IsXmlQueryCacheEnabled;
			if (isCachingAllowed)
			{
				cacheKey = filter.GetCachingKey(cachePrefix + "-", "-AsXml");

				if (this.s_xmlQueryCache.Check(cacheKey, out var xml) && xml != null)
				{
					if (Sioux.IsProfile)
					{
						Sioux.Profile("ExecuteCachedXMLQuery(" + cachePrefix + ") Hit  :) " + cacheKey);
					}
					// The cached text is stored without the Live comment, so each hit is prefixed
					// with a fresh Cached comment showing its remaining lifetime.
					return "<!-- Cached / " + LogProviderExtensions.FormatDuration(this.s_xmlQueryCache.GetRemainingLifeTime(cacheKey)) + " -->" + xml;
				}

				if (Sioux.IsProfile)
				{
					Sioux.Profile("ExecuteCachedXMLQuery(" + cachePrefix + ") Miss :( " + cacheKey);
				}
			}

			var res = this.ExecuteXMLQuery(query, root, row, asAttributes);
			// A zero or negative lifetime skips storing, so such results are always recomputed.
			if (isCachingAllowed && filter.CachingLifeTime > TimeSpan.Zero)
			{
				this.s_xmlQueryCache.Set(cacheKey, res, filter.CachingLifeTime);
			}
			return "<!-- Live / " + LogProviderExtensions.FormatDuration(filter.CachingLifeTime) + " -->" + res;
		}

		/// <summary>
		/// Builds a JSON object with optional Start and Count, the rows under Results, and the
		/// elapsed time under Time. The Start and Count rules are the same as the XML paging
		/// attributes.
		/// </summary>
		private async Task<JsonObject> ExecuteJsonQueryAsync(SqlSelectQuery query, int start, int count, string tablePrefix, bool includeNulls, CancellationToken ct)
		{
			this.LogSqlQueryToDisk(query);
			var startTicks = HiPerfTimer.Ticks;
			var res = JsonObject.Empty;
			try
			{
				if (count >= 0 || start > 0)
				{
					if (start >= 0)
					{
						res["Start"] = start;
					}
					if (count >= 0)
					{
						res["Count"] = count;
					}
				}

				// The reader is disposed before Time is set, so the recorded time includes reading
				// all rows.
				using (var reader = await this.GetQueryProxy(query).ExecuteReaderAsync(query, CommandBehavior.CloseConnection, ct).ConfigureAwait(false))
				{
					res["Results"] = await reader.ReadAsJsonArrayAsync(tablePrefix, includeNulls, ct).ConfigureAwait(false);
				}

				res["Time"] = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - startTicks);
				return res;
			}

			finally
			{
				// debug perfos stuff !
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - startTicks);
				if (Sioux.IsDebug)
				{
					if (duration.TotalSeconds >= 5 || this.IsBenchStats)
					{
						Sioux.Debug($"ExecuteJsonQuery({start},{count}) took {duration.TotalMilliseconds:N1} ms for : {query}");
					}
				}
			}
		}

		/// <summary>
		/// The timing covers only opening the reader, not reading its rows. The caller owns the
		/// returned reader and must dispose it to release the connection.
		/// </summary>
		private DbDataReader ExecuteReader(ISqlQuery query, CommandBehavior behavior)
		{
			this.LogSqlQueryToDisk(query);

			var start = HiPerfTimer.Ticks;
			try
			{
				return this.GetQueryProxy(query).ExecuteReader(query, behavior);
			}
			finally
			{
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - start);
				if (Sioux.IsDebug)
				{
					if (duration.TotalSeconds >= 5 || this.IsBenchStats)
					{
						Sioux.Debug($"ExecuteReader() took {duration.TotalMilliseconds:N3} ms for : {query}");
					}
				}
			}
		}

		private int ExecuteNonQuery(ISqlQuery query)
		{
			this.LogSqlQueryToDisk(query);
			// In read-only mode the query is still logged to disk but never sent, and 0 affected
			// rows are reported.
			if (this.IsReadOnly)
			{
				if (Sioux.IsDebug)
				{
					Sioux.Debug("Readonly database, skipping: " + query);
				}
				return 0;
			}
			var start = HiPerfTimer.Ticks;
			try
			{
				var proxy = this.GetQueryProxy(query);
				// The call is wrapped in SQLProxyHelper.RetryHelper with an argument of 3, while
				// the timing covers the whole wrapped call.
				return SQLProxyHelper.RetryHelper(() => proxy.ExecuteNonQuery(query), 3);
			}

			finally
			{
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - start);
				if (Sioux.IsDebug)
				{
					if (duration.TotalSeconds >= 5 || this.IsBenchStats)
					{
						Sioux.Debug($"ExecuteNonQuery() took {duration.TotalMilliseconds:N3} ms for : {query.ToString().Replace(Environment.NewLine, Environment.NewLine + "> ")}");
					}
				}
			}
		}

		/// <summary>
		/// Counts rows client-side by reading every row. Large results are therefore fully
		/// streamed, and HasRows returns 0 early for empty ones.
		/// </summary>
		private int ExecuteCountRows(ISqlQuery query)
		{
			this.LogSqlQueryToDisk(query);
			var start = HiPerfTimer.Ticks;
			try
			{
				using (var reader = this.GetQueryProxy(query).ExecuteReader(query, CommandBehavior.CloseConnection))
				{
					if (!reader.HasRows)
					{
						return 0;
					}
					var rows = 0;
					while (reader.Read())
					{
						rows++;
					}
					return rows;
				}
			}
			finally
			{
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - start);
				if (Sioux.IsDebug)
				{
					if (duration.TotalSeconds >= 5 || this.IsBenchStats)
					{
						Sioux.Debug($"ExecuteCountRows() took {duration.TotalMilliseconds:N3} ms for : {query.ToString().Replace(Environment.NewLine, Environment.NewLine + "> ")}");
					}
				}
			}
		}

		private object ExecuteScalar(ISqlQuery query)
		{
			this.LogSqlQueryToDisk(query);

			var start = HiPerfTimer.Ticks;
			try
			{
				var proxy = this.GetQueryProxy(query);
				// Wrapped in SQLProxyHelper.RetryHelper with an argument of 3, unlike
				// ExecuteScalarAsync, which makes a single call.
				return SQLProxyHelper.RetryHelper<object>(() => proxy.ExecuteScalar(query), 3);
			}
			finally
			{
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - start);
				if (Sioux.IsDebug)
				{
					if (duration.TotalSeconds >= 5 || this.IsBenchStats)
					{
						Sioux.Debug("ExecuteScalar() took " + duration.TotalMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms for : " + query);
					}
				}
			}
		}

		private async Task<object> ExecuteScalarAsync(ISqlQuery query, CancellationToken ct)
		{
			// Cancellation is checked before anything is logged or sent.
			ct.ThrowIfCancellationRequested();
			this.LogSqlQueryToDisk(query);

			var start = HiPerfTimer.Ticks;
			try
			{
				return await this.GetQueryProxy(query).ExecuteScalarAsync(query, ct).ConfigureAwait(false);
			}
			finally
			{
				var duration = HiPerfTimer.GetDuration(HiPerfTimer.Ticks - start);
				if (Sioux.IsDebug)
				{
					if (duration.TotalSeconds >= 5 || this.IsBenchStats)
					{
						Sioux.Debug($"ExecuteScalarAsync() took {duration.TotalMilliseconds:N1} ms for: {query}");
					}
				}
			}
		}

		/// <summary>
		/// The typed helpers convert the scalar with SqlHelper and fall back to the given default.
		/// </summary>
		private int ExecuteScalarInt32(ISqlQuery query, int defaultValue = 0)
		{
			return SqlHelper.ObjectToInt(this.ExecuteScalar(query), defaultValue);
		}

		private async Task<int> ExecuteScalarInt32Async(ISqlQuery query, int defaultValue, CancellationToken ct)
		{
			var value = await this.ExecuteScalarAsync(query, ct);
			return SqlHelper.ObjectToInt(value, defaultValue);
		}

		private long ExecuteScalarInt64(ISqlQuery query, long defaultValue = 0)
		{
			return SqlHelper.ObjectToLong(this.ExecuteScalar(query), defaultValue);
		}

		private double ExecuteScalarDouble(ISqlQuery query, double defaultValue = 0.0)
		{
			return SqlHelper.ObjectToDouble(this.ExecuteScalar(query), defaultValue);
		}

		private string ExecuteScalarString(ISqlQuery query, string defaultValue = null)
		{
			return SqlHelper.ObjectToString(this.ExecuteScalar(query), defaultValue);
		}

		private DateTime ExecuteScalarDateTime(ISqlQuery query, DateTime defaultValue = default)
		{
			return SqlHelper.ObjectToDateTime(this.ExecuteScalar(query), defaultValue);
		}

	}

}
