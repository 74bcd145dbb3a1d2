/*
 * Replicates Watchdoc 5.1 statistics rows (documents, incidents, transactions, server and queue
 * counters) between SQL databases and keeps the roles table in step, by building the SQL that each
 * step of the SqlDataReplicationEndPoint pipeline asks for. On the source, a batch is claimed by
 * writing movedSerial into the row's MOVED column. That batch is then read back, enriched with
 * role names and document events, and flagged as moved, marked corrupted or deleted. On the
 * target, rows are inserted with MOVED = 100 + movedSerial, member and event rows are written
 * against the new ids, and the flag is then cleared to NULL. Role rows are held in a per-instance
 * cache keyed by id and by filter name; it is filled on connect, reloaded after role inserts or on
 * a missed lookup, and emptied on disconnect. Most steps switch on context.What and throw
 * NotSupportedException for kinds they do not handle.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Renvolia.Data;
using Renvolia.Diagnostics;
using Renvolia.Watchdoc.Statistics.Entities;
using Renvolia.Watchdoc.Statistics.Entities.V51;
using Renvolia.Serialization;
using Renvolia.Data.Entities;
using Renvolia.Data.Replication;
using Renvolia.Data.Replication.Sql;

namespace Renvolia.Watchdoc.Statistics.Replication
{

	/// <summary>End-Point for Watchdoc 5.1 statistics data replication (SQL-based)</summary>
	public sealed class Stats51SqlEndPoint : SqlDataReplicationEndPoint
	{

		/// <summary>
		/// One logger shared by all instances. Every debug call below is guarded by Sioux.IsDebug
		/// &amp;&amp; LogAllRequests, so query text is only built when both are true.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "Stats51SqlEndPoint");

		/// <summary>
		/// Holds two views of the same role rows. RolesById turns the mbrROLE ids read on the
		/// source into filter names. RolesByName turns those names back into the target database's
		/// own ids when members are rebuilt.
		/// </summary>
		internal sealed class LocalCache
		{

			public readonly Dictionary<long, Role51Entity> RolesById = new Dictionary<long, Role51Entity>();

			public readonly Dictionary<string, Role51Entity> RolesByName = new Dictionary<string, Role51Entity>();

			/// <summary>
			/// Both maps are cleared together so that the two views never hold different sets of
			/// roles.
			/// </summary>
			public void Clear()
			{
				this.RolesById.Clear();
				this.RolesByName.Clear();
			}

			/// <summary>
			/// Uses the indexer, not Add, so a repeated id or Filter overwrites the earlier entry
			/// instead of throwing. If two roles share a Filter, both stay in RolesById, but
			/// RolesByName keeps only the one added last. A null Filter makes the dictionary
			/// indexer throw ArgumentNullException.
			/// </summary>
			public void AddRole(Role51Entity role)
			{
				RolesById[role.Id] = role;
				RolesByName[role.Filter] = role;
			}
		}

		/// <summary>
		/// Created once per end point and never replaced. UpdateRolesCache and InternalDisconnect
		/// only empty and refill it, so callers may hold on to the instance.
		/// </summary>
		internal LocalCache Cache { get; } = new LocalCache();

		/// <summary>
		/// Rebuilds the cache from a full SELECT of the roles table. It clears first, so roles
		/// removed from the database also drop out of the cache. Callers are InternalConnect, the
		/// missed-id retry in InternalSourceProcessItemsInfo, and InternalTargetInsertSynchedItems
		/// after new roles are written.
		/// </summary>
		public void UpdateRolesCache()
		{
			Cache.Clear();
			foreach (Role51Entity role in Repository.Roles.SelectAll().Execute())
			{
				Cache.AddRole(role);
			}
		}

		/// <summary>
		/// Only the "roles" dimension can be synchronized. Every other name returns false, which
		/// matches the "roles"-only switches in the three synch methods at the end of the class.
		/// </summary>
		public override bool CanSynchronizeDimension(string dimension)
		{
			switch (dimension)
			{
				case "roles":
					return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// The repository is also kept in a property typed as Watchdoc51SqlRepository. Through it
		/// the class reaches the 5.1 stores (Documents, Incidents, Members, Roles, counters)
		/// directly, without casting the base class's copy.
		/// </summary>
		public Stats51SqlEndPoint(Watchdoc51SqlRepository repository, bool isSource)
			: base(repository, isSource)
		{
			this.Repository = repository;
		}

		/// <summary>
		/// Convenience overload that wraps the proxy in a new Watchdoc51SqlRepository and then
		/// chains to the main constructor.
		/// </summary>
		public Stats51SqlEndPoint(SqlProxy proxy, bool isSource)
			: this(new Watchdoc51SqlRepository(proxy), isSource)
		{ }

		public Watchdoc51SqlRepository Repository { get; }

		/// <summary>
		/// Checks the database before any replication step runs. An Invalid version always throws.
		/// A source must be at least Version51, while a target only needs Version42. For example, a
		/// 4.2 database is accepted as a target but rejected as a source. These checks rely on
		/// StatDbVersion values being ordered by release.
		/// </summary>
		protected override void InternalConnect()
		{
			StatCollector.StatsCheckDbStatus status;
			StatCollector.CheckDB(this.Proxy, this.Repository.Connection, true, out status);
			if (status.Version == StatDbVersion.Invalid)
			{
				throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " is invalid. Please ensure that it is a Statistics database of version 5.1");
			}
			if (IsSource)
			{
				if (status.Version < StatDbVersion.Version51)
				{
					throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " version " + status.Version.ToString() + " is not supported for data replication!");
				}
			}
			else
			{
				if (status.Version < StatDbVersion.Version42)
				{
					throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " version " + status.Version.ToString() + " is not supported for data replication!");
				}
			}
			// The role cache is loaded only after the version checks pass. Later steps read Cache
			// without loading it themselves, so they depend on this call having run.
			UpdateRolesCache();
		}

		/// <summary>
		/// Empties the cache so that a later reconnect, possibly to another database, reloads it
		/// from scratch in InternalConnect.
		/// </summary>
		protected override void InternalDisconnect()
		{
			this.Cache.Clear();
		}

		/// <summary>
		/// The select, update and delete builders share AddFiltersToSourceQuery. This way the
		/// count, claim and delete statements for a kind pick rows by the same server, date and
		/// moved conditions.
		/// </summary>
		private SqlSelectQuery CreateSourceFilteringQuery(DataReplicationContext context, string select, IEntitySqlStore store, string serverField, string dateField, string movedField, int movedSerial)
		{
			SqlSelectQuery query = this.Proxy.CreateSelectQuery(select, store);
			AddFiltersToSourceQuery(query, context, serverField, dateField, movedField, movedSerial);
			return query;
		}

		private SqlUpdateQuery CreateSourceUpdatingQuery(DataReplicationContext context, IEntitySqlStore store, string serverField, string dateField, string movedField, int movedSerial)
		{
			SqlUpdateQuery query = this.Proxy.CreateUpdateQuery(store);
			AddFiltersToSourceQuery(query, context, serverField, dateField, movedField, movedSerial);
			return query;
		}

		private SqlDeleteQuery CreateSourceDeletingQuery(DataReplicationContext context, IEntitySqlStore store, string serverField, string dateField, string movedField, int movedSerial)
		{
			SqlDeleteQuery query = this.Proxy.CreateDeleteQuery(store);
			AddFiltersToSourceQuery(query, context, serverField, dateField, movedField, movedSerial);
			return query;
		}

		/// <summary>
		/// Adds up to three WHERE conditions. The server condition is added only when a field name
		/// is given and RestrictToServer is set. The inclusive upper date bound is added only when
		/// a usable date exists. The moved-flag condition is added only when movedSerial is
		/// positive. Passing null for a field name turns that condition off, which the transactions
		/// queries do for the server.
		/// </summary>
		private void AddFiltersToSourceQuery<TQuery>(SqlWhereQuery<TQuery> query, DataReplicationContext context, string serverField, string dateField, string movedField, int movedSerial)
			where TQuery : SqlWhereQuery<TQuery>
		{
			if (serverField != null && !string.IsNullOrEmpty(context.Settings.RestrictToServer))
			{
				query.AddWhereEQ(serverField, context.Settings.RestrictToServer, true);
			}
			if (dateField != null)
			{
				// context.Threshold wins over Settings.BeforeDate when it has a value. For
				// example, Threshold null and BeforeDate 2020-01-31 gives dateField <= 2020-01-31.
				var untilDate = context.Threshold ?? context.Settings.BeforeDate;
				// DateTime.MinValue and DateTime.MaxValue both count as "no bound", so no date
				// condition is added for them.
				if (untilDate.HasValue && untilDate.Value != DateTime.MinValue && untilDate.Value != DateTime.MaxValue)
				{
					query.AddWhereLE(dateField, untilDate.Value);
				}
			}
			// With movedSerial of 0 or less, no moved condition is added at all, and rows match
			// whatever their MOVED value is.
			if (movedField != null && movedSerial > 0)
			{
				// A serial of 250 or more matches only rows already carrying that exact value. A
				// smaller serial also matches unclaimed rows. For example, 999 gives MOVED = 999,
				// while 12 gives the (NULL OR 0 OR 12) form built by GetEmptyMovedFilter.
				if (movedSerial >= 250)
				{
					//   AND docMOVED = @movedFlag
					query.AddWhereEQ(movedField, movedSerial);
				}
				else
				{
					// AND (docMOVED IS NULL OR docMOVED=0 OR docMOVED = '@movedFlag')
					query.AddWhere(GetEmptyMovedFilter(movedField, movedSerial));
				}
			}
		}

		/// <summary>
		/// Builds raw SQL text with the serial written as a literal, not as a parameter. For
		/// example, ("docMOVED", 12) gives "(docMOVED IS NULL OR docMOVED=0 OR docMOVED=12)". The
		/// field name is pasted in unchanged.
		/// </summary>
		private static string GetEmptyMovedFilter(string movedField, int movedSerial)
		{
			return "(" + movedField + " IS NULL OR " + movedField + "=0 OR " + movedField + "=" + movedSerial.ToString() + ")";
		}

		/// <summary>
		/// Returns a count(*) query over the rows the current batch filters would select, for each
		/// kind. This step knows more kinds than the claim step, including incidents-all,
		/// transactions and the non-daily counters.
		/// </summary>
		protected override ISqlQuery InternalSourceEstimateRemainingCount(DataReplicationContext context, int movedSerial)
		{
			//NOTE: Do not use dbo." (mssql specific)

			switch (context.What)
			{
				case "documents":
				{ // SELECT count(*) FROM documents WHERE docQSITE=@Site AND CONVERT(datetime, convert(varchar(11), docDATEOPERATION, 101)) <= @LastDay AND (docMOVED IS NULL OR docMOVED = 0 OR docMOVED = '999')

					// Documents are filtered by site (docQSITE), operation date and docMOVED.
					SqlSelectQuery query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
					return query;
				}

				case "incidents":
				{ // SELECT count(*) FROM incidents WHERE incQSITE=@Site AND incdate <= @LastDay AND (incMOVED IS NULL OR incMOVED = 0 OR incMOVED = '999')  AND incDOCUMENTID is null

					// Incidents are split by incDOCUMENTID. The "incidents" kind counts only rows
					// with no document, "incidents-jobs" counts only rows with one, and
					// "incidents-all" below counts both.
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					//           AND incDOCUMENTID is null
					query.AddWhereNULL("incDOCUMENTID");
					return query;
				}

				case "incidents-jobs":
					{ // SELECT count(*) FROM incidents WHERE incQSITE=@Site AND incdate <= @LastDay AND (incMOVED IS NULL OR incMOVED = 0 OR incMOVED = '999')  AND incDOCUMENTID is not null

						var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
						//           AND incDOCUMENTID is not null
						query.AddWhereNOTNULL("incDOCUMENTID");
						return query;
					}

				case "incidents-all":
					{ // SELECT count(*) FROM incidents WHERE incQSITE=@Site AND incdate <= @LastDay AND (incMOVED IS NULL OR incMOVED = 0 OR incMOVED = '999') 

						return CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					}

				case "transactions":
				{ // SELECT count(*) FROM transactions WHERE trDATE <= @LastDay AND (trMOVED IS NULL OR trMOVED = 0 OR trMOVED = '999')

					// Transactions have no server column. Passing null skips the RestrictToServer
					// condition, so every server's transactions are counted.
					SqlSelectQuery query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Transactions, null, "trDATE", "trMOVED", movedSerial);
					return query;
				}

				case "servercounters":
				{ // SELECT count(*) FROM servercounters WHERE cntSERVER=@Site AND CONVERT(datetime, convert(varchar(11), cntDATE, 101)) <= @LastDay AND (cntMOVED IS NULL OR cntMOVED = 0 OR cntMOVED = '999')

					SqlSelectQuery query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					return query;
				}

				case "servercounters-day":
				{ // SELECT count(*) FROM servercounters WHERE cntSERVER=@Site AND CONVERT(datetime, convert(varchar(11), cntDATE, 101)) <= @LastDay AND (cntMOVED IS NULL OR cntMOVED = 0 OR cntMOVED = '999')

					SqlSelectQuery query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					//AND cntLEVEL = 2
					query.AddWhereEQ("cntLEVEL", 2);
					return query;
				}

				case "queuescounters":
				{ // SELECT count(*) FROM queuescounters WHERE cntSERVER=@Site AND CONVERT(datetime, convert(varchar(11), cntDATE, 101)) <= @LastDay AND (cntMOVED IS NULL OR cntMOVED = 0 OR cntMOVED = '999')

					SqlSelectQuery query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					return query;
				}

				case "queuescounters-day":
				{ // SELECT count(*) FROM queuescounters WHERE cntSERVER=@Site AND CONVERT(datetime, convert(varchar(11), cntDATE, 101)) <= @LastDay AND (cntMOVED IS NULL OR cntMOVED = 0 OR cntMOVED = '999') AND cntLEVEL = 2

					SqlSelectQuery query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					//AND cntLEVEL = 2
					query.AddWhereEQ("cntLEVEL", 2);
					return query;
				}

				default:
					// The message names the method, so the failing step can be told apart from the
					// other dispatchers that throw the same exception type.
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceEstimateRemainingCount)");
			}
		}

		/// <summary>
		/// Builds the UPDATE that claims the next batch by writing movedSerial into the MOVED
		/// column of up to BatchSize matching rows. The later steps find the batch again only
		/// through that value.
		/// </summary>
		protected override ISqlQuery InternalSourcePrepareAndCount(DataReplicationContext context, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":

					// PostgreSQL's UPDATE has no row limit. So the limit goes on a sub-select of
					// the key column, and the UPDATE is restricted to keys returned by that
					// sub-select.
					if (this.Proxy.IsPostgreSQL)
					{
						//WITH r AS (SELECT * FROM documents WHERE docQSITE=@Site AND docDATEOPERATION <= @LastDate AND (docMOVED IS NULL OR docMOVED = 0 OR docMOVED = '999') FOR UPDATE SKIP LOCKED LIMIT 5000) UPDATE r SET docMOVED = '999'

						SqlSelectQuery query = this.Proxy.CreateSelectQuery("docID", this.Repository.Documents);
						AddFiltersToSourceQuery(query, context, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						// Count carries BatchSize as the row cap. On this path it is placed on the
						// inner select, not on the update.
						query.Count = context.Settings.BatchSize;

						SqlUpdateQuery update = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
						update.AddSetValue("docMOVED", movedSerial);
						// The sub-select is pasted in as text through RawSql inside "docID IN
						// (...)". The outer update carries only the SET clause and this one
						// condition.
						update.AddWhere("docID IN (" + query.RawSql + ")");
						return update;
					}
					else
					{
						// On other providers, the filters and the BatchSize cap are put on the
						// UPDATE itself.
						SqlUpdateQuery query = CreateSourceUpdatingQuery(context, this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						query.AddSetValue("docMOVED", movedSerial);
						query.Count = context.Settings.BatchSize;
						return query;
					}

				case "incidents":
					// incidents without jobs

					if (this.Proxy.IsPostgreSQL)
					{
						//WITH r AS (SELECT * FROM incidents WHERE incQSITE=@Site AND incdate <= @LastDate AND (incMOVED IS NULL OR incMOVED = 0 OR incMOVED = '999') AND incDOCUMENTID is null LIMIT @BatchSize FOR UPDATE SKIP LOCKED) UPDATE r SET incMOVED = @MovedFlag;

						SqlSelectQuery subQuery = this.Proxy.CreateSelectQuery("incID", this.Repository.Incidents);
						// Same filters as the count query for "incidents", so the claimed rows are
						// exactly the incidents without a document.
						AddFiltersToSourceQuery(subQuery, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						//           AND incDOCUMENTID is null
						subQuery.AddWhereNULL("incDOCUMENTID");
						subQuery.Count = context.Settings.BatchSize;

						SqlUpdateQuery update = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						update.AddSetValue("incMOVED", movedSerial);
						update.AddWhere("incID IN (" + subQuery.RawSql + ")");
						return update;
					}
					else
					{
						// Order here is filter, then AddWhereNULL, then the SET value and the cap.
						// All four end up on the single UPDATE statement.
						SqlUpdateQuery query = CreateSourceUpdatingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
						//           AND incDOCUMENTID is null
						query.AddWhereNULL("incDOCUMENTID");
						query.AddSetValue("incMOVED", movedSerial);
						query.Count = context.Settings.BatchSize;
						return query;
					}

				case "incidents-jobs":
					{ // jobs only

						if (this.Proxy.IsPostgreSQL)
						{
							//WITH r AS (SELECT * FROM incidents WHERE incQSITE=@Site AND incdate <= @LastDate AND (incMOVED IS NULL OR incMOVED = 0 OR incMOVED = '999') AND incDOCUMENTID is not null LIMIT @BatchSize FOR UPDATE SKIP LOCKED) UPDATE r SET incMOVED = @MovedFlag;

							SqlSelectQuery query = this.Proxy.CreateSelectQuery("incID", this.Repository.Incidents);
							AddFiltersToSourceQuery(query, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
							//           AND incDOCUMENTID is not null
							query.AddWhereNOTNULL("incDOCUMENTID");
							query.Count = context.Settings.BatchSize;

							SqlUpdateQuery update = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
							update.AddSetValue("incMOVED", movedSerial);
							update.AddWhere("incID IN (" + query.RawSql + ")");
							return update;
						}
						else
						{
							SqlUpdateQuery query = CreateSourceUpdatingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
							//           AND incDOCUMENTID is not null
							query.AddWhereNOTNULL("incDOCUMENTID");
							query.AddSetValue("incMOVED", movedSerial);
							query.Count = context.Settings.BatchSize;
							return query;
						}
					}

				case "servercounters-day":
					{ // daily server counters
						if (this.Proxy.IsPostgreSQL)
						{
							//WITH r AS (SELECT * FROM servercounters WHERE cntSERVER=@Site AND cntDATE <= @LastDate AND (cntMOVED IS NULL OR cntMOVED = 0 OR cntMOVED = '999') AND cntLEVEL = 2 LIMIT @BatchSize FOR UPDATE SKIP LOCKED) UPDATE r SET cntMOVED = 999

							SqlSelectQuery query = this.Proxy.CreateSelectQuery("tableoid, ctid", this.Repository.ServerCounters);
							AddFiltersToSourceQuery(query, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
							//           AND cntLEVEL = 2
							query.AddWhereEQ("cntLEVEL", 2);
							query.Count = context.Settings.BatchSize;

							SqlUpdateQuery update = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
							update.AddSetValue("cntMOVED", movedSerial);
							// "FOR UPDATE SKIP LOCKED" is appended to the inner select's text.
							// Rows locked by another transaction are skipped instead of waited
							// for, so concurrent runs claim disjoint rows.
							update.AddWhere("(tableoid, ctid) IN (" + query.RawSql + " FOR UPDATE SKIP LOCKED)");
							return update;

						}
						else
						{
							// The daily server counters are claimed with the same server, date and
							// moved filters as their count query, plus cntLEVEL = 2.
							SqlUpdateQuery query = CreateSourceUpdatingQuery(context, this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
							query.AddSetValue("cntMOVED", movedSerial);
							//           AND cntLEVEL = 2
							query.AddWhereEQ("cntLEVEL", 2);
							query.Count = context.Settings.BatchSize;
							return query;
						}
					}

				case "queuescounters-day":
					{ // daily queue counters
						if (this.Proxy.IsPostgreSQL)
						{
							//WITH r AS (SELECT * FROM queuescounters WHERE cntSERVER=@Site AND cntDATE <= @LastDate AND (cntMOVED IS NULL OR cntMOVED = 0 OR cntMOVED = '999') AND cntLEVEL = 2 LIMIT @BatchSize FOR UPDATE SKIP LOCKED) UPDATE r SET cntMOVED = 999

							SqlSelectQuery query = this.Proxy.CreateSelectQuery("tableoid, ctid", this.Repository.QueueCounters);
							AddFiltersToSourceQuery(query, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
							//           AND cntLEVEL = 2
							query.AddWhereEQ("cntLEVEL", 2);
							query.Count = context.Settings.BatchSize;

							SqlUpdateQuery update = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
							update.AddSetValue("cntMOVED", movedSerial);
							update.AddWhere("(tableoid, ctid) IN (" + query.RawSql + " FOR UPDATE SKIP LOCKED)");
							return update;

						}
						else
						{
							// The daily queue counters mirror the server-counter branch above,
							// using the QueueCounters store.
							SqlUpdateQuery query = CreateSourceUpdatingQuery(context, this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
							query.AddSetValue("cntMOVED", movedSerial);
							//           AND cntLEVEL = 2
							query.AddWhereEQ("cntLEVEL", 2);
							query.Count = context.Settings.BatchSize;
							return query;
						}
					}
			}

			// transactions, incidents-all and the non-daily counters can be counted and deleted
			// but are not claimed here, so they fall through to this exception.
			throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareAndCount)");
		}

		/// <summary>
		/// Reads every column of the rows tagged with movedSerial, turns each into an entity, wraps
		/// it as a replication item and appends it to items. It only finds rows that the claim step
		/// has already tagged.
		/// </summary>
		protected override void InternalSourceGetItemsInfo(DataReplicationContext context, SqlDataReplicationTransaction transaction, int movedSerial, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "documents":
					{
						// Only the MOVED value selects the rows; the site and date filters are not
						// repeated, because the claim step already applied them.
						var query = this.Proxy.CreateSelectQuery("*", this.Repository.Documents);
						query.AddWhereEQ("docMOVED", movedSerial);
						// The full query text is logged only when both debug output and
						// LogAllRequests are on.
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetDocumentsInfo: {0}", query.ToString()));

						using (DbDataReader reader = this.Repository.ExecuteReader(query, System.Data.CommandBehavior.Default))
						{
							while (reader.Read())
							{
								// SQL -> .NET
								Document51Entity doc = Repository.Documents.LoadItem(reader);
								// .NET -> Replication
								var replicationItem = new DocumentEntityReplicationItem<long>(doc, context.What, doc.Id);
								// Documents are wrapped in DocumentEntityReplicationItem<long>
								// keyed by doc.Id. InternalSourceProcessItemsInfo,
								// InternalSourceMarkCorruptedItems and the target methods cast
								// back to that type.
								items.Add(replicationItem);
							}
						}
						// The logged figure is items.Count, so it also includes any entries the
						// list held before this call.
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetDocumentsInfo: returned {0:N0} result(s)", items.Count));

						break;
					}

				// Both incident kinds read the same way, because the claim step already separated
				// them by incDOCUMENTID.
				case "incidents":
				case "incidents-jobs":
					{
						var query = this.Proxy.CreateSelectQuery("*", this.Repository.Incidents);
						query.AddWhereEQ("incMOVED", movedSerial);
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetIncidentsInfo: {0}", query.ToString()));

						using (DbDataReader reader = this.Repository.ExecuteReader(query, System.Data.CommandBehavior.Default))
						{
							while (reader.Read())
							{
								// SQL -> .NET
								Incident51Entity incident = Repository.Incidents.LoadItem(reader);
								// .NET -> Replication
								var replicationItem = new SimpleEntityReplicationItem(incident, context.What);
								// Other kinds use SimpleEntityReplicationItem. Their id is later
								// read from the wrapped entity through IdentityBasedEntityInfo.
								items.Add(replicationItem);
							}
						}
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetIncidentsInfo: returned {0:N0} result(s)", items.Count));

						break;
					}

				case "servercounters-day":
					{
						var query = this.Proxy.CreateSelectQuery("*", this.Repository.ServerCounters);
						query.AddWhereEQ("cntMOVED", movedSerial);
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetServerCountersInfo: {0}", query.ToString()));

						// The reader is disposed by the using block before the method returns.
						using (DbDataReader reader = this.Repository.ExecuteReader(query, System.Data.CommandBehavior.Default))
						{
							while (reader.Read())
							{
								// SQL -> .NET
								var entity = Repository.ServerCounters.LoadItem(reader);
								// .NET -> Replication
								var replicationItem = new SimpleEntityReplicationItem(entity, context.What);
								items.Add(replicationItem);
							}
						}
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetServerCountersInfo: returned {0:N0} result(s)", items.Count));

					}
					break;

				case "queuescounters-day":
					{
						var query = this.Proxy.CreateSelectQuery("*", this.Repository.QueueCounters);
						query.AddWhereEQ("cntMOVED", movedSerial);
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetQueuesCountersInfo: {0}", query.ToString()));

						using (DbDataReader reader = this.Repository.ExecuteReader(query, System.Data.CommandBehavior.Default))
						{
							while (reader.Read())
							{
								// SQL -> .NET
								var entity = Repository.QueueCounters.LoadItem(reader);
								// .NET -> Replication
								var replicationItem = new SimpleEntityReplicationItem(entity, context.What);
								items.Add(replicationItem);
							}
						}
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetQueuesCountersInfo: returned {0:N0} result(s)", items.Count));
					}

					break;

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceGetItemsInfo)");
			}
		}

		/// <summary>
		/// Adds extra data to the document items already read. When ProcessRoles is Import, each
		/// item gets the filter names of its roles. When ProcessDocumentsEvents is Import, each
		/// item gets its DocumentsEvents rows. All other supported kinds need no extra data.
		/// </summary>
		protected override void InternalSourceProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":
					{
						if (context.Settings.ProcessRoles == DataReplicationCopyMode.Import)
						{
							// Maps document id to item for the batch. Dictionary.Add throws on a
							// repeated Id, and the foreach cast throws if an item is not a
							// DocumentEntityReplicationItem<long>.
							var jobs = new Dictionary<long, DocumentEntityReplicationItem<long>>(items.Count);
							foreach (DocumentEntityReplicationItem<long> replicationItem in items)
							{
								jobs.Add(replicationItem.Id, replicationItem);
							}

							// Joins the members table to documents with docMOVED = movedSerial.
							// Each returned row is one (document, role id) pair from the claimed
							// batch.
							var query = Repository.Proxy.CreateSelectQuery("M.mbrDOC, M.mbrROLE", Repository.Members.TableName + " as M, " + Repository.Documents.TableName + " as D");
							query.AddWhereEQ("D.docMOVED", movedSerial);
							query.AddWhere("M.mbrDOC = D.docID");
							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug("GetMembersInfo: " + query.RawSql);

							var lookups = new Dictionary<long, List<string>>(items.Count); // [JobID] = [ string[] ]
							int lines = 0;

							using (DbDataReader reader = Repository.ExecuteReader(query, System.Data.CommandBehavior.Default))
							{
								while (reader.Read())
								{
									lines++;
									// A NULL column reads as 0 through the default argument. A 0
									// id finds no job and no role, so the row adds nothing.
									long docId = SqlHelper.GetFieldLong(reader, 0, 0);
									long roleId = SqlHelper.GetFieldLong(reader, 1, 0);

									DocumentEntityReplicationItem<long> replicationItem;
									// Member rows whose document is not among the items are
									// ignored.
									if (jobs.TryGetValue(docId, out replicationItem))
									{
										Role51Entity role;
										if (!Cache.RolesById.TryGetValue(roleId, out role))
										{ // retry
											// An unknown role id triggers one full cache reload
											// before giving up. A role still missing after that is
											// dropped for this document. Each unknown row can
											// trigger its own reload.
											UpdateRolesCache();
											if (!Cache.RolesById.TryGetValue(roleId, out role))
											{ // still missing ?
												continue;
											}
										}
										List<String> filters;
										if (!lookups.TryGetValue(docId, out filters))
										{ // first time
											filters = new List<string>();
											lookups.Add(docId, filters);
										}
										// Role filter names are collected, not ids.
										// InternalTargetPostProcessItemsInfo resolves these names
										// to the target's ids through RolesByName.
										filters.Add(role.Filter);
									}
								}
							}
							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetMembersInfo: returned {0} lines(s) referencing {1} job(s)", lines, lookups.Count));

							// attach the roles list into the original item
							foreach (var pair in lookups)
							{
								// Every key in lookups came from a batch document, so this indexer
								// lookup always finds an entry. Documents with no member rows are
								// never visited and keep whatever Roles they already had.
								DocumentEntityReplicationItem<long> replicationItem = jobs[pair.Key];
								var filters = pair.Value;
								if (filters != null && filters.Count > 0)
								{
									// Each list here holds at least one name, because a list is
									// only created just before its first Add; the null branch
									// keeps the same rule for any empty list.
									replicationItem.Roles = filters.ToArray();
								}
								else
								{ // no roles
									replicationItem.Roles = null;
								}
							}
						}

						// Builds its own id map, separate from the roles block, so events can be
						// imported whether or not roles are.
						if (context.Settings.ProcessDocumentsEvents == DataReplicationCopyMode.Import)
						{
							var documents = new Dictionary<long, DocumentEntityReplicationItem<long>>(items.Count);
							foreach (DocumentEntityReplicationItem<long> replicationItem in items)
							{
								documents.Add(replicationItem.Id, replicationItem);
							}

							// Selects DE.* and then reads columns by position, 0 to 14. The
							// mapping below therefore depends on the DocumentsEvents table's
							// column order matching that sequence.
							var query = Repository.Proxy.CreateSelectQuery("DE.*", Repository.DocumentsEvents.TableName + " as DE, " + Repository.Documents.TableName + " as D");
							query.AddWhereEQ("D.docMOVED", movedSerial);
							query.AddWhere("DE.docID = D.docID");
							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug("GetDocumentsEventsInfo: " + query.RawSql);

							var lookups = new Dictionary<long, List<DocumentsEvents51Entity>>();
							int lines = 0;
							using (DbDataReader reader = Repository.ExecuteReader(query, System.Data.CommandBehavior.Default))
							{
								while (reader.Read())
								{
									lines++;
									// Column 0 is taken as the document id; it groups the events
									// and is later replaced with the target's new id.
									long docId = SqlHelper.GetFieldLong(reader, 0, 0);
									DocumentsEvents51Entity evt = new DocumentsEvents51Entity()
									{
										DocumentID = docId,
										EvenType = SqlHelper.GetFieldInt(reader, 1, 0),
										EventDate = SqlHelper.GetFieldDate(reader, 2, DateTime.MinValue),
										Filter = SqlHelper.GetFieldString(reader, 3, null),
										Savings = SqlHelper.GetFieldFloatNullable(reader, 4, null),
										MovedFlag = SqlHelper.GetFieldIntNullable(reader, 5, null),
										WatchdocObjectID = SqlHelper.GetFieldString(reader, 6, null),
										Origin = SqlHelper.GetFieldString(reader, 7, null),
										Field = SqlHelper.GetFieldIntNullable(reader, 8, null),
										Value = SqlHelper.GetFieldIntNullable(reader, 9, null),
										Previous = SqlHelper.GetFieldIntNullable(reader, 10, null),
										Flag = SqlHelper.GetFieldIntNullable(reader, 11, null),
										Amount = SqlHelper.GetFieldFloatNullable(reader, 12, null),
										Text = SqlHelper.GetFieldString(reader, 13, null),
										Extra = SqlHelper.GetFieldString(reader, 14, null)
									};

									List<DocumentsEvents51Entity> events;
									if (!lookups.TryGetValue(docId, out events))
									{ // first time
										events = new List<DocumentsEvents51Entity>();
										lookups.Add(docId, events);
									}
									// Events keep the order in which the reader returned them,
									// within each document.
									events.Add(evt);
								}
							}
							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("GetDocumentsEventsInfo: returned {0} lines(s) referencing {1} job(s)", lines, lookups.Count));

							// attach die events to the original items
							foreach (var pair in lookups)
							{
								// As with roles, only documents that have events get Events set.
								// The rest keep their earlier value.
								DocumentEntityReplicationItem<long> replicationItem = documents[pair.Key];
								var events = pair.Value;
								if (events != null && events.Count > 0)
								{
									replicationItem.Events = events.ToArray();
								}
								else
								{
									replicationItem.Events = null;
								}
							}
						}
					}
					break;

				case "incidents-jobs":
					{
						// Jobs-linked incidents can be claimed and read, but this step always
						// throws for them.
						throw new NotImplementedException("Does not not how to process incidents related to jobs");
					}

				// These kinds carry no extra data, so nothing is attached.
				case "incidents":
				case "transactions":
				case "servercounters-day":
				case "queuescounters-day":
					break;

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceProcessItemsInfo)");
			}
		}

		/// <summary>
		/// Sets MOVED to the Corrupted flag for a slice of the batch: items[offset] through
		/// items[offset + count - 1]. For example, offset 10 and count 3 marks the rows of items
		/// 10, 11 and 12, using a single IN list of their ids.
		/// </summary>
		protected override ISqlQuery InternalSourceMarkCorruptedItems(DataReplicationContext context, List<IDataReplicationItem> items, int offset, int count)
		{
			switch (context.What)
			{
				case "documents":
					{
						SqlUpdateQuery update = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Documents);
						update.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Corrupted);

						var keys = new long[count];
						for (int i = 0; i < count; i++)
						{
							// The cast assumes every item in the slice is a document item, as
							// InternalSourceGetItemsInfo creates for "documents".
							keys[i] = ((DocumentEntityReplicationItem<long>)items[i + offset]).Id;
						}
						update.AddWhereIN("docID", keys);
						return update;
					}
				case "incidents":
				case "incidents-jobs":
					{
						SqlUpdateQuery update = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						update.AddSetValue("incMOVED", DataReplicationManager.MovedFlags.Corrupted);
						var idf = new long[count];
						for (int i = 0; i < count; i++)
						{
							// Incident items hold the entity itself, so the id is reached through
							// the entity's IdentityBasedEntityInfo.Id.
							idf[i] = ((IdentityBasedEntityInfo)((SimpleEntityReplicationItem)items[i + offset]).Entity).Id;
						}
						update.AddWhereIN("incID", idf);
						return update;
					}
			}
			// Only documents and both incident kinds can be marked corrupted. Counters and the
			// other kinds throw here.
			throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceMarkCorruptedItems)");
		}

		/// <summary>
		/// Moves the whole claimed batch from movedSerial to the Moved flag in one UPDATE. After
		/// this, InternalSourceGetItemsInfo no longer sees those rows under this serial.
		/// </summary>
		protected override ISqlQuery InternalSourcePrepareForCommit(DataReplicationContext context, int movedSerial, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "documents":
					{ //UPDATE documents SET docMOVED = 1000 WHERE docMOVED = 999
						SqlUpdateQuery query = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
						query.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Moved);
						query.AddWhereEQ("docMOVED", movedSerial);
						return query;
					}

				case "incidents":
				case "incidents-jobs":
					{ //UPDATE incidents SET incMOVED = 1000 WHERE incMOVED = 999
						SqlUpdateQuery query = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						query.AddSetValue("incMOVED", DataReplicationManager.MovedFlags.Moved);
						query.AddWhereEQ("incMOVED", movedSerial);
						return query;
					}

				case "servercounters-day":
					{ //UPDATE servercounters SET cntMOVED = 1000 WHERE cntMOVED = 999
						SqlUpdateQuery query = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
						query.AddSetValue("cntMOVED", DataReplicationManager.MovedFlags.Moved);
						query.AddWhereEQ("cntMOVED", movedSerial);
						return query;
					}

				case "queuescounters-day":
					{ //UPDATE queuescounters SET cntMOVED = 1000 WHERE cntMOVED = 999
						SqlUpdateQuery query = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
						query.AddSetValue("cntMOVED", DataReplicationManager.MovedFlags.Moved);
						query.AddWhereEQ("cntMOVED", movedSerial);
						return query;
					}
			}
			throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareFinalCommit)");
		}

		/// <summary>
		/// Builds a batch-limited DELETE using the same server, date and moved filters as the other
		/// source queries. With a serial of 250 or more, only rows still carrying that serial are
		/// removed. A smaller serial also removes unclaimed rows.
		/// </summary>
		protected override ISqlQuery InternalSourceDeleteItems(DataReplicationContext context, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":

					if (this.Proxy.IsPostgreSQL)
					{
						//WITH r AS (SELECT * FROM documents WHERE docQSITE=@Site AND docDATEOPERATION <= @LastDate AND docMOVED '999' LIMIT @BatchSize FOR UPDATE SKIP LOCKED) DELETE FROM r;

						SqlSelectQuery query = this.Proxy.CreateSelectQuery("docID", this.Repository.Documents);
						// The filters sit on the key sub-select, because a PostgreSQL DELETE
						// cannot carry a row limit either.
						AddFiltersToSourceQuery(query, context, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						query.Count = context.Settings.BatchSize;

						SqlDeleteQuery delete = this.Proxy.CreateDeleteQuery(this.Repository.Documents);
						delete.AddWhere("docID IN (" + query.RawSql + ")");
						return delete;
					}
					else
					{ //DELETE FROM documents WHERE docQSITE=@Site AND docDATEOPERATION <= @LastDate AND docMOVED == '999'
						// On other providers, the filters and the BatchSize cap sit on the DELETE
						// itself.
						SqlDeleteQuery query = CreateSourceDeletingQuery(context, this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						query.Count = context.Settings.BatchSize;
						return query;
					}

				case "incidents-all":

					if (this.Proxy.IsPostgreSQL)
					{
						//WITH r AS (SELECT * FROM incidents WHERE incQSITE=@Site AND incdate <= @LastDate AND incMOVED = '999' LIMIT @BatchSize FOR UPDATE SKIP LOCKED) DELETE FROM r;

						SqlSelectQuery query = this.Proxy.CreateSelectQuery("incID", this.Repository.Incidents);
						// "incidents-all" deletes incidents with and without a document, since no
						// incDOCUMENTID condition is added.
						AddFiltersToSourceQuery(query, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						query.Count = context.Settings.BatchSize;

						SqlDeleteQuery delete = this.Proxy.CreateDeleteQuery(this.Repository.Incidents);
						delete.AddWhere("incID IN (" + query.RawSql + ")");
						return delete;
					}
					else
					{ //DELETE FROM incidents WHERE incQSITE=@Site AND incdate <= @LastDate AND incMOVED == '999' 
						SqlDeleteQuery query = CreateSourceDeletingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
						query.Count = context.Settings.BatchSize;
						return query;
					}

				case "transactions":

					if (this.Proxy.IsPostgreSQL)
					{
						//WITH r AS (SELECT * FROM transactions WHERE trDATE <= @LastDate AND trMOVED = '999' LIMIT @BatchSize FOR UPDATE SKIP LOCKED) DELETE FROM r;

						SqlSelectQuery query = this.Proxy.CreateSelectQuery("trID", this.Repository.Transactions);
						// A null server field again means transactions from every server are
						// deleted.
						AddFiltersToSourceQuery(query, context, null, "trDATE", "trMOVED", movedSerial);
						query.Count = context.Settings.BatchSize;

						SqlDeleteQuery delete = this.Proxy.CreateDeleteQuery(this.Repository.Transactions);
						delete.AddWhere("trID IN (" + query.RawSql + ")");
						return delete;
					}
					else
					{ //DELETE FROM transactions WHERE trDATE <= @LastDate AND trMOVED = '999'
						SqlDeleteQuery query = CreateSourceDeletingQuery(context, this.Repository.Transactions, null, "trDATE", "trMOVED", movedSerial);
						query.Count = context.Settings.BatchSize;
						return query;
					}

				case "servercounters":
					{
						if (this.Proxy.IsPostgreSQL)
						{
							//WITH r AS (SELECT * FROM servercounters WHERE cntSERVER=@Site AND cntDATE <= @LastDate AND cntMOVED = '999' LIMIT @BatchSize FOR UPDATE SKIP LOCKED) DELETE FROM r;

							SqlSelectQuery query = this.Proxy.CreateSelectQuery("tableoid, ctid", this.Repository.ServerCounters);
							AddFiltersToSourceQuery(query, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
							query.Count = context.Settings.BatchSize;

							SqlDeleteQuery delete = this.Proxy.CreateDeleteQuery(this.Repository.ServerCounters);
							// The counters' tableoid/ctid pairs are deleted with SKIP LOCKED, the
							// same pattern as the daily claim.
							delete.AddWhere("(tableoid, ctid) IN (" + query.RawSql + " FOR UPDATE SKIP LOCKED)");
							return delete;

						}
						else
						{ //DELETE FROM servercounters WHERE cntSERVER=@Site AND CONVERT(datetime, convert(varchar(11), cntDATE, 101)) <= @LastDate AND cntMOVED == '999'
							SqlDeleteQuery query = CreateSourceDeletingQuery(context, this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
							query.Count = context.Settings.BatchSize;
							return query;
						}
					}

				case "queuescounters":
					{
						if (this.Proxy.IsPostgreSQL)
						{
							//WITH r AS (SELECT * FROM queuescounters WHERE cntSERVER=@Site AND cntDATE <= @LastDate AND cntMOVED = '999' LIMIT @BatchSize FOR UPDATE SKIP LOCKED) DELETE FROM r;

							SqlSelectQuery query = this.Proxy.CreateSelectQuery("tableoid, ctid", this.Repository.QueueCounters);
							AddFiltersToSourceQuery(query, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
							query.Count = context.Settings.BatchSize;

							SqlDeleteQuery delete = this.Proxy.CreateDeleteQuery(this.Repository.QueueCounters);
							delete.AddWhere("(tableoid, ctid) IN (" + query.RawSql + " FOR UPDATE SKIP LOCKED)");
							return delete;

						}
						else
						{ //DELETE FROM queuescounters WHERE cntSERVER=@Site AND CONVERT(datetime, convert(varchar(11), cntDATE, 101)) <= @LastDate AND cntMOVED == '999'
							SqlDeleteQuery query = CreateSourceDeletingQuery(context, this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
							query.Count = context.Settings.BatchSize;
							return query;
						}
					}
			}
			// Documents, incidents-all, transactions and the two non-daily counter kinds are the
			// only kinds deleted here.
			throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceDeleteItems)");
		}

		/// <summary>
		/// After documents are deleted, this removes member and event rows whose document no longer
		/// exists. Other kinds do nothing, and there is no default branch that throws.
		/// </summary>
		protected override void InternalSourcePostDeleteItems(DataReplicationContext context)
		{
			switch (context.What)
			{
				case "documents":
					{ // remove all members that are not linked with a valid document
						{
							// Finds member document ids with no matching document. The LEFT JOIN
							// leaves docID NULL for those rows.
							var query = new SqlSelectQuery(this.Repository.Proxy.Type, "DISTINCT mbrDOC" /* <-- should be M.mbrDOC but it fails on SqlServer! */, this.Repository.Members.TableName);
							// join on document ID
							query.AddJoin("LEFT JOIN", this.Repository.Documents.TableName, "mbrDOC", "docID");
							// restrict to NULL ids
							query.AddWhereNULL("docID");

							var delete = this.Repository.Proxy.CreateDeleteQuery(this.Repository.Members);
							// The sub-query is inlined with an empty alias; the delete then
							// removes every member row whose mbrDOC is in that list.
							delete.AddWhere("mbrDOC IN " + query.ToSubQuery("" /* <-- should be " AS D" but it fails on Oracle ! */));

							// This runs immediately through ExecuteNonQuery instead of being
							// returned, and the members cleanup finishes before the events cleanup
							// starts.
							this.Repository.ExecuteNonQuery(delete);
						}

						{ // remove all documents events that are not linked with a valid document
							// The same orphan search for events, with the document id matched as
							// DE.docID = D.docID.
							var query = this.Repository.Proxy.CreateSelectQuery("distinct DE.docID", this.Repository.DocumentsEvents.TableName + " as DE");
							query.AddJoin("LEFT JOIN", this.Repository.Documents.TableName + " as D", "DE.docID", "D.docID");
							query.AddWhereNULL("D.docID");

							var delete = this.Repository.Proxy.CreateDeleteQuery(this.Repository.DocumentsEvents);
							delete.AddWhere("docID IN " + query.ToSubQuery("" /* <-- should be " AS D" but it fails on Oracle ! */));

							this.Repository.ExecuteNonQuery(delete);
						}

					}
					// For every kind other than documents, the switch simply ends without any SQL.
					break;
			}
		}

		/// <summary>
		/// Converts each incoming item to the target's 5.1 entity and tags it with 100 +
		/// movedSerial. Each entity is checked with VerifyConstraints, and all that pass are
		/// inserted in one InsertMultiple. Indexes of rejected items are added to failures and the
		/// rest still go in.
		/// </summary>
		protected override void InternalTargetInsertItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int movedSerial, List<int> failures)
		{
			switch (context.What)
			{
				case "documents":
					{
						// Only items[0] is type-checked, so the list must be non-empty. An empty
						// list makes the indexer throw ArgumentOutOfRangeException.
						if (!(items[0] is DocumentEntityReplicationItem<long>)) throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));

						var sqlItems = new List<Document51Entity>(items.Count);
						for (int i = 0; i < items.Count; i++)
						{
							var replicationItem = (DocumentEntityReplicationItem<long>)items[i];
							// context.Converter turns the source entity into the target type.
							var doc = replicationItem.Recast<Document51Entity>(context.Converter);
							// Both fields are reset for the target: TransactionId is cleared, and
							// SourceId keeps the source document id.
							doc.TransactionId = null;
							// SourceId is stored so that InternalTargetPostProcessItemsInfo can
							// read back (docID, docSOURCEID) pairs and map old ids to new ones.
							doc.SourceId = replicationItem.Id;
							// The target tag is offset by 100 from the source serial. For example,
							// serial 7 gives MovedFlag 107. Post-processing and the final commit
							// both look for this same value.
							doc.MovedFlag = 100 + movedSerial;
							try
							{
								doc.VerifyConstraints();
							}
							catch (InvalidOperationException ioe)
							{
								Sioux.Warning("Cannot insert replicated item: " + ioe.Message);
								// i is the index in items, not in sqlItems, so callers can match a
								// failure to the item that caused it.
								failures.Add(i);
								continue;
							}
							sqlItems.Add(doc);
						}
						// When every item fails validation, nothing is inserted.
						if (sqlItems.Count > 0)
						{
							this.Repository.Documents.InsertMultiple(sqlItems);
						}
						break;
					}
				case "incidents":
					{ // with jobs NULL
						if (!(items[0] is SimpleEntityReplicationItem)) throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));

						var sqlItems = new List<Incident51Entity>(items.Count);
						for (int i = 0; i < items.Count; i++)
						{
							var replicationItem = (SimpleEntityReplicationItem)items[i];
							var incident = replicationItem.Recast<Incident51Entity>(context.Converter);
							// The document link is cleared and the title left empty. The existing
							// comment says the title is rebuilt by a later stored-procedure step.
							incident.DocId = null;
							incident.Title = null; // will be reconstructed by a SP post-processing step
							// The source incident id is kept in SourceId, taken from the wrapped
							// entity.
							incident.SourceId = ((IdentityBasedEntityInfo)replicationItem.Entity).Id;
							incident.MovedFlag = 100 + movedSerial;
							try
							{
								incident.VerifyConstraints();
							}
							catch (InvalidOperationException ioe)
							{
								Sioux.Warning("Cannot insert replicated item: " + ioe.Message);
								failures.Add(i);
								continue;
							}
							sqlItems.Add(incident);
						}
						if (sqlItems.Count > 0)
						{
							this.Repository.Incidents.InsertMultiple(sqlItems);
						}
						break;
					}

				case "incidents-jobs":
					{
						// Inserting jobs-linked incidents always throws at this step.
						throw new NotImplementedException("Does not know how to insert incidents related to jobs in target db");
					}

				case "servercounters-day":
					{ // Orphan Server Counters
						if (!(items[0] is SimpleEntityReplicationItem)) throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
						var sqlItems = new List<ServerCounter51Entity>(items.Count);
						for (int i = 0; i < items.Count; i++)
						{
							var replicationItem = (SimpleEntityReplicationItem)items[i];
							var svrCtrs = replicationItem.Recast<ServerCounter51Entity>(context.Converter);
							// Counters are copied as converted; only the MOVED tag is set before
							// validation.
							svrCtrs.MovedFlag = 100 + movedSerial;
							try
							{
								svrCtrs.VerifyConstraints();
							}
							catch (InvalidOperationException ioe)
							{
								Sioux.Warning("Cannot insert replicated item: " + ioe.Message);
								failures.Add(i);
								continue;
							}
							sqlItems.Add(svrCtrs);
						}
						if (sqlItems.Count > 0)
						{
							this.Repository.ServerCounters.InsertMultiple(sqlItems);
						}
						break;
					}

				case "queuescounters-day":
					{ // Orphan Queues Counters
						if (!(items[0] is SimpleEntityReplicationItem)) throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
						var sqlItems = new List<QueueCounter51Entity>(items.Count);
						for (int i = 0; i < items.Count; i++)
						{
							var replicationItem = (SimpleEntityReplicationItem)items[i];
							var queCtrs = replicationItem.Recast<QueueCounter51Entity>(context.Converter);
							queCtrs.MovedFlag = 100 + movedSerial;
							try
							{
								queCtrs.VerifyConstraints();
							}
							catch (InvalidOperationException ioe)
							{
								Sioux.Warning("Cannot insert replicated item: " + ioe.Message);
								failures.Add(i);
								continue;
							}
							sqlItems.Add(queCtrs);
						}
						if (sqlItems.Count > 0)
						{
							// Queue counters follow the same validate-then-bulk-insert path as
							// server counters.
							this.Repository.QueueCounters.InsertMultiple(sqlItems);
						}
						break;
					}
				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetInsertItemsInfo)");
			}
		}

		/// <summary>
		/// For documents only, rebuilds member and event rows against the ids the target assigned.
		/// It reads back (docID, docSOURCEID) for the rows tagged 100 + movedSerial. It must run
		/// before InternalTargetPrepareFinalCommit, because once that tag is set to NULL, these
		/// rows can no longer be found.
		/// </summary>
		protected override void InternalTargetPostProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int movedSerial, List<int> failures)
		{
			switch (context.What)
			{
				case "documents":
					{
						if (!(items[0] is DocumentEntityReplicationItem<long>)) throw new ArgumentException("Wrong type of replication items", nameof(items));

						// The read-back is skipped entirely when neither roles nor events are
						// imported.
						if (context.Settings.ProcessRoles == DataReplicationCopyMode.Import || context.Settings.ProcessDocumentsEvents == DataReplicationCopyMode.Import)
						{ // we need to read back the newly inserted ids

							var docLookup = new Dictionary<long, long>(); // [OriginalDocumentID] = [TargetDocumentId]

							var query = Repository.Proxy.CreateSelectQuery("docID, docSOURCEID", this.Repository.Documents);
							// Only rows from this batch carry 100 + movedSerial; for example,
							// serial 7 reads rows tagged 107.
							query.AddWhereEQ("docMOVED", 100 + movedSerial);
							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug("ReadBackDocIds: " + query.RawSql);

							using (DbDataReader reader = this.Repository.ExecuteReader(query, System.Data.CommandBehavior.Default))
							{
								while (reader.Read())
								{
									long targetDocId = SqlHelper.GetFieldLong(reader, 0, 0);
									long originalDocId = SqlHelper.GetFieldLong(reader, 1, 0);
									// Rows where either id reads as 0 (NULL or missing) are left
									// out of the map.
									if (originalDocId > 0 && targetDocId > 0)
									{
										// If two new documents share a source id, the one read
										// last wins.
										docLookup[originalDocId] = targetDocId;
									}
								}
							}
							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("ReadBackDocIds: found {0} hits", docLookup.Count));

							bool copyMembers = context.Settings.ProcessRoles == DataReplicationCopyMode.Import;
							bool copyEvents = context.Settings.ProcessDocumentsEvents == DataReplicationCopyMode.Import;

							var members = new List<Member51Entity>();
							var events = new List<DocumentsEvents51Entity>();

							//now -> must fix roles/filters and events
							foreach (DocumentEntityReplicationItem<long> item in items)
							{
								// get the new document ID
								long newDocId;
								// Items whose source id was not read back, for example because
								// VerifyConstraints rejected them, get no members or events.
								if (item != null && docLookup.TryGetValue(item.Id, out newDocId))
								{
									if (copyMembers)
									{
										var roles = item.Roles;
										if (roles != null && roles.Any())
										{
											foreach (var roleName in roles)
											{
												if (roleName == null) continue;
												Role51Entity role;
												// A role name not in the target's cache gives id 0
												// and is skipped. Roles therefore need to be
												// synchronized before documents for their members to
												// be kept.
												long roleId = Cache.RolesByName.TryGetValue(roleName, out role) ? role.Id : 0;
												if (roleId > 0)
												{
													members.Add(new Member51Entity() { DocId = newDocId, RoleId = roleId });
												}
											}
										}
									}

									if (copyEvents)
									{
										var evts = item.Events;
										if (evts != null && evts.Any())
										{
											foreach(var evt in evts)
											{
												// Events already of the 5.1 entity type are used as
												// they are. Any other type goes through
												// context.Converter first.
												var dbEvt = evt as DocumentsEvents51Entity;
												if (dbEvt == null)
												{
													dbEvt = context.Converter.Convert<DocumentsEvents51Entity>(evt);
												}
												// DocumentID is overwritten with the target id. The
												// source id read in InternalSourceProcessItemsInfo
												// is replaced on the same object.
												dbEvt.DocumentID = newDocId;
												events.Add(dbEvt);
											}
										}
									}
								}
							}

							//insert bulk members & events
							if (members.Count > 0)
							{
								if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("BulkInsertMembers: {0:N0} item(s)", members.Count));
								// Members and events are each written with one bulk insert per
								// batch, and only when there is at least one row.
								Repository.Members.InsertMultiple(members);
							}
							if (events.Count > 0)
							{
								if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("BulkInsertDocumentsEvents: {0:N0} item(s)", events.Count));
								Repository.DocumentsEvents.InsertMultiple(events);
							}
						}

						break;
					}

				// Jobs-linked incidents cannot be post-processed and always throw.
				case "incidents-jobs":
					throw new NotImplementedException("Does not know how to post-process incidents related to jobs in target db");

				case "incidents":
				case "transactions":
				case "servercounters-day":
				case "queuescounters-day":
					break;

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetPostProcessItemsInfo)");
			}
		}

		/// <summary>
		/// Releases the target batch by setting MOVED to NULL on rows tagged movedSerial + 100. For
		/// example, serial 7 releases the rows tagged 107.
		/// </summary>
		protected override SqlUpdateQuery InternalTargetPrepareFinalCommit(DataReplicationContext context, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":
					{ // UPDATE documents SET docMOVED = NULL WHERE docMOVED = @MovedFlag + 100
						SqlUpdateQuery query = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Documents);
						query.AddWhereEQ("docMOVED", movedSerial + 100);
						query.AddSetNULL("docMOVED");
						return query;
					}

				case "incidents":
				case "incidents-jobs":
					{ // UPDATE incidents SET incMOVED = NULL WHERE incMOVED = @MovedFlag + 100
						SqlUpdateQuery query = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						query.AddWhereEQ("incMOVED", movedSerial + 100);
						query.AddSetNULL("incMOVED");
						return query;
					}

				case "servercounters-day":
					{ // UPDATE servercounters SET cntMOVED = NULL WHERE cntMOVED = @MovedFlag + 100
						SqlUpdateQuery query = this.Repository.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
						query.AddWhereEQ("cntMOVED", movedSerial + 100);
						query.AddSetNULL("cntMOVED");
						return query;
					}

				case "queuescounters-day":
					{ // UPDATE queuescounters SET cntMOVED = NULL WHERE cntMOVED = @MovedFlag + 100
						SqlUpdateQuery query = this.Repository.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
						query.AddWhereEQ("cntMOVED", movedSerial + 100);
						query.AddSetNULL("cntMOVED");
						return query;
					}
			}
			throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetPrepareFinalCommit)");
		}

		/// <summary>
		/// Returns the later of max(docDATEOPERATION) and max(cntDATE) from the server counters. A
		/// NULL result, as from an empty table, converts to DateTime.MinValue. So if both tables
		/// are empty, the result is DateTime.MinValue.
		/// </summary>
		protected override DateTime InternalGetTimeDimensionMax(DataReplicationContext context, SqlDataReplicationTransaction transaction)
		{
			DateTime max = DateTime.MinValue;

			var query = this.Proxy.CreateSelectQuery("max(docDATEOPERATION)", this.Repository.Documents);
			object value = this.Repository.ExecuteScalar(query);
			DateTime date = SqlHelper.ObjectToDateTime(value, DateTime.MinValue);
			if (date > max) max = date;

			query = this.Proxy.CreateSelectQuery("max(cntDATE)", this.Repository.ServerCounters);
			value = this.Repository.ExecuteScalar(query);
			date = SqlHelper.ObjectToDateTime(value, DateTime.MinValue);
			if (date > max) max = date;

			return max;
		}

		/// <summary>
		/// This end point does not build a time dimension; any call throws.
		/// </summary>
		protected override void InternalTargetPrepareTimeDimension(DataReplicationContext context, SqlDataReplicationTransaction transaction, DateTime fromDate, DateTime untilDate, List<IEntityInfo> list)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Adds to missing each incoming role whose Filter is not already present in the target.
		/// Roles are matched by name only, not by id. Null items and items that recast to null are
		/// skipped.
		/// </summary>
		protected override void InternalTargetGetMissingItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items, List<IDataReplicationItem> missing)
		{
			switch (context.What)
			{
				case "roles":
					{
						var roles = this.Repository.Roles.SelectAll().Execute();
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(string.Format("Target has {0:N0} role entries", roles.Count));
						// The target's roles are keyed by Filter, the same key RolesByName uses.
						IDictionary<string, Role51Entity> existing = roles.MapByKey(x => x.Filter);
						foreach (SimpleEntityReplicationItem replicationItem in items)
						{
							if (replicationItem != null)
							{
								Role51Entity entity = replicationItem.Recast<Role51Entity>(context.Converter);
								if (entity == null) continue;
								if (!existing.ContainsKey(entity.Filter))
								{
									missing.Add(replicationItem);
								}
							}
						}
						break;
					}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetGetMissingItems)");
			}
		}

		/// <summary>
		/// Wraps every role row of the source as a SimpleEntityReplicationItem. No filter is
		/// applied.
		/// </summary>
		protected override void InternalSourceGetSynchItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "roles":
					{
						var roles = this.Repository.Roles.SelectAll().ToList();
						foreach (var role in roles)
						{
							items.Add(new SimpleEntityReplicationItem(role, context.What));
						}
						break;
					}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceGetSynchItems)");
			}
		}

		/// <summary>
		/// Converts and bulk-inserts the given roles, then reloads the cache. That reload lets
		/// InternalTargetPostProcessItemsInfo resolve the new roles by name straight away. As with
		/// the insert step, only items[0] is type-checked, so the list must be non-empty.
		/// </summary>
		protected override void InternalTargetInsertSynchedItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "roles":
					{
						if (!(items[0] is SimpleEntityReplicationItem))
							throw new ArgumentException("Received a list of " + TypeHelper.GetFriendlyName(items[0].GetType()) + " instead of expected SynchroDataItem for dimension " + context.What, nameof(items));

						var roles = new List<Role51Entity>(items.Count);
						foreach (var replicationItem in items.Cast<SimpleEntityReplicationItem>())
						{
							roles.Add(replicationItem.Recast<Role51Entity>(context.Converter));
						}

						this.Repository.Roles.InsertMultiple(roles);
						// The reload comes after the insert so that the cache holds the new rows
						// together with their database-assigned ids.
						UpdateRolesCache();

						break;
					}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetInsertSynchedItems)");
			}
		}
	}

}
