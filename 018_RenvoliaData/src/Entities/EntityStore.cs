/*
 * Maps typed entity objects to SQL for one table and runs that SQL through an EntitySqlRepository,
 * with the queries built by a SqlProxy. Concrete stores override the virtual query builders and
 * LoadItem. The base class wires them into insert, delete, update, merge, select and read
 * operations: each checks its input, builds a query and executes it in a transaction, which
 * defaults to Repository.CurrentTransaction. The table schema comes from the
 * EntitySqlSchemaAttribute on the concrete store and is compiled at construction. Bulk inserts
 * pick a batch size and collect single-row inserts into a multiple-insert query that runs once per
 * batch. UniqueKeyEntityStore adds key-based lookup and delete, and refuses entities without a
 * key.
 */
#pragma warning disable 1591

namespace Renvolia.Data.Entities
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;
	using Renvolia.Serialization;
	using Renvolia.Diagnostics.Contracts;

	/// <summary>
	/// Schema and Repository, set in the constructors, are read by every query builder and executor
	/// below; any operation given no transaction uses Repository.CurrentTransaction as read at call
	/// time.
	/// </summary>
	[PublicAPI]
	[Serializable]
	[DebuggerDisplay("Table={m_schema.m_tableName}, Kind={m_schema.m_kind}, Version={m_schema.m_version}, Prefix={m_schema.m_fieldPrefix}, SqlType={m_repository.m_proxy.m_dbmtype}")]
	public abstract class EntityStore<TEntityInfo> : IEntitySqlStore where TEntityInfo : EntityInfo
	{

		#region Constructors...

		/// <summary>
		/// The schema is read from the runtime type's attribute, so it is the concrete subclass's
		/// attribute that counts; a missing attribute throws InvalidOperationException here, before
		/// the store can be used.
		/// </summary>
		protected EntityStore(EntitySqlRepository repository)
		{
			Contract.NotNull(repository, nameof(repository));

			this.Repository = repository;
			this.EntityType = typeof(TEntityInfo);
			this.Initialize();
		}

		/// <summary>
		/// Rebinds an existing store to another repository: the source's schema object is reused as
		/// is, with no attribute lookup and no Compile call.
		/// </summary>
		protected EntityStore(EntityStore<TEntityInfo> source, EntitySqlRepository repository)
		{
			Contract.NotNull(repository, nameof(repository));

			this.Repository = repository;
			this.EntityType = source.EntityType;
			this.Schema = source.Schema;
		}

		private EntitySqlSchemaAttribute GetSchemaAttribute()
		{
			// inherit is true, so an attribute on a base class of the concrete store also counts;
			// when several are returned, only the first is used.
			object[] atts = this.GetType().GetCustomAttributes(typeof(EntitySqlSchemaAttribute), true);
			if (atts.Length == 0) return null;
			return atts[0] as EntitySqlSchemaAttribute;
		}

		private void Initialize()
		{

			EntitySqlSchemaAttribute att = this.GetSchemaAttribute() ?? throw new InvalidOperationException("The " + this.GetType().GetFriendlyName() + " entity is missing the required EntitySchemaAttribute");

			// Compile runs on the attribute's schema instance each time this constructor runs,
			// before any query can read TableName or PrimaryKey.
			this.Schema = att.Schema;
			this.Schema.Compile();
		}

		/// <summary>
		/// Compile runs before assignment, so if it throws, the store keeps its previous schema.
		/// </summary>
		public void OverrideSchema(EntitySqlSchema schema)
		{
			Contract.NotNull(schema, nameof(schema));

			schema.Compile();
			this.Schema = schema;
		}

		#endregion

		#region Public Properties...

		public EntitySqlSchema Schema { get; private set; }

		/// <summary>
		/// These read through Schema on each access, so they follow a later OverrideSchema call.
		/// </summary>
		public string TableName => this.Schema.TableName;

		public int Version => this.Schema.Version;

		public string PrimaryKey => this.Schema.PrimaryKey;

		public EntitySqlRepository Repository { get; }

		/// <summary>
		/// The proxy is fetched through the repository's explicit IEntitySqlRepository
		/// implementation; SelectAll, TableScan and the key-based GetSelectOneQuery check it for
		/// null before use.
		/// </summary>
		public SqlProxy Proxy => ((IEntitySqlRepository) this.Repository)?.Proxy;

		public Type EntityType { get; }

		#endregion

		#region Queries...

		public SqlSelectQuery GetSelectAllQuery()
		{
			return GetSelectAllQuery(this.Proxy);
		}

		/// <summary>
		/// Selects every column of TableName. An override may add conditions, but ReadAll, ForEach
		/// and TableScan accept a query only when its From still equals TableName.
		/// </summary>
		public virtual SqlSelectQuery GetSelectAllQuery(SqlProxy proxy)
		{
			return proxy.CreateSelectQuery("*", this.TableName);
		}

		/// <summary>
		/// Each untyped overload goes through RecastEntity, which throws ArgumentException for an
		/// entity of another type, then dispatches to the virtual typed overload.
		/// </summary>
		public SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, IEntityInfo entity)
		{
			return GetSelectOneQuery(proxy, RecastEntity(entity));
		}

		/// <summary>
		/// The default throws; Select(TEntityInfo) depends on a subclass override.
		/// </summary>
		public virtual SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, TEntityInfo entity)
		{
			throw new NotImplementedException("GetSelectOneQuery() not implemented on " + this.GetType().GetFriendlyName());
		}

		public SqlInsertQuery GetInsertQuery(SqlProxy proxy, IEntityInfo entity)
		{
			return GetInsertQuery(proxy, RecastEntity(entity));
		}

		public virtual SqlInsertQuery GetInsertQuery(SqlProxy proxy, TEntityInfo entity)
		{
			throw new NotImplementedException("GetInsertQuery() not implemented on " + this.GetType().GetFriendlyName());
		}

		public SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, IEntityInfo entity)
		{
			return GetInsertWithIdentityQuery(proxy, RecastEntity(entity));
		}

		/// <summary>
		/// Used by InsertWithIdentity and InsertMultipleWithIdentity; the query it returns is run
		/// by ProcessInsertWithIdentity.
		/// </summary>
		public virtual SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, TEntityInfo entity)
		{
			throw new NotImplementedException("GetInsertQuery() not implemented on " + this.GetType().GetFriendlyName());
		}

		public SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, IEntityInfo entity)
		{
			return GetDeleteQuery(proxy, RecastEntity(entity));
		}

		/// <summary>
		/// The default throws; UniqueKeyEntityStore overrides it with a key-filtered delete.
		/// </summary>
		public virtual SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, TEntityInfo entity)
		{
			throw new NotImplementedException("GetDeleteQuery() not implemented on " + this.GetType().GetFriendlyName());
		}

		public SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, IEntityInfo entity)
		{
			return GetUpdateAllFieldsQuery(proxy, RecastEntity(entity));
		}

		public virtual SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, TEntityInfo entity)
		{
			throw new NotImplementedException("GetUpdateAllFieldsQuery() not implemented on " + this.GetType().GetFriendlyName());
		}

		public SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, IEntityInfo entity, IEntityInfo previousState)
		{
			// Both arguments are recast, so previousState must also be a TEntityInfo.
			return GetUpdateModifiedFieldsQuery(proxy, RecastEntity(entity), RecastEntity(previousState));
		}

		/// <summary>
		/// Called by Merge only after IsSame has matched the two states; a null result makes Merge
		/// return false without touching the database.
		/// </summary>
		public virtual SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, TEntityInfo entity, TEntityInfo previousState)
		{
			throw new NotImplementedException("GetUpdateModifiedFieldsQuery() not implemented on " + this.GetType().GetFriendlyName());
		}

		public virtual long CountRows()
		{
			// count(*) runs through ExecuteScalar with no transaction argument; the scalar is
			// converted by SqlHelper.ObjectToLong with 0 as its default.
			var cmd = this.Proxy.CreateSelectQuery("count(*)", this.TableName);
			return SqlHelper.ObjectToLong(this.Repository.ExecuteScalar(cmd), 0L);
		}

		public virtual async Task<long> CountRowsAsync(CancellationToken ct)
		{
			var cmd = this.Proxy.CreateSelectQuery("count(*)", this.TableName);
			return SqlHelper.ObjectToLong(await this.Repository.ExecuteScalarAsync(cmd, ct), 0L);
		}

		#endregion

		#region Loading...

		/// <summary>
		/// Must build one entity from the reader's current row without advancing it, because
		/// LoadItems, Select and ForEach call Read themselves. The default throws, so every read
		/// path needs this override.
		/// </summary>
		public virtual TEntityInfo LoadItem(DbDataReader reader)
		{
			throw new NotImplementedException(GetType().GetFriendlyName() + ".LoadItem(DbDataReader):" + typeof(TEntityInfo).Name + " is not supported on entity '" + TableName + "'");
		}

		/// <summary>
		/// An iterator, so the null check and the reads run only once enumeration starts; the
		/// reader must stay open until then, which is why the ReadAll methods materialize inside
		/// their using blocks.
		/// </summary>
		public virtual IEnumerable<TEntityInfo> LoadItems(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			while (reader.Read())
			{
				yield return this.LoadItem(reader);
			}
		}

		#endregion

		#region Insert...

		[DebuggerStepThrough]
		public TEntityInfo RecastEntity(IEntityInfo entity)
		{
			Contract.NotNull(entity, nameof(entity));

			// The as-cast accepts TEntityInfo and its subclasses; anything else becomes an
			// ArgumentException that names the table.
			var typedEntity = entity as TEntityInfo;
			if (typedEntity == null)
			{
				throw new ArgumentException("Entity type " + entity.GetType().GetFriendlyName() + " is not compatible with table " + TableName);
			}
			return typedEntity;
		}

		public IEntityInfo Insert(IEntityInfo item)
		{
			return Insert(RecastEntity(item), this.Repository.CurrentTransaction);
		}

		public IEntityInfo Insert(IEntityInfo item, EntitySqlTransaction transaction)
		{
			return Insert(RecastEntity(item), transaction);
		}

		public TEntityInfo Insert(TEntityInfo item)
		{
			return Insert(item, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// Constraints are verified before the query is built, so an invalid entity never reaches
		/// the database. The affected-row count is discarded and the same instance is returned.
		/// </summary>
		public virtual TEntityInfo Insert(TEntityInfo item, EntitySqlTransaction transaction)
		{
			Contract.NotNull(item, nameof(item));

			item.VerifyConstraints();
			var query = GetInsertQuery(this.Proxy, item);
			this.Repository.ExecuteNonQuery(query, transaction);
			return item;
		}

		public IEntityInfo InsertWithIdentity(IEntityInfo item)
		{
			return InsertWithIdentity(RecastEntity(item), this.Repository.CurrentTransaction);
		}

		public IEntityInfo InsertWithIdentity(IEntityInfo item, EntitySqlTransaction transaction)
		{
			return InsertWithIdentity(RecastEntity(item), transaction);
		}

		public TEntityInfo InsertWithIdentity(TEntityInfo item)
		{
			return InsertWithIdentity(item, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// Same as Insert, but the statement runs through ProcessInsertWithIdentity, which on SQL
		/// Server wraps it in IDENTITY_INSERT ON and OFF.
		/// </summary>
		public virtual TEntityInfo InsertWithIdentity(TEntityInfo item, EntitySqlTransaction transaction)
		{
			Contract.NotNull(item, nameof(item));

			item.VerifyConstraints();
			var query = GetInsertWithIdentityQuery(this.Proxy, item);
			ProcessInsertWithIdentity(query, transaction);
			return item;
		}

		int IEntityStore.InsertMultiple(ICollection<IEntityInfo> entities)
		{
			Contract.NotNull(entities, nameof(entities));

			// A collection that already holds TEntityInfo is used directly. Otherwise every
			// element is recast into a new list first, so one wrong-typed element aborts the call
			// before anything is inserted.
			var items = entities as ICollection<TEntityInfo>;
			if (items == null)
			{
				items = new List<TEntityInfo>(entities.Count);
				foreach (var ent in entities)
				{
					items.Add(RecastEntity(ent));
				}
			}
			return InsertMultiple(items);
		}

		public int InsertMultiple(ICollection<TEntityInfo> items)
		{
			return InsertMultiple(items, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// Chooses a batch size from the count. For example, 15 items run as one batch of 15; 35
		/// items give (35+1)/2 = 18, so batches of 18 and 17; 80 items run as one batch. 101 items
		/// give max(50, 10) = 50, so batches of 50, 50 and 1; 5000 items give 500, capped to 200.
		/// </summary>
		public int InsertMultiple(ICollection<TEntityInfo> items, EntitySqlTransaction transaction)
		{
			Contract.NotNull(items, nameof(items));

			int batchSize;
			int count = items.Count;

			// An empty collection returns 0 without a database call.
			if (count == 0) return 0;
			if (count == 1)
			{
				// ICollection has no indexer, so the single element is reached by foreach. The
				// call returns 1 whatever ExecuteNonQuery reports.
				foreach (var item in items)
				{
					// without identity management, as the batches insert (Insert would refuse an item that has its key)
					item.VerifyConstraints();
					this.Repository.ExecuteNonQuery(GetInsertQuery(this.Proxy, item), transaction);
				}
				return 1;
			}

			if (count <= 20)
				batchSize = count;
			else if (count <= 50)
				batchSize = (count + 1) / 2; // 50 Items -> 25
			else if (count <= 100)
				batchSize = count; // 100 Items -> 100
			else
				batchSize = Math.Min(Math.Max(50 /*minimal batch size*/, count / 10), 200); // 800 Items -> 80, 2000 Items -> 200

			return InsertMultiple(items, batchSize, transaction);
		}

		public int InsertMultiple(IEnumerable<TEntityInfo> items, int batchSize)
		{
			return InsertMultiple(items, batchSize, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// batchSize below 1 throws. A size of 1 runs one statement per item and counts items.
		/// Otherwise inserts accumulate until Count reaches batchSize, that batch runs, and the
		/// remainder runs at the end: for example, 45 items with size 20 run as 20, 20 and 5. The
		/// total is the sum of the row counts the batches report.
		/// </summary>
		public virtual int InsertMultiple(IEnumerable<TEntityInfo> items, int batchSize, EntitySqlTransaction transaction)
		{
			Contract.NotNull(items, nameof(items));

			if (batchSize < 1)
				throw new ArgumentException("Batch size must be greater than zero", nameof(batchSize));

			int count = 0;

			if (batchSize == 1)
			{ // special case

				foreach (var item in items)
				{
					item.VerifyConstraints();
					this.Repository.ExecuteNonQuery(GetInsertQuery(this.Proxy, item), transaction);
					++count;
				}
				return count;
			}

			// One builder is reused for every batch; after each executed batch, Flush must empty
			// it so that Count restarts from zero.
			var query = this.Proxy.CreateMultipleInsertQuery(this);

			foreach (var item in items)
			{
				// Items are checked as they are enumerated, so a failure partway through leaves
				// earlier batches already executed, inside the given transaction if there is one.
				item.VerifyConstraints();
				query.Add(GetInsertQuery(this.Proxy, item));

				if (query.Count < batchSize)
					continue;

				count += InsertMultipleProcessBatch(query, transaction);
				query.Flush();
			}

			if (query.Count > 0)
				count += InsertMultipleProcessBatch(query, transaction);

			return count;
		}

		private int InsertMultipleProcessBatch(SqlMultipleInsertQuery batch, EntitySqlTransaction transaction)
		{
			return this.Repository.ExecuteNonQuery(batch, transaction);
		}

		/// <summary>
		/// PrimaryKey must be non-null. On SQL Server the query is bracketed by IDENTITY_INSERT ON
		/// and OFF for the formatted table name, so explicit key values are accepted. SQLite and
		/// PostgreSQL run the query alone. Any other engine throws before any statement runs.
		/// </summary>
		private int ProcessInsertWithIdentity(ISqlQuery query, EntitySqlTransaction transaction)
		{
			Contract.NotNull(this.PrimaryKey, "this.PrimaryKey");
			if (!(query is SqlInsertQuery) && !(query is SqlMultipleInsertQuery) && !string.IsNullOrEmpty(PrimaryKey))
				throw new NotSupportedException("Only SqlInsertQuery || SqlMultipleInsertQuery that are for an IdentityBasedEntity supported!");

			SqlRawQuery postQuery = null;
			SqlRawQuery preQuery = null;

			if (this.Repository.Proxy.IsMSSQL)
			{
				preQuery = this.Repository.Proxy.CreateRawQuery("SET IDENTITY_INSERT " + SqlHelper.FormatTables(this.Repository.Proxy.Type, this.TableName) + " ON");
				postQuery = this.Repository.Proxy.CreateRawQuery("SET IDENTITY_INSERT " + SqlHelper.FormatTables(this.Repository.Proxy.Type, this.TableName) + " OFF");
			}
			else if (!this.Repository.Proxy.IsSQLite && !this.Repository.Proxy.IsPostgreSQL)
			{
				throw new NotSupportedException($"InsertMultipleWithIdentity is not supported \"yet\" for {this.Proxy.Type}");
			}

			// Raw statements with empty SQL are skipped.
			if (preQuery != null && preQuery.RawSql.Length > 0)
			{
				this.Repository.ExecuteNonQuery(preQuery, transaction);
			}

			// Only this query's row count is returned; the ON and OFF statements' counts are
			// discarded.
			int rows = this.Repository.ExecuteNonQuery(query, transaction);

			if (postQuery != null && postQuery.RawSql.Length > 0)
			{
				this.Repository.ExecuteNonQuery(postQuery, transaction);
			}

			return rows;
		}

		int IEntityStore.InsertMultipleWithIdentity(ICollection<IEntityInfo> entities)
		{
			Contract.NotNull(entities, nameof(entities));

			// Same recast rule as InsertMultiple: the whole input is converted before any insert
			// runs.
			var items = entities as ICollection<TEntityInfo>;
			if (items == null)
			{
				items = new List<TEntityInfo>(entities.Count);
				foreach (var ent in entities)
				{
					items.Add(RecastEntity(ent));
				}
			}
			return InsertMultipleWithIdentity(items);
		}

		public int InsertMultipleWithIdentity(ICollection<TEntityInfo> items)
		{
			return InsertMultipleWithIdentity(items, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// Uses the same batch-size table as InsertMultiple. A single item goes through
		/// InsertWithIdentity, so it also gets the identity handling.
		/// </summary>
		public int InsertMultipleWithIdentity(ICollection<TEntityInfo> items, EntitySqlTransaction transaction)
		{
			Contract.NotNull(items, nameof(items));

			int batchSize;
			int count = items.Count;

			if (count == 0) return 0;
			if (count == 1)
			{
				foreach (var item in items)
				{
					InsertWithIdentity(item, transaction);
				}
				return 1;
			}

			if (count <= 20)
				batchSize = count;
			else if (count <= 50)
				batchSize = (count + 1) / 2; // 50 Items -> 25
			else if (count <= 100)
				batchSize = count; // 100 Items -> 100
			else
				batchSize = Math.Min(Math.Max(50 /*minimal batch size*/, count / 10), 200); // 800 Items -> 80, 2000 Items -> 200

			return InsertMultipleWithIdentity(items, batchSize, transaction);
		}

		public int InsertMultipleWithIdentity(IEnumerable<TEntityInfo> items, int batchSize)
		{
			return InsertMultipleWithIdentity(items, batchSize, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// With batchSize 1, each item goes through InsertWithIdentity, so on SQL Server every row
		/// gets its own ON/OFF pair; larger sizes issue one pair per batch.
		/// </summary>
		public virtual int InsertMultipleWithIdentity(IEnumerable<TEntityInfo> items, int batchSize, EntitySqlTransaction transaction)
		{
			Contract.NotNull(items, nameof(items));

			if (batchSize < 1)
				throw new ArgumentException("Batch size must be greater than zero", nameof(batchSize));

			int count = 0;

			if (batchSize == 1)
			{ // special case

				foreach (var item in items)
				{
					InsertWithIdentity(item, transaction);
					++count;
				}
				return count;
			}

			var query = this.Proxy.CreateMultipleInsertQuery(this);

			foreach (var item in items)
			{
				// Constraints are checked here because the batched path builds the identity query
				// directly rather than calling InsertWithIdentity.
				item.VerifyConstraints();
				query.Add(GetInsertWithIdentityQuery(this.Proxy, item));

				if (query.Count < batchSize)
					continue;

				count += InsertMultipleWithIdentityProcessBatch(query, transaction);
				query.Flush();
			}

			if (query.Count > 0)
				count += InsertMultipleWithIdentityProcessBatch(query, transaction);

			return count;
		}

		private int InsertMultipleWithIdentityProcessBatch(SqlMultipleInsertQuery batch, EntitySqlTransaction transaction)
		{
			Contract.NotNull(this.PrimaryKey, "this.PrimaryKey");
			return ProcessInsertWithIdentity(batch, transaction);
		}

		#endregion

		#region Delete...

		public bool Delete(IEntityInfo item)
		{
			// Goes straight to the transaction overload, so an override of the one-argument
			// Delete(TEntityInfo) is not involved on this path.
			return Delete(RecastEntity(item), this.Repository.CurrentTransaction);
		}

		public virtual bool Delete(TEntityInfo item)
		{
			return Delete(item, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// Deletes skip VerifyConstraints. A null query throws, and the result is true when at
		/// least one row was affected.
		/// </summary>
		public virtual bool Delete(TEntityInfo item, EntitySqlTransaction transaction)
		{
			Contract.NotNull(item, nameof(item));

			var query = GetDeleteQuery(this.Proxy, item);
			if (query == null)
				throw new NotImplementedException("GetDeleteQuery is not implemented on " + TableName);

			return this.Repository.ExecuteNonQuery(query, transaction) != 0;
		}

		#endregion

		#region Update...

		public bool Update(IEntityInfo item)
		{
			return Update(RecastEntity(item), this.Repository.CurrentTransaction);
		}

		public bool Update(TEntityInfo item)
		{
			return Update(item, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// A null query returns false without a database call; otherwise the result is true when at
		/// least one row was affected.
		/// </summary>
		public virtual bool Update(TEntityInfo item, EntitySqlTransaction transaction)
		{
			Contract.NotNull(item, nameof(item));

			item.VerifyConstraints();
			var query = GetUpdateAllFieldsQuery(this.Proxy, item);
			if (query == null) return false;

			return this.Repository.ExecuteNonQuery(query, transaction) != 0;
		}

		#endregion

		#region Merge...

		public bool Merge(IEntityInfo item, IEntityInfo previousState)
		{
			return Merge(RecastEntity(item), RecastEntity(previousState), this.Repository.CurrentTransaction);
		}

		public bool Merge(TEntityInfo item, TEntityInfo previousState)
		{
			return Merge(item, previousState, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// Both states must be non-null and IsSame must match them, or ArgumentException is thrown;
		/// only then are constraints verified and the modified-fields query built.
		/// </summary>
		public virtual bool Merge(TEntityInfo item, TEntityInfo previousState, EntitySqlTransaction transaction)
		{
			Contract.NotNull(item, nameof(item));
			Contract.NotNull(previousState, nameof(previousState));

			if (!item.IsSame(previousState))
				throw new ArgumentException("Both items do not represent the same entity in the database", nameof(previousState));

			item.VerifyConstraints();
			var query = GetUpdateModifiedFieldsQuery(this.Proxy, item, previousState);
			if (query == null) return false;
			return this.Repository.ExecuteNonQuery(query, transaction) != 0;
		}

		#endregion

		#region Select...

		public IEntityInfo Select(IEntityInfo local)
		{
			return Select(RecastEntity(local), this.Repository.CurrentTransaction);
		}

		public TEntityInfo Select(TEntityInfo local)
		{
			return Select(local, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// The default throws NotSupportedException; UniqueKeyEntityStore overrides it by parsing
		/// the tracking id into a key.
		/// </summary>
		public virtual TEntityInfo SelectById(string trackingId)
		{
			throw new NotSupportedException("Entity type " + typeof(TEntityInfo).Name + " does not support tracked entities");
		}

		/// <summary>
		/// Reads with CommandBehavior.SingleRow and returns null when no row comes back; the using
		/// block disposes the reader after LoadItem.
		/// </summary>
		public virtual TEntityInfo Select(TEntityInfo local, EntitySqlTransaction transaction)
		{
			Contract.NotNull(local, nameof(local));

			var query = GetSelectOneQuery(this.Proxy, local);

			using (var reader = Repository.ExecuteReader(query, transaction, CommandBehavior.SingleRow))
			{
				return reader.Read() ? LoadItem(reader) : null;
			}
		}

		/// <summary>
		/// Nothing executes here; the returned EntityQuery holds the select-all query and this
		/// store.
		/// </summary>
		public EntityQuery<TEntityInfo> SelectAll()
		{
			if (this.Proxy == null)
				throw new InvalidOperationException("No SqlProxy specified");

			var selection = GetSelectAllQuery(this.Proxy);

			return new EntityQuery<TEntityInfo>(this, selection);
		}

		public List<TEntityInfo> ReadAll(SqlSelectQuery query)
		{
			return ReadAll(query, this.Repository.CurrentTransaction);
		}

		public List<TResult> ReadAll<TResult>(SqlSelectQuery query, Func<TEntityInfo, TResult> transform)
		{
			return ReadAll(query, this.Repository.CurrentTransaction, transform);
		}

		public Task<List<TEntityInfo>> ReadAllAsync(SqlSelectQuery query, CancellationToken ct)
		{
			return ReadAllAsync(query, this.Repository.CurrentTransaction, ct);
		}

		public Task<List<TResult>> ReadAllAsync<TResult>(SqlSelectQuery query, Func<TEntityInfo, TResult> transform, CancellationToken ct)
		{
			return ReadAllAsync(query, this.Repository.CurrentTransaction, transform, ct);
		}

		/// <summary>
		/// ForEach is an iterator, so the table check and the reader open only at the first
		/// MoveNext. The transaction is read now, and the reader stays open until enumeration ends
		/// or the enumerator is disposed.
		/// </summary>
		public IEnumerable<TEntityInfo> TableScan()
		{
			if (this.Proxy == null)
				throw new InvalidOperationException("No SqlProxy specified");

			var query = GetSelectAllQuery(this.Proxy);

			return ForEach(query, this.Repository.CurrentTransaction);
		}

		public virtual List<TEntityInfo> ReadAll(SqlSelectQuery query, EntitySqlTransaction transaction)
		{

			// The check is an exact string comparison, so a From that differs from TableName in
			// case or quoting is rejected.
			if (query.From != this.TableName)
				throw new ArgumentException("The table name specified in the query (" + query.From + ") does not correspond to this entity (" + this.TableName + ")", nameof(query));

			using (var reader = this.Repository.ExecuteReader(query, transaction, CommandBehavior.SingleResult))
			{
				return new List<TEntityInfo>(LoadItems(reader));
			}
		}

		/// <summary>
		/// Cancellation is checked once after the reader opens; the rows are then read
		/// synchronously through LoadItems.
		/// </summary>
		public virtual async Task<List<TEntityInfo>> ReadAllAsync(SqlSelectQuery query, EntitySqlTransaction transaction, CancellationToken ct)
		{

			if (query.From != this.TableName)
				throw new ArgumentException("The table name specified in the query (" + query.From + ") does not correspond to this entity (" + this.TableName + ")", nameof(query));

			using (var reader = await this.Repository.ExecuteReaderAsync(query, transaction, CommandBehavior.SingleResult, ct))
			{
				ct.ThrowIfCancellationRequested();
				return new List<TEntityInfo>(LoadItems(reader));
			}
		}

		public virtual List<TResult> ReadAll<TResult>(SqlSelectQuery query, EntitySqlTransaction transaction, Func<TEntityInfo, TResult> transform)
		{

			if (query.From != this.TableName)
				throw new ArgumentException("The table name specified in the query (" + query.From + ") does not correspond to this entity (" + this.TableName + ")", nameof(query));

			using (var reader = this.Repository.ExecuteReader(query, transaction, CommandBehavior.SingleResult))
			{
				// ToList forces every row to load and transform before the using block disposes
				// the reader.
				return LoadItems(reader).Select(transform).ToList();
			}
		}

		public virtual async Task<List<TResult>> ReadAllAsync<TResult>(SqlSelectQuery query, EntitySqlTransaction transaction, Func<TEntityInfo, TResult> transform, CancellationToken ct)
		{

			if (query.From != this.TableName)
				throw new ArgumentException("The table name specified in the query (" + query.From + ") does not correspond to this entity (" + this.TableName + ")", nameof(query));

			using (var reader = await this.Repository.ExecuteReaderAsync(query, transaction, CommandBehavior.SingleResult, ct))
			{
				ct.ThrowIfCancellationRequested();
				return LoadItems(reader).Select(transform).ToList();
			}
		}

		/// <summary>
		/// Streams entities one per row instead of building a list; the caller controls the
		/// reader's lifetime through the enumerator.
		/// </summary>
		public virtual IEnumerable<TEntityInfo> ForEach(SqlSelectQuery query, EntitySqlTransaction transaction)
		{

			if (query.From != this.TableName)
				throw new ArgumentException("The table name specified in the query (" + query.From + ") does not correspond to this entity (" + this.TableName + ")", nameof(query));

			using (var reader = this.Repository.ExecuteReader(query, transaction, CommandBehavior.SingleResult))
			{
				while (reader.Read())
				{
					yield return LoadItem(reader);
				}
			}
		}

		#endregion

	}

	/// <summary>
	/// Adds key-based operations for entities whose key is a TKey. Subclasses must supply
	/// AddPrimaryKey and the tracking-id conversions; Insert, Delete, Update and Merge here reject
	/// entities whose HasKey is false.
	/// </summary>
	[PublicAPI]
	[Serializable]
	public abstract class UniqueKeyEntityStore<TKey, TEntityInfo> : EntityStore<TEntityInfo> where TEntityInfo : UniqueKeyEntityInfo<TKey>
	{

		/// <summary>
		/// The column selected by Exists; the copy constructor carries it over.
		/// </summary>
		protected string m_columnId;

		/// <summary>
		/// The base constructor has already loaded and compiled the schema, so the primary-key
		/// check sees the compiled schema.
		/// </summary>
		protected UniqueKeyEntityStore(EntitySqlRepository provider, string columnId) : base(provider)
		{
			if (Schema.PrimaryKey == null)
				throw new InvalidOperationException("Identity based tables must have a primary key");

			m_columnId = columnId;
		}

		protected UniqueKeyEntityStore(UniqueKeyEntityStore<TKey, TEntityInfo> source, EntitySqlRepository repository) : base(source, repository)
		{
			this.m_columnId = source.m_columnId;
		}

		/// <summary>
		/// Restricts a select or delete query to the row with the given key; GetSelectOneQuery,
		/// GetDeleteQuery, Exists and Delete(TKey) all depend on it.
		/// </summary>
		protected abstract void AddPrimaryKey<TQuery>(SqlWhereQuery<TQuery> query, TKey id) where TQuery : SqlWhereQuery<TQuery>;

		public virtual SqlSelectQuery GetSelectOneQuery(TKey id)
		{
			if (this.Proxy == null)
				throw new InvalidOperationException("No SqlProxy specified");

			var query = this.Proxy.CreateSelectQuery("*", this.TableName);
			AddPrimaryKey(query, id);
			return query;
		}

		/// <summary>
		/// Builds the delete filter from entity.Id after HasKey confirms that a key is present.
		/// </summary>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, TEntityInfo entity)
		{
			if (!entity.HasKey())
				throw new InvalidOperationException("Cannot delete because entity is missing a primary key");

			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);

			AddPrimaryKey(query, entity.Id);

			return query;
		}

		/// <summary>
		/// Selects only m_columnId for the key, with no transaction argument; the result is true
		/// whenever the scalar result is not null.
		/// </summary>
		public bool Exists(TKey id)
		{

			var query = this.Proxy.CreateSelectQuery(m_columnId, TableName);
			AddPrimaryKey(query, id);
			var o = this.Repository.ExecuteScalar(query);
			return o != null;
		}

		/// <summary>
		/// Runs with SingleRow and no transaction argument, and returns null when no row matches.
		/// </summary>
		public TEntityInfo Select(TKey id)
		{
			var query = GetSelectOneQuery(id);

			using (var reader = Repository.ExecuteReader(query, System.Data.CommandBehavior.SingleRow))
			{
				return reader.Read() ? LoadItem(reader) : null;
			}
		}

		public override TEntityInfo SelectById(string trackingId)
		{
			// The string is turned into a key by the subclass's ParseTrackingId, then looked up
			// through Select(TKey).
			return Select(ParseTrackingId(trackingId));
		}

		public abstract string ToTrackingId(TKey key);

		public abstract TKey ParseTrackingId(string id);

		/// <summary>
		/// A keyless item is refused here; a null item passes on to the base, which rejects it
		/// through Contract.NotNull.
		/// </summary>
		public override TEntityInfo Insert(TEntityInfo item, EntitySqlTransaction transaction)
		{
			if (item != null && !item.HasKey())
				throw new InvalidOperationException("No Id specified for item");

			return base.Insert(item, transaction);
		}

		public bool Delete(TKey id)
		{
			return Delete(id, this.Repository.CurrentTransaction);
		}

		/// <summary>
		/// Deletes by key alone, with no entity instance and no constraint check.
		/// </summary>
		public virtual bool Delete(TKey id, EntitySqlTransaction transaction)
		{

			var query = this.Proxy.CreateDeleteQuery(this);
			AddPrimaryKey(query, id);
			return this.Repository.ExecuteNonQuery(query, transaction) != 0;
		}

		public override bool Delete(TEntityInfo item)
		{
			if (item != null && !item.HasKey())
				throw new InvalidOperationException("No Id specified for item");

			return base.Delete(item);
		}

		public override bool Update(TEntityInfo item, EntitySqlTransaction transaction)
		{
			if (item != null && !item.HasKey())
				throw new InvalidOperationException("No Id specified for item");

			return base.Update(item, transaction);
		}

		/// <summary>
		/// Both the current state and the previous state must carry a key before the base Merge
		/// compares them.
		/// </summary>
		public override bool Merge(TEntityInfo item, TEntityInfo previousState, EntitySqlTransaction transaction)
		{
			if (item != null && !item.HasKey())
				throw new InvalidOperationException("No Id specified for item");

			if (previousState != null && !previousState.HasKey())
				throw new InvalidOperationException("No Id specified for item");

			return base.Merge(item, previousState, transaction);
		}
	}

}
