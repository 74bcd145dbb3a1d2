/*
 * Connects to a statistics database as either the source or the target of data replication and
 * builds the SQL that each replication phase needs, choosing tables and columns by the data kind
 * in context.What. On the source, a batch of rows is tagged by writing movedSerial into the
 * table's moved column. The tagged rows are read back by that serial and, for documents, given
 * their role names and events. They are then either flagged as moved or deleted. On the target,
 * rows are recast, tagged with movedSerial + 100 and inserted. Document roles and events are then
 * relinked through the saved source id, and the temporary tag is finally cleared to NULL. A role
 * cache keyed by id and by filter is filled on connect, cleared on disconnect and used on both
 * sides; PostgreSQL gets sub-select forms that bound each batch by id or by physical row address.
 */
#region -[ Imports ]-

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Data.Replication;
using Renvolia.Data.Replication.Sql;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Watchdoc.Statistics.Entities.V60;
using SqlHelper=Renvolia.Data.SqlHelper;

#endregion

namespace Renvolia.Watchdoc.Statistics.Replication
{

	/// <summary>Synchronization Endpoint 6-0 SQL (MS-SQL Server and PostgreSQL)</summary>
	public sealed class Stats60SqlEndPoint : SqlDataReplicationEndPoint
	{
		// members

		private static readonly SiouxSink Sioux = new SiouxSink("DATA", typeof(Stats60SqlEndPoint).Name);

		/// <summary>
		/// Holds the same role entities under two keys: by database id for turning member rows into
		/// role names on the source, and by filter text for turning those names back into target
		/// ids.
		/// </summary>
		internal sealed class LocalCache
		{

			/// <summary>
			/// Filled only through AddRole; the source-side member mapping in
			/// InternalSourceProcessItemsInfo drops any member whose role id is missing here.
			/// </summary>
			public readonly Dictionary<long, Role60Entity> RolesById = new Dictionary<long, Role60Entity>();
			/// <summary>
			/// Keys use the default dictionary comparer, so "Sales" and "sales" are two different
			/// roles when looked up on the target.
			/// </summary>
			public readonly Dictionary<string, Role60Entity> RolesByName = new Dictionary<string, Role60Entity>();

			/// <summary>
			/// Both maps are cleared together so that they never describe different sets of roles.
			/// </summary>
			public void Clear()
			{
				RolesById.Clear();
				RolesByName.Clear();
			}

			public void AddRole(Role60Entity role)
			{
				// Indexer assignment rather than Add, so a repeated id or filter replaces the
				// earlier entry instead of throwing.
				RolesById[role.Id] = role;
				RolesByName[role.Filter] = role;
			}
		}

		/// <summary>
		/// Shared by every phase of this endpoint; it is only meaningful between InternalConnect,
		/// which fills it, and InternalDisconnect, which empties it.
		/// </summary>
		internal LocalCache Cache { get; } = new LocalCache();

		// constructors

		public Stats60SqlEndPoint(Watchdoc60SqlRepository repository, bool isSource)
			: base(repository, isSource)
		{
			// The base class receives the same repository instance, so Repository and the base's
			// connection work against one database.
			this.Repository = repository;
		}

		/// <summary>
		/// Convenience overload that wraps the proxy in a new repository and then runs the
		/// constructor above.
		/// </summary>
		public Stats60SqlEndPoint(SqlProxy proxy, bool isSource)
			: this(new Watchdoc60SqlRepository(proxy), isSource)
		{
		}

		// properties

		public Watchdoc60SqlRepository Repository { get; }

		// methods

		#region Connect / ...

		public void UpdateRolesCache()
		{
			// Clearing first means roles removed from the database since the last load do not stay
			// in the cache.
			Cache.Clear();
			// One query loads every role; each one is then indexed under both its id and its
			// filter.
			foreach (Role60Entity role in this.Repository.Roles.SelectAll().Execute())
			{
				Cache.AddRole(role);
			}
		}

		/// <summary>
		/// Only the "roles" dimension goes through the synch-item methods at the end of the class;
		/// any other name returns false.
		/// </summary>
		public override bool CanSynchronizeDimension(string dimension) => dimension is "roles";

		protected override void InternalConnect()
		{
			// CheckDB fills status, and the version checks below decide from it whether this
			// database may take part at all.
			StatCollector.CheckDB(this.Proxy, this.Repository.Connection, true, out var status);

			// An Unknown version means the database was not recognized as a statistics database,
			// so connecting stops with an exception.
			if (status.Version == StatDbVersion.Unknown)
			{ // db is not a Statistics DB
				throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " is invalid. Please ensure that it is a Statistics database of version 5.4 or greater");
			}

			// A source must be exactly version 6.0, while a target accepts any recognized version
			// from 5.4 upward.
			if (this.IsSource)
			{ // only support to the same version for the source
				if (status.Version != StatDbVersion.Version60)
				{ // try update db => too risky
					throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " version " + status.Version + " is not supported for data replication!");
				}
			}
			else
			{ // database instance is greater than 5.3
				// The comparison relies on the StatDbVersion values being ordered, so any version
				// below Version54 is rejected for a target.
				if (status.Version < StatDbVersion.Version54)
				{  // in the future => try update db (if possible)
					throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " version " + status.Version + " is not supported for data replication!");
				}
			}

			// The cache is loaded only once the version checks have passed, so a rejected database
			// never fills it.
			UpdateRolesCache();
		}

		protected override void InternalDisconnect()
		{
			// After this call the role cache is empty, so member mapping and role lookups need a
			// new connect first.
			Cache.Clear();
		}

		#endregion

		public override bool CanMetadata => true;

		/// <summary>
		/// Selects metaVALUE for the given metaID and returns it as a string; a missing row or a
		/// NULL value gives null through ObjectToString's default.
		/// </summary>
		public override string ReadMetadata(string id)
		{
			var query = this
				.Proxy
				.CreateSelectQuery("metaVALUE", this.Repository.Metadatas)
				.AddWhereEQ("metaID", id, true);

			object value = this.Repository.ExecuteScalar(query);
			return SqlHelper.ObjectToString(value, null);
		}

		/// <summary>
		/// Upserts one metadata entry and returns the value it held before: null when the row did
		/// not exist and was just inserted, otherwise the previous string.
		/// </summary>
		public override string? UpdateMetadata(string id, string value)
		{
			string? result;

			var query = this
				.Proxy
				.CreateSelectQuery("metaVALUE", this.Repository.Metadatas)
				.AddWhereEQ("metaID", id, true);

			// SingleRow is enough because metaID is looked up by equality and only the first value
			// is used.
			using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.SingleRow))
			{
				// No row means the id is new, so a row is inserted and null is returned without
				// running the comparison below.
				if (!reader.Read())
				{ // doesn't exist => create it
					Sioux.Debug(() => $"Adding metadata '{id}' with value '{value}'...");

					var queryInsert = this
						.Proxy
						.CreateInsertQuery(this.Repository.Metadatas)
						.AddValue(id, true)
						.AddValue(value);

					this.Repository.ExecuteNonQuery(queryInsert);
					return null;
				}
				// Column 0 is metaVALUE; a NULL stored value is read as null and will then differ
				// from any non-null new value.
				result = SqlHelper.GetFieldString(reader, 0, null);
			}

			// Ordinal string comparison: with "5" stored and "6" passed, an update runs and "5" is
			// returned; passing "5" again costs only the select.
			if (result != value)
			{ // mise à jour
				Sioux.Debug(() => $"Updating metadata '{id}' from '{result}' to '{value}'...");

				var queryUpdate = this.Proxy.CreateUpdateQuery(this.Repository.Metadatas)
					.AddWhereEQ("metaID", id, true)
					.AddSetValue("metaVALUE", value);

				this.Repository.ExecuteNonQuery(queryUpdate);
			}

			return result;
		}

		#region Data Replication

		/// <summary>
		/// The select, update and delete builders share AddFiltersToSourceQuery, so counting,
		/// tagging and deleting all see the same server, date and moved conditions.
		/// </summary>
		private SqlSelectQuery CreateSourceFilteringQuery(DataReplicationContext context, string select, IEntitySqlStore store, string serverField, string dateField, string movedField, int movedSerial)
		{
			var query = this.Proxy.CreateSelectQuery(select, store);
			AddFiltersToSourceQuery(query, context, serverField, dateField, movedField, movedSerial);
			return query;
		}

		private SqlUpdateQuery CreateSourceUpdatingQuery(DataReplicationContext context, IEntitySqlStore store, string serverField, string dateField, string movedField, int movedSerial)
		{
			var query = this.Proxy.CreateUpdateQuery(store);
			AddFiltersToSourceQuery(query, context, serverField, dateField, movedField, movedSerial);
			return query;
		}

		private SqlDeleteQuery CreateSourceDeletingQuery(DataReplicationContext context, IEntitySqlStore store, string serverField, string dateField, string movedField, int movedSerial)
		{
			var query = this.Proxy.CreateDeleteQuery(store);
			AddFiltersToSourceQuery(query, context, serverField, dateField, movedField, movedSerial);
			return query;
		}

		/// <summary>
		/// Adds up to three conditions to any WHERE-capable query; passing null for a field name
		/// skips that condition entirely.
		/// </summary>
		private void AddFiltersToSourceQuery<TQuery>(SqlWhereQuery<TQuery> query, DataReplicationContext context, string serverField, string dateField, string movedField, int movedSerial)
			where TQuery : SqlWhereQuery<TQuery>
		{
			// server name
			if (serverField != null)
			{
				// With no RestrictToServer setting, rows from every server match.
				if (!string.IsNullOrEmpty(context.Settings.RestrictToServer))
				{
					query.AddWhereEQ(serverField, context.Settings.RestrictToServer, true);
				}
			}

			// date boundaries
			if (dateField != null)
			{
				// A run threshold takes priority over the configured BeforeDate, and the bound is
				// inclusive (less than or equal).
				var toDate = context.Threshold ?? context.Settings.BeforeDate;
				// MinValue and MaxValue both mean "no date bound", so neither adds a condition.
				if (toDate is { } tmp && tmp != DateTime.MinValue && tmp != DateTime.MaxValue)
				{
					query.AddWhereLE(dateField, tmp);
				}
			}

			// moved flags
			if (movedField != null)
			{
				// A movedSerial of zero or below adds no moved condition, so every row in the
				// server and date range matches whatever its flag.
				if (movedSerial > 0)
				{
					// Serials of 250 and above match only rows with exactly that value; lower
					// serials go through GetEmptyMovedFilter instead.
					if (movedSerial >= 250)
					{
						query.AddWhereEQ(movedField, movedSerial);
					}
					else
					{
						// Below 250 the filter also takes untagged rows: with serial 7 it matches
						// NULL, 0 or 7 in the moved column.
						query.AddWhere(GetEmptyMovedFilter(movedField, movedSerial));
					}
				}
			}
		}

		/// <summary>
		/// The field name is put into the SQL text as it is, so it must be a column name; the
		/// result for docMOVED and 7 is "(docMOVED IS NULL OR docMOVED=0 OR docMOVED=7)".
		/// </summary>
		private static string GetEmptyMovedFilter(string movedField, int movedSerial) => $"({movedField} IS NULL OR {movedField}=0 OR {movedField}={movedSerial})";

		/// <summary>
		/// Returns a count(*) query for the rows still waiting to be replicated; the query is built
		/// here but not executed.
		/// </summary>
		protected override ISqlQuery InternalSourceEstimateRemainingCount(DataReplicationContext context, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":
				{
					return CreateSourceFilteringQuery(context, "count(*)", this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
				}

				case "documents-migrate":
				{
					// Counts the whole migration table with no server, date or moved filter,
					// because the migrate path removes rows rather than tagging them.
					return this.Proxy.CreateSelectQuery("count(*)", this.Repository.DocumentsMigrate54);
				}

				case "incidents":
				{
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					// Incidents are split on incDOCUMENTID: NULL here, NOT NULL for
					// "incidents-jobs", and no condition at all for "incidents-all".
					query.AddWhereNULL("incDOCUMENTID");
					return query;
				}

				case "incidents-jobs":
				{
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					query.AddWhereNOTNULL("incDOCUMENTID");
					return query;
				}

				case "incidents-all":
				{
					return CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
				}

				case "transactions":
				{
					// Transactions have no server column, so null switches off the server filter.
					return CreateSourceFilteringQuery(context, "count(*)", this.Repository.Transactions, null, "trDATE", "trMOVED", movedSerial);
				}

				case "servercounters":
				{
					return CreateSourceFilteringQuery(context, "count(*)", this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
				}

				case "servercounters-day":
				{
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					// The "-day" variants keep only cntLEVEL 2 rows, while the plain counter kinds
					// count rows at every level.
					query.AddWhereEQ("cntLEVEL", 2);
					return query;
				}

				case "queuescounters":
				{
					return CreateSourceFilteringQuery(context, "count(*)", this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
				}

				case "queuescounters-day":
				{
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					query.AddWhereEQ("cntLEVEL", 2);
					return query;
				}

				default:
				{
					// Any data kind not listed here is rejected rather than estimated.
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceEstimateRemainingCount)");
				}
			}
		}

		/// <summary>
		/// Builds the UPDATE that tags the next batch of at most BatchSize source rows with
		/// movedSerial; the tag later selects that batch for reading and committing.
		/// </summary>
		protected override ISqlQuery InternalSourcePrepareAndCount(DataReplicationContext context, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":
				{
					// PostgreSQL's UPDATE has no row-limit clause, so the batch limit is applied
					// to a sub-select of ids instead.
					if (this.Proxy.IsPostgreSQL)
					{ // can optimize updating documents identified by ids
						var selectQuery = this.Proxy.CreateSelectQuery("docID", this.Repository.Documents);
						AddFiltersToSourceQuery(selectQuery, context, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						// The limit sits on the inner select; the outer update then touches only
						// the ids it returns.
						selectQuery.Count = context.Settings.BatchSize; // limit to BATCH ids

						var query = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
						query.AddSetValue("docMOVED", movedSerial);
						// The sub-select carries the full filter set, so only rows still eligible
						// for this serial are tagged.
						query.AddWhere("docID IN (" + selectQuery.RawSql + ")"); // limit to BATCH ids
						return query;
					}

					// On other servers the filters and the batch size are set on the update query
					// itself.
					var documentsQuery = CreateSourceUpdatingQuery(context, this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
					documentsQuery.AddSetValue("docMOVED", movedSerial);
					documentsQuery.Count = context.Settings.BatchSize;
					return documentsQuery;
				}

				case "documents-migrate":
				{
					// Migration rows are not tagged; InternalSourceGetItemsInfo takes them
					// directly with Take(BatchSize).
					return null;
				}

				case "incidents":
				{
					if (this.Proxy.IsPostgreSQL)
					{ // optimized to only update the incidents from the batch
						var selectQuery = this.Proxy.CreateSelectQuery("incID", this.Repository.Incidents);
						AddFiltersToSourceQuery(selectQuery, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						// Standalone incidents only; this is the same incDOCUMENTID rule that the
						// count query uses.
						selectQuery.AddWhereNULL("incDOCUMENTID");
						selectQuery.Count = context.Settings.BatchSize;

						var query = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						query.AddSetValue("incMOVED", movedSerial);
						query.AddWhere("incID IN (" + selectQuery.RawSql + ")");
						return query;
					}

					var documentsQuery = CreateSourceUpdatingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					documentsQuery.AddWhereNULL("incDOCUMENTID");
					documentsQuery.AddSetValue("incMOVED", movedSerial);
					documentsQuery.Count = context.Settings.BatchSize;
					return documentsQuery;
				}

				case "incidents-jobs":
				{
					if (this.Proxy.IsPostgreSQL)
					{ // optimized to only update the incidents from the batch
						var selectQuery = this.Proxy.CreateSelectQuery("incID", this.Repository.Incidents);
						AddFiltersToSourceQuery(selectQuery, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						// Job-related incidents only, matching the NOT NULL condition in the
						// estimate.
						selectQuery.AddWhereNOTNULL("incDOCUMENTID");
						selectQuery.Count = context.Settings.BatchSize;

						var query = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						query.AddSetValue("incMOVED", movedSerial);
						query.AddWhere("incID IN (" + selectQuery.RawSql + ")");
						return query;
					}

					var documentsQuery = CreateSourceUpdatingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					documentsQuery.AddWhereNOTNULL("incDOCUMENTID");
					documentsQuery.AddSetValue("incMOVED", movedSerial);
					documentsQuery.Count = context.Settings.BatchSize;
					return documentsQuery;
				}

				case "servercounters-day":
				{
					if (this.Proxy.IsPostgreSQL)
					{ // optimized to only update the counters from the batch, using the physical address of the rows
						// Counter rows are addressed by (tableoid, ctid), so no id column is
						// needed to bound the batch.
						var selectQuery = this.Proxy.CreateSelectQuery("tableoid, ctid", this.Repository.ServerCounters); // we are also using the physical address, or else we have to ADD INDEX field
						AddFiltersToSourceQuery(selectQuery, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						selectQuery.AddWhereEQ("cntLEVEL", 2);
						selectQuery.Count = context.Settings.BatchSize;

						var query = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
						query.AddSetValue("cntMOVED", movedSerial);
						// FOR UPDATE SKIP LOCKED makes the sub-select pass over rows that another
						// transaction has locked instead of waiting for them.
						query.AddWhere("(tableoid, ctid) IN (" + selectQuery.RawSql + " FOR UPDATE SKIP LOCKED)");
						return query;
					}

					var documentsQuery = CreateSourceUpdatingQuery(context, this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					documentsQuery.AddSetValue("cntMOVED", movedSerial);
					documentsQuery.AddWhereEQ("cntLEVEL", 2);
					documentsQuery.Count = context.Settings.BatchSize;
					return documentsQuery;
				}

				case "queuescounters-day":
				{
					if (this.Proxy.IsPostgreSQL)
					{ // optimized to only update the counters from the batch
						var selectQuery = this.Proxy.CreateSelectQuery("tableoid, ctid", this.Repository.QueueCounters); // we are also using the physical address, or else we have to ADD INDEX field
						AddFiltersToSourceQuery(selectQuery, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						selectQuery.AddWhereEQ("cntLEVEL", 2);
						selectQuery.Count = context.Settings.BatchSize;

						var query = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
						query.AddSetValue("cntMOVED", movedSerial);
						query.AddWhere("(tableoid, ctid) IN (" + selectQuery.RawSql + " FOR UPDATE SKIP LOCKED)");
						return query;
					}

					var documentsQuery = CreateSourceUpdatingQuery(context, this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					documentsQuery.AddSetValue("cntMOVED", movedSerial);
					documentsQuery.AddWhereEQ("cntLEVEL", 2);
					documentsQuery.Count = context.Settings.BatchSize;
					return documentsQuery;
				}

				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareAndCount)");
				}
			}
		}

		/// <summary>
		/// Loads every source row whose moved column equals movedSerial into replication items,
		/// appending them to the list it is given.
		/// </summary>
		protected override void InternalSourceGetItemsInfo(DataReplicationContext context, SqlDataReplicationTransaction transaction, int movedSerial, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "documents":
				{
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.Documents)
						.AddWhereEQ("docMOVED", movedSerial)
					;
					Sioux.Debug(() => $"GetDocumentsInfo: {query}");

					using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (reader.Read())
						{
							var doc = this.Repository.Documents.LoadItem(reader);
							// The item is keyed by the source document id; the target keeps that
							// id as SourceId to match roles and events later.
							var item = new DocumentEntityReplicationItem<long>(doc, context.What, doc.Id);
							items.Add(item);
						}
					}

					// The count includes any items that were already in the list before this call.
					Sioux.Debug(() => $"GetDocumentsInfo: returned {items.Count:N0} result(s)");
					break;
				}

				case "documents-migrate":
				{
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.DocumentsMigrate54)
						.Take(context.Settings.BatchSize)
					;
					Sioux.Debug(() => $"GetDocumentsInfo: {query}");

					using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (reader.Read())
						{
							var doc = this.Repository.DocumentsMigrate54.LoadItem(reader);
							var item = new DocumentEntityReplicationItem<long>(doc, context.What, doc.Id);
							items.Add(item);
						}
					}

					Sioux.Debug(() => $"GetDocumentsInfo: returned {items.Count:N0} result(s)");
					break;
				}

				// Both incident kinds are read by serial alone, since the incDOCUMENTID split was
				// already applied when the rows were tagged.
				case "incidents":
				case "incidents-jobs":
				{
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.Incidents)
						.AddWhereEQ("incMOVED", movedSerial)
					;
					Sioux.Debug(() => $"GetIncidentsInfo: {query}");

					using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (reader.Read())
						{
							var entity = this.Repository.Incidents.LoadItem(reader);
							// Simple items carry no separate key; later phases get the id by
							// casting Entity to IdentityBasedEntityInfo.
							var item = new SimpleEntityReplicationItem(entity, context.What);
							items.Add(item);
						}
					}

					Sioux.Debug(() => $"GetIncidentsInfo: returned {items.Count:N0} result(s)");
					break;
				}

				case "servercounters-day":
				{
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.ServerCounters)
						.AddWhereEQ("cntMOVED", movedSerial)
					;
					Sioux.Debug(() => $"GetServerCountersInfo: {query}");

					using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (reader.Read())
						{
							var entity = this.Repository.ServerCounters.LoadItem(reader);
							var item = new SimpleEntityReplicationItem(entity, context.What);
							items.Add(item);
						}
					}

					Sioux.Debug(() => $"GetServerCountersInfo: returned {items.Count:N0} result(s)");
					break;
				}

				case "queuescounters-day":
				{
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.QueueCounters)
						.AddWhereEQ("cntMOVED", movedSerial)
					;
					Sioux.Debug(() => $"GetQueuesCountersInfo: {query}");

					using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (reader.Read())
						{
							var entity = this.Repository.QueueCounters.LoadItem(reader);
							var item = new SimpleEntityReplicationItem(entity, context.What);
							items.Add(item);
						}
					}

					Sioux.Debug(() => $"GetQueuesCountersInfo: returned {items.Count:N0} result(s)");
					break;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceGetItemsInfo)");
			}
		}

		/// <summary>
		/// Attaches role names and document events to document items when the matching copy mode is
		/// Migrate; every other listed kind is left as it is.
		/// </summary>
		protected override void InternalSourceProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":
				{
					if (context.Settings.ProcessRoles == DataReplicationCopyMode.Migrate)
					{
						var docs = new Dictionary<long, DocumentEntityReplicationItem<long>>(items.Count);
						// Each item is cast to the document item type and added by id, so a
						// foreign item type or a duplicate id throws here.
						foreach (DocumentEntityReplicationItem<long> item in items)
						{
							docs.Add(item.Id, item);
						}

						// Joins members to documents carrying this batch's serial, so only member
						// rows of the current batch are read.
						var query = this.Repository.Proxy.CreateSelectQuery("M.mbrDOC, M.mbrROLE", this.Repository.Members.TableName + " as M, " + this.Repository.Documents.TableName + " as D");
						query.AddWhereEQ("D.docMOVED", movedSerial);
						query.AddWhere("M.mbrDOC = D.docID");
						if (Sioux.IsDebug && context.Settings.LogAllRequests)
						{
							Sioux.Debug("GetMembersInfo: " + query.RawSql);
						}

						var membersByDocuments = new Dictionary<long, List<string>>(items.Count);
						int count = 0;
						using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
						{
							while (reader.Read())
							{
								count++;

								// NULL ids become 0 and then fail the lookups below, so such rows
								// are skipped.
								long docId = SqlHelper.GetFieldLong(reader, 0, 0);
								long roleId = SqlHelper.GetFieldLong(reader, 1, 0);

								// A row is kept only if its document is in this batch and its role
								// id is in the cache; a role created on the source after connect
								// is dropped.
								if (docs.TryGetValue(docId, out var doc)
									&& Cache.RolesById.TryGetValue(roleId, out var role))
								{
									if (!membersByDocuments.TryGetValue(docId, out var roles))
									{
										roles = new List<string>();
										membersByDocuments.Add(docId, roles);
									}

									// Role names rather than ids are carried because role ids
									// differ between databases; the target maps the names back
									// through RolesByName.
									roles.Add(role.Filter);
								}
							}
						}

						if (Sioux.IsDebug && context.Settings.LogAllRequests)
						{
							Sioux.Debug($"GetMembersInfo: returned {count} line(s) referencing {membersByDocuments.Count} job(s)");
						}

						// Documents without any member row keep whatever Roles value they already
						// had.
						foreach (var docId in membersByDocuments.Keys)
						{
							var doc = docs[docId];
							var roles = membersByDocuments[docId];
							if (roles == null || roles.Count == 0)
							{
								doc.Roles = null;
							}
							else
							{
								doc.Roles = roles.ToArray();
							}
						}
					}

					if (context.Settings.ProcessDocumentsEvents == DataReplicationCopyMode.Migrate)
					{
						var docs = new Dictionary<long, DocumentEntityReplicationItem<long>>(items.Count);
						foreach (DocumentEntityReplicationItem<long> item in items)
						{
							docs.Add(item.Id, item);
						}

						// DE.* is read by position below, so the column order of the events table
						// must match indexes 0 to 14.
						var query = this.Repository.Proxy.CreateSelectQuery("DE.*", this.Repository.DocumentsEvents.TableName + " as DE, " + this.Repository.Documents.TableName + " as D");
						query.AddWhereEQ("D.docMOVED", movedSerial);
						query.AddWhere("DE.docID = D.docID");
						if (Sioux.IsDebug && context.Settings.LogAllRequests)
						{
							Sioux.Debug("GetDocumentsEventsInfo: " + query.RawSql);
						}

						var eventsByDocuments = new Dictionary<long, List<DocumentsEvents60Entity>>();
						int count = 0;
						using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
						{
							while (reader.Read())
							{
								count++;

								// Column 0 is docID, used both in the entity and as the grouping
								// key.
								long docId = SqlHelper.GetFieldLong(reader, 0, 0);
								var item = new DocumentsEvents60Entity()
								{
									DocumentID = docId,
									EvenType = SqlHelper.GetFieldInt(reader, 1, 0),
									EventDate = SqlHelper.GetFieldDate(reader, 2, DateTime.MinValue),
									Filter = SqlHelper.GetFieldString(reader, 3),
									Savings = SqlHelper.GetFieldFloatNullable(reader, 4),
									MovedFlag = SqlHelper.GetFieldIntNullable(reader, 5),
									WatchdocObjectID = SqlHelper.GetFieldString(reader, 6),
									Origin = SqlHelper.GetFieldString(reader, 7),
									Field = SqlHelper.GetFieldIntNullable(reader, 8),
									Value = SqlHelper.GetFieldIntNullable(reader, 9),
									Previous = SqlHelper.GetFieldIntNullable(reader, 10),
									Flag = SqlHelper.GetFieldIntNullable(reader, 11),
									Amount = SqlHelper.GetFieldFloatNullable(reader, 12),
									Text = SqlHelper.GetFieldString(reader, 13),
									Extra = SqlHelper.GetFieldString(reader, 14),
								};

								if (!eventsByDocuments.TryGetValue(docId, out var list))
								{
									list = new List<DocumentsEvents60Entity>();
									eventsByDocuments.Add(docId, list);
								}

								list.Add(item);
							}
						}

						if (Sioux.IsDebug && context.Settings.LogAllRequests)
						{
							Sioux.Debug($"GetDocumentsEventsInfo: returned {count} lines(s) referencing {eventsByDocuments.Count} job(s)");
						}

						// docs[docId] throws KeyNotFoundException if an event belongs to a tagged
						// document that is not in items, so items must be exactly this serial's
						// batch.
						foreach (long docId in eventsByDocuments.Keys)
						{
							var doc = docs[docId];
							var list = eventsByDocuments[docId];
							doc.Events = list == null || list.Count == 0 ? null : list.ToArray();
						}
					}

					break;
				}

				case "incidents-jobs":
				{
					// Job-related incidents cannot go through processing, so the run stops here.
					throw new NotImplementedException("Does not not how to process incidents related to jobs");
				}

				// These kinds need no enrichment beyond the rows already read.
				case "documents-migrate":
				case "incidents":
				case "transactions":
				case "servercounters-day":
				case "queuescounters-day":
					// do nothing
					break;

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceProcessItemsInfo)");
			}
		}

		/// <summary>
		/// Builds an UPDATE that sets the Corrupted flag on the slice items[offset] to items[offset
		/// + count - 1]; for example, offset 10 and count 3 mark items 10, 11 and 12.
		/// </summary>
		protected override ISqlQuery InternalSourceMarkCorruptedItems(DataReplicationContext context, List<IDataReplicationItem> items, int offset, int count)
		{
			switch (context.What)
			{
				case "documents":
				{
					var ids = new long[count];
					for (int i = 0; i < count; i++)
					{
						// The slice is assumed to hold document items only; any other type throws
						// InvalidCastException.
						ids[i] = ((DocumentEntityReplicationItem<long>) items[offset + i]).Id;
					}
					var query = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Documents);
					query.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Corrupted);
					query.AddWhereIN("docID", ids);
					return query;
				}

				case "documents-migrate":
				{
					// Migration rows have nothing to flag, so no query is returned.
					return null;
				}

				case "incidents":
				case "incidents-jobs":
				{
					var ids = new long[count];
					for (int i = 0; i < count; i++)
					{
						// The incident id is taken from the wrapped entity through two casts.
						ids[i] = ((IdentityBasedEntityInfo) ((SimpleEntityReplicationItem) items[offset + i]).Entity).Id;
					}
					var query = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Incidents);
					query.AddSetValue("incMOVED", DataReplicationManager.MovedFlags.Corrupted);
					query.AddWhereIN("incID", ids);
					return query;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceMarkCorruptedItems)");
			}
		}

		/// <summary>
		/// Finishes the source side of a batch: tagged rows are switched from movedSerial to the
		/// Moved flag, and migration rows are deleted instead.
		/// </summary>
		protected override ISqlQuery InternalSourcePrepareForCommit(DataReplicationContext context, int movedSerial, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "documents":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
					query.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Moved);
					// Only rows still carrying this serial change, so rows already flagged
					// Corrupted keep that flag.
					query.AddWhereEQ("docMOVED", movedSerial);
					return query;
				}

				case "documents-migrate":
				{
					var query = this.Proxy.CreateDeleteQuery(this.Repository.DocumentsMigrate54);
					// The delete has no WHERE clause; only its Count, equal to the number of items
					// read, bounds how many migration rows it removes.
					query.Count = items.Count;
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"InternalSourcePrepareForCommit: {query}");
					}
					return query;
				}

				case "incidents":
				case "incidents-jobs":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
					query.AddSetValue("incMOVED", DataReplicationManager.MovedFlags.Moved);
					query.AddWhereEQ("incMOVED", movedSerial);
					return query;
				}

				case "servercounters-day":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
					query.AddSetValue("cntMOVED", DataReplicationManager.MovedFlags.Moved);
					query.AddWhereEQ("cntMOVED", movedSerial);
					return query;
				}

				case "queuescounters-day":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
					query.AddSetValue("cntMOVED", DataReplicationManager.MovedFlags.Moved);
					query.AddWhereEQ("cntMOVED", movedSerial);
					return query;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareFinalCommit)");
			}
		}

		/// <summary>
		/// Builds the DELETE that removes the next batch of at most BatchSize source rows matching
		/// the same server, date and moved filters used for tagging.
		/// </summary>
		protected override ISqlQuery InternalSourceDeleteItems(DataReplicationContext context, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":
				{
					// As with tagging, PostgreSQL applies the batch limit to a sub-select of ids,
					// because DELETE has no limit clause.
					if (this.Proxy.IsPostgreSQL)
					{ // optimized to only delete by id
						var selectQuery = this.Proxy.CreateSelectQuery("docID", this.Repository.Documents);
						AddFiltersToSourceQuery(selectQuery, context, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						selectQuery.Count = context.Settings.BatchSize;

						var query = this.Proxy.CreateDeleteQuery(this.Repository.Documents);
						query.AddWhere("docID IN (" + selectQuery.RawSql + ")");
						return query;
					}

					var deleteQuery = CreateSourceDeletingQuery(context, this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
					deleteQuery.Count = context.Settings.BatchSize;
					return deleteQuery;
				}

				// "incidents-all" deletes standalone and job-related incidents alike, because it
				// adds no incDOCUMENTID condition.
				case "incidents-all":
				{
					if (this.Proxy.IsPostgreSQL)
					{ // optimized to only delete the incidents from the batch
						var selectQuery = this.Proxy.CreateSelectQuery("incID", this.Repository.Incidents);
						AddFiltersToSourceQuery(selectQuery, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						// Each call removes at most BatchSize incidents.
						selectQuery.Count = context.Settings.BatchSize; // limit délétions à X par X

						var query = this.Proxy.CreateDeleteQuery(this.Repository.Incidents);
						query.AddWhere("incID IN (" + selectQuery.RawSql + ")");
						return query;
					}

					var deleteQuery = CreateSourceDeletingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					deleteQuery.Count = context.Settings.BatchSize;
					return deleteQuery;
				}

				case "transactions":
				{
					if (this.Proxy.IsPostgreSQL)
					{ // optimized to only delete by id
						var selectQuery = this.Proxy.CreateSelectQuery("trID", this.Repository.Transactions);
						// The null server field leaves transactions unfiltered by server, as in
						// the count query.
						AddFiltersToSourceQuery(selectQuery, context, null, "trDATE", "trMOVED", movedSerial);
						selectQuery.Count = context.Settings.BatchSize;

						var query = this.Proxy.CreateDeleteQuery(this.Repository.Transactions);
						query.AddWhere("trID IN (" + selectQuery.RawSql + ")");
						return query;
					}

					var deleteQuery = CreateSourceDeletingQuery(context, this.Repository.Transactions, null, "trDATE", "trMOVED", movedSerial);
					deleteQuery.Count = context.Settings.BatchSize;
					return deleteQuery;
				}

				case "servercounters":
				{
					if (this.Proxy.IsPostgreSQL)
					{ // optimized to only delete by physical address
						var selectQuery = this.Proxy.CreateSelectQuery("tableoid, ctid", this.Repository.ServerCounters);
						AddFiltersToSourceQuery(selectQuery, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						selectQuery.Count = context.Settings.BatchSize;

						var query = this.Proxy.CreateDeleteQuery(this.Repository.ServerCounters);
						// Counter rows are again addressed by physical address, and locked rows
						// are skipped rather than waited for.
						query.AddWhere("(tableoid, ctid) IN (" + selectQuery.RawSql+ " FOR UPDATE SKIP LOCKED)");
						return query;
					}

					var deleteQuery = CreateSourceDeletingQuery(context, this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					deleteQuery.Count = context.Settings.BatchSize;
					return deleteQuery;
				}

				case "queuescounters":
				{
					if (this.Proxy.IsPostgreSQL)
					{ // optimized to only delete by physical address
						var selectQuery = this.Proxy.CreateSelectQuery("tableoid, ctid", this.Repository.QueueCounters);
						AddFiltersToSourceQuery(selectQuery, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						selectQuery.Count = context.Settings.BatchSize;

						var query = this.Proxy.CreateDeleteQuery(this.Repository.QueueCounters);
						query.AddWhere("(tableoid, ctid) IN (" + selectQuery.RawSql + " FOR UPDATE SKIP LOCKED)");
						return query;
					}

					var deleteQuery = CreateSourceDeletingQuery(context, this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					deleteQuery.Count = context.Settings.BatchSize;
					return deleteQuery;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceDeleteItems)");
			}
		}

		/// <summary>
		/// Runs after document deletes and removes member and event rows whose document no longer
		/// exists; other data kinds do nothing here and do not throw.
		/// </summary>
		protected override void InternalSourcePostDeleteItems(DataReplicationContext context)
		{
			switch (context.What)
			{
				case "documents":
				{
					// A LEFT JOIN with a NULL docID selects member documents that have no matching
					// document row.
					var query = new SqlSelectQuery(this.Repository.Proxy.Type, "DISTINCT mbrDOC", this.Repository.Members.TableName);
					query.AddJoin("LEFT JOIN", this.Repository.Documents.TableName, "mbrDOC", "docID");
					query.AddWhereNULL("docID");
					var deleteQuery = this.Repository.Proxy.CreateDeleteQuery(this.Repository.Members);
					// The orphan ids go into an IN sub-query, so the delete only touches members
					// of deleted documents.
					deleteQuery.AddWhere("mbrDOC IN " + query.ToSubQuery(string.Empty));
					this.Repository.ExecuteNonQuery(deleteQuery);

					// The same orphan cleanup is then applied to the events table, joined on
					// DE.docID.
					query = this.Repository.Proxy.CreateSelectQuery("distinct DE.docID", this.Repository.DocumentsEvents.TableName + " as DE");
					query.AddJoin("LEFT JOIN", this.Repository.Documents.TableName + " as D", "DE.docID", "D.docID");
					query.AddWhereNULL("D.docID");
					deleteQuery = this.Repository.Proxy.CreateDeleteQuery(this.Repository.DocumentsEvents);
					deleteQuery.AddWhere("docID IN " + query.ToSubQuery(string.Empty));
					this.Repository.ExecuteNonQuery(deleteQuery);
					break;
				}
			}
		}

		/// <summary>
		/// Inserts recast items on the target; items failing VerifyConstraints are skipped and
		/// their indexes added to failures, and the rest go in one multi-row insert.
		/// </summary>
		protected override void InternalTargetInsertItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int movedSerial, List<int> failures)
		{
			switch (context.What)
			{
				case "documents":
				{
					// Only the first item's type is checked, and an empty list throws
					// ArgumentOutOfRangeException here; later items are cast and throw if they
					// differ.
					if (!(items[0] is DocumentEntityReplicationItem<long>))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
					}

					var list = new List<Document60Entity>(items.Count);
					for (int i = 0; i < items.Count; i++)
					{
						var item = (DocumentEntityReplicationItem<long>) items[i];
						// Recast goes through context.Converter, which turns the source entity
						// into the target's Document60Entity.
						var doc = item.Recast<Document60Entity>(context.Converter);
						doc.TransactionId = null; // invalid on target

						// SourceId keeps the source id, and InternalTargetPostProcessItemsInfo
						// uses it to map source ids to the new target ids.
						doc.SourceId = item.Id; // save original ID
						// With movedSerial 7 the inserted rows carry 107;
						// InternalTargetPostProcessItemsInfo reads them by that value, and
						// InternalTargetPrepareFinalCommit sets it back to NULL.
						doc.MovedFlag = movedSerial + 100; // this will be checked by the service when we issue a ApproveChanges to force a data refresh

						try
						{
							doc.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning($"Cannot insert replicated item: {e.Message}");
							failures.Add(i);
							continue;
						}

						list.Add(doc);
					}

					// If every item failed its checks, no insert is issued.
					if (list.Count > 0)
					{
						this.Repository.Documents.InsertMultiple(list);
					}

					break;
				}

				case "documents-migrate":
				{
					if (!(items[0] is DocumentEntityReplicationItem<long>))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
					}

					var list = new List<Document60Entity>(items.Count);
					for (int i = 0; i < items.Count; i++)
					{
						var item = (DocumentEntityReplicationItem<long>) items[i];
						// Unlike the documents case, migration keeps TransactionId and sets no
						// SourceId or temporary tag, and it is inserted through
						// InsertMultipleWithIdentity.
						var doc = item.Recast<Document60Entity>(context.Converter);

						try
						{
							doc.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning($"Cannot insert replicated item: {e.Message}");
							failures.Add(i);
							continue;
						}

						list.Add(doc);
					}

					if (list.Count > 0)
					{
						this.Repository.Documents.InsertMultipleWithIdentity(list);
					}

					break;
				}

				case "incidents":
				{
					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
					}

					// Each incident is detached from its document and title and tagged like
					// documents before the constraint check.
					var list = new List<Incident60Entity>(items.Count);
					for (int i = 0; i < items.Count; i++)
					{
						var item = (SimpleEntityReplicationItem) items[i];
						var entity = item.Recast<Incident60Entity>(context.Converter);
						entity.DocId = null; // invalid on target
						entity.Title = null; // this is set after a scan job has completed. if we do not reset it, we will have this title and the original job
						entity.SourceId = ((IdentityBasedEntityInfo) item.Entity).Id; // save original ID
						entity.MovedFlag = movedSerial + 100; // this will be checked by the service when we issue a ApproveChanges to force a data refresh

						try
						{
							entity.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning($"Cannot insert replicated item: {e.Message}");
							failures.Add(i);
							continue;
						}

						list.Add(entity);
					}

					if (list.Count > 0)
					{
						this.Repository.Incidents.InsertMultiple(list);
					}

					break;
				}

				case "servercounters-day":
				{
					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
					}

					var list = new List<ServerCounter60Entity>(items.Count);
					for (int i = 0; i < items.Count; i++)
					{
						var item = (SimpleEntityReplicationItem) items[i];
						var entity = item.Recast<ServerCounter60Entity>(context.Converter);
						// Counters get only the temporary tag; they have no source id to keep.
						entity.MovedFlag = movedSerial + 100; // this will be checked by the service when we issue a ApproveChanges to force a data refresh

						try
						{
							entity.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning($"Cannot insert replicated item: {e.Message}");
							failures.Add(i);
							continue;
						}

						list.Add(entity);
					}

					if (list.Count > 0)
					{
						this.Repository.ServerCounters.InsertMultiple(list);
					}

					break;
				}

				case "queuescounters-day":
				{
					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
					}

					var list = new List<QueueCounter60Entity>(items.Count);
					for (int i = 0; i < items.Count; i++)
					{
						var item = (SimpleEntityReplicationItem) items[i];
						var entity = item.Recast<QueueCounter60Entity>(context.Converter);
						entity.MovedFlag = movedSerial + 100; // this will be checked by the service when we issue a ApproveChanges to force a data refresh

						try
						{
							entity.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning($"Cannot insert replicated item: {e.Message}");
							failures.Add(i);
							continue;
						}

						list.Add(entity);
					}

					if (list.Count > 0)
					{
						this.Repository.QueueCounters.InsertMultiple(list);
					}

					break;
				}

				case "incidents-jobs":
				{
					// Job-related incidents cannot be inserted on a target, so this kind stops the
					// run.
					throw new NotImplementedException("Does not know how to insert incidents related to jobs in target db");
				}

				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetInsertItemsInfo)");
				}
			}
		}

		/// <summary>
		/// After insertion, links the new target documents to their roles and events by turning
		/// source ids into target ids; it runs only when roles or events are in Migrate mode.
		/// </summary>
		protected override void InternalTargetPostProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int movedSerial, List<int> failures)
		{
			switch (context.What)
			{
				case "documents":
				{
					if (!(items[0] is DocumentEntityReplicationItem<long>))
					{
						throw new ArgumentException("Wrong type of replication items", nameof(items));
					}

					if (context.Settings.ProcessRoles == DataReplicationCopyMode.Migrate || context.Settings.ProcessDocumentsEvents == DataReplicationCopyMode.Migrate)
					{ //we'll need the roles and/or events
						// get ids of documents inserted by the 'Insert' phase
						var docIdBySources = new Dictionary<long, long>();
						{
							var query = this.Repository.Proxy.CreateSelectQuery("docID, docSOURCEID", this.Repository.Documents);
							// Rows tagged 100 + movedSerial are exactly those inserted by
							// InternalTargetInsertItemsInfo for this batch.
							query.AddWhereEQ("docMOVED", (100 + movedSerial));
							Sioux.Debug(() => $"ReadBackDocIds: {query.RawSql}");

							using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
							{
								while (reader.Read())
								{
									long docId = SqlHelper.GetFieldLong(reader, 0, 0);
									long sourceId = SqlHelper.GetFieldLong(reader, 1, 0);

									// NULL ids come back as 0 and are ignored, so a row without a
									// source id cannot be matched.
									if (sourceId > 0 && docId > 0)
									{
										// If two target rows share a source id, the later one read
										// wins.
										docIdBySources[sourceId] = docId;
									}
								}
							}

							Sioux.Debug(() => $"ReadBackDocIds: found {docIdBySources.Count} hits");
						}

						bool mustInsertRoles = context.Settings.ProcessRoles == DataReplicationCopyMode.Migrate;
						bool mustInsertEvents = context.Settings.ProcessDocumentsEvents == DataReplicationCopyMode.Migrate;
						var rolesInfos = new List<Member60Entity>();
						var eventsInfos = new List<DocumentsEvents60Entity>();
						foreach (DocumentEntityReplicationItem<long> item in items)
						{
							long id;
							// Items that failed their constraints were never inserted, so they
							// have no map entry and are skipped.
							if (item is { } && docIdBySources.TryGetValue(item.Id, out id))
							{
								if (mustInsertRoles)
								{
									var roles = item.Roles;
									if (roles != null && roles.Any())
									{
										foreach (var filter in roles)
										{
											if (filter != null)
											{
												long roleId;
												// An unknown role name is created on the target with
												// Description equal to the filter, then cached so
												// that later documents in the same batch reuse it.
												if (!Cache.RolesByName.TryGetValue(filter, out var role))
												{ // create new role 
													Sioux.Debug(() => $"Inferring missing role '{filter}' for document {id:N0} (source id={item.Id:N0})");
													role = new Role60Entity
													{
														Filter = filter,
														Description = filter
													};
													role.VerifyConstraints();
													this.Repository.Roles.InsertWithIdentity(role);
													Cache.AddRole(role);

													roleId = role.Id;
												}
												else
												{
													roleId = role.Id;
												}

												// Only positive role ids are linked, so a role whose
												// id was not set is ignored.
												if (roleId > 0)
												{
													rolesInfos.Add(new Member60Entity { DocId = id, RoleId = roleId });
												}
											}
										}
									}
								}

								if (mustInsertEvents)
								{
									var eventsArray = item.Events;
									if (eventsArray != null && eventsArray.Any())
									{
										foreach (var entityInfo in eventsArray)
										{
											// Events built from a different entity version fail
											// the cast and are converted through context.Converter
											// instead.
											var evt = entityInfo as DocumentsEvents60Entity;
											if (evt == null)
											{ //cast failed due to different entity type in different version
												evt = context.Converter.Convert<DocumentsEvents60Entity>(entityInfo);
											}

											// The event is moved onto the new target document id
											// before its constraints are checked; a failed check
											// throws instead of being recorded in failures.
											evt.DocumentID = id;
											evt.VerifyConstraints();
											eventsInfos.Add(evt);
										}
									}
								}
							}
						}

						if (rolesInfos.Count > 0)
						{
							Sioux.Debug(() => $"BulkInsertMembers: {rolesInfos.Count:N0} item(s)");
							this.Repository.Members.InsertMultiple(rolesInfos);
						}

						if (eventsInfos.Count > 0)
						{
							Sioux.Debug(() => $"BulkInsertDocumentsEvents: {eventsInfos.Count:N0} item(s)");
							// Events are written one at a time with a replace query, while members
							// go in one multi-row insert.
							var query = this.Repository.DocumentsEvents.CreateReplaceQuery();
							foreach (var entityInfo in eventsInfos)
							{
								query.Execute(entityInfo);
							}
						}
					}

					break;
				}

				case "incidents-jobs":
				{
					throw new NotImplementedException("Does not know how to post-process incidents related to jobs in target db");
				}

				case "documents-migrate":
				case "incidents":
				case "transactions":
				case "servercounters-day":
				case "queuescounters-day":
					// do nothing
					break;

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetPostProcessItemsInfo)");
			}
		}

		/// <summary>
		/// Clears the temporary target tag (movedSerial + 100) to NULL for this batch; migration
		/// returns null because it sets no tag.
		/// </summary>
		protected override SqlUpdateQuery InternalTargetPrepareFinalCommit(DataReplicationContext context, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
					query.AddWhereEQ("docMOVED", movedSerial + 100);
					query.AddSetNULL("docMOVED");
					return query;
				}

				case "documents-migrate":
				{
					return null;
				}

				case "incidents":
				case "incidents-jobs":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
					query.AddWhereEQ("incMOVED", movedSerial + 100);
					query.AddSetNULL("incMOVED");
					return query;
				}

				case "servercounters-day":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
					query.AddWhereEQ("cntMOVED", movedSerial + 100);
					query.AddSetNULL("cntMOVED");
					return query;
				}

				case "queuescounters-day":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
					query.AddWhereEQ("cntMOVED", movedSerial + 100);
					query.AddSetNULL("cntMOVED");
					return query;
				}

				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetPrepareFinalCommit)");
				}
			}
		}

		/// <summary>
		/// Returns the latest date in either docDATEOPERATION or server counters' cntDATE; empty
		/// tables give DateTime.MinValue.
		/// </summary>
		protected override DateTime InternalGetTimeDimensionMax(DataReplicationContext context, SqlDataReplicationTransaction transaction)
		{
			DateTime maxDate = DateTime.MinValue;

			var query = this.Proxy.CreateSelectQuery("max(docDATEOPERATION)", this.Repository.Documents);
			object result = this.Repository.ExecuteScalar(query);
			// A NULL maximum from an empty table becomes MinValue and so never raises maxDate.
			DateTime date = SqlHelper.ObjectToDateTime(result, DateTime.MinValue);
			if (date > maxDate)
			{
				maxDate = date;
			}

			query = this.Proxy.CreateSelectQuery("max(cntDATE)", this.Repository.ServerCounters);
			result = this.Repository.ExecuteScalar(query);
			date = SqlHelper.ObjectToDateTime(result, DateTime.MinValue);
			if (date > maxDate)
			{
				maxDate = date;
			}

			return maxDate;
		}

		protected override void InternalTargetPrepareTimeDimension(DataReplicationContext context, SqlDataReplicationTransaction transaction, DateTime fromDate, DateTime untilDate, List<IEntityInfo> list)
		{
			// This endpoint does not prepare time dimensions on a target.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Adds to missing each source role whose filter is not yet present among the target's
		/// roles.
		/// </summary>
		protected override void InternalTargetGetMissingItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items, List<IDataReplicationItem> missing)
		{
			switch (context.What)
			{
				case "roles":
				{
					var list = this.Repository.Roles.SelectAll().Execute();
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug(() => $"Target has {list.Count:N0} role entries");
					}

					var dic = list.MapByKey(x => x.Filter);
					foreach (SimpleEntityReplicationItem item in items)
					{
						// Null items are skipped, and the comparison uses the recast role's
						// filter, not its id.
						var srcRole = item is not null ? item.Recast<Role60Entity>(context.Converter) : null;
						if (srcRole != null && !dic.ContainsKey(srcRole.Filter))
						{
							missing.Add(item);
						}
					}

					break;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetGetMissingItems)");
			}
		}

		/// <summary>
		/// On the source, every role row is wrapped as a replication item for the "roles"
		/// dimension.
		/// </summary>
		protected override void InternalSourceGetSynchItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "roles":
				{
					var list = this.Repository.Roles.SelectAll().ToList();
					foreach (var item in list)
					{
						items.Add(new SimpleEntityReplicationItem(item, context.What));
					}

					break;
				}

				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceGetSynchItems)");
				}
			}
		}

		/// <summary>
		/// Inserts the given roles on the target and then reloads the cache, so that RolesByName
		/// holds the new target ids.
		/// </summary>
		protected override void InternalTargetInsertSynchedItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "roles":
				{
					// An empty list throws ArgumentOutOfRangeException at items[0] before any
					// insert.
					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Received a list of " + items[0].GetType().GetFriendlyName() + " instead of expected SynchroDataItem for dimension " + context.What, nameof(items));
					}

					var list = new List<Role60Entity>(items.Count);
					foreach (SimpleEntityReplicationItem item in items)
					{
						list.Add(item.Recast<Role60Entity>(context.Converter));
					}

					this.Repository.Roles.InsertMultiple(list);
					// Reloading after the insert means later document batches map role names to
					// the ids the target just assigned.
					UpdateRolesCache();
					break;
				}

				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetInsertSynchedItems)");
				}
			}
		}

		#endregion

	}

}
