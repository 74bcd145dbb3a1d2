using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Data.Replication;
using Renvolia.Data.Replication.Sql;
using Renvolia.Diagnostics;
using Renvolia.Serialization;
using Renvolia.Watchdoc.Statistics.Entities.V42;
using JetBrains.Annotations;

namespace Renvolia.Watchdoc.Statistics.Replication
{
	public sealed class Stats42SqlEndPoint : SqlDataReplicationEndPoint
	{

		/// <summary>
		/// Static log sink shared by every instance. Each debug message below is written only when
		/// the sink is in debug mode and the context's LogAllRequests setting is on, so that
		/// queries are not formatted when nobody reads them.
		/// </summary>
		private static readonly SiouxSink Sioux = new("DATA", nameof(Stats42SqlEndPoint));

		/// <summary>
		/// In-memory copy of this database's role table, indexed two ways. Role ids are local to
		/// one database, so the filter text is the key that matches a role across source and
		/// target.
		/// </summary>
		internal sealed class LocalCache
		{

			/// <summary>
			/// Role lookup by database id, used on the source to turn member rows into role filter
			/// names.
			/// </summary>
			public readonly Dictionary<long, Role42Entity> RolesById = new Dictionary<long, Role42Entity>();

			/// <summary>
			/// Role lookup by filter text, used on the target to turn replicated role names back
			/// into local role ids.
			/// </summary>
			public readonly Dictionary<string, Role42Entity> RolesByName = new Dictionary<string, Role42Entity>();

			/// <summary>
			/// Empties both indexes together so they always describe the same set of roles.
			/// </summary>
			public void Clear()
			{
				this.RolesById.Clear();
				this.RolesByName.Clear();
			}

			/// <summary>
			/// Indexer assignment, not Add, is used, so a second role with the same id or the same
			/// filter replaces the earlier one instead of throwing; the last role loaded wins.
			/// </summary>
			public void AddRole([NotNull] Role42Entity role)
			{
				//note: RoleId cannot be null
				this.RolesById[role.Id] = role;
				this.RolesByName[role.Filter] = role;
			}
		}

		/// <summary>
		/// Created once per endpoint and refilled in place by UpdateRolesCache, so code holding
		/// this reference always sees the current contents.
		/// </summary>
		internal LocalCache Cache { get; } = new LocalCache();

		/// <summary>
		/// Reloads every role from the database after clearing. It is called on connect, when a
		/// role id is not found, and after synchronised roles are inserted, so that later lookups
		/// see rows written in the meantime.
		/// </summary>
		public void UpdateRolesCache()
		{
			this.Cache.Clear();
			foreach (var role in this.Repository.Roles.SelectAll().Execute())
			{
				this.Cache.AddRole(role);
			}
		}

		/// <summary>
		/// The repository is kept here as well as handed to the base class, which gives the typed
		/// table stores (Documents, Incidents, Roles and others) to every method below.
		/// </summary>
		public Stats42SqlEndPoint([NotNull] Watchdoc42SqlRepository repository, bool isSource)
			: base(repository, isSource)
		{
			this.Repository = repository;
		}

		/// <summary>
		/// Convenience overload that wraps the given proxy in a new repository and defers to the
		/// main constructor.
		/// </summary>
		public Stats42SqlEndPoint([NotNull] SqlProxy proxy, bool isSource)
			: this(new Watchdoc42SqlRepository(proxy), isSource)
		{
		}

		public Watchdoc42SqlRepository Repository { get; }

		/// <summary>
		/// Validates the database before any replication work runs, then primes the role cache. A
		/// failure throws InvalidOperationException, and the cache stays unloaded.
		/// </summary>
		protected override void InternalConnect()
		{
			StatCollector.StatsCheckDbStatus status;
			StatCollector.CheckDB(this.Proxy, this.Repository.Connection, true, out status);
			// CheckDB reports Unknown when the database is not recognised at all; that case is
			// rejected before the role check below.
			if (status.Version == StatDbVersion.Unknown)
			{
				throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " is invalid. Please ensure that it is a Statistics database of version 4.5, 4.6 or 5.0");
			}

			// Source and target apply the same rule: only Version42 is accepted, and any other
			// recognised version throws.
			if (this.IsSource)
			{ //source
				if (status.Version != StatDbVersion.Version42)
				{
					throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " version " + status.Version + " is not supported for data replication!");
				}
			}
			else
			{ //target
				if (status.Version != StatDbVersion.Version42)
				{
					throw new InvalidOperationException("Database " + this.Proxy.SecuredConnectionString + " version " + status.Version + " is not supported for data replication!");
				}
			}

			// Loaded last, so the cache is filled only for a database that passed the version
			// checks.
			this.UpdateRolesCache();
		}

		/// <summary>
		/// Drops cached roles so that a later connect reloads them from whatever database is then
		/// attached.
		/// </summary>
		protected override void InternalDisconnect()
		{
			this.Cache.Clear();
		}

		/// <summary>
		/// The three CreateSource helpers differ only in the statement they start from (select,
		/// update or delete); all of them apply the same row filters through
		/// AddFiltersToSourceQuery.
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
		/// Adds up to three conditions that select the source rows for a pass. A null column name
		/// skips its condition, because some tables lack a server or date column. The order of the
		/// conditions does not matter; they are combined on one where clause.
		/// </summary>
		private void AddFiltersToSourceQuery<TQuery>(SqlWhereQuery<TQuery> query, DataReplicationContext context, string serverField, string dateField, string movedField, int movedSerial)
			where TQuery : SqlWhereQuery<TQuery>
		{
			//Note: some tables may not have a discriminator
			if (serverField != null && !String.IsNullOrEmpty(context.Settings.RestrictToServer))
			{
				// Applied only when the table has a server column and a RestrictToServer value is
				// set; an empty or null setting means all servers.
				query.AddWhereEQ(serverField, context.Settings.RestrictToServer, true);
			}

			//Note: some tables may not have this date
			if (dateField != null)
			{
				// A threshold on the context takes precedence over the BeforeDate setting, so a
				// run-wide cut-off overrides the configured one.
				var before = context.Threshold ?? context.Settings.BeforeDate;
				// MinValue and MaxValue count as "no bound", so either of them, like null, leaves
				// the date column unfiltered.
				if (before != null && before != DateTime.MinValue && before != DateTime.MaxValue)
				{
					query.AddWhereLE(dateField, before.Value);
				}
			}

			// A serial of zero or less adds no moved condition at all, so the query matches rows
			// whatever their moved state.
			if (movedField != null && movedSerial > 0)
			{
				// Serials of 250 and above select exactly the rows already stamped with that
				// serial.
				if (movedSerial >= 250)
				{
					query.AddWhereEQ(movedField, movedSerial);
				}
				else
				{ //cannot use "IN" with IS NULL => this will match anything that has not been marked as 'moved'
					// Below 250 the filter also takes rows never stamped (NULL or 0). Rows left
					// with this serial by an interrupted pass are picked up again instead of being
					// stranded.
					query.AddWhere(GetEmptyMovedFilter(movedField, movedSerial));
				}
			}
		}

		/// <summary>
		/// Builds the SQL text directly from the column name and number. For movedField "docMOVED"
		/// and movedSerial 5 the result is "(docMOVED IS NULL OR docMOVED=0 OR docMOVED=5)".
		/// </summary>
		private static string GetEmptyMovedFilter(string movedField, int movedSerial)
		{
			return "(" + movedField + " IS NULL OR " + movedField + "=0 OR " + movedField + "=" + movedSerial + ")";
		}

		/// <summary>
		/// Returns a count(*) query over the rows the current pass would still take, using the same
		/// filters as the prepare and delete steps so that the estimate matches what they will
		/// touch.
		/// </summary>
		protected override ISqlQuery InternalSourceEstimateRemainingCount(DataReplicationContext context, int movedSerial)
		{
			switch (context.What)
			{
				case "documents":
					SqlSelectQuery docs = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
					return docs;

				case "incidents":
					SqlSelectQuery incs = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					// Plain incidents are those with no document id; incidents-jobs takes the
					// opposite condition, and incidents-all takes both.
					incs.AddWhereNULL("incDOCUMENTID");
					return incs;

				case "incidents-jobs":
					SqlSelectQuery incsJobs = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					incsJobs.AddWhereNOTNULL("incDOCUMENTID");
					return incsJobs;

				case "incidents-all":
					SqlSelectQuery incsAll = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					return incsAll;

				case "transactions":
					// The transactions table is passed a null server column, so RestrictToServer
					// never narrows it.
					SqlSelectQuery trans = CreateSourceFilteringQuery(context, "count(*)", this.Repository.Transactions, null, "trDATE", "trMOVED", movedSerial);
					return trans;

				case "servercounters":
					SqlSelectQuery servercnts = CreateSourceFilteringQuery(context, "count(*)", this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					return servercnts;

				case "servercounters-day":
					SqlSelectQuery servercntsDay = CreateSourceFilteringQuery(context, "count(*)", this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					// The -day variants keep only counter rows whose cntLEVEL is 2; the plain
					// variants count every level.
					servercntsDay.AddWhereEQ("cntLEVEL", 2);
					return servercntsDay;

				case "queuescounters":
					SqlSelectQuery queuecnts = CreateSourceFilteringQuery(context, "count(*)", this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					return queuecnts;

				case "queuescounters-day":
					SqlSelectQuery queuecntsDay = CreateSourceFilteringQuery(context, "count(*)", this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					queuecntsDay.AddWhereEQ("cntLEVEL", 2);
					return queuecntsDay;
			}

			// Reached for any name not matched above, for example "roles".
			throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceEstimateRemainingCount)");
		}

		/// <summary>
		/// Stamps the next batch of at most BatchSize source rows with movedSerial and returns that
		/// update. The first switch builds a PostgreSQL-specific form; the second builds the
		/// generic form. Only documents, incidents, incidents-jobs and the two -day counter types
		/// can be stamped; transactions, the plain counter types and incidents-all are handled by
		/// InternalSourceDeleteItems instead.
		/// </summary>
		protected override ISqlQuery InternalSourcePrepareAndCount(DataReplicationContext context, int movedSerial)
		{
			//note: we don't care about missing members because they may have been deleted...
			switch (context.What)
			{
				case "documents":
					// PostgreSQL gets the two-part shape described below: a limited id select
					// embedded as raw SQL inside the update's IN clause.
					if (this.Proxy.IsPostgreSQL)
					{
						#region PostgreSQL

						//these databases have billions of records, so we cannot afford to have a stupid query plan!
						//if we use an update with the predicate "docID IN (SELECT docID FROM documents WHERE x=1 LIMIT 1000)", PostgreSQL seems to want to scan
						//the whole table in that sub-select, and do the update one record by one, which is deathly slow.
						//so, we have to manually divide into two parts, with the select part returning only the IDs that need to be updated...

						SqlSelectQuery sourceDocs = this.Proxy.CreateSelectQuery("docID", this.Repository.Documents);
						AddFiltersToSourceQuery(sourceDocs, context, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
						// The batch limit sits on the inner select, so the outer update touches
						// only the ids that the select returned.
						sourceDocs.Count = context.Settings.BatchSize;

						SqlUpdateQuery prepareDocs = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
						prepareDocs.AddSetValue("docMOVED", movedSerial);
						// RawSql inlines the select text, so the filter values must already be
						// rendered into it by the query builder.
						prepareDocs.AddWhere("docID IN (" + sourceDocs.RawSql + ")");

						return prepareDocs;

						#endregion
					}
					// Non-PostgreSQL databases leave the first switch here and continue into the
					// generic switch below.
					break;

				case "incidents":
					if (this.Proxy.IsPostgreSQL)
					{
						#region PostgreSQL

						SqlSelectQuery sourceIncs = this.Proxy.CreateSelectQuery("incID", this.Repository.Incidents);
						AddFiltersToSourceQuery(sourceIncs, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						sourceIncs.AddWhereNULL("incDOCUMENTID");
						sourceIncs.Count = context.Settings.BatchSize;

						SqlUpdateQuery prepareIncs = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						prepareIncs.AddSetValue("incMOVED", movedSerial);
						prepareIncs.AddWhere("incID IN (" + sourceIncs.RawSql + ")");

						return prepareIncs;

						#endregion
					}
					break;

				case "incidents-jobs":
					if (this.Proxy.IsPostgreSQL)
					{
						#region PostgreSQL

						SqlSelectQuery sourceIncsJobs = this.Proxy.CreateSelectQuery("incID", this.Repository.Incidents);
						AddFiltersToSourceQuery(sourceIncsJobs, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						sourceIncsJobs.AddWhereNOTNULL("incDOCUMENTID");
						sourceIncsJobs.Count = context.Settings.BatchSize;

						SqlUpdateQuery prepareIncsJobs = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
						prepareIncsJobs.AddSetValue("incMOVED", movedSerial);
						prepareIncsJobs.AddWhere("incID IN (" + sourceIncsJobs.RawSql + ")");

						return prepareIncsJobs;

						#endregion
					}
					break;

				case "servercounters-day":
					if (this.Proxy.IsPostgreSQL)
					{
						#region PostgreSQL

						// Counter tables are matched through their oid column instead of a named
						// id column.
						SqlSelectQuery sourceCounters = this.Proxy.CreateSelectQuery("oid", this.Repository.ServerCounters);
						AddFiltersToSourceQuery(sourceCounters, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						sourceCounters.AddWhereEQ("cntLEVEL", 2);
						sourceCounters.Count = context.Settings.BatchSize;

						SqlUpdateQuery prepareCounters = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
						prepareCounters.AddSetValue("cntMOVED", movedSerial);
						prepareCounters.AddWhere("oid IN (" + sourceCounters.RawSql + ")");

						return prepareCounters;

						#endregion
					}
					break;

				case "queuescounters-day":
					if (this.Proxy.IsPostgreSQL)
					{
						#region PostgreSQL

						SqlSelectQuery sourceCounters = this.Proxy.CreateSelectQuery("oid", this.Repository.QueueCounters);
						AddFiltersToSourceQuery(sourceCounters, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						sourceCounters.AddWhereEQ("cntLEVEL", 2);
						sourceCounters.Count = context.Settings.BatchSize;

						SqlUpdateQuery prepareCounters = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
						prepareCounters.AddSetValue("cntMOVED", movedSerial);
						prepareCounters.AddWhere("oid IN (" + sourceCounters.RawSql + ")");

						return prepareCounters;

						#endregion
					}
					break;

				default:
					// Unsupported names are rejected in the first switch, before the generic
					// switch is reached.
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareAndCount)");
			}

			//generic case

			switch (context.What)
			{
				// Generic form: a single update carrying both the source filters and the batch
				// limit.
				case "documents":
				{
					#region Default

					SqlUpdateQuery prepareDocs = CreateSourceUpdatingQuery(context, this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
					prepareDocs.AddSetValue("docMOVED", movedSerial);
					// Count limits the update itself to BatchSize rows, which is the batch that
					// later steps read back by serial.
					prepareDocs.Count = context.Settings.BatchSize;

					return prepareDocs;

					#endregion
				}

				case "incidents":
				{
					#region Default

					SqlUpdateQuery prepareIncs = CreateSourceUpdatingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					prepareIncs.AddWhereNULL("incDOCUMENTID");
					prepareIncs.AddSetValue("incMOVED", movedSerial);
					prepareIncs.Count = context.Settings.BatchSize;

					return prepareIncs;

					#endregion
				}

				case "incidents-jobs":
				{
					#region Default

					SqlUpdateQuery prepareIncs = CreateSourceUpdatingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					prepareIncs.AddWhereNOTNULL("incDOCUMENTID");
					prepareIncs.AddSetValue("incMOVED", movedSerial);
					prepareIncs.Count = context.Settings.BatchSize;

					return prepareIncs;

					#endregion
				}

				case "servercounters-day":
				{
					#region Default

					SqlUpdateQuery prepareCounters = CreateSourceUpdatingQuery(context, this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					prepareCounters.AddSetValue("cntMOVED", movedSerial);
					prepareCounters.AddWhereEQ("cntLEVEL", 2);
					prepareCounters.Count = context.Settings.BatchSize;

					return prepareCounters;

					#endregion
				}

				case "queuescounters-day":
				{
					#region Default

					SqlUpdateQuery prepareCounters = CreateSourceUpdatingQuery(context, this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					prepareCounters.AddSetValue("cntMOVED", movedSerial);
					prepareCounters.AddWhereEQ("cntLEVEL", 2);
					prepareCounters.Count = context.Settings.BatchSize;

					return prepareCounters;

					#endregion
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareAndCount)");
			}

		}

		/// <summary>
		/// Loads every source row stamped with the given serial into items, one replication item
		/// per row. This must follow InternalSourcePrepareAndCount, whose update sets that serial
		/// on the rows.
		/// </summary>
		protected override void InternalSourceGetItemsInfo(DataReplicationContext context, SqlDataReplicationTransaction transaction, int docMovedSerial, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "documents":
				{
					#region Query

					//note: we don't care about missing referenced fields (deleted job/member), or changed dates (already updated)

					SqlSelectQuery sourceDocs = this.Proxy.CreateSelectQuery("*", this.Repository.Documents);
					// Only the serial is used here, not the date or server filters, because the
					// stamp already records which rows belong to the batch.
					sourceDocs.AddWhereEQ("docMOVED", docMovedSerial);
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"GetDocumentsInfo: {sourceDocs}");
					}

					using (var reader = this.Repository.ExecuteReader(sourceDocs))
					{
						while (reader.Read())
						{
							Document42Entity doc = this.Repository.Documents.LoadItem(reader);
							// Documents are wrapped with their id so that
							// InternalSourceProcessItemsInfo can attach role names to them and the
							// target can record the source id.
							var item = new DocumentEntityReplicationItem<long>(doc, context.What, doc.Id);
							items.Add(item);
						}
					}

					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						// This logs items.Count, which covers the whole list, including any items
						// it held before the call.
						Sioux.Debug($"GetDocumentsInfo: returned {items.Count:N0} result(s)");
					}

					#endregion

					break;
				}

				case "incidents":
				// Both incident kinds read every incident stamped with the serial; the null or
				// non-null document id split was already applied when the rows were stamped.
				case "incidents-jobs":
				{
					#region Query

					SqlSelectQuery sourceIncs = this.Proxy.CreateSelectQuery("*", this.Repository.Incidents);
					sourceIncs.AddWhereEQ("incMOVED", docMovedSerial);
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"GetIncidentsInfo: {sourceIncs}");
					}

					using (var reader = this.Repository.ExecuteReader(sourceIncs))
					{
						while (reader.Read())
						{
							Incident42Entity incident = this.Repository.Incidents.LoadItem(reader);
							var item = new SimpleEntityReplicationItem(incident, context.What);
							items.Add(item);
						}
					}

					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"GetIncidentsInfo: returned {items.Count:N0} result(s)");
					}

					#endregion

					break;
				}

				case "servercounters-day":
				{
					#region Query

					SqlSelectQuery sourceCounters = this.Proxy.CreateSelectQuery("*", this.Repository.ServerCounters);
					sourceCounters.AddWhereEQ("cntMOVED", docMovedSerial);
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"GetServerCountersInfo: {sourceCounters}");
					}

					using (var reader = this.Repository.ExecuteReader(sourceCounters))
					{
						while (reader.Read())
						{
							ServerCounter42Entity counter = this.Repository.ServerCounters.LoadItem(reader);
							var item = new SimpleEntityReplicationItem(counter, context.What);
							items.Add(item);
						}
					}

					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"GetServerCountersInfo: returned {items.Count:N0} result(s)");
					}

					#endregion
					break;
				}

				case "queuescounters-day":
				{
					#region Query

					SqlSelectQuery queueCounters = this.Proxy.CreateSelectQuery("*", this.Repository.QueueCounters);
					queueCounters.AddWhereEQ("cntMOVED", docMovedSerial);
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"GetQueuesCountersInfo: {queueCounters}");
					}

					using (var reader = this.Repository.ExecuteReader(queueCounters))
					{
						while (reader.Read())
						{
							QueueCounter42Entity counter = this.Repository.QueueCounters.LoadItem(reader);
							var item = new SimpleEntityReplicationItem(counter, context.What);
							items.Add(item);
						}
					}

					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"GetQueuesCountersInfo: returned {items.Count:N0} result(s)");
					}

					#endregion
					break;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceGetItemsInfo)");
			}
		}

		/// <summary>
		/// Enriches a loaded batch before it is sent. Only documents need work: each document item
		/// gets the filter names of its member roles, so that the target can rebuild members with
		/// its own role ids.
		/// </summary>
		protected override void InternalSourceProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int docMovedSerial)
		{
			switch (context.What)
			{
				case "documents":
				{
					#region Documents Row Processor

					// When roles are not copied, the batch leaves unchanged and no member query
					// runs.
					if (context.Settings.ProcessRoles != DataReplicationCopyMode.CreateData)
					{ //roles are not copied
						break;
					}

					#region Build Lookup Tables...

					//create mapping of jobId to Document
					var mapJobs = new Dictionary<long, DocumentEntityReplicationItem<long>>(items.Count);
					// Each item is cast to the document item type. A duplicate id in the batch
					// makes Dictionary.Add throw.
					foreach (DocumentEntityReplicationItem<long> item in items)
					{
						mapJobs.Add(item.Id, item);
					}

					#endregion

					#region Query Members related to this batch of Jobs

					// Joins members to documents on the current serial, so that only members of
					// this batch's documents come back, as pairs of document id and role id.
					SqlSelectQuery sourceMembers = this.Repository.Proxy.CreateSelectQuery("M.mbrDOC, M.mbrROLE", this.Repository.Members.TableName + " as M, " + this.Repository.Documents.TableName + " as D");
					sourceMembers.AddWhereEQ("D.docMOVED", docMovedSerial);
					sourceMembers.AddWhere("M.mbrDOC = D.docID");
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug("GetMembersInfo: " + sourceMembers.RawSql);
					}
					Dictionary<long, List<string>> roles = new Dictionary<long, List<string>>(items.Count);
					int count = 0;
					using (var reader = this.Repository.ExecuteReader(sourceMembers))
					{
						while (reader.Read())
						{
							++count;

							long jobId = SqlHelper.GetFieldLong(reader, 0);
							long roleId = SqlHelper.GetFieldLong(reader, 1);

							DocumentEntityReplicationItem<long> jobItem;
							// Member rows whose document is not in this batch's map are ignored.
							if (mapJobs.TryGetValue(jobId, out jobItem))
							{
								Role42Entity role;
								// A role id missing from the cache triggers a full reload. Each
								// member row whose role is still unknown triggers another reload.
								if (!Cache.RolesById.TryGetValue(roleId, out role))
								{ // need to refresh the cache from the db
									this.UpdateRolesCache();
									if (!Cache.RolesById.TryGetValue(roleId, out role))
									{
										// A member whose role is still unknown after the reload is
										// dropped instead of failing the batch.
										continue;
									}
								}

								List<string> jobRoles;
								if (!roles.TryGetValue(jobId, out jobRoles))
								{
									jobRoles = new List<string>();
									roles.Add(jobId, jobRoles);
								}
								// The filter text is stored, not the id. For example, job 7 with
								// member roles 3 and 9 whose filters are "x" and "y" collects
								// ["x", "y"].
								jobRoles.Add(role.Filter);
							}
						}
					}
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"GetMembersInfo: returned {count:N0} lines(s) referencing {roles.Count:N0} job(s)");
					}
					#endregion

					#region Add Roles to loaded Items...

					// Only jobs with at least one resolved role are visited; the Roles value of
					// the other items is not set here.
					foreach (long jobId in roles.Keys)
					{
						DocumentEntityReplicationItem<long> item = mapJobs[jobId];
						List<string> jobRoles = roles[jobId];
						if (jobRoles == null || jobRoles.Count == 0)
						{
							item.Roles = null;
						}
						else
						{
							item.Roles = jobRoles.ToArray();
						}
					}

					#endregion

					break;

					#endregion
				}

				// This type can be counted and stamped on the source, but this step rejects it
				// with NotImplementedException.
				case "incidents-jobs":
					throw new NotImplementedException("Does not not how to process incidents related to jobs");

				// These types carry no related rows, so their items are sent as loaded.
				case "incidents":
				case "transactions":
				case "servercounters-day":
				case "queuescounters-day":
					// nothing to do for these types
					break;

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceProcessItemsInfo)");
			}
		}

		/// <summary>
		/// Builds an update that stamps part of the batch with the Corrupted flag, so that those
		/// rows leave the pending set instead of being retried. Only documents and incidents are
		/// supported.
		/// </summary>
		protected override ISqlQuery InternalSourceMarkCorruptedItems(DataReplicationContext context, List<IDataReplicationItem> items, int offset, int count)
		{
			switch (context.What)
			{
				case "documents":
				{
					long[] ids = new long[count];
					// Takes count items starting at offset. For example, offset 10 and count 3
					// mark items 10, 11 and 12 by their ids.
					for (int i = 0; i < count; i++)
					{
						ids[i] = ((DocumentEntityReplicationItem<long>)items[i + offset]).Id;
					}

					SqlUpdateQuery mark = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Documents);
					mark.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Corrupted);
					mark.AddWhereIN("docID", ids);
					return mark;
				}

				case "incidents":
				case "incidents-jobs":
				{
					long[] ids = new long[count];
					for (int i = 0; i < count; i++)
					{
						// Incident ids are read from the wrapped entity, which must be an
						// IdentityBasedEntityInfo for the cast to succeed.
						ids[i] = ((IdentityBasedEntityInfo)((SimpleEntityReplicationItem)items[i + offset]).Entity).Id;
					}

					SqlUpdateQuery mark = this.Repository.Proxy.CreateUpdateQuery(this.Repository.Incidents);
					mark.AddSetValue("incMOVED", DataReplicationManager.MovedFlags.Corrupted);
					mark.AddWhereIN("incID", ids);
					return mark;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceMarkCorruptedItems)");
			}
		}

		/// <summary>
		/// Re-stamps every source row still carrying this pass's serial with the Moved flag. Rows
		/// already marked Corrupted no longer match and keep that flag. The update works from the
		/// column, not from the items list.
		/// </summary>
		protected override ISqlQuery InternalSourcePrepareForCommit(DataReplicationContext context, int movedSerial, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "documents":
				{
					SqlUpdateQuery finalizeDocs = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
					finalizeDocs.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Moved);
					finalizeDocs.AddWhereEQ("docMOVED", movedSerial);
					return finalizeDocs;
				}

				case "incidents":
				case "incidents-jobs":
				{
					SqlUpdateQuery finalizeIncs = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
					finalizeIncs.AddSetValue("incMOVED", DataReplicationManager.MovedFlags.Moved);
					finalizeIncs.AddWhereEQ("incMOVED", movedSerial);
					return finalizeIncs;
				}

				case "servercounters-day":
				{
					SqlUpdateQuery finalizeCounters = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
					finalizeCounters.AddSetValue("cntMOVED", DataReplicationManager.MovedFlags.Moved);
					finalizeCounters.AddWhereEQ("cntMOVED", movedSerial);
					return finalizeCounters;
				}

				case "queuescounters-day":
				{
					SqlUpdateQuery finalizeCounters = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
					finalizeCounters.AddSetValue("cntMOVED", DataReplicationManager.MovedFlags.Moved);
					finalizeCounters.AddWhereEQ("cntMOVED", movedSerial);
					return finalizeCounters;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareFinalCommit)");
			}
		}

		/// <summary>
		/// Builds a batch delete of at most BatchSize source rows, using the same filters as the
		/// count and prepare steps. It supports documents, incidents-all, transactions and both
		/// plain counter types.
		/// </summary>
		protected override ISqlQuery InternalSourceDeleteItems(DataReplicationContext context, int movedSerial)
		{

			switch (context.What)
			{
				case "documents":
					{
						// Same two-part shape as the PostgreSQL prepare step: a limited id select
						// inlined into the delete's IN clause.
						if (this.Proxy.IsPostgreSQL)
						{
							#region PostgreSQL

							//these databases have billions of records, so that we cannot afford to have a stupid query plan!
							//if we use a delete with the predicate "docID IN (SELECT docID FROM documents WHERE x=1 LIMIT 1000)", PostgreSQL seems to want to
							//scan the table once for every item to delete...so we have to do it manually..


							//generate a select query

							SqlSelectQuery selectDocs = this.Proxy.CreateSelectQuery("docID", this.Repository.Documents);
							AddFiltersToSourceQuery(selectDocs, context, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
							// With a serial of 250 or more only rows stamped with that serial are
							// deleted. Below 250, unstamped rows are deleted as well; at zero or
							// less the moved state is ignored.
							selectDocs.Count = context.Settings.BatchSize;

							//generate the delete.

							SqlDeleteQuery deleteDocs = this.Proxy.CreateDeleteQuery(this.Repository.Documents);
							deleteDocs.AddWhere("docID IN (" + selectDocs.RawSql + ")");

							return deleteDocs;

							#endregion
						}

						#region Default
						{
							// The generic form puts the batch limit on the delete statement
							// itself.
							SqlDeleteQuery deleteDocs = CreateSourceDeletingQuery(context, this.Repository.Documents, "docQSITE", "docDATEOPERATION", "docMOVED", movedSerial);
							deleteDocs.Count = context.Settings.BatchSize;

							return deleteDocs;
						}
						#endregion
					}

				// Unlike the count cases for incidents and incidents-jobs, no document id
				// condition is added, so incidents of both kinds are deleted.
				case "incidents-all":
					if (this.Proxy.IsPostgreSQL)
					{
						#region PostgreSQL

						//these databases have billions of records, so that we cannot afford to have a stupid query plan!
						//if we use a delete with the predicate "incID IN (SELECT incID FROM incidents WHERE x=1 LIMIT 1000)", PostgreSQL seems to want to
						//scan the table once for every item to delete...so we have to do it manually..


						//generate a select query

						SqlSelectQuery selectIncs = this.Proxy.CreateSelectQuery("incID", this.Repository.Incidents);
						AddFiltersToSourceQuery(selectIncs, context, "incQSITE", "incDATE", "incMOVED", movedSerial);
						selectIncs.Count = context.Settings.BatchSize;

						//generate the delete.

						SqlDeleteQuery deleteIncs = this.Proxy.CreateDeleteQuery(this.Repository.Incidents);
						deleteIncs.AddWhere("incID IN (" + selectIncs.RawSql + ")");

						return deleteIncs;

						#endregion
					}

					#region Default
				{
					SqlDeleteQuery deleteIncs = CreateSourceDeletingQuery(context, this.Repository.Incidents, "incQSITE", "incDATE", "incMOVED", movedSerial);
					deleteIncs.Count = context.Settings.BatchSize;

					return deleteIncs;
				}
				#endregion

				case "transactions":
					if (this.Proxy.IsPostgreSQL)
					{
						#region PostgreSQL

						//these databases have billions of records, so that we cannot afford to have a stupid query plan!
						//if we use a delete with the predicate "trID IN (SELECT trID FROM transactions WHERE x=1 LIMIT 1000)", PostgreSQL seems to want to
						//scan the table once for every item to delete...so we have to do it manually..


						//generate a select query

						SqlSelectQuery selectTrans = this.Proxy.CreateSelectQuery("trID", this.Repository.Transactions);
						// A null server column is passed for transactions, so RestrictToServer
						// does not narrow the delete.
						AddFiltersToSourceQuery(selectTrans, context, null, "trDATE", "trMOVED", movedSerial);
						selectTrans.Count = context.Settings.BatchSize;

						//generate the delete.

						SqlDeleteQuery deleteTrans = this.Proxy.CreateDeleteQuery(this.Repository.Transactions);
						deleteTrans.AddWhere("trID IN (" + selectTrans.RawSql + ")");

						return deleteTrans;

						#endregion
					}

					#region Default
				{
					SqlDeleteQuery deleteTrans = CreateSourceDeletingQuery(context, this.Repository.Transactions, null, "trDATE", "trMOVED", movedSerial);
					deleteTrans.Count = context.Settings.BatchSize;

					return deleteTrans;
				}
				#endregion

				case "servercounters":
					if (this.Proxy.IsPostgreSQL)
					{
						#region PostgreSQL

						// Counter tables are matched through their oid column in the subselect and
						// in the delete.
						SqlSelectQuery selectScs = this.Proxy.CreateSelectQuery("oid", this.Repository.ServerCounters);
						AddFiltersToSourceQuery(selectScs, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						selectScs.Count = context.Settings.BatchSize;

						SqlDeleteQuery deleteScs = this.Proxy.CreateDeleteQuery(this.Repository.ServerCounters);
						deleteScs.AddWhere("oid IN (" + selectScs.RawSql + ")");

						return deleteScs;

						#endregion
					}

					#region Default
				{
					SqlDeleteQuery deleteScs = CreateSourceDeletingQuery(context, this.Repository.ServerCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					deleteScs.Count = context.Settings.BatchSize;

					return deleteScs;
				}
				#endregion

				case "queuescounters":
					if (this.Proxy.IsPostgreSQL)
					{
						#region PostgreSQL

						SqlSelectQuery selectQcs = this.Proxy.CreateSelectQuery("oid", this.Repository.QueueCounters);
						AddFiltersToSourceQuery(selectQcs, context, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
						selectQcs.Count = context.Settings.BatchSize;

						SqlDeleteQuery deleteQcs = this.Proxy.CreateDeleteQuery(this.Repository.QueueCounters);
						deleteQcs.AddWhere("oid IN (" + selectQcs.RawSql + ")");

						return deleteQcs;

						#endregion
					}

					#region Default
				{
					SqlDeleteQuery deleteQcs = CreateSourceDeletingQuery(context, this.Repository.QueueCounters, "cntSERVER", "cntDATE", "cntMOVED", movedSerial);
					deleteQcs.Count = context.Settings.BatchSize;

					return deleteQcs;
				}
				#endregion

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceDeleteItems)");
			}
		}

		/// <summary>
		/// Runs cleanup directly after deletions instead of returning a query. Only documents need
		/// it; every other name falls through the switch and nothing happens.
		/// </summary>
		protected override void InternalSourcePostDeleteItems(DataReplicationContext context)
		{
			switch (context.What)
			{
				case "documents":
					{
						#region Cleanup Orphans

						// Left-joins members to documents and keeps the document ids that no
						// longer exist, which are the members left behind by deleted documents.
						SqlSelectQuery sourceOrphanMembers = new SqlSelectQuery(this.Repository.Proxy.Type, "DISTINCT mbrDOC", this.Repository.Members.TableName);
						sourceOrphanMembers.AddJoin("LEFT JOIN", this.Repository.Documents, "mbrDOC", "docID");
						sourceOrphanMembers.AddWhereNULL("docID");

						SqlDeleteQuery deleteMembers = this.Repository.Proxy.CreateDeleteQuery(this.Repository.Members);
						// The subquery form removes all orphan members in one statement, whatever
						// the batch size was.
						deleteMembers.AddWhere("mbrDOC IN " + sourceOrphanMembers.ToSubQuery(String.Empty));
						this.Repository.ExecuteNonQuery(deleteMembers);

						#endregion
						break;
					}

			}
		}

		/// <summary>
		/// Inserts a received batch into the target. Each item is recast to the local entity type,
		/// tagged and checked. Items that fail the check are recorded by their index in failures
		/// and skipped, and the rest are written with one InsertMultiple call.
		/// </summary>
		protected override void InternalTargetInsertItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int docMovedSerial, List<int> failures)
		{
			int i;

			switch (context.What)
			{
				case "documents":
				{
					#region Documents

					// Only the first item's type is checked, as a guard against a batch of the
					// wrong type. An empty list makes items[0] throw.
					if (!(items[0] is DocumentEntityReplicationItem<long>))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
					}

					List<Document42Entity> docs = new List<Document42Entity>(items.Count);

					for (i = 0; i < items.Count; i++)
					{
						#region Load & Prepare entity

						var item = (DocumentEntityReplicationItem<long>)items[i];
						// The context's converter turns the source entity into this database's
						// entity type.
						var doc = item.Recast<Document42Entity>(context.Converter);

						doc.TransactionId = null; //Note: clear transaction!
						// SourceId keeps the source document id, which
						// InternalTargetPostProcessItemsInfo uses to find the new row again.
						doc.SourceId = item.Id; //Note: point out the original Source document id!
						// The tag is the serial plus 100. For example, serial 5 tags rows 105;
						// post-processing and the final commit look rows up by the same value.
						doc.MovedFlag = docMovedSerial + 100; //Note: remember the moved serial number

						try
						{
							doc.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning("Cannot insert replicated item: " + e.Message);
							// The index recorded is the position in items, not a database id, so
							// the caller can match failures to the list it sent.
							failures.Add(i);
							continue;
						}

						#endregion

						docs.Add(doc);
					}

					// A batch in which every item failed the check issues no insert.
					if (docs.Count > 0)
					{
						this.Repository.Documents.InsertMultiple(docs);
					}

					break;

					#endregion
				}

				case "incidents":
				{
					#region Incidents

					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
					}

					List<Incident42Entity> incs = new List<Incident42Entity>(items.Count);

					for (i = 0; i < items.Count; i++)
					{
						#region Load & Prepare entity

						var item = (SimpleEntityReplicationItem)items[i];
						var inc = item.Recast<Incident42Entity>(context.Converter);

						// The document id is cleared because the new target id of the parent
						// document is not available at this point.
						inc.DocId = null; //Note: clear job reference for child incident (impossible to know the new document id)
						inc.Title = null; //Note: will be recomputed on insert!
						inc.SourceId = ((IdentityBasedEntityInfo)item.Entity).Id; //Note: point out the original Source incident id!
						inc.MovedFlag = docMovedSerial + 100; //Note: remember the moved serial number

						try
						{
							inc.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning("Cannot insert replicated item: " + e.Message);
							failures.Add(i);
							continue;
						}

						#endregion

						incs.Add(inc);
					}

					if (incs.Count > 0)
					{
						this.Repository.Incidents.InsertMultiple(incs);
					}

					break;

					#endregion
				}

				case "incidents-jobs":
					throw new NotImplementedException("Does not know how to insert incidents related to jobs in target db");

				case "servercounters-day":
				{
					#region Server Counters Day

					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
					}

					List<ServerCounter42Entity> counters = new List<ServerCounter42Entity>(items.Count);
					for (i = 0; i < items.Count; i++)
					{
						#region Load & Prepare entity

						var item = (SimpleEntityReplicationItem)items[i];
						var counter = item.Recast<ServerCounter42Entity>(context.Converter);

						// Counters need no other change than the tag.
						counter.MovedFlag = docMovedSerial + 100; // mark as 'moved'

						try
						{
							counter.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning("Cannot insert replicated item: " + e.Message);
							failures.Add(i);
							continue;
						}

						#endregion

						counters.Add(counter);
					}

					if (counters.Count > 0)
					{
						this.Repository.ServerCounters.InsertMultiple(counters);
					}

					break;

					#endregion
				}

				case "queuescounters-day":
				{
					#region Queue Counters Day

					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Wrong type of replication items for " + context.What, nameof(items));
					}

					List<QueueCounter42Entity> counters = new List<QueueCounter42Entity>(items.Count);
					for (i = 0; i < items.Count; i++)
					{
						#region Load & Prepare entity

						var item = (SimpleEntityReplicationItem)items[i];
						var counter = item.Recast<QueueCounter42Entity>(context.Converter);

						counter.MovedFlag = docMovedSerial + 100; // mark as 'moved'

						try
						{
							counter.VerifyConstraints();
						}
						catch (InvalidOperationException e)
						{
							Sioux.Warning("Cannot insert replicated item: " + e.Message);
							failures.Add(i);
							continue;
						}

						#endregion

						counters.Add(counter);
					}

					if (counters.Count > 0)
					{
						this.Repository.QueueCounters.InsertMultiple(counters);
					}

					break;

					#endregion
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetInsertItemsInfo)");
			}
		}

		/// <summary>
		/// After documents are inserted, recreates their member rows in the target from the role
		/// names carried by each item. Nothing is done unless roles are copied; other types need no
		/// post-processing.
		/// </summary>
		protected override void InternalTargetPostProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int docMovedSerial, List<int> failures)
		{
			switch (context.What)
			{
				case "documents":
					{
						#region Documents

						if (!(items[0] is DocumentEntityReplicationItem<long>))
						{
							throw new ArgumentException("Wrong type of replication items", nameof(items));
						}

						if (context.Settings.ProcessRoles == DataReplicationCopyMode.CreateData)
						{ // must rebuild roles for inserted jobs

							#region Rebuild members

							//get ids => Id map
							Dictionary<long, long> documentIds = new Dictionary<long, long>();

							// Reads back the rows of this pass by their serial-plus-100 tag,
							// mapping each source id to its new target id.
							SqlSelectQuery sourceDocs = this.Repository.Proxy.CreateSelectQuery("docID, docSOURCEID", this.Repository.Documents);
							sourceDocs.AddWhereEQ("docMOVED", 100 + docMovedSerial); //docMovedSerial replaced with docMovedSerial + 100
							if (Sioux.IsDebug && context.Settings.LogAllRequests)
							{
								Sioux.Debug("ReadBackDocIds: " + sourceDocs.RawSql);
							}
							using (var reader = this.Repository.ExecuteReader(sourceDocs))
							{
								while (reader.Read())
								{
									long id = SqlHelper.GetFieldLong(reader, 0);
									long sourceId = SqlHelper.GetFieldLong(reader, 1);
									// Rows with a zero or negative id or source id are left out of
									// the map.
									if (sourceId > 0 && id > 0)
									{
										// If two rows share a source id, the later row read
										// replaces the earlier one.
										documentIds[sourceId] = id;
									}
								}
							}
							if (Sioux.IsDebug && context.Settings.LogAllRequests)
							{
								Sioux.Debug($"ReadBackDocIds: found {documentIds.Count} hits");
							}

							//prepare members...
							List<Member42Entity> members = new List<Member42Entity>(items.Count);
							foreach (DocumentEntityReplicationItem<long> item in items)
							{
								long realId;
								// Items whose document was not found, such as those that failed
								// VerifyConstraints on insert, get no members.
								if (item != null && documentIds.TryGetValue(item.Id, out realId))
								{ //found newly created job
									var roles = item.Roles;
									if (roles != null && roles.Length > 0)
									{ //and has roles
										foreach (string role in roles)
										{
											if (role != null)
											{
												long roleId;
												// Role names are resolved against this endpoint's
												// own cache, so the target's roles must already be
												// synchronised and cached.
												if (this.Cache.RolesByName.TryGetValue(role, out Role42Entity entity))
												{
													roleId = entity.Id;
												}
												else
												{ //target must have the same Roles data than source!
													roleId = 0;
												}
												// Names with no matching target role give 0 and are
												// skipped rather than creating a member with an
												// invalid role.
												if (roleId > 0)
												{ //role exists and has an id
													// For example, source document 42 inserted as 1001
													// with role "x", whose target id is 3, yields a
													// member with DocId 1001 and RoleId 3.
													members.Add(new Member42Entity { DocId = realId, RoleId = roleId });
												}
											}
										}
									}
								}
							}
							if (members.Count > 0)
							{
								if (Sioux.IsDebug && context.Settings.LogAllRequests)
								{
									Sioux.Debug($"BulkInsertMembers: {members.Count:N0} item(s)");
								}
								//save...
								this.Repository.Members.InsertMultiple(members);
							}
							break;

							#endregion
						}

						break;

						#endregion
					}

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
		/// Clears the serial-plus-100 tag from every target row of this pass by setting the moved
		/// column to NULL, which ends the pass on the target.
		/// </summary>
		protected override SqlUpdateQuery InternalTargetPrepareFinalCommit(DataReplicationContext context, int docMovedSerial)
		{
			switch (context.What)
			{
				case "documents":
					{
						SqlUpdateQuery finalizeDocs = this.Proxy.CreateUpdateQuery(this.Repository.Documents);
						finalizeDocs.AddWhereEQ("docMOVED", docMovedSerial + 100);
						finalizeDocs.AddSetNULL("docMOVED");
						return finalizeDocs;
					}

				case "incidents": 
				case "incidents-jobs":
				{
					SqlUpdateQuery finalizeIncs = this.Proxy.CreateUpdateQuery(this.Repository.Incidents);
					finalizeIncs.AddWhereEQ("incMOVED", docMovedSerial + 100);
					finalizeIncs.AddSetNULL("incMOVED");
					return finalizeIncs;
				}

				case "servercounters-day":
				{
					SqlUpdateQuery finalizeCounters = this.Proxy.CreateUpdateQuery(this.Repository.ServerCounters);
					finalizeCounters.AddWhereEQ("cntMOVED", docMovedSerial + 100);
					finalizeCounters.AddSetNULL("cntMOVED");
					return finalizeCounters;
				}

				case "queuescounters-day":
				{
					SqlUpdateQuery finalizeCounters = this.Proxy.CreateUpdateQuery(this.Repository.QueueCounters);
					finalizeCounters.AddWhereEQ("cntMOVED", docMovedSerial + 100);
					finalizeCounters.AddSetNULL("cntMOVED");
					return finalizeCounters;

				}
				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetPrepareFinalCommit)");
			}
		}

		/// <summary>
		/// Returns the newest date among documents (docDATEOPERATION) and server counters
		/// (cntDATE). When both tables are empty it returns DateTime.MinValue.
		/// </summary>
		protected override DateTime InternalGetTimeDimensionMax(DataReplicationContext context, SqlDataReplicationTransaction transaction)
		{
			DateTime max = DateTime.MinValue;

			SqlSelectQuery query = this.Proxy.CreateSelectQuery("max(docDATEOPERATION)", this.Repository.Documents);
			var dateDoc = this.Repository.ExecuteScalar(query);
			// A NULL from max() on an empty table becomes MinValue here, so it never wins the
			// comparison.
			DateTime maxDoc = SqlHelper.ObjectToDateTime(dateDoc, DateTime.MinValue);
			if (maxDoc > max)
			{
				max = maxDoc;
			}

			query = this.Proxy.CreateSelectQuery("max(cntDATE)", this.Repository.ServerCounters);
			var dateCnt = this.Repository.ExecuteScalar(query);
			DateTime maxCnt = SqlHelper.ObjectToDateTime(dateCnt, DateTime.MinValue);
			if (maxCnt > max)
			{
				max = maxCnt;
			}

			return max;
		}

		protected override void InternalTargetPrepareTimeDimension(DataReplicationContext context, SqlDataReplicationTransaction transaction, DateTime fromDate, DateTime untilDate, List<IEntityInfo> list)
		{
			// The time dimension is not prepared by this endpoint; any call throws
			// NotSupportedException.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Compares the source's roles with the target's and adds to missing every source role
		/// whose filter text does not exist in the target. Matching is done on the filter text
		/// because role ids differ between the databases.
		/// </summary>
		protected override void InternalTargetGetMissingItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items, List<IDataReplicationItem> missing)
		{
			switch (context.What)
			{
				case "roles":
					{
						#region Synch Roles

						//get list of Roles present in db
						var query = this.Repository.Roles.SelectAll();
						var found = query.Execute();
						if (Sioux.IsDebug && context.Settings.LogAllRequests)
						{
							Sioux.Debug($"Target has {found.Count:N0} role entries");
						}

						// The target's roles are keyed by Filter, the same key that the role cache
						// and member rebuilding use.
						var dic = found.MapByKey(x => x.Filter);

						//Add missing roles
						foreach (SimpleEntityReplicationItem item in items)
						{
							if (item != null)
							{
								var role = item.Recast<Role42Entity>(context.Converter);
								if (role != null)
								{
									// A role already present under the same filter is not sent
									// again, even if its other fields differ.
									if (!dic.ContainsKey(role.Filter))
									{ // missing role! add

										// The original item is added, not the recast role, so it
										// can be passed back for insertion unchanged.
										missing.Add(item);
									}
								}
							}
						}

						#endregion
						break;
					}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetGetMissingItems)");
			}
		}

		/// <summary>
		/// Sends every source role as a synchronisation item; no filters apply to roles.
		/// </summary>
		protected override void InternalSourceGetSynchItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "roles":
				{
					#region Synch Roles

					foreach (var role in this.Repository.Roles.SelectAll().ToList())
					{
						items.Add(new SimpleEntityReplicationItem(role, context.What));
					}

					#endregion
					break;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceGetSynchItems)");
			}
		}

		/// <summary>
		/// Inserts the synchronised roles into the target. Only the first item's type is checked
		/// before every item is cast.
		/// </summary>
		protected override void InternalTargetInsertSynchedItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "roles":
				{
					#region Synch Roles

					// An empty list makes items[0] throw before anything is inserted.
					if (!(items[0] is SimpleEntityReplicationItem))
					{
						throw new ArgumentException("Received a list of " + TypeHelper.GetFriendlyName(items[0].GetType()) + " instead of expected SynchroDataItem for dimension " + context.What, nameof(items));
					}

					List<Role42Entity> roles = new List<Role42Entity>(items.Count);
					foreach (var item in items)
					{
						roles.Add(((SimpleEntityReplicationItem)item).Recast<Role42Entity>(context.Converter));
					}
					this.Repository.Roles.InsertMultiple(roles);

					// The cache is reloaded after the insert so that member rebuilding can look up
					// the new roles by their filter text.
					this.UpdateRolesCache();

					#endregion
					break;
				}

				default:
					throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalTargetInsertSynchedItems)");
			}
		}
	}
}
