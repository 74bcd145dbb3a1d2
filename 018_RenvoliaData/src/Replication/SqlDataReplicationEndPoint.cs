/*
 * Moves rows between two SQL databases in batches, one endpoint acting as source and the other as
 * target, and defines the items, settings and transaction wrappers this movement uses. After
 * Connect, the caller opens a source or target transaction and hands it back through the
 * DataReplicationContext, where every data method checks it before working. On the source,
 * GetNextDataBatch selects and tracks a batch, reads it, lets the subclass enrich it, then marks
 * it as sent. On the target, InsertDataBatch writes the batch, retrying row by row after a primary
 * key violation on chronological data, then runs a final commit query. The SQL itself comes from
 * the abstract Internal* hooks that each concrete endpoint supplies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Renvolia.Collections.Caching;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Npgsql;
using Renvolia.Data.Entities;
using Renvolia.Data.Replication.Sql;

namespace Renvolia.Data.Replication
{
	#region Document

	/// <summary>
	/// Replication item for one entity, identified by a key and optionally carrying the roles and
	/// events attached to it.
	/// </summary>
	[DebuggerDisplay("What={m_what}, Id={Id}")]
	public sealed class DocumentEntityReplicationItem<TKey> : IDataReplicationItem
	{
		/// <summary>
		/// Only entity is checked for null; what and key are stored as given.
		/// </summary>
		public DocumentEntityReplicationItem(IEntityInfo entity, string what, TKey key)
		{
			Contract.NotNull(entity, nameof(entity));

			m_what = what;
			this.Id = key;

			this.Entity = entity;
		}

		/// <summary>
		/// The converter is used only when Entity is not already of the requested type; otherwise
		/// the same instance is cast and returned.
		/// </summary>
		public TEntityInfo Recast<TEntityInfo>(IEntityConverter converter) where TEntityInfo : IEntityInfo
		{
			return this.Entity is TEntityInfo ? (TEntityInfo)this.Entity : converter.Convert<TEntityInfo>(this.Entity);
		}

		public string What
		{
			get { return m_what; }
		}

		private readonly string m_what;

		/// <summary>Key of the entity</summary>
		public readonly TKey Id;

		/// <summary>Entity referenced by this document</summary>
		public readonly IEntityInfo Entity;

		/// <summary>Roles of the entity that own this document</summary>
		public string[] Roles;

		/// <summary>
		/// Stays null unless set through an object initializer, as DeserializeDocument does.
		/// </summary>
		public IEntityInfo[] Events;

		/// <summary>
		/// Reads What, Entity, Id, Roles and Events from a JSON object, then sets Roles and Events
		/// after construction because the constructor only takes entity, what and key.
		/// </summary>
		public static object DeserializeDocument(JsonValue value, Type type, ICrystalJsonTypeResolver resolver)
		{
			if (!value.IsMap) throw new InvalidOperationException("Only JsonObject are valid sources for deserializing SimpleEntityReplicationItem");

			var o = (JsonObject)value;

			var what = o.Get<string>("What");
			// A missing or null Entity fails the constructor's null check.
			var entity = o.Get<IEntityInfo>("Entity", resolver);
			var id = o.Get<TKey>("Id", resolver);
			var roles = o.Get<string[]>("Roles", resolver);
			var events = o.Get<IEntityInfo[]>("Events", resolver);

			return new DocumentEntityReplicationItem<TKey>(entity, what, id) { Roles = roles, Events = events };
		}

	}

	#endregion

	#region ValueData

	/// <summary>
	/// Données génériques contenant le résultat d'un requête SQL
	/// </summary>
	public sealed class ValueDataItem : IDataReplicationItem
	{

		public ValueDataItem(string value, string what)
		{
			m_value = value;
			m_what = what;
		}

		/// <summary>Type de données</summary>
		public string What
		{
			get { return m_what; }
		}

		/// <summary>Valeur (inconnue de la stratégie de réplication) de l'élément</summary>
		public string Value
		{
			get { return m_value; }
		}

		/// <summary>
		/// Consumes every remaining row of the reader, turning column 0 of each row into one item
		/// that shares the same what; the reader is not closed here, so the caller still owns it.
		/// </summary>
		public static void ReadAll(DbDataReader reader, string what, IList<IDataReplicationItem> items)
		{
			Contract.NotNull(reader, nameof(reader));
			Contract.NotNull(what, nameof(what));
			Contract.NotNull(items, nameof(items));

			while (reader.Read())
			{
				var value = SqlHelper.GetFieldString(reader, 0, null);
				items.Add(new ValueDataItem(value, what));
			}
		}

		private readonly string m_value;
		private readonly string m_what;

	}

	#endregion

	/// <summary>
	/// Tuning and filtering options read through context.Settings by the endpoints during a
	/// replication run.
	/// </summary>
	public sealed class DataReplicationSettings
	{
		/// <summary>
		/// Serial value handed to the hooks for a normal move; GetNextDataBatch and InsertDataBatch
		/// read MovedSerial directly, whatever the action.
		/// </summary>
		public const int DefaultMovedSerial = 1;

		/// <summary>
		/// Default lower bound for DateEpoch, which FillTimeDimension enforces on its start date.
		/// </summary>
		public static readonly DateTime Epoch2k = new DateTime(2000, 1, 1);

		public TimeSpan Throttling { get; set; }
		public DateTime? BeforeDate { get; set; }
		public string RestrictToServer { get; set; }
		public int MovedSerial { get; set; } = DefaultMovedSerial;
		public int BatchSize { get; set; } = 500;
		public DateTime DateEpoch { get; set; } = Epoch2k;
		public DataReplicationCopyMode ProcessRoles { get; set; }
		public DataReplicationCopyMode ProcessTransactions { get; set; }
		public DataReplicationCopyMode ProcessIncidents { get; set; }
		public DataReplicationCopyMode ProcessDocumentsEvents { get; set; }
		/// <summary>
		/// Gates the debug logging of query text and affected row counts in the endpoint methods,
		/// and only when the logger's debug level is on.
		/// </summary>
		public bool LogAllRequests { get; set; }
	}
}

namespace Renvolia.Data.Replication.Sql
{
	/// <summary>
	/// Replication transaction that either borrows the repository's current SQL transaction or
	/// opens one of its own.
	/// </summary>
	[DebuggerDisplay("Id={m_id}, IsSource={m_source}, Repository={m_transaction.Repository.Name}")]
	public class SqlDataReplicationTransaction : DataReplicationTransaction
	{
		/// <summary>
		/// With an active repository transaction, this joins it and does not own it; otherwise it
		/// begins a ReadCommitted transaction and becomes its owner.
		/// </summary>
		internal SqlDataReplicationTransaction(EntitySqlRepository repository, bool isSource)
			: base(isSource)
		{
			Contract.NotNull(repository, nameof(repository));
			m_transaction = repository.CurrentTransaction;
			if (m_transaction == null)
			{ // le repository ne supporte pas les transaction explicites
				m_transaction = repository.BeginTransaction(IsolationLevel.ReadCommitted);
				m_owner = true;
			}
		}

		/// <summary>
		/// True only when the constructor began the transaction; it decides whether commit and
		/// dispose touch it.
		/// </summary>
		private readonly bool m_owner;
		private readonly EntitySqlTransaction m_transaction;

		/// <summary>
		/// A borrowed transaction is not committed here, leaving the commit to whoever began it.
		/// </summary>
		protected override void InternalCommit()
		{
			if (m_owner) m_transaction.Commit();
		}

		/// <summary>
		/// Unlike commit, rollback is applied whether or not this wrapper owns the transaction, so
		/// it also undoes a borrowed transaction's work.
		/// </summary>
		protected override void InternalRollback(bool error)
		{
			m_transaction.Rollback();
		}

		protected override void InternalCompleted()
		{
			if (m_owner)
			{ // on a crée cette transaction, on la détruit
				m_transaction.Dispose();
			}
		}

		/// <summary>
		/// Produces text such as "SqlTransaction#3[SOURCE; &lt;state&gt;; EntitySqlTransaction#7]",
		/// using the wrapped transaction's own ToString at the end.
		/// </summary>
		public override string ToString()
		{
			return "SqlTransaction#" + m_id + (m_source ? "[SOURCE; " : "[TARGET; ") + m_state + "; " + m_transaction + "]";
		}
	}

	/// <summary>
	/// Base for SQL replication endpoints; the role fixed at construction decides which transaction
	/// kind may be opened, and subclasses provide connection handling and all queries.
	/// </summary>
	[DebuggerDisplay("SqlProxy={m_sqlProxy.SecuredConnectionString}, Connected={m_connected}")]
	public abstract class SqlDataReplicationEndPoint : IDataReplicationSource, IDataReplicationTarget
	{

		/// <summary>
		/// The proxy is read once here and kept for queries and ToString.
		/// </summary>
		protected SqlDataReplicationEndPoint(EntitySqlRepository repository, bool isSource)
		{
			Contract.NotNull(repository, nameof(repository));

			m_repository = repository;
			m_sqlProxy = repository.Proxy;

			m_isSource = isSource;
		}

		private readonly EntitySqlRepository m_repository;
		private readonly SqlProxy m_sqlProxy;
		/// <summary>
		/// Written under lock(this) in Connect and Disconnect; Dispose clears it without the lock.
		/// </summary>
		private bool m_connected;
		private readonly bool m_isSource;

		/// <summary>
		/// Single static logger shared by all endpoint instances.
		/// </summary>
		private static readonly SiouxSink Sioux = new SiouxSink("DATA", "SqlDataReplicationEndPoint");

		#region Public Methods...

		public SqlProxy Proxy
		{
			get { return m_sqlProxy; }
		}

		public bool IsSource
		{
			get { return m_isSource; }
		}

		/// <summary>
		/// Calling Connect while connected closes and reopens; the flag is set last, so it stays
		/// false if opening the repository or InternalConnect throws.
		/// </summary>
		public void Connect()
		{
			lock (this)
			{
				if (m_connected)
				{ // petite micro-optimisation pour éviter de reouvrir une connexion déjà ouverte
					Disconnect();
				}
				m_repository.Open();
				InternalConnect();
				m_connected = true;
			}
		}

		/// <summary>
		/// Teardown runs in reverse order of Connect: subclass first, then the repository; a second
		/// call returns at once.
		/// </summary>
		public void Disconnect()
		{
			lock (this)
			{
				if (!m_connected) return;
				InternalDisconnect();
				m_repository.Close();
				m_connected = false;
			}
		}

		/// <summary>
		/// Follows the role given to the constructor unless a subclass overrides it.
		/// </summary>
		public virtual bool CanBeSource
		{
			get { return m_isSource; }
		}

		public virtual bool CanBeTarget
		{
			get { return !m_isSource; }
		}

		public bool IsConnected
		{
			get { return m_connected; }
		}

		public bool CanMoveData { get { return true; } }

		/// <summary>
		/// C# string switch is ordinal and case-sensitive, so only the exact text "roles" returns
		/// true; null or any other text returns false.
		/// </summary>
		public virtual bool CanSynchronizeDimension(string dimension)
		{
			switch (dimension)
			{
				case "roles":
					return true;
				default:
					return false;
			}
		}
		#endregion

		#region Metadata


		/// <summary>
		/// Metadata is off by default; the read and update methods throw NotSupportedException
		/// unless a subclass overrides them.
		/// </summary>
		public virtual bool CanMetadata
		{
			get { return false; }
		}

		public virtual string ReadMetadata(string id)
		{
			throw new NotSupportedException();
		}

		public virtual string UpdateMetadata(string id, string value)
		{
			throw new NotSupportedException();
		}
		#endregion

		#region RawStatements

		/// <summary>Execute une requête SQL brut</summary>
		/// <remarks>Cette méthode ne doit être appelée que depuis l'interface d'admin serveur</remarks>
		public virtual void RunCustomStatement(DataReplicationContext context, string query)
		{
			// The query text goes to CreateRawQuery unchanged; the affected row count is used only
			// for logging, and context is read only when debug logging is on.
			var q = Proxy.CreateRawQuery(query);
			if (Sioux.IsDebug && context.Settings.LogAllRequests)
				Sioux.Debug("RunCustomStatement: " + query);
			int xx = m_repository.ExecuteNonQuery( q );
			if (Sioux.IsDebug && context.Settings.LogAllRequests)
				Sioux.Debug($"RunCustomStatement: updated {xx} rows");
		}

		#endregion

		/// <summary>
		/// Ensures the context carries a source-side SQL transaction; during Migrate the source
		/// flag is not checked, so a target-side transaction is accepted.
		/// </summary>
		private SqlDataReplicationTransaction GetSourceTransaction(DataReplicationContext context)
		{
			Contract.NotNull(context, nameof(context));
			if (context.SourceTransaction == null) throw new ArgumentException("Source transaction is missing", nameof(context));
			var tm = context.SourceTransaction as SqlDataReplicationTransaction;
			if (tm == null) throw new ArgumentException("Transaction is for a different kind of server (" + context.SourceTransaction.GetType().Name + ")", nameof(context));
			if (!tm.Source && context.Action != DataReplicationAction.Migrate) throw new ArgumentException("Transaction must be from the source", nameof(context));
			return tm;
		}

		/// <summary>
		/// Connect must have succeeded and this endpoint must be a source, otherwise
		/// InvalidOperationException.
		/// </summary>
		public IDataReplicationTransaction BeginSourceTransaction()
		{
			if (!this.IsConnected)
				throw new InvalidOperationException("Must be connected!");
			if (!m_isSource)
				throw new InvalidOperationException("This is not a Source end point!");

			return new SqlDataReplicationTransaction(m_repository, isSource: true);
		}

		/// <summary>
		/// Erase maps to -1, Clean to MovedFlags.Moved, and every other action to
		/// Settings.MovedSerial (1 by default); only EstimateRemainingData and DeleteDataOlderThan
		/// use this mapping.
		/// </summary>
		private static int GetSerialFromContext(DataReplicationContext context)
		{
			switch (context.Action)
			{
				case DataReplicationAction.Erase:
					return -1;
				case DataReplicationAction.Clean:
					return DataReplicationManager.MovedFlags.Moved;
				default:
					return context.Settings.MovedSerial;
			}
		}

		protected abstract ISqlQuery InternalSourceEstimateRemainingCount(DataReplicationContext context, int docMovedSerial);

		/// <summary>
		/// Returns null when the subclass supplies no count query; otherwise runs it as a scalar,
		/// with -1 given as the fallback when the result can't be read as a number.
		/// </summary>
		public long? EstimateRemainingData(DataReplicationContext context)
		{
			Contract.NotNull(context, nameof(context));
			var transaction = GetSourceTransaction(context);

			int serial = GetSerialFromContext(context);

			if (Sioux.IsProfile) Sioux.Profile($"EstimateRemainingData({context.What}, {transaction}) begin");
			long t0 = HiPerfTimer.Ticks;

			ISqlQuery query = InternalSourceEstimateRemainingCount(context, serial);
			// Returning here skips the closing profile log.
			if (query == null) return null;

			if (Sioux.IsDebug && context.Settings.LogAllRequests)
				Sioux.Debug($"EstimateRemainingData: {query}");

			long remaining = SqlHelper.ObjectToLong(m_repository.ExecuteScalar(query), -1);

			if (context.Settings.LogAllRequests && Sioux.IsDebug)
				Sioux.Debug($"EstimateRemainingData: result = {remaining}");


			t0 = HiPerfTimer.Ticks - t0;
			if (Sioux.IsProfile) Sioux.Profile($"EstimateRemainingData({context.What}, {transaction}) end in {HiPerfTimer.FormatDurationMs(t0, 1)}");

			return remaining;
		}

		protected abstract ISqlQuery InternalSourcePrepareAndCount(DataReplicationContext context, int docMovedSerial);
		protected abstract void InternalSourceGetItemsInfo(DataReplicationContext context, SqlDataReplicationTransaction transaction, int docMovedSerial, List<IDataReplicationItem> items);
		protected abstract void InternalSourceProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int docMovedSerial);
		protected abstract ISqlQuery InternalSourceMarkCorruptedItems(DataReplicationContext context, List<IDataReplicationItem> items, int offset, int count);
		protected abstract ISqlQuery InternalSourcePrepareForCommit(DataReplicationContext context, int docMovedSerial, List<IDataReplicationItem> items);

		/// <summary>
		/// Runs prepare, fetch, enrich and mark-as-sent for one batch on the source transaction; it
		/// returns null instead of an empty list, so a non-null result always has items.
		/// </summary>
		public List<IDataReplicationItem> GetNextDataBatch(DataReplicationContext context)
		{
			Contract.NotNull(context, nameof(context));

			var transaction = GetSourceTransaction(context);

			if (Sioux.IsProfile) Sioux.Profile($"GetNextBatch({transaction}) begin");
			long t0 = HiPerfTimer.Ticks;

			// Uses MovedSerial directly, so Erase and Clean do not change the serial passed to
			// these hooks.
			int serial = context.Settings.MovedSerial;

			List<IDataReplicationItem> items;
			{ // Step 1 : Prepare next batch by really selecting and tracking them
				ISqlQuery prepare = InternalSourcePrepareAndCount(context, serial);
				if (prepare == null)
				{ // pas de batch à récupérer
					items = new List<IDataReplicationItem>();
				}
				else
				{
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
						Sioux.Debug($"PrepareAndCount: {prepare}");

					// The affected row count of the prepare query only sizes the list.
					int batchSize = m_repository.ExecuteNonQuery(prepare);

					if (Sioux.IsDebug && context.Settings.LogAllRequests)
						Sioux.Debug($"PrepareAndCount: result = {batchSize}");

					// A prepare that touched no rows ends the batch before anything is fetched.
					if (batchSize == 0) return null; // any problem SELECT INTO or the sql cursor SET ROWCOUNT

					items = new List<IDataReplicationItem>(batchSize);
				}
			}

			// Step 2 : fetch all the batch data
			InternalSourceGetItemsInfo(context, transaction, serial, items);

			// When the subclass gave no prepare query, items starts empty and the fetch alone
			// decides whether there is data; nothing fetched means null.
			if (items.Count == 0) return null;


			// Notify the UDV that we are now processing that data
			// + can query more information if needed, that we could not select in the optimized query
			InternalSourceProcessItemsInfo(context, items, serial);

			{ // Step 3 : commit the current state (i.e: data about to be sent)
				// Optional query that records the fetched rows as sent; without it the batch is
				// returned as it was read.
				ISqlQuery prepareCommit = InternalSourcePrepareForCommit(context, serial, items);

				if (prepareCommit != null)
				{
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
						Sioux.Debug($"PrepareFinalCommit: {prepareCommit}");

					int x = m_repository.ExecuteNonQuery(prepareCommit);

					if (Sioux.IsDebug && context.Settings.LogAllRequests)
						Sioux.Debug($"PrepareFinalCommit: updated {x} rows");

					// Example: in Migrate, reading 500 items while the query affects 498 rows
					// throws; in every other action any count is tolerated.
					if (x != items.Count && context.Action == DataReplicationAction.Migrate)
					{ // En mode migration, on doit être absolument sûr de n'avoir plus de lignes dans la source!
						throw new DataException($"Mismatch during data migration during  '{context.What}' operation: we read {items.Count:N0} items in the batch, but only {x:N0} items were removed. This MAY be caused by pre-existing data corruption in the database itself!");
					}
				}
			}

			t0 = HiPerfTimer.Ticks - t0;

			if (Sioux.IsProfile) Sioux.Profile($"GetNextBatch({transaction}) end in {HiPerfTimer.FormatDurationMs(t0, 1)}");

			return items;

		}

		/// <summary>
		/// Splits the bad items into chunks of at most 64 and runs one query per chunk; 150 items
		/// give calls at offsets 0, 64 and 128 with counts 64, 64 and 22, and a null query skips
		/// that chunk.
		/// </summary>
		public void MarkDataAsCorrupted(DataReplicationContext context, List<IDataReplicationItem> badItems)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(badItems, nameof(badItems));

			if (badItems.Count == 0) return;

			int remain = badItems.Count;
			int pos = 0;
			const int PARAM_BATCH_SIZE = 64; // on se limite à 64 paramètres par requêtes (sinon ca rale coté sql server)

			while (remain > 0)
			{
				int x = Math.Min(remain, PARAM_BATCH_SIZE);
				ISqlQuery q = InternalSourceMarkCorruptedItems(context, badItems, pos, x);
				if (q != null)
				{
					m_repository.ExecuteNonQuery(q);
				}
				pos += x;
				remain -= x;
			}
		}

		protected abstract ISqlQuery InternalSourceDeleteItems(DataReplicationContext context, int docMovedSerial);
		protected abstract void InternalSourcePostDeleteItems(DataReplicationContext context);

		/// <summary>
		/// Returns the affected row count, or -1 when the subclass supplies no delete query; the
		/// serial comes from GetSerialFromContext, so Erase passes -1.
		/// </summary>
		public long DeleteDataOlderThan(DataReplicationContext context)
		{
			Contract.NotNull(context, nameof(context));
			var transaction = GetSourceTransaction(context);

			long count = -1;
			int serial = GetSerialFromContext(context);

			if (Sioux.IsProfile) Sioux.Profile($"DeleteDataOlderThan({context.What}, {transaction}) begin");
			long t0 = HiPerfTimer.Ticks;

			ISqlQuery query = InternalSourceDeleteItems(context, serial);
			if (query != null)
			{
				int x = m_repository.ExecuteNonQuery(query);

				if (context.Settings.LogAllRequests && Sioux.IsDebug)
					Sioux.Debug($"DeleteDataOlderThan: removed {x}");

				count = x;
			}

			t0 = HiPerfTimer.Ticks - t0;
			if (Sioux.IsProfile) Sioux.Profile($"DeleteDataOlderThan({context.What}, {transaction}) end in {HiPerfTimer.FormatDurationMs(t0, 1)}");

			return count;
		}

		/// <summary>
		/// The source transaction is checked before the post-delete hook runs, even though here it
		/// only feeds the log lines.
		/// </summary>
		public void ProcessPostDeleteDataOlderThan(DataReplicationContext context)
		{
			Contract.NotNull(context, nameof(context));
			var transaction = GetSourceTransaction(context);

			if (Sioux.IsProfile) Sioux.Profile($"ProcessPostDeleteDataOlderThan({context.What}, {transaction}) begin");
			long t0 = HiPerfTimer.Ticks;

			InternalSourcePostDeleteItems(context);

			t0 = HiPerfTimer.Ticks - t0;
			if (Sioux.IsProfile) Sioux.Profile($"ProcessPostDeleteDataOlderThan({context.What}, {transaction}) end in {HiPerfTimer.FormatDurationMs(t0, 1)}");
		}

		/// <summary>
		/// Mirror of GetSourceTransaction: during Migrate a source-flagged transaction is accepted
		/// as target.
		/// </summary>
		private SqlDataReplicationTransaction GetTargetTransaction(DataReplicationContext context)
		{
			Contract.NotNull(context, nameof(context));
			if (context.TargetTransaction == null)
				throw new ArgumentException("Target transaction is missing", nameof(context));

			var tm = context.TargetTransaction as SqlDataReplicationTransaction;
			if (tm == null)
				throw new ArgumentException("Transaction is for a different kind of server (" + context.TargetTransaction.GetType().Name + ")", nameof(context));

			if (tm.Source && context.Action != DataReplicationAction.Migrate)
				throw new ArgumentException("Transaction must be from the target", nameof(context));

			return tm;
		}

		/// <summary>
		/// Connect must have succeeded and this endpoint must be a target.
		/// </summary>
		public IDataReplicationTransaction BeginTargetTransaction()
		{
			if (!this.IsConnected)
				throw new InvalidOperationException("Must be connected!");
			if (m_isSource)
				throw new InvalidOperationException("This is not a Target end point!");

			return new SqlDataReplicationTransaction(m_repository, isSource: false);
		}

		protected abstract void InternalTargetInsertItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int docMovedSerial, List<int> failures);
		protected abstract void InternalTargetPostProcessItemsInfo(DataReplicationContext context, List<IDataReplicationItem> items, int docMovedSerial, List<int> failures);
		protected abstract SqlUpdateQuery InternalTargetPrepareFinalCommit(DataReplicationContext context, int docMovedSerial);

		/// <summary>
		/// Writes a batch through the insert and post-process hooks, which share the failures list;
		/// returns that list only if it has entries, otherwise null.
		/// </summary>
		public List<int> InsertDataBatch(DataReplicationContext context, List<IDataReplicationItem> data)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(data, nameof(data));

			var transaction = GetTargetTransaction(context);

			if (Sioux.IsProfile) Sioux.Profile($"InsertBatch({context.What}, {transaction}) begin");
			long t0 = HiPerfTimer.Ticks;

			// An empty batch returns null after the transaction check and before any hook runs.
			if (data.Count == 0) // rien à faire!
				return null;

			int serial = context.Settings.MovedSerial;

			var failures = new List<int>();

			try
			{
				InternalTargetInsertItemsInfo(context, data, serial, failures);

				InternalTargetPostProcessItemsInfo(context, data, serial, failures);

			}
			catch (Exception e)
			{
				// Fatal errors are always rethrown before any recovery is tried.
				if (e.IsFatalError()) throw;

				// Only a primary key violation is recovered from, and only for DataChronological
				// data; other kinds get an InvalidOperationException wrapping the error.
				if (SqlHelper.IsPrimaryKeyConstraintViolation(e))
				{
					if (context.Kind == DataSetKind.DataChronological)
					{ // si on choppe un PK primary key violation sur une table de 'transaction', ca veut probablement dire que la référence saute à cause d'un backup-restore
						// => on retente en ignorant les lignes en erreur
						if (Sioux.IsWarning) Sioux.Warning($"Primary Key constraint violation encountered while moving rows into table {context.What}! This is probably due to a backup restore on the source SQL server. Will retry the operation one row at a time while ignoring any PK violation error.");

						// Retries one row at a time through a reused one-element list; a row
						// failing on a primary key violation is skipped, and any other error
						// aborts the whole batch.
						int count = 0;
						var tmp = new List<IDataReplicationItem>(1);
						foreach (var item in data)
						{
							tmp.Clear();
							tmp.Add(item);
							try
							{
								InternalTargetInsertItemsInfo(context, tmp, serial, failures);

								InternalTargetPostProcessItemsInfo(context, tmp, serial, failures);

								++count;
							}
							catch (Exception x)
							{
								if (x.IsFatalError()) throw;
								if (!SqlHelper.IsPrimaryKeyConstraintViolation(x))
								{
									throw; // on a une erreur pas prévue, on abandonne
								}
							}
						}
						// Example: 480 rows written out of 500 logs "480 / 500"; zero successes
						// logs that the whole block was skipped.
						if (count == 0)
							Sioux.Info($"Skipped all {data.Count:N0} '{context.What}' rows in this block due to PK constraint violation.");
						else
							Sioux.Info($"Was able to send {count:N0} / {data.Count:N0} '{context.What}' rows in this block after a PK constaint violation. The rest of the blocks for this table should be clean");
					}
					else //Event ou Data?
					{ //	data est une IDataEntity -> il doit y avoir un pk conflict , opération invalide provoqué par le Migrate
						throw new InvalidOperationException($"A Primary Key constraint violation occurred while inserting rows into table {context.What} of kind {context.Kind}. Please fix the problem and try again !", e);
					}
				}
				else
				{ // sinon, pas d'idée ce que c'est comme erreur
					throw;
				}
			}

			// The final commit query runs after the normal path and after a row-by-row retry
			// alike; SQL errors become a DataException with the provider message, and other errors
			// pass through unchanged.
			var commit = InternalTargetPrepareFinalCommit(context, serial);
			if (commit != null)
			{
				try
				{
					if (Sioux.IsDebug && context.Settings.LogAllRequests)
						Sioux.Debug($"PrepareFinalCommit: {commit}");

					int x = m_repository.ExecuteNonQuery(commit);

					if (Sioux.IsDebug && context.Settings.LogAllRequests)
						Sioux.Debug($"PrepareFinalCommit: updated {x:N0} rows");
				}
				catch (Exception e)
				{
					if (e.IsFatalError()) throw;
					if (!SqlHelper.IsSqlError(e)) throw;
					throw new DataException($"Failed to prepare final commit for batch data ({data.Count} rows): {SqlHelper.GetErrorMessage(e)}");
				}
			}

			t0 = HiPerfTimer.Ticks - t0;
			if (Sioux.IsProfile) Sioux.Profile($"InsertDataBatch({context.What}, {transaction}) end in {HiPerfTimer.FormatDurationMs(t0, 1)}");

			// Callers must test for null rather than an empty list.
			return failures.Count != 0 ? failures : null;
		}

		#region Synch

		/// <summary>
		/// Synchronization uses the same transaction kind and role checks as batch moves.
		/// </summary>
		public IDataReplicationTransaction BeginSourceSynchroTransaction()
		{
			return BeginSourceTransaction();
		}

		protected abstract void InternalSourceGetSynchItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items);

		/// <summary>
		/// A null context is caught by GetSourceTransaction's null check.
		/// </summary>
		public List<IDataReplicationItem> GetSynchItemsMetadata(DataReplicationContext context)
		{
			var transaction = GetSourceTransaction(context);

			if (Sioux.IsProfile) Sioux.Profile($"GetAllSynchItems({context.What}, {transaction}) begin");
			long t0 = HiPerfTimer.Ticks;

			var items = new List<IDataReplicationItem>();
			InternalSourceGetSynchItems(context, transaction, items);

			t0 = HiPerfTimer.Ticks - t0;
			if (Sioux.IsProfile) Sioux.Profile($"GetAllSynchItems({context.What}, {transaction}) end in {HiPerfTimer.FormatDurationMs(t0, 1)}");

			return items;
		}

		public IDataReplicationTransaction BeginTargetSynchroTransaction()
		{
			return BeginTargetTransaction();
		}

		protected abstract DateTime InternalGetTimeDimensionMax(DataReplicationContext context, SqlDataReplicationTransaction transaction);

		/// <summary>
		/// Reads from whichever transaction matches this endpoint's role.
		/// </summary>
		public DateTime GetTimeDimensionMax(DataReplicationContext context)
		{
			var transaction = this.m_isSource ? GetSourceTransaction(context) : GetTargetTransaction(context);
			return InternalGetTimeDimensionMax(context, transaction);
		}

		protected abstract void InternalTargetPrepareTimeDimension(DataReplicationContext context, SqlDataReplicationTransaction transaction, DateTime fromDate, DateTime untilDate, List<IEntityInfo> list);

		/// <summary>
		/// The start date must not precede Settings.DateEpoch (Epoch2k by default); the list is
		/// created here and filled only by the hook.
		/// </summary>
		public void FillTimeDimension(DataReplicationContext context, DateTime fromDate, DateTime untilDate)
		{
			var transaction = GetTargetTransaction(context);

			if (fromDate < context.Settings.DateEpoch) throw new ArgumentOutOfRangeException(nameof(fromDate), fromDate, "Start date cannot be before origin date");

			// Capacity is the whole days between the dates plus one, so a 30-day span gives 31; an
			// end date two or more days before the start gives a negative capacity, which List
			// rejects.
			var list = new List<IEntityInfo>(untilDate.Subtract(fromDate).Days + 1);

			InternalTargetPrepareTimeDimension(context, transaction, fromDate, untilDate, list);
		}

		protected abstract void InternalTargetGetMissingItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items, List<IDataReplicationItem> missing);

		public List<IDataReplicationItem> CompareSynchItemsMetadata(DataReplicationContext context, List<IDataReplicationItem> items)
		{
			Contract.NotNull(context, nameof(context));
			Contract.NotNull(items, nameof(items));

			var transaction = GetTargetTransaction(context);

			var missing = new List<IDataReplicationItem>();
			InternalTargetGetMissingItems(context, transaction, items, missing);

			return missing;
		}

		protected abstract void InternalTargetInsertSynchedItems(DataReplicationContext context, SqlDataReplicationTransaction transaction, List<IDataReplicationItem> items);

		/// <summary>
		/// The target transaction is checked before the empty-batch test, so even an empty call
		/// needs a valid target transaction.
		/// </summary>
		public void InsertSynchedItemsBatch(DataReplicationContext context, List<IDataReplicationItem> items)
		{
			if (context == null) throw new ArgumentNullException(nameof(context));
			if (items == null) throw new ArgumentNullException(nameof(items));

			var transaction = GetTargetTransaction(context);

			// batch de résultats vide -> on sort
			if (items.Count == 0) return;

			this.InternalTargetInsertSynchedItems(context, transaction, items);
		}

		#endregion

		#region IDispose

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disconnect runs only on an explicit Dispose; the connected flag is cleared in both
		/// cases.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_connected) Disconnect(); //note: the transaction will be rolled back if not commited yet!
			}
			m_connected = false;
		}

		#endregion

		#region spécifique à l'implémentation...

		/// <summary>
		/// Runs inside Connect's lock, right after the repository is opened.
		/// </summary>
		protected abstract void InternalConnect();

		/// <summary>
		/// Runs inside Disconnect's lock, before the repository is closed.
		/// </summary>
		protected abstract void InternalDisconnect();

		#endregion

		/// <summary>
		/// Uses the secured connection string, the same text shown in the debugger display.
		/// </summary>
		public override string ToString()
		{
			return m_sqlProxy != null ? m_sqlProxy.SecuredConnectionString : "<null>";
		}

	}


}


namespace Renvolia.Data.Entities
{
	/// <summary>
	/// Wraps a provider DbTransaction, gives it a process-wide id, and clears the repository's
	/// current transaction when this one commits, rolls back or is disposed.
	/// </summary>
	[DebuggerDisplay("Id={m_id}, State={m_transaction.GetType().Name}, Repository={m_repository}")]
	public sealed class EntitySqlTransaction : IDbTransaction, IDisposable
	{
		public EntitySqlTransaction(EntitySqlRepository repository, DbTransaction storeTransaction)
		{
			m_repository = repository;
			m_transaction = storeTransaction;
		}

		private static long s_counter;
		/// <summary>
		/// Interlocked keeps ids unique across threads; the first instance gets 1.
		/// </summary>
		readonly long m_id = Interlocked.Increment(ref s_counter);
		
		private readonly EntitySqlRepository m_repository;
		private readonly DbTransaction m_transaction;
		private bool m_disposed;

		public long Id
		{
			get { return m_id; }
		}

		/// <summary>
		/// Returns null once the store transaction reports no connection.
		/// </summary>
		public EntitySqlRepository Repository
		{
			get { return m_transaction.Connection != null ? m_repository : null; }
		}

		/// <summary>
		/// Clears only when this instance is still the repository's current transaction, so a
		/// different, newer transaction is left alone.
		/// </summary>
		private void ClearCurrentTransaction()
		{
			if (m_repository.CurrentTransaction == this)
			{
				m_repository.ClearCurrentTransaction();
			}
		}

		#region Public Methods...

		public override string ToString()
		{
			return "EntitySqlTransaction#" + m_id;
		}

		/// <summary>
		/// The current transaction is cleared only after the store commit returns; if Commit
		/// throws, it stays registered.
		/// </summary>
		public void Commit()
		{
			if (m_disposed) throw new ObjectDisposedException(GetType().Name);
			m_transaction.Commit();
			ClearCurrentTransaction();
		}

		public void Rollback()
		{
			if (m_disposed) throw new ObjectDisposedException(GetType().Name);
			m_transaction.Rollback();
			ClearCurrentTransaction();
		}

		#endregion

		#region Interface IDbTransaction...

		IDbConnection IDbTransaction.Connection { get { return m_transaction.Connection != null ? m_repository.Connection : null; } }

		/// <summary>
		/// Hands out the repository's connection rather than the store transaction's own, but only
		/// while the store transaction still reports one.
		/// </summary>
		public DbConnection Connection { get { return  m_transaction.Connection != null ? m_repository.Connection : null; } }

		public IsolationLevel IsolationLevel
		{
			get { return m_transaction.IsolationLevel; }
		}

		internal DbTransaction StoreTransaction
		{
			get { return m_transaction; }
		}

		#endregion

		#region IDisposer...

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// m_disposed is set before the store transaction is disposed, so repeated calls do nothing
		/// and Commit or Rollback afterwards throw ObjectDisposedException.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{ // l'interface IDbInterface le définit comme rollback au dispose si la transaction n'a pas encore été commitée
				if (!m_disposed)
				{
					m_disposed = true;
					ClearCurrentTransaction();
					m_transaction.Dispose();
				}
			}
		}

		#endregion
	}
}
