/*
 * Exposes a version 4.1 statistics SQL database as a source for data replication. Target mode is
 * rejected, and most target operations throw. Connecting checks the database version and loads
 * every role into a local cache. Document batches are tracked through the docMOVED column: a batch
 * is tagged with a serial, its rows are read by that serial, and later queries mark, finalize or
 * delete rows by that same serial. Most methods return a query for the caller to run, while the
 * read methods fill the lists they are given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Renvolia;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Data.Replication;
using Renvolia.Data.Replication.Sql;
using Renvolia.Diagnostics;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Statistics.Entities.Legacy;

namespace Renvolia.Watchdoc.Statistics.Replication
{

	/// <summary>
	/// Roles live in a separate table, so document items get their role filters from the member
	/// rows through the role cache.
	/// </summary>
	public sealed class Legacy41SqlEndPoint : SqlDataReplicationEndPoint
	{

		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "Legacy41SqlEndPoint");

		/// <summary>
		/// Keeps two maps over the same roles. AddRole overwrites existing keys, so two roles that
		/// share a Filter leave only the last one added in RolesByName.
		/// </summary>
		internal sealed class LocalCache
		{
			public Dictionary<long, Role41Entity> RolesById = new Dictionary<long, Role41Entity>();
			public Dictionary<string, Role41Entity> RolesByName = new Dictionary<string, Role41Entity>();

			public void Clear()
			{
				this.RolesById.Clear();
				this.RolesByName.Clear();
			}

			public void AddRole(Role41Entity role)
			{
				this.RolesById[role.Id] = role;
				this.RolesByName[role.Filter] = role;
			}

		}

		internal LocalCache Cache { get; } = new LocalCache();

		/// <summary>
		/// Rebuilds the cache from scratch with a full select of the roles table. It is called on
		/// connect and again whenever a role id is missing from the cache.
		/// </summary>
		public void UpdateRolesCache()
		{
			Cache.Clear();
			foreach (Role41Entity role in Repository.Roles.SelectAll().Execute())
			{
				Cache.AddRole(role);
			}
		}

		/// <summary>
		/// Throws when isSource is false, so an instance of this endpoint is always a source.
		/// </summary>
		public Legacy41SqlEndPoint(Watchdoc41SqlRepository repository, bool isSource)
			: base(repository, isSource)
		{
			if (!isSource)
			{
				throw new ArgumentException("This end point only support Source mode");
			}
			this.Repository = repository;
		}

		public Legacy41SqlEndPoint(SqlProxy proxy, bool isSource)
			: this(new Watchdoc41SqlRepository(proxy), isSource)
		{
		}

		/// <summary>Référentiel utilisé pour accéder à la base de données</summary>
		public new Watchdoc41SqlRepository Repository { get; }

		protected override void InternalConnect()
		{
			if (!IsSource) throw new InvalidOperationException("Target mode is not supported by this end point");

			StatCollector.StatsCheckDbStatus status;

			// vérifie si la base est actuellement ouverte
			StatCollector.CheckDB(Proxy, this.Repository.Connection, keepOpened: true, status: out status);
			// Unknown means the database is not recognised as a statistics database at all. Any
			// other version that is not 4.1 gets a separate error.
			if (status.Version == StatDbVersion.Unknown)
			{
				throw new InvalidOperationException("Database " + Proxy.SecuredConnectionString + " is invalid. Please ensure that it is a Statistics database of version 4.1");
			}
			if (status.Version != StatDbVersion.Version41)
			{
				throw new InvalidOperationException($"Database {Proxy.SecuredConnectionString} version {status.Version} is not supported for data replication!");
			}

			// Loads the roles here so that InternalSourceProcessItemsInfo can resolve role ids
			// without querying the roles table for each row.
			UpdateRolesCache();
		}

		protected override void InternalDisconnect()
		{
			Cache?.Clear();
		}

		/// <summary>
		/// Counts the candidate documents. The date limit takes Threshold first and falls back to
		/// BeforeDate, and MinValue or MaxValue means no date filter.
		/// </summary>
		protected override ISqlQuery InternalSourceEstimateRemainingCount(DataReplicationContext context, int docMovedSerial)
		{
			if (context.What != "documents") throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceEstimateRemainingCount)");

			var query = Proxy.CreateSelectQuery("count(*)", Repository.Documents);
			DateTime? limit = context.Threshold ?? context.Settings.BeforeDate;
			if (limit != null && limit.Value != DateTime.MinValue && limit.Value != DateTime.MaxValue)
			{
				query.AddWhereLE("docDATEOPERATION", limit.Value);
			}
			// A serial of 250 or more counts only the rows already tagged with it. For example,
			// 300 gives docMOVED=300, while 5 also counts untagged rows (NULL or 0) as well as
			// those tagged 5.
			if (docMovedSerial >= 250)
			{
				query.AddWhereEQ("docMOVED", docMovedSerial);
			}
			else
			{
				query.AddWhere("(docMOVED IS NULL OR docMOVED=0 OR docMOVED=" + docMovedSerial.ToString() + ")");
			}
			if (!string.IsNullOrEmpty(context.Settings.RestrictToServer))
			{
				query.AddWhereEQ("docQSITE", context.Settings.RestrictToServer, ignoreCase: true);
			}
			return query;
		}

		/// <summary>
		/// Tags the next batch by setting docMOVED to the serial on untagged rows or rows already
		/// at that serial. Only BeforeDate limits the dates here, not Threshold.
		/// </summary>
		protected override ISqlQuery InternalSourcePrepareAndCount(DataReplicationContext context, int docMovedSerial)
		{
			if (context.What != "documents") throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareAndCount)");

			var query = Proxy.CreateUpdateQuery(Repository.Documents);
			query.AddSetValue("docMOVED", docMovedSerial);
			if (context.Settings.BeforeDate.HasValue)
			{
				query.AddWhereLE("docDATEOPERATION", context.Settings.BeforeDate.Value);
			}
			query.AddWhere("(docMOVED IS NULL OR docMOVED=0 OR docMOVED=" + docMovedSerial.ToString() + ")");
			if (!string.IsNullOrEmpty(context.Settings.RestrictToServer))
			{
				query.AddWhereEQ("docQSITE", context.Settings.RestrictToServer, ignoreCase: true);
			}
			// Caps the update at BatchSize rows, so a single call tags at most one batch.
			query.Count = context.Settings.BatchSize;

			return query;
		}

		/// <summary>
		/// Reads every document currently tagged with the serial and appends one item to the
		/// caller's list per document, keyed by docID.
		/// </summary>
		protected override void InternalSourceGetItemsInfo(DataReplicationContext context, SqlDataReplicationTransaction transaction, int docMovedSerial, List<IDataReplicationItem> items)
		{
			if (context.What != "documents") throw new NotSupportedException($"Data type '{context.What}' is not supported (InternalSourceGetItemsInfo)");

			var query = Proxy.CreateSelectQuery("*", Repository.Documents);
			query.AddWhereEQ("docMOVED", docMovedSerial);
			if (!string.IsNullOrEmpty(context.Settings.RestrictToServer))
			{
				query.AddWhereEQ("docQSITE", context.Settings.RestrictToServer, ignoreCase: true);
			}
			if (Sioux.IsDebug && context.Settings.LogAllRequests)
			{
				Sioux.Debug($"GetDocumentsInfo: {query}");
			}
			using (var reader = this.Repository.ExecuteReader(query, CommandBehavior.Default))
			{
				while (reader.Read())
				{
					var doc = this.Repository.Documents.LoadItem(reader);
					items.Add(new DocumentEntityReplicationItem<long>(doc, "documents", doc.Id));
				}
			}
			if (Sioux.IsDebug && context.Settings.LogAllRequests)
			{
				Sioux.Debug($"GetDocumentsInfo: returned {items.Count} result(s)");
			}
		}
		/// <summary>
		/// Attaches role filters to the document items, but only when ProcessRoles is Replicate.
		/// Every item must be a DocumentEntityReplicationItem&lt;long&gt;, or the foreach cast
		/// throws.
		/// </summary>
		protected override void InternalSourceProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int docMovedSerial)
		{
			if (context.What != "documents") throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceProcessItemsInfo)");

			// cache pour pas avoir à rescanner la liste à chaque fois
			var dict = new Dictionary<long, DocumentEntityReplicationItem<long>>(items.Count);
			// A duplicate document id throws here, because Dictionary.Add rejects repeated keys.
			foreach (DocumentEntityReplicationItem<long> item in items)
			{
				dict.Add(item.Id, item);
			}

			if (context.Settings.ProcessRoles == DataReplicationCopyMode.Replicate)
			{
				// Joins members to documents by serial alone, with no server filter. Rows whose
				// document is not in the dictionary are skipped below.
				var query = Repository.Proxy.CreateSelectQuery(
					"M.mbrDOC, M.mbrROLE",
					Repository.Members.TableName + " as M, " + Repository.Documents.TableName + " as D"
				);
				query.AddWhereEQ("D.docMOVED", docMovedSerial);
				query.AddWhere("M.mbrDOC = D.docID");
				if (Sioux.IsDebug && context.Settings.LogAllRequests)
				{
					Sioux.Debug("GetMembersInfo: " + query.RawSql);
				}
				var roleFiltersByDocId = new Dictionary<long, List<string>>(items.Count);
				int linescount = 0;
				using (var reader = Repository.ExecuteReader(query, CommandBehavior.Default))
				{
					while (reader.Read())
					{
						linescount++;
						long docId = SqlHelper.GetFieldLong(reader, 0, 0);
						long roleId = SqlHelper.GetFieldLong(reader, 1, 0);
						if (dict.TryGetValue(docId, out DocumentEntityReplicationItem<long> item))
						{
							Role41Entity role;
							// A role id missing from the cache triggers a full reload. If the id
							// is still unknown after that, the member row is dropped.
							if (!Cache.RolesById.TryGetValue(roleId, out role))
							{ // le rôle est peut être inconnu de notre cache local => on met à jour maintenant
								UpdateRolesCache();
								if (!Cache.RolesById.TryGetValue(roleId, out role))
								{
									continue;
								}
							}

							if (!roleFiltersByDocId.TryGetValue(docId, out var names))
							{
								names = new List<string>();
								roleFiltersByDocId.Add(docId, names);
							}
							names.Add(role.Filter);
						}
					}
				}
				if (Sioux.IsDebug && context.Settings.LogAllRequests)
				{
					Sioux.Debug($"GetMembersInfo: returned {linescount} lines(s) referencing {roleFiltersByDocId.Count} job(s)");
				}
				// Only documents that have at least one resolved role are updated. Other items
				// keep whatever Roles value they already had.
				foreach (long docId in roleFiltersByDocId.Keys)
				{
					DocumentEntityReplicationItem<long> item = dict[docId];
					List<string> names = roleFiltersByDocId[docId];

					item.Roles = names == null || names.Count == 0 ? null : names.ToArray();
				}

			}
		}

		/// <summary>
		/// Builds an update that flags a slice of the items as Corrupted by id. For example, offset
		/// 10 and count 3 take items 10, 11 and 12. offset + count must not exceed items.Count.
		/// </summary>
		protected override ISqlQuery InternalSourceMarkCorruptedItems(DataReplicationContext context, List<IDataReplicationItem> items, int offset, int count)
		{
			if (context.What != "documents") throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceMarkCorruptedItems)");

			long[] docIds = new long[count];
			for (int i = 0; i < count; i++) docIds[i] = ((DocumentEntityReplicationItem<long>) items[i + offset]).Id;
			var query = this.Repository.Proxy.CreateUpdateQuery(Repository.Documents);
			query.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Corrupted);
			query.AddWhereIN("docID", docIds);
			return query;
		}

		/// <summary>
		/// Moves every row still tagged with the serial to the Moved flag, within the optional
		/// server restriction.
		/// </summary>
		protected override ISqlQuery InternalSourcePrepareForCommit(DataReplicationContext context, int docMovedSerial, List<IDataReplicationItem> items)
		{
			if (context.What != "documents") throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourcePrepareFinalCommit)");

			var query = Proxy.CreateUpdateQuery(Repository.Documents);
			query.AddSetValue("docMOVED", DataReplicationManager.MovedFlags.Moved);
			query.AddWhereEQ("docMOVED", docMovedSerial);
			if (!string.IsNullOrEmpty(context.Settings.RestrictToServer))
			{
				query.AddWhereEQ("docQSITE", context.Settings.RestrictToServer, ignoreCase: true);
			}
			return query;
		}

		/// <summary>
		/// Uses the same Threshold-then-BeforeDate limit as the estimate. A serial of 0 adds no
		/// docMOVED filter, so every row within the date and server limits matches.
		/// </summary>
		protected override ISqlQuery InternalSourceDeleteItems(DataReplicationContext context, int docMovedSerial)
		{
			if (context.What != "documents") throw new NotSupportedException("Data type '" + context.What + "' is not supported (InternalSourceDeleteItems)");

			var query = Proxy.CreateDeleteQuery(Repository.Documents);
			DateTime? limit = context.Threshold ?? context.Settings.BeforeDate;
			if (limit != null && limit.Value != DateTime.MinValue && limit.Value != DateTime.MaxValue)
			{
				query.AddWhereLE("docDATEOPERATION", limit.Value);
			}
			if (docMovedSerial != 0)
			{
				query.AddWhereEQ("docMOVED", docMovedSerial);
			}
			if (!string.IsNullOrEmpty(context.Settings.RestrictToServer))
			{
				query.AddWhereEQ("docQSITE", context.Settings.RestrictToServer, ignoreCase: true);
			}
			return query;
		}

		/// <summary>
		/// Inserting into this endpoint is not supported, because it only works as a source.
		/// </summary>
		protected override void InternalTargetInsertItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int docMovedSerial, List<int> failures)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// A source delete needs no cleanup here, so this does nothing.
		/// </summary>
		protected override void InternalSourcePostDeleteItems(DataReplicationContext context)
		{
		}

		/// <summary>
		/// Returns the later of the newest document operation date and the newest server counter
		/// date. An empty table yields a null scalar, which becomes MinValue, so two empty tables
		/// return MinValue.
		/// </summary>
		protected override DateTime InternalGetTimeDimensionMax(DataReplicationContext context, SqlDataReplicationTransaction transaction)
		{
			DateTime lastDate = DateTime.MinValue;
			SqlSelectQuery query = Proxy.CreateSelectQuery("max(docDATEOPERATION)", Repository.Documents);
			object scalar = this.Repository.ExecuteScalar(query);
			var date = SqlHelper.ObjectToDateTime(scalar, DateTime.MinValue);
			if (date > lastDate) lastDate = date;
			query = Proxy.CreateSelectQuery("max(cntDATE)", Repository.ServerCounters);
			scalar = this.Repository.ExecuteScalar(query);
			date = SqlHelper.ObjectToDateTime(scalar, DateTime.MinValue);
			if (date > lastDate) lastDate = date;
			return lastDate;
		}

		/// <summary>
		/// Time dimensions are only prepared on a target, which this endpoint is not.
		/// </summary>
		protected override void InternalTargetPrepareTimeDimension(DataReplicationContext context, SqlDataReplicationTransaction transaction, DateTime fromDate, DateTime untilDate, List<IEntityInfo> list)
		{
			throw new NotSupportedException();
		}
		protected override SqlUpdateQuery InternalTargetPrepareFinalCommit(DataReplicationContext context, int docMovedSerial)
		{
			throw new NotSupportedException();
		}

		protected override void InternalTargetPostProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int docMovedSerial, List<int> failures)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Handles only "roles". It compares incoming roles to the existing ones by Filter and
		/// reports as missing each item whose Filter is not present yet.
		/// </summary>
		protected override void InternalTargetGetMissingItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items, List<IDataReplicationItem> missing)
		{
			switch (context.What)
			{
				case "roles":
				{
					var current = this.Repository.Roles.SelectAll().Execute();
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
					{
						Sioux.Debug($"Target has {current.Count} role entries");
					}
					var map = current.MapByKey(x => x.Filter);
					foreach (SimpleEntityReplicationItem item in items)
					{
						if (item == null) continue;
						// Items that are null, or that fail to convert to a role entity, are
						// skipped rather than reported.
						var entity = item.Recast<Role41Entity>(context.Converter);
						if (entity == null) continue;

						if (!map.ContainsKey(entity.Filter))
						{ // n'existe pas, doit être crée
							missing.Add(item);
						}
					}
					break;
				}
				default:
				{
					throw new NotSupportedException("Invalid item type '" + context.What + "'");
				}
			}
		}

		/// <summary>
		/// Supplies every role as a synchronisation item. Any other data type throws.
		/// </summary>
		protected override void InternalSourceGetSynchItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			switch (context.What)
			{
				case "roles":
				{
					foreach (var role in this.Repository.Roles.SelectAll().ToList())
					{
						items.Add(new SimpleEntityReplicationItem(role, context.What));
					}
					break;
				}
				default:
				{
					throw new NotSupportedException("Unknown item type '" + context.What + "'");
				}
			}
		}

		/// <summary>
		/// Synchronised items are only inserted on a target, so this always throws.
		/// </summary>
		protected override void InternalTargetInsertSynchedItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items)
		{
			throw new NotSupportedException();
		}
	}

}
