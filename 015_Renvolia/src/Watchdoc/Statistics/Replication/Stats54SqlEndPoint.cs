/*
 * Copies statistics rows from a version 5.4 statistics database to another statistics database,
 * acting as the source or the target end depending on isSource. context.What picks the kind of
 * data: documents, a documents migration table, incidents, transactions, or server and queue
 * counters. The source stamps a batch by writing movedSerial into the kind's moved column, reads
 * the stamped rows, adds roles and events to documents, and then sets the Moved flag or deletes
 * the rows. The target inserts copies stamped with movedSerial plus ReservedMarker, relinks roles
 * and events to the new document ids, and clears the stamp to NULL at final commit. Roles move
 * between databases by their Filter text, using a per-instance role cache filled on connect and
 * after roles synchronization. Metadata key/value rows are read and upserted directly.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Data.Replication;
using Renvolia.Data.Replication.Sql;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Statistics.Entities.V54;
using System.Data;

#endregion

namespace Renvolia.Watchdoc.Statistics.Replication
{
	/// <summary>Source and Target Stats 54 database end point</summary>
	public sealed class Stats54SqlEndPoint : SqlDataReplicationEndPoint
	{
		/// <summary>
		/// Static logger shared by every instance. Debug messages below are only built when IsDebug
		/// is on, and most of them also require LogAllRequests.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "Stats54SqlEndPoint");

		/// <summary>
		/// Per-instance role lookup. InternalDisconnect clears it and UpdateRolesCache rebuilds it,
		/// so its content is only meaningful between InternalConnect and InternalDisconnect.
		/// </summary>
		internal readonly LocalCache Cache = new LocalCache();

		/// <summary>
		/// isSource decides which database versions InternalConnect accepts.
		/// </summary>
		public Stats54SqlEndPoint(Watchdoc54SqlRepository repository, bool isSource) : base(repository, isSource)
		{
			this.Repository = repository;
		}

		/// <summary>
		/// Wraps the proxy in a new Watchdoc54SqlRepository and chains to the repository
		/// constructor.
		/// </summary>
		public Stats54SqlEndPoint(SqlProxy proxy, bool isSource) : this(new Watchdoc54SqlRepository(proxy), isSource)
		{ }

		public Watchdoc54SqlRepository Repository { [NotNull] get; }

		/// <summary>
		/// Rebuilds the cache from every row of the roles table. Clearing first drops roles that
		/// are no longer in the database. Because AddRole assigns through the indexer, a repeated
		/// id or Filter keeps the last row read.
		/// </summary>
		public void UpdateRolesCache()
		{
			this.Cache.Clear();

			foreach (var role in this.Repository.Roles.SelectAll().Execute())
			{
				this.Cache.AddRole(role);
			}
		}

		protected override void InternalConnect()
		{
			StatCollector.StatsCheckDbStatus check;
			// CheckDB returns the detected schema version through the out parameter. An
			// unrecognized database is rejected before any of the role-specific checks.
			StatCollector.CheckDB(this.Proxy, this.Repository.Connection, true, out check);

			if (check.Version == StatDbVersion.VersionUnknown)
			{
				throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " is invalid. Please ensure that it is a Statistics database of version 5.4 or greater");
			}

			// A source must be exactly version 5.4, while a target accepts anything from 4.2
			// upward. The < comparison relies on StatDbVersion values being ordered by version.
			if (this.IsSource)
			{ // only 5.4 is Supported as source
				if (check.Version != StatDbVersion.Version54)
				{
					throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " version " + check.Version + " is not supported for data replication!");
				}
			}
			else
			{
				if (check.Version < StatDbVersion.Version42)
				{
					throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " version " + check.Version + " is not supported for data replication!");
				}
			}

			// Roles are loaded only after the version checks pass, so a rejected database never
			// fills the cache.
			UpdateRolesCache();
		}

		protected override void InternalDisconnect()
		{
			this.Cache.Clear();
		}

		#region Metadata...

		/// <summary>Renvoie True si ce type de source supporte la lecture et l'écriture de metadonnées</summary>
		public override bool CanMetadata { get { return true; } }

		/// <summary>
		/// Returns metaVALUE for the key, passing null to ObjectToString as the fallback value.
		/// </summary>
		public override string ReadMetadata(string id)
		{
			var query = this.Proxy.CreateSelectQuery("metaVALUE", this.Repository.Metadatas)
				.AddWhereEQ("metaID", id, true);

			object result = this.Repository.ExecuteScalar(query);

			return SqlHelper.ObjectToString(result, null);
		}

		/// <summary>
		/// Upserts a metadata value and returns the previous one. If id 'x' holds 'a' and value is
		/// 'b', the row is updated and 'a' is returned. If no row exists, one is inserted and null
		/// is returned. If the stored value already equals value, nothing is written and that value
		/// is returned.
		/// </summary>
		public override string UpdateMetadata(string id, string value)
		{
			string old_value;

			var query = this.Proxy.CreateSelectQuery("metaVALUE", this.Repository.Metadatas)
				.AddWhereEQ("metaID", id, true);

			// SingleRow is enough because only the first value matters. The reader is disposed
			// before the UPDATE below runs, so no open reader is held during the write.
			using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.SingleRow))
			{
				if (reader.Read())
				{ // ya déjà un truc enregistré

					old_value = SqlHelper.GetFieldString(reader, 0, null);
				}
				else
				{ // rien

					if (Sioux.IsDebug) Sioux.Debug("Adding metadata '" + id + "' with value '" + value + "'...");
					old_value = null;

					// Values are listed by position, key first and then value, so this insert
					// depends on the Metadatas table's column order.
					var insert = this.Proxy.CreateInsertQuery(this.Repository.Metadatas)
						.AddValue(id, true)
						.AddValue(value);

					this.Repository.ExecuteNonQuery(insert);

					// Returning here skips the comparison below, because the new row already holds
					// value.
					return old_value;
				}
			}

			// Ordinary string comparison, so a stored null and a given null count as unchanged and
			// nothing is written.
			if (old_value != value)
			{
				if (Sioux.IsDebug) Sioux.Debug("Updating metadata '" + id + "' from '" + old_value + "' to '" + value + "'...");

				// on remplace par la nouvelle valeur
				var update = this.Proxy.CreateUpdateQuery(this.Repository.Metadatas)
					.AddWhereEQ("metaID", id, true)
					.AddSetValue("metaVALUE", value);

				this.Repository.ExecuteNonQuery(update);
			}

			return old_value;
		}

		#endregion

		#region Source - Helpers for building queries...

		/// <summary>
		/// The SELECT, UPDATE and DELETE helpers apply the same filters to store. Counting,
		/// stamping and deleting a data kind therefore address the same row set.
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
		/// Adds up to three conditions. The server condition applies only when the kind has a
		/// server column and RestrictToServer is set. For the date bound, context Threshold takes
		/// precedence over Settings.BeforeDate, MinValue and MaxValue mean no bound, and the bound
		/// is inclusive (&lt;=).
		/// </summary>
		private void AddFiltersToSourceQuery<TQuery>(SqlWhereQuery<TQuery> query, DataReplicationContext context, string serverField, string dateField, string movedField, int movedSerial) where TQuery : SqlWhereQuery<TQuery>
		{
			if (serverField != null && !String.IsNullOrEmpty(context.Settings.RestrictToServer))
			{
				query.AddWhereEQ(serverField, context.Settings.RestrictToServer, true);
			}

			if (dateField != null)
			{
				DateTime? beforeDate = context.Threshold ?? context.Settings.BeforeDate;
				if (beforeDate != null && beforeDate.Value != DateTime.MinValue && beforeDate.Value != DateTime.MaxValue)
				{
					query.AddWhereLE(dateField, beforeDate.Value);
				}
			}

			// A movedSerial of zero or below disables the marker filter entirely.
			if (movedField != null && movedSerial > 0)
			{ // add a filter so that we will only get the items that have been marked as ready

				// A serial of 250 or more matches only rows already stamped with that serial.
				// Below 250, unmarked rows (NULL or 0) also qualify. With docMOVED and serial 7
				// the filter is (docMOVED IS NULL OR docMOVED=0 OR docMOVED=7); with serial 300 it
				// is docMOVED = 300.
				if (movedSerial >= 250)
				{
					query.AddWhereEQ(movedField, movedSerial); // the value is embedded directly, without a parameter
				}
				else
				{
					query.AddWhere(GetEmptyMovedFilter(movedField, movedSerial));
				}
			}
		}

		/// <summary>
		/// Builds raw SQL text. movedField goes in unquoted and movedSerial as an integer literal,
		/// so movedField must be a plain column name.
		/// </summary>
		private static string GetEmptyMovedFilter(string movedField, int movedSerial)
		{
			return "(" + movedField + " IS NULL OR " + movedField + "=0 OR " + movedField + "=" + movedSerial.ToString() + ")";
		}

		#endregion

		#region Source Queries...

		/// <summary>Returns a query used to estimate how many items can be processed remotely</summary>
		protected override ISqlQuery InternalSourceEstimateRemainingCount(DataReplicationContext context, int movedSerial)
		{
			// Each case returns a COUNT(*) over the rows the later stages would take. The server,
			// date and marker columns given for each kind must match those used in
			// InternalSourcePrepareAndCount and InternalSourceDeleteItems, or the estimate covers
			// a different row set.
			var what = context.What;

			switch (what)
			{
				case "documents":
				{
					return CreateSourceFilteringQuery(context, "count(*)", this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
				}
				case "documents-migrate":
				{
					// The migration table is counted without any filter, because all of its rows
					// are pending.
					return this.Proxy.CreateSelectQuery("count(*)", this.Repository.DocumentsMigrate51);
				}

				case "incidents":
				{
					// incidents (no document id) and incidents-jobs (with a document id) split the
					// same table, and incidents-all covers both.
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial)
						.AddWhereNULL("incDOCUMENTID");
					return query;
				}

				case "incidents-jobs":
				{
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial)
						.AddWhereNOTNULL("incDOCUMENTID");
					return query;
				}

				case "incidents-all":
				{
					return CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
				}

				case "transactions":
				{
					// Transactions pass null as the server column, so RestrictToServer never
					// applies to them.
					return CreateSourceFilteringQuery(context, "count(*)", this.Repository.Transactions, null, "trDATE", "trMOVED", movedSerial);
				}

				case "servercounters":
				{
					return CreateSourceFilteringQuery(context, "count(*)", this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
				}
				case "servercounters-day":
				{
					// The -day variants add cntLEVEL = 2 on top of the common filters.
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial)
						.AddWhereEQ("cntLEVEL", 2);
					return query;
				}
				case "queuescounters":
				{
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.QueueCounters,"cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						return query;
				}
				case "queuescounters-day":
				{
					var query = CreateSourceFilteringQuery(context, "count(*)", this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial)
						.AddWhereEQ("cntLEVEL", 2);
					return query;
				}
				default:
				{
					// Unknown kinds throw here. A null return is used only by kinds that need no
					// query.
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceEstimateRemainingCount)");
				}
			}

		}

		/// <summary>Returns a query used to mark some rows as 'to be processed' by inserting a marker on the same rows used to determine how many items can be processed remotely</summary>
		protected override ISqlQuery InternalSourcePrepareAndCount(DataReplicationContext context, int movedSerial)
		{
			// Returns an UPDATE that stamps up to BatchSize matching rows with movedSerial.
			// InternalSourceGetItemsInfo then reads the batch back by equality on that serial.
			// With a serial below 250 the filter also re-selects rows that already carry the same
			// serial.
			var what = context.What;

			switch (what)
			{

				case "documents":
				{
					// PostgreSQL has no UPDATE ... LIMIT, so a limited subselect on the key column
					// chooses the batch and the UPDATE matches keys against it.
					if (this.Proxy.IsPostgreSQL)
					{
						var select = this.Proxy
							.CreateSelectQuery("docID", this.Repository.Documents);
						AddFiltersToSourceQuery(select, context, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						select.Count = context.Settings.BatchSize;

						var update = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
						update.AddSetValue("docMOVED", movedSerial);
						// The limit set through select.Count travels inside the embedded subquery
						// text.
						update.AddWhere("docID IN (" + select.RawSql + ")"); // without MVCC we could use directly UPDATE LIMIT
						return update;
					}
					else
					{
						// On other engines the builder's Count caps the UPDATE itself.
						var update = CreateSourceUpdatingQuery(context, this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						update.AddSetValue("docMOVED", movedSerial);
						update.Count = context.Settings.BatchSize;
						return update; // the query can be executed directly
					}
				}

				case "documents-migrate":
				{
					// No stamping is done, because every row in the migration table is eligible as
					// is. null signals that there is nothing to run.
					return null; // the table is ready for processing
				}

				case "incidents":
				{
					// Same two-branch pattern as documents, with the incDOCUMENTID IS NULL
					// condition applied in both forms.
					if (this.Proxy.IsPostgreSQL)
					{
						var select = this.Proxy
							.CreateSelectQuery("incID", this.Repository.Incidents);
						AddFiltersToSourceQuery(select, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						select.AddWhereNULL("incDOCUMENTID");
						select.Count = context.Settings.BatchSize;

						var update = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						update.AddSetValue("incMOVED", movedSerial);
						update.AddWhere("incID IN (" + select.RawSql + ")"); // without MVCC we could use directly UPDATE LIMIT
						return update;
					}
					else
					{
						var update = CreateSourceUpdatingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
						update.AddWhereNULL("incDOCUMENTID");
						update.AddSetValue("incMOVED", movedSerial);
						update.Count = context.Settings.BatchSize;
						return update; // the query can be executed directly
					}
				}

				case "incidents-jobs":
				{
					// Mirrors the incidents case but keeps only incidents linked to a document.
					if (this.Proxy.IsPostgreSQL)
					{
						var select = this.Proxy
							.CreateSelectQuery("incID", this.Repository.Incidents);
						AddFiltersToSourceQuery(select, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						select.AddWhereNOTNULL("incDOCUMENTID");
						select.Count = context.Settings.BatchSize;

						var update = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						update.AddSetValue("incMOVED", movedSerial);
						update.AddWhere("incID IN (" + select.RawSql + ")"); // without MVCC we could use directly UPDATE LIMIT
						return update;
					}
					else
					{
						var update = CreateSourceUpdatingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
						update.AddWhereNOTNULL("incDOCUMENTID");
						update.AddSetValue("incMOVED", movedSerial);
						update.Count = context.Settings.BatchSize;
						return update; // the query can be executed directly
					}
				}

				case "servercounters-day":
				{
					if (this.Proxy.IsPostgreSQL)
					{
						// Counter tables are addressed through the PostgreSQL system columns
						// tableoid and ctid, which identify a physical row without needing a key
						// column.
						var select = this.Proxy
							.CreateSelectQuery("tableoid, ctid", this.Repository.ServerCounters);
						AddFiltersToSourceQuery(select, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						select.AddWhereEQ("cntLEVEL", 2);
						select.Count = context.Settings.BatchSize;

						var update = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
						update.AddSetValue("cntMOVED", movedSerial);
						// FOR UPDATE SKIP LOCKED locks the chosen rows and passes over rows locked
						// by other transactions, so concurrent runs stamp disjoint batches.
						update.AddWhere("(tableoid, ctid) IN (" + select.RawSql + " FOR UPDATE SKIP LOCKED)");
						return update;
					}
					else
					{
						var update = CreateSourceUpdatingQuery(context, this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						update.AddSetValue("cntMOVED", movedSerial);
						update.AddWhereEQ("cntLEVEL", 2);
						update.Count = context.Settings.BatchSize;
						return update; // the query can be executed directly
					}
				}

				case "queuescounters-day":
				{
					if (this.Proxy.IsPostgreSQL)
					{
						// Same as server counters, applied to the queue counters table.
						var select = this.Proxy
							.CreateSelectQuery("tableoid, ctid", this.Repository.QueueCounters);
						AddFiltersToSourceQuery(select, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						select.AddWhereEQ("cntLEVEL", 2);
						select.Count = context.Settings.BatchSize;

						var update = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
						update.AddSetValue("cntMOVED", movedSerial);
						update.AddWhere("(tableoid, ctid) IN (" + select.RawSql + " FOR UPDATE SKIP LOCKED)");
						return update;
					}
					else
					{
						var update = CreateSourceUpdatingQuery(context, this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						update.AddSetValue("cntMOVED", movedSerial);
						update.AddWhereEQ("cntLEVEL", 2);
						update.Count = context.Settings.BatchSize;
						return update; // the query can be executed directly
					}
				}

				default:
				{
					// Kinds that have a count and a delete query but no stamping case, such as
					// transactions or incidents-all, end up here.
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareAndCount)");
				}
			}
		}

		/// <summary>Rerturns a query that will provide ALL the information about the rows to process</summary>
		protected override void InternalSourceGetItemsInfo(DataReplicationContext context, SqlDataReplicationTransaction transaction, int movedSerial, List<IDataReplicationItem> items)
		{
			// Appends every row stamped with exactly movedSerial to items. items may already hold
			// entries, and the debug count reports the list total rather than only the rows added
			// here.
			var what = context.What;

			switch (what)
			{
				case "documents":
				{
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.Documents)
						.AddWhereEQ("docMOVED", movedSerial);

					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetDocumentsInfo: {0}", query)); // 1st trace level

					using (var rdr = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (rdr.Read())
						{
							var doc = this.Repository.Documents.LoadItem(rdr);
							// Documents are wrapped with their id as key. Enrichment, corrupted
							// marking and target post-processing all rely on that Id.
							var item = new DocumentEntityReplicationItem<long>(doc, context.What, doc.Id);
							items.Add(item);
						}
					}

					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetDocumentsInfo: returned {0:N0} result(s)", items.Count)); // 1st trace level
					break;
				}
				case "documents-migrate":
				{
					// The migration table has no stamp, so the first BatchSize rows are read in
					// whatever order the database returns them.
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.DocumentsMigrate51)
						.Take(context.Settings.BatchSize); // limit to batch size

					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetDocumentsInfo: {0}", query)); // 1st trace level

					using (var rdr = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (rdr.Read())
						{
							var doc = this.Repository.DocumentsMigrate51.LoadItem(rdr);
							var item = new DocumentEntityReplicationItem<long>(doc, context.What, doc.Id);
							items.Add(item);
						}
					}
					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetDocumentsInfo: returned {0:N0} result(s)", items.Count)); // 1st trace level
					break;
				}

				// Both incident kinds are read by marker alone, because the NULL/NOT NULL document
				// split was applied when the rows were stamped.
				case "incidents":
				case "incidents-jobs":
				{
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.Incidents)
						.AddWhereEQ("incMOVED", movedSerial);

					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetIncidentsInfo: {0}", query)); // 1st trace level

					using (var rdr = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (rdr.Read())
						{
							var incident = this.Repository.Incidents.LoadItem(rdr);
							// Incidents and counters use SimpleEntityReplicationItem, and later
							// stages reach their id through Entity.
							var item = new SimpleEntityReplicationItem(incident, context.What);
							items.Add(item);
						}
					}
					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetIncidentsInfo: returned {0:N0} result(s)", items.Count)); // 1st trace level
					break;
				}

				case "servercounters-day":
				{
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.ServerCounters)
						.AddWhereEQ("cntMOVED", movedSerial);

					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetServerCountersInfo: {0}", query)); // 1st trace level

					using (var rdr = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (rdr.Read())
						{
							var counter = this.Repository.ServerCounters.LoadItem(rdr);
							var item = new SimpleEntityReplicationItem(counter, context.What);
							items.Add(item);
						}
					}
					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetServerCountersInfo: returned {0:N0} result(s)", items.Count)); // 1st trace level
					break;
				}

				case "queuescounters-day":
				{
					var query = this.Proxy
						.CreateSelectQuery("*", this.Repository.QueueCounters)
						.AddWhereEQ("cntMOVED", movedSerial);

					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetQueuesCountersInfo: {0}", query)); // 1st trace level

					using (var rdr = this.Repository.ExecuteReader(query, CommandBehavior.Default))
					{
						while (rdr.Read())
						{
							var counter = this.Repository.QueueCounters.LoadItem(rdr);
							var item = new SimpleEntityReplicationItem(counter, context.What);
							items.Add(item);
						}
					}
					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetQueuesCountersInfo: returned {0:N0} result(s)", items.Count)); // 1st trace level
					break;
				}
				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceGetItemsInfo)");
				}
			}
		}

		/// <summary>Process the items that have been extracted from Source, before inserting them to Target</summary>
		protected override void InternalSourceProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int movedSerial)
		{
			// Only documents are enriched. The other supported kinds pass through unchanged, and
			// incidents-jobs is refused.
			var what = context.What;

			switch (what)
			{
				case "documents":
				{
					// if user has specified that we must copy the documents' roles and/or events, we will have to:
					// * do a separate request to the documents'table to retrieve the list of roles (in the "members" table) and events (in the "documentsevents" table)
					// * Merge those results into the documents' information

					if (context.Settings.ProcessRoles == DataReplicationCopyMode.Requested)
					{

						// Indexes items by document id. Every item must be a
						// DocumentEntityReplicationItem<long>, or the foreach cast throws. Ids
						// must be unique, because Dictionary.Add throws on a duplicate key.
						var cache = new Dictionary<long, DocumentEntityReplicationItem<long>>(items.Count);
						foreach (DocumentEntityReplicationItem<long> item in items)
						{
							cache.Add(item.Id, item);
						}

						// first query: get all matching roles

						var query = this.Repository.Proxy.CreateSelectQuery("M.mbrDOC, M.mbrROLE",
							this.Repository.Members.TableName + " as M, " + this.Repository.Documents.TableName + " as D");
						// The join selects documents by marker, not by the ids in items, so it can
						// return rows for stamped documents outside this batch. The cache lookup
						// below filters those out.
						query.AddWhereEQ("D.docMOVED", movedSerial);
						query.AddWhere("M.mbrDOC = D.docID");

						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug("GetMembersInfo: " + query.RawSql); // 1st trace level

						var results = new Dictionary<long, List<string>>(items.Count);

						int count = 0;
						using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
						{
							while (reader.Read())
							{
								++count;
								long documentId = SqlHelper.GetFieldLong(reader, 0, 0);
								long roleId = SqlHelper.GetFieldLong(reader, 1, 0);

								DocumentEntityReplicationItem<long> item;
								Role54Entity role;

								// A membership is kept only when its document is in the batch and
								// its role id is in the source role cache. Roles are carried as
								// their Filter text because role ids differ between databases, and
								// the target maps names back to its own ids.
								if (cache.TryGetValue(documentId, out item) && Cache.RolesById.TryGetValue(roleId, out role))
								{
									List<string> roles;
									if (!results.TryGetValue(documentId, out roles))
									{
										roles = new List<string>();
										results.Add(documentId, roles);
									}

									roles.Add(role.Filter);
								}
							}
						}

						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetMembersInfo: returned {0} line(s) referencing {1} job(s)", count, results.Count)); // 1st trace level

						// second loop: set the roles on the original items

						foreach (long docId in results.Keys)
						{
							// results holds only documents with at least one matching role, so
							// items missing from it keep their existing Roles value.
							DocumentEntityReplicationItem<long> item = cache[docId];
							List<string> roles = results[docId];
							if (roles == null || roles.Count == 0)
							{ // for some reason, we have no roles
								item.Roles = null;
							}
							else
							{
								item.Roles = roles.ToArray();
							}
						}

					}

					if (context.Settings.ProcessDocumentsEvents == DataReplicationCopyMode.Requested)
					{
						// same thing as above, but for document's events

						var cache = new Dictionary<long, DocumentEntityReplicationItem<long>>(items.Count);
						foreach (DocumentEntityReplicationItem<long> item in items)
						{
							cache.Add(item.Id, item);
						}

						var query = this.Repository.Proxy.CreateSelectQuery("DE.*", 
							this.Repository.DocumentsEvents.TableName + " as DE, " + this.Repository.Documents.TableName + " as D");
						// Same marker-based join for events. The reader below reads DE.* by
						// position, so columns 0 to 14 must follow the documentsevents table's
						// column order.
						query.AddWhereEQ("D.docMOVED", movedSerial);
						query.AddWhere("DE.docID = D.docID");

						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug("GetDocumentsEventsInfo: " + query.RawSql); // 1st trace level

						var results = new Dictionary<long, List<DocumentsEvents54Entity>>();

						int count = 0;
						using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
						{
							while (reader.Read())
							{
								++count;
								// Unlike the roles pass, events are not checked against cache
								// here. The second loop indexes cache directly, so every document
								// returned by this query must be one of the batch items.
								long documentId = SqlHelper.GetFieldLong(reader, 0, 0);

								var evt = new DocumentsEvents54Entity
								{
									DocumentID = documentId,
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
									Extra = SqlHelper.GetFieldString(reader, 14, null),
								};

								List<DocumentsEvents54Entity> list;
								if (!results.TryGetValue(documentId, out list))
								{
									list = new List<DocumentsEvents54Entity>();
									results.Add(documentId, list);
								}

								list.Add(evt);
							}
						}

						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("GetDocumentsEventsInfo: returned {0} lines(s) referencing {1} job(s)", count, results.Count)); // 1st trace level

						// second loop: set the events on the original items

						foreach (long documentId in results.Keys)
						{
							DocumentEntityReplicationItem<long> item = cache[documentId];
							List<DocumentsEvents54Entity> events = results[documentId];
							if (events == null || events.Count == 0)
							{ // for some reason, we have no events
								item.Events = null;
							}
							else
							{
								item.Events = events.ToArray();
							}
						}

					}

					break;
				}

				case "incidents-jobs":
				{ // we have to extract the documents from this list of incidents

					// Refused explicitly, so incidents-jobs never goes past extraction.
					throw new NotImplementedException("Does not not how to process incidents related to jobs");
				}

				default:
				{
					throw new NotSupportedException("Data type '" + what + "' is not supported (InternalSourceProcessItemsInfo)");
				}

				// These cases sit after default, which C# allows. None of these kinds needs
				// enrichment.
				case "documents-migrate":
				case "incidents":
				case "transactions":
				case "servercounters-day":
				case "queuescounters-day":
				{
					// Nothing to do
					break;
				}
			}
		}

		/// <summary>Returns a query that can be used to mark a subset of items as corrupted</summary>
		protected override ISqlQuery InternalSourceMarkCorruptedItems(DataReplicationContext context, List<IDataReplicationItem> items, int offset, int count)
		{
			// Builds an UPDATE that sets the Corrupted flag on items[offset] through items[offset
			// + count - 1]. With offset 10 and count 3, the ids of items 10, 11 and 12 are
			// flagged. The slice must lie inside items.
			var what = context.What;
			switch (what)
			{
				case "documents":
				{
					var ids = new long[count];
					for (int i = 0; i < count; i++)
					{
						ids[i] = ((DocumentEntityReplicationItem<long>) items[i + offset]).Id;
					}

					var query = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Documents);
					query.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Corrupted);
					query.AddWhereIN("docID", ids);
					return query;
				}

				case "documents-migrate":
				{
					// No flag is written for the migration table, and null means there is no
					// query.
					return null; // the table is ready for processing
				}

				case "incidents":
				case "incidents-jobs":
				{
					var ids = new long[count];
					for (int i = 0; i < count; i++)
					{
						// Incidents expose their id only through the wrapped entity, which must be
						// an IdentityBasedEntityInfo.
						ids[i] = ((IdentityBasedEntityInfo) ((SimpleEntityReplicationItem) items[i + offset]).Entity).Id;
					}

					var query = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Incidents);
					query.AddSetValue("incMOVED", DataReplicationManager.MovedFlags.Corrupted);
					query.AddWhereIN("incID", ids);
					return query;
				}

				default:
				{
					// Transactions and counters reach this exception.
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceMarkCorruptedItems)");
				}
			}
		}

		/// <summary>Last task to run before applying the final commit to target db</summary>
		protected override ISqlQuery InternalSourcePrepareForCommit(DataReplicationContext context, int movedSerial, List<IDataReplicationItem> items)
		{
			// For stamped kinds this sets the Moved flag on every row still carrying movedSerial,
			// replacing the temporary stamp.
			var what = context.What;

			switch (what)
			{
				case "documents":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
					query.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Moved);
					query.AddWhereEQ("docMOVED", movedSerial);
					return query;
				}

				case "documents-migrate":
				{ // CAREFUL! in this case we should DELETE the rows after moving them!
					// The DELETE has no WHERE clause, so only its row limit bounds it. It removes
					// items.Count rows, the same number that InternalSourceGetItemsInfo read.
					var query = this.Proxy.CreateDeleteQuery(this.Repository.DocumentsMigrate51);
					query.Count = items.Count; // The Limit clause is important as a safety trigger!
					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("InternalSourcePrepareForCommit: {0}", query));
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
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareFinalCommit)");
				}

			}
		}

		/// <summary>Returns a query used to delete all batched items from the source</summary>
		protected override ISqlQuery InternalSourceDeleteItems(DataReplicationContext context, int movedSerial)
		{
			// Deletes up to BatchSize rows matching the same filters as the estimate query, marker
			// included. PostgreSQL uses the same subselect pattern as the stamping stage.
			var what = context.What;

			switch (what)
			{
				case "documents":
				{
					if (this.Proxy.IsPostgreSQL)
					{
						var select = this.Proxy
							.CreateSelectQuery("docID", this.Repository.Documents);
						AddFiltersToSourceQuery(select, context, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						select.Count = context.Settings.BatchSize;

						var delete = this.Proxy.CreateDeleteQuery(this.Repository.Documents);
						delete.AddWhere("docID IN (" + select.RawSql + ")"); // without MVCC we could use directly DELETE LIMIT
						return delete;
					}
					else
					{
						var delete = CreateSourceDeletingQuery(context, this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						delete.Count = context.Settings.BatchSize;
						return delete; // the query can be executed directly
					}
				}

				// incidents-all deletes incidents with and without a document id alike.
				case "incidents-all":
				{
					if (this.Proxy.IsPostgreSQL)
					{
						var select = this.Proxy
							.CreateSelectQuery("incID", this.Repository.Incidents);
						AddFiltersToSourceQuery(select, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						select.Count = context.Settings.BatchSize;

						var delete = this.Proxy.CreateDeleteQuery(this.Repository.Incidents);
						delete.AddWhere("incID IN (" + select.RawSql + ")"); // without MVCC we could use directly DELETE LIMIT
						return delete;
					}
					else
					{
						var delete = CreateSourceDeletingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
						delete.Count = context.Settings.BatchSize;
						return delete; // the query can be executed directly
					}
				}

				case "transactions":
				{
					if (this.Proxy.IsPostgreSQL)
					{
						var select = this.Proxy
							.CreateSelectQuery("trID", this.Repository.Transactions);
						// null server column again, so RestrictToServer is ignored for
						// transactions.
						AddFiltersToSourceQuery(select, context, null, "trDATE", "trMOVED", movedSerial);
						select.Count = context.Settings.BatchSize;

						var delete = this.Proxy.CreateDeleteQuery(this.Repository.Transactions);
						delete.AddWhere("trID IN (" + select.RawSql + ")"); // without MVCC we could use directly DELETE LIMIT
						return delete;
					}
					else
					{
						var delete = CreateSourceDeletingQuery(context, this.Repository.Transactions, null, "trDATE", "trMOVED", movedSerial);
						delete.Count = context.Settings.BatchSize;
						return delete; // the query can be executed directly
					}
				}

				case "servercounters":
				{
					if (this.Proxy.IsPostgreSQL)
					{
						var select = this.Proxy
							.CreateSelectQuery("tableoid, ctid", this.Repository.ServerCounters);
						AddFiltersToSourceQuery(select, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						select.Count = context.Settings.BatchSize;

						var delete = this.Proxy.CreateDeleteQuery(this.Repository.ServerCounters);
						// As in stamping, rows locked by another transaction are skipped instead
						// of waited on.
						delete.AddWhere("(tableoid, ctid) IN (" + select.RawSql + " FOR UPDATE SKIP LOCKED)"); 
						return delete; // without MVCC we could use directly DELETE LIMIT
					}
					else
					{
						var delete = CreateSourceDeletingQuery(context, this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						delete.Count = context.Settings.BatchSize;
						return delete; // the query can be executed directly
					}
				}
				case "queuescounters":
				{
					if (this.Proxy.IsPostgreSQL)
					{
						var select = this.Proxy
							.CreateSelectQuery("tableoid, ctid", this.Repository.QueueCounters);
						AddFiltersToSourceQuery(select, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						select.Count = context.Settings.BatchSize;

						var delete = this.Proxy.CreateDeleteQuery(this.Repository.QueueCounters);
						delete.AddWhere("(tableoid, ctid) IN (" + select.RawSql + " FOR UPDATE SKIP LOCKED)"); 
						return delete; // without MVCC we could use directly DELETE LIMIT
					}
					else
					{
						var delete = CreateSourceDeletingQuery(context, this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						delete.Count = context.Settings.BatchSize;
						return delete; // the query can be executed directly
					}
				}
				default:
				{
					// Kinds such as the -day counters or the incident splits have no delete case
					// and throw here.
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceDeleteItems)");
				}
			}
		}

		/// <summary>Additional task that can be run right after deleting the items from the Source.</summary>
		protected override void InternalSourcePostDeleteItems(DataReplicationContext context)
		{
			// Only documents need extra work. Other kinds fall through without error, because this
			// switch has no default case.
			var what = context.What;

			switch (what)
			{
				case "documents":
				{
					//note: this is specific to 5.4 database, we are also cleaning up the members and events for removed documents

					// cleanup the members table
					var subselect = new SqlSelectQuery(this.Repository.Proxy.Type, "DISTINCT mbrDOC", this.Repository.Members.TableName);
					// Finds member rows whose document no longer exists (LEFT JOIN with docID IS
					// NULL) and deletes them. This removes orphans left by any earlier deletion,
					// not only this batch.
					subselect.AddJoin("LEFT JOIN", this.Repository.Documents.TableName, "mbrDOC", "docID");
					subselect.AddWhereNULL("docID");

					var topDelete = this.Repository.Proxy.CreateDeleteQuery(this.Repository.Members);
					topDelete.AddWhere("mbrDOC IN " + subselect.ToSubQuery(String.Empty));

					this.Repository.ExecuteNonQuery(topDelete);

					// cleanup the documentsevents table
					subselect = this.Repository.Proxy.CreateSelectQuery("distinct DE.docID",
						this.Repository.DocumentsEvents.TableName + " as DE");
					// Same orphan cleanup for document events. Aliases are needed because both
					// tables have a docID column.
					subselect.AddJoin("LEFT JOIN", this.Repository.Documents.TableName + " as D", "DE.docID", "D.docID");
					subselect.AddWhereNULL("D.docID");

					topDelete = this.Repository.Proxy.CreateDeleteQuery(this.Repository.DocumentsEvents);
					topDelete.AddWhere("docID IN " + subselect.ToSubQuery(String.Empty));

					this.Repository.ExecuteNonQuery(topDelete);
					break;
				}
			}
		}
		#endregion

		#region Target - Processing...

		/// <summary>Inserts a batch of rows</summary>
		protected override void InternalTargetInsertItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int movedSerial, List<int> failures)
		{
			// Converts each item to the target entity, stamps it with movedSerial plus
			// ReservedMarker, and bulk-inserts the rows that pass VerifyConstraints. The stamp
			// stays until InternalTargetPrepareFinalCommit sets it to NULL. Only items[0] is
			// type-checked, so items must be non-empty and all of one type.
			var what = context.What;

			switch (what)
			{
				case "documents":
				{
					if (!(items[0] is DocumentEntityReplicationItem<long>))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, "items");
					}
					// Outside a Migrate action the transaction link is dropped and InsertMultiple
					// is used. During Migrate the converted TransactionId is kept and
					// InsertMultipleWithIdentity is used instead.
					if (context.Action != DataReplicationAction.Migrate)
					{
						var list = new List<Document54Entity>(items.Count);
						for (int i = 0; i < items.Count; i++)
						{
							var item = (DocumentEntityReplicationItem<long>) items[i];
							Document54Entity doc = item.Recast<Document54Entity>(context.Converter);
							doc.TransactionId = null; // remove reference to the root transaction
							// InternalTargetPostProcessItemsInfo reads this back as docSOURCEID to
							// map source ids to new target ids.
							doc.SourceId = item.Id; // save origina id as SourceDocId
							doc.MovedFlag = movedSerial + DataReplicationManager.MovedFlags.ReservedMarker;
							try
							{
								doc.VerifyConstraints();
							}
							catch (InvalidOperationException e)
							{
								Sioux.Warning("Cannot insert replicated item: " + e.Message);
								// failures holds indices into items, not into list, and the
								// rejected item is left out of the insert.
								failures.Add(i);
								continue;
							}
							list.Add(doc);
						}

						// Skipped when every item failed, so no empty bulk insert is issued.
						if (list.Count > 0)
						{
							this.Repository.Documents.InsertMultiple(list); // we reserve the insertion of transaction for post-processing
						}
					}
					else
					{
						var list = new List<Document54Entity>(items.Count);
						for (int i = 0; i < items.Count; i++)
						{
							var item = (DocumentEntityReplicationItem<long>) items[i];
							Document54Entity doc = item.Recast<Document54Entity>(context.Converter);
							doc.SourceId = item.Id;
							doc.MovedFlag = movedSerial + DataReplicationManager.MovedFlags.ReservedMarker;
							try
							{
								doc.VerifyConstraints();
							}
							catch (InvalidOperationException e)
							{
								Sioux.Warning("Cannot insert replicated item: " + e.Message);
								failures.Add(i);
								continue;
							}
							list.Add(doc);
						}

						if (list.Count > 0)
						{
							this.Repository.Documents.InsertMultipleWithIdentity(list); // we reserve the insertion of transaction for post-processing
						}
					}
					break;
				}
				case "documents-migrate":
				{
					if (!(items[0] is DocumentEntityReplicationItem<long>))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, "items");
					}

					// Migration rows get no stamp, which is why InternalTargetPrepareFinalCommit
					// returns null for this kind.
					var list = new List<DocumentMigrate51To54Entity>(items.Count);
					for (int i = 0; i < items.Count; i++)
					{
						var item = (DocumentEntityReplicationItem<long>) items[i];
						DocumentMigrate51To54Entity doc = item.Recast<DocumentMigrate51To54Entity>(context.Converter);
						try
						{
							doc.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning("Cannot insert replicated item: " + e.Message);
							failures.Add(i);
							continue;
						}
						list.Add(doc);
					}

					if (list.Count > 0)
					{
						this.Repository.DocumentsMigrate51.InsertMultiple(list);
					}
					break;
				}
				case "incidents":
				{
					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, "items");
					}
					var list = new List<Incident54Entity>(items.Count);
					for (int i = 0; i < items.Count; i++)
					{
						var item = (SimpleEntityReplicationItem) items[i];
						Incident54Entity incident = item.Recast<Incident54Entity>(context.Converter);
						incident.DocId = null; // remove document reference
						incident.Title = null; // must be reconstructed from target document
						// The source id is taken from the wrapped entity, the same way corrupted
						// marking reads it.
						incident.SourceId = ((IdentityBasedEntityInfo) item.Entity).Id;
						incident.MovedFlag = movedSerial + DataReplicationManager.MovedFlags.ReservedMarker;
						try
						{
							incident.VerifyConstraints();
						}
						catch (System.InvalidOperationException e)
						{
							Sioux.Warning("Cannot insert replicated item: " + e.Message);
							failures.Add(i);
							continue;
						}
						list.Add(incident);
					}

					if (list.Count > 0)
					{
						this.Repository.Incidents.InsertMultiple(list);
					}

					break;
				}
				case "incidents-jobs":
				{ // we have to extract the documents from this list of incidents
					throw new NotImplementedException("Does not know how to insert incidents related to jobs in target db");
				}
				case "servercounters-day":
				{
					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, "items");
					}
					var list = new List<ServerCounter54Entity>(items.Count);
					for (int i = 0; i < items.Count; i++)
					{
						var item = (SimpleEntityReplicationItem) items[i];
						ServerCounter54Entity counter = item.Recast<ServerCounter54Entity>(context.Converter);
						// Counters keep their converted values apart from the temporary stamp.
						counter.MovedFlag = movedSerial + DataReplicationManager.MovedFlags.ReservedMarker;
						try
						{
							counter.VerifyConstraints();
						}
						catch (System.InvalidOperationException e)
						{
							Sioux.Warning("Cannot insert replicated item: " + e.Message);
							failures.Add(i);
							continue;
						}
						list.Add(counter);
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
						throw new ArgumentException("Wrong type of replication items for " + context.What, "items");
					}
					var list = new List<QueueCounter54Entity>(items.Count);
					for (int i = 0; i < items.Count; i++)
					{
						var item = (SimpleEntityReplicationItem) items[i];
						QueueCounter54Entity counter = item.Recast<QueueCounter54Entity>(context.Converter);
						counter.MovedFlag = movedSerial + DataReplicationManager.MovedFlags.ReservedMarker;
						try
						{
							counter.VerifyConstraints();
						}
						catch (System.InvalidOperationException e)
						{
							Sioux.Warning("Cannot insert replicated item: " + e.Message);
							failures.Add(i);
							continue;
						}
						list.Add(counter);
					}
					if (list.Count > 0)
					{
						this.Repository.QueueCounters.InsertMultiple(list);
					}
					break;
				}
				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetInsertItemsInfo)");
				}
			}
		}

		/// <summary>Post-processes a just inserted batch of rows</summary>
		protected override void InternalTargetPostProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int movedSerial, List<int> failures)
		{
			// Only documents are post-processed, and only when roles or events were requested.
			// Member and event rows are recreated against the new target document ids.
			switch (context.What)
			{
				case "documents":
				{
					if (!(items[0] is DocumentEntityReplicationItem<long>))
					{
						throw new ArgumentException("Wrong type of replication items", "items");
					}
					if (context.Settings.ProcessRoles == DataReplicationCopyMode.Requested
						|| context.Settings.ProcessDocumentsEvents == DataReplicationCopyMode.Requested)
					{
						var set = new Dictionary<long, long>();

						var query = this.Repository.Proxy.CreateSelectQuery("docID, docSOURCEID", this.Repository.Documents);
						// Reads this batch back by the literal 100 + movedSerial. This finds the
						// rows inserted above only if that sum equals the movedSerial +
						// ReservedMarker written there.
						query.AddWhereEQ("docMOVED", 100 + movedSerial);
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug("ReadBackDocIds: " + query.RawSql);

						using (var reader = this.Repository.ExecuteReader(query))
						{
							while (reader.Read())
							{
								var targetId = SqlHelper.GetFieldLong(reader, 0, 0);
								var sourceId = SqlHelper.GetFieldLong(reader, 1, 0);
								// Ids read as 0 are skipped. A repeated source id keeps the last
								// target id read.
								if (sourceId > 0 && targetId > 0)
								{ // sanity check
									set[sourceId] = targetId;
								}
							}
						}
						if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("ReadBackDocIds: found {0} hits", set.Count));

						bool writeRoles = context.Settings.ProcessRoles == DataReplicationCopyMode.Requested;
						bool writeEvents = context.Settings.ProcessDocumentsEvents == DataReplicationCopyMode.Requested;

						var roles = new List<Member54Entity>();
						var events = new List<DocumentsEvents54Entity>();

						// 2nd loop: update the mapping between previous members in the target database
						foreach (DocumentEntityReplicationItem<long> item in items)
						{
							// note: if item is null, this is because the original has been corrupted and we had to replace it with a null item, or there was an error when inserting it
							long targetId; // we should also check, to be sure that there is a mapping for this item
							// If source document 42 was inserted as target 1001, set[42] = 1001
							// and its roles and events are written against 1001. Items with no
							// mapping, such as those rejected by VerifyConstraints, are skipped.
							if (item != null && set.TryGetValue(item.Id, out targetId))
							{
								if (writeRoles)
								{ // register recovered roles
									string[] roleNames = item.Roles;
									if (roleNames != null && roleNames.Any())
									{
										foreach (string roleName in roleNames)
										{
											if (roleName == null) continue; // shoud not happen!

											long roleId;
											Role54Entity role;

											// This is the target's cache, keyed by Filter. A role
											// unknown to the target is dropped, so such roles are
											// linked only after the roles dimension has been
											// synchronized.
											if (!this.Cache.RolesByName.TryGetValue(roleName, out role))
											{ // not known?
												roleId = 0; // could be null?
											}
											else
											{ // we have a mapping
												roleId = role.Id;
											}

											if (roleId > 0)
											{ // insert link
												roles.Add(new Member54Entity {DocId = targetId, RoleId = roleId});
											}
										}
									}
								}
								if (writeEvents)
								{ // register recovered events
									IEntityInfo[] evts = item.Events;
									if (evts != null && evts.Any())
									{
										foreach (IEntityInfo e in evts)
										{
											// Events read on the source are already
											// DocumentsEvents54Entity; anything else goes through
											// the converter.
											DocumentsEvents54Entity evt = e as DocumentsEvents54Entity;
											if (evt == null)
											{
												evt = context.Converter.Convert<DocumentsEvents54Entity>(e);
											}
											// The event object is changed in place, so the item's
											// own event now carries the target id.
											evt.DocumentID = targetId;
											events.Add(evt);
										}
									}
								}
							}
						}

						// we now have a list of links to bulk insert...
						if (roles.Count > 0)
						{
							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("BulkInsertMembers: {0:N0} item(s)", roles.Count));
							// One bulk insert per batch, after every item has been visited.
							this.Repository.Members.InsertMultiple(roles);
						}
						if (events.Count > 0)
						{
							if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("BulkInsertDocumentsEvents: {0:N0} item(s)", events.Count));
							this.Repository.DocumentsEvents.InsertMultiple(events);
						}
					}
					break;
				}
				case "incidents-jobs":
				{ // in this case, we also have to "relink" the incidents with the documents
					throw new NotImplementedException("Does not know how to post-process incidents related to jobs in target db");
				}
				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetPostProcessItemsInfo)");
				}

				case "documents-migrate":
				case "incidents":
				case "transactions":
				case "servercounters-day":
				case "queuescounters-day":
				{
					// Nothing to do
					break;
				}
			}
		}

		/// <summary>Last task to be run before flagging the items as processable by the Archiving/Integration engines</summary>
		protected override SqlUpdateQuery InternalTargetPrepareFinalCommit(DataReplicationContext context, int movedSerial)
		{
			// Sets the temporary stamp to NULL on exactly this batch's rows.
			var what = context.What;

			switch (what)
			{
				case "documents":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
					query.AddWhereEQ("docMOVED", movedSerial + DataReplicationManager.MovedFlags.ReservedMarker);
					query.AddSetNULL("docMOVED");
					return query;
				}
				case "documents-migrate":
				{
					return null; // source rows have been carried with them!
				}
				case "incidents":
				case "incidents-jobs":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
					query.AddWhereEQ("incMOVED", movedSerial + DataReplicationManager.MovedFlags.ReservedMarker);
					query.AddSetNULL("incMOVED");
					return query;
				}
				case "servercounters-day":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
					query.AddWhereEQ("cntMOVED", movedSerial + DataReplicationManager.MovedFlags.ReservedMarker);
					query.AddSetNULL("cntMOVED");
					return query;
				}
				case "queuescounters-day":
				{
					var query = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
					query.AddWhereEQ("cntMOVED", movedSerial + DataReplicationManager.MovedFlags.ReservedMarker);
					query.AddSetNULL("cntMOVED");
					return query;
				}

				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetPrepareFinalCommit)");
				}
			}
		}
		#endregion

		#region Synchronization...

		public override bool CanSynchronizeDimension(string dimension)
		{
			// Only this dimension name reports as synchronizable.
			return dimension == "roles";
		}

		/// <summary>
		/// Returns the later of the latest docDATEOPERATION and the latest cntDATE, or MinValue
		/// when neither query yields a date. If the documents query returns nothing and counters
		/// return a date, the counters date wins.
		/// </summary>
		protected override DateTime InternalGetTimeDimensionMax(DataReplicationContext context, SqlDataReplicationTransaction transaction)
		{
			DateTime lastTimestampSeen = DateTime.MinValue;

			// documents main date
			SqlSelectQuery query = this.Proxy.CreateSelectQuery("max(docDATEOPERATION)", this.Repository.Documents);
			// max() over an empty table returns SQL NULL, and MinValue is passed to
			// ObjectToDateTime as the fallback.
			object value = this.Repository.ExecuteScalar(query);
			DateTime date = SqlHelper.ObjectToDateTime(value, DateTime.MinValue);
			if (date > lastTimestampSeen)
			{
				lastTimestampSeen = date;
			}

			// server counters
			query = this.Proxy.CreateSelectQuery("max(cntDATE)", this.Repository.ServerCounters);
			value = this.Repository.ExecuteScalar(query);
			date = SqlHelper.ObjectToDateTime(value, DateTime.MinValue);
			if (date > lastTimestampSeen)
			{
				lastTimestampSeen = date;
			}

			return lastTimestampSeen;
		}

		protected override void InternalTargetPrepareTimeDimension(DataReplicationContext context, SqlDataReplicationTransaction transaction, DateTime fromDate, DateTime untilDate, List<IEntityInfo> list)
		{
			// This endpoint provides no time-dimension preparation, and any call throws.
			throw new NotSupportedException();
		}

		protected override void InternalTargetGetMissingItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items, List<IDataReplicationItem> missing)
		{
			// For roles, reports the items whose Filter is absent from the target. Matching uses
			// Filter text, not id, consistent with how document roles are carried.
			var what = context.What;
			switch (what)
			{
				case "roles":
				{

					var results = Repository.Roles.SelectAll().Execute();
					if (Sioux.IsDebug && context.Settings.LogAllRequests) Sioux.Debug(String.Format("Target has {0:N0} role entries", results.Count));

					// mappe les results dans un dictionaire: cle => filter
					var existing = results.MapByKey(x => x.Filter);

					// The foreach cast requires each item to be a SimpleEntityReplicationItem or
					// null. Null items and null conversions are skipped.
					foreach (SimpleEntityReplicationItem item in items)
					{
						if (item != null)
						{
							var role = item.Recast<Role54Entity>(context.Converter);
							if (role != null && !existing.ContainsKey(role.Filter))
							{
								missing.Add(item);
							}
						}
					}

					break;
				}
				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetGetMissingItems)");
				}

			}
		}

		protected override void InternalSourceGetSynchItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			var what = context.What;
			switch (what)
			{
				case "roles":
				{
					// Every source role is offered, and the target side keeps only those it lacks.
					var roles = Repository.Roles.SelectAll().ToList();

					foreach (var role in roles)
					{
						items.Add(new SimpleEntityReplicationItem(role, context.What));
					}
					break;
				}
				default:
				{
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceGetSynchItems)");
				}

			}
		}

		protected override void InternalTargetInsertSynchedItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			var what = context.What;
			switch (what)
			{
				case "roles":
				{
					// Only items[0] is checked, so an empty list throws when indexed.
					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Received a list of " + TypeHelper.GetFriendlyName(items[0].GetType()) + " instead of expected SynchroDataItem for dimension " + context.What, "items");
					}
					var list = new List<Role54Entity>(items.Count);
					foreach (SimpleEntityReplicationItem item in items)
					{
						list.Add(item.Recast<Role54Entity>(context.Converter));
					}

					// No duplicate check is made here, so the list must hold only roles missing
					// from the target, as produced by InternalTargetGetMissingItems.
					Repository.Roles.InsertMultiple(list);

					// Refreshes the cache so the new roles appear in RolesByName before document
					// post-processing maps names to ids.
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

		/// <summary>Cache of the roles known by the database, indexed by id and by name</summary>
		internal sealed class LocalCache
		{
			/// <summary>
			/// Used on the source side to turn role ids from member rows into roles.
			/// </summary>
			public readonly Dictionary<long, Role54Entity> RolesById = new Dictionary<long, Role54Entity>();

			/// <summary>
			/// Used on the target side to turn Filter text back into the target role and its id.
			/// Lookups use the dictionary's default case-sensitive string comparer.
			/// </summary>
			public readonly Dictionary<string, Role54Entity> RolesByName = new Dictionary<string, Role54Entity>();

			public void Clear()
			{
				this.RolesById.Clear();
				this.RolesByName.Clear();
			}

			/// <summary>
			/// Indexer assignment means a repeated id or Filter replaces the earlier entry instead
			/// of throwing.
			/// </summary>
			public void AddRole(Role54Entity role)
			{
				this.RolesById[role.Id] = role;
				this.RolesByName[role.Filter] = role;
			}
		}
	}
}
