using System;
using System.Collections.Generic;
using System.Data.Common;

using Renvolia.Diagnostics.Contracts;

using Renvolia.Data;
using System.CodeDom.Compiler;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{

	#region Class SqlRepository...
	#pragma warning disable 1591

	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer","6.1.0.0")]
	public class Watchdoc54SqlRepository : EntitySqlRepository
	{

		private Metadata54Table m_tableMetadatas;
		private Documents54Table m_tableDocuments;
		private Members54Table m_tableMembers;
		private Roles54Table m_tableRoles;
		private Transactions54Table m_tableTransactions;
		private Incidents54Table m_tableIncidents;
		private QueuesCounters54Table m_tableQueueCounters;
		private ServerCounters54Table m_tableServerCounters;
		private MfpCounters54Table m_tableMfpCounters;
		private BillingCodes54Table m_tableBillingCodes;
		private BillingCodesExceptions54Table m_tableBillingCodesExceptions;
		private DocumentsEvents54Table m_tableDocumentsEvents;
		private WmpsQueue54Table m_tableWmpsQueues;
		private WmpsQueueModel54Table m_tableWmpsQueueModels;
		private WmpsDriver54Table m_tableWmpsDrivers;
		private WmpsOperation54Table m_tableWmpsOperations;
		private WmpsLog54Table m_tableWmpsLogs;
		private DocumentMigrate51To54Table m_tableDocumentsMigrate51;

		/// <summary>Creates a new instance for a Watchdoc54 repository, using the specified proxy</summary>
		/// <param name="proxy"></param>
		public Watchdoc54SqlRepository(SqlProxy proxy) : base("Watchdoc54", proxy)
		{
			this.WireTables();
		}

		/// <summary>Creates a new instance for a Watchdoc54 repository, using the specified proxy and explicit ommited connection / transaction</summary>
		/// <param name="proxy"></param>
		/// <param name="cnx">Database connection to use (if != null, takes precedence over the connection string of the proxy)</param>
		/// <param name="transaction">Database transaction to use (if != null, takes precedence over the proxy)</param>
		public Watchdoc54SqlRepository(SqlProxy proxy, DbConnection cnx, DbTransaction transaction) : base("Watchdoc54", proxy, cnx, transaction)
		{
			this.WireTables();
		}

		/// <summary>Creates a session by cloning an existing instance</summary>
		/// <param name="parent">Instance to clone</param>
		protected Watchdoc54SqlRepository(Watchdoc54SqlRepository parent) : base(parent.Name, parent.Proxy)
		{
			m_tableMetadatas = new Metadata54Table(parent.m_tableMetadatas, this);
			m_tableDocuments = new Documents54Table(parent.m_tableDocuments, this);
			m_tableMembers = new Members54Table(parent.m_tableMembers, this);
			m_tableRoles = new Roles54Table(parent.m_tableRoles, this);
			m_tableTransactions = new Transactions54Table(parent.m_tableTransactions, this);
			m_tableIncidents = new Incidents54Table(parent.m_tableIncidents, this);
			m_tableQueueCounters = new QueuesCounters54Table(parent.m_tableQueueCounters, this);
			m_tableServerCounters = new ServerCounters54Table(parent.m_tableServerCounters, this);
			m_tableMfpCounters = new MfpCounters54Table(parent.m_tableMfpCounters, this);
			m_tableBillingCodes = new BillingCodes54Table(parent.m_tableBillingCodes, this);
			m_tableBillingCodesExceptions = new BillingCodesExceptions54Table(parent.m_tableBillingCodesExceptions, this);
			m_tableDocumentsEvents = new DocumentsEvents54Table(parent.m_tableDocumentsEvents, this);
			m_tableWmpsQueues = new WmpsQueue54Table(parent.m_tableWmpsQueues, this);
			m_tableWmpsQueueModels = new WmpsQueueModel54Table(parent.m_tableWmpsQueueModels, this);
			m_tableWmpsDrivers = new WmpsDriver54Table(parent.m_tableWmpsDrivers, this);
			m_tableWmpsOperations = new WmpsOperation54Table(parent.m_tableWmpsOperations, this);
			m_tableWmpsLogs = new WmpsLog54Table(parent.m_tableWmpsLogs, this);
			m_tableDocumentsMigrate51 = new DocumentMigrate51To54Table(parent.m_tableDocumentsMigrate51, this);

		}

		/// <summary>Wire tables together, so that code generated queries can work correctly to target table names</summary>
		private void WireTables()
		{
			// Wire tables together for code generated queries to work out of the box
			m_tableMetadatas = new Metadata54Table(this);
			m_tableDocuments = new Documents54Table(this);
			m_tableMembers = new Members54Table(this);
			m_tableRoles = new Roles54Table(this);
			m_tableTransactions = new Transactions54Table(this);
			m_tableIncidents = new Incidents54Table(this);
			m_tableQueueCounters = new QueuesCounters54Table(this);
			m_tableServerCounters = new ServerCounters54Table(this);
			m_tableMfpCounters = new MfpCounters54Table(this);
			m_tableBillingCodes = new BillingCodes54Table(this);
			m_tableBillingCodesExceptions = new BillingCodesExceptions54Table(this);
			m_tableDocumentsEvents = new DocumentsEvents54Table(this);
			m_tableWmpsQueues = new WmpsQueue54Table(this);
			m_tableWmpsQueueModels = new WmpsQueueModel54Table(this);
			m_tableWmpsDrivers = new WmpsDriver54Table(this);
			m_tableWmpsOperations = new WmpsOperation54Table(this);
			m_tableWmpsLogs = new WmpsLog54Table(this);
			m_tableDocumentsMigrate51 = new DocumentMigrate51To54Table(this);
		}


		#region Public Methods...

		/// <summary>Creates a new session, by cloning the current instance</summary>
		public Watchdoc54SqlRepository GetSession()
		{
			return new Watchdoc54SqlRepository(this);
		}

		public override IEntityStore GetStore(String tableName)
		{
			if (tableName == null) throw new ArgumentNullException("tableName");

			switch (tableName)
			{
				case "Metadatas": return m_tableMetadatas;
				case "Documents": return m_tableDocuments;
				case "Members": return m_tableMembers;
				case "Roles": return m_tableRoles;
				case "Transactions": return m_tableTransactions;
				case "Incidents": return m_tableIncidents;
				case "QueueCounters": return m_tableQueueCounters;
				case "ServerCounters": return m_tableServerCounters;
				case "MfpCounters": return m_tableMfpCounters;
				case "BillingCodes": return m_tableBillingCodes;
				case "BillingCodesExceptions": return m_tableBillingCodesExceptions;
				case "DocumentsEvents": return m_tableDocumentsEvents;
				case "WmpsQueues": return m_tableWmpsQueues;
				case "WmpsQueueModels": return m_tableWmpsQueueModels;
				case "WmpsDrivers": return m_tableWmpsDrivers;
				case "WmpsOperations": return m_tableWmpsOperations;
				case "WmpsLogs": return m_tableWmpsLogs;
				case "DocumentsMigrate51": return m_tableDocumentsMigrate51;
				default: throw new ArgumentException("Invalid table name '" + tableName + "'", "tableName");
			}
		}

		/// <summary>Get the table object to use for the specified instance</summary>
		/// <param name="entity">Instance of an entity from this provider</param>
		/// <returns>Table that can be used for handling this instance (insert/update/delete, queries, ...)</returns>
		/// <exception cref="System.ArgumentNullException">If <paramref name="entity"/> is null</exception>
		/// <exception cref="System.ArgumentException">If <paramref name="entity"/> is not recognized by this provider</exception>
		public override IEntityStore GetStore(IEntityInfo entity)
		{
			if (entity == null) throw new ArgumentNullException("entity");

			if (entity is Metadata54Entity) return m_tableMetadatas;
			if (entity is Document54Entity) return m_tableDocuments;
			if (entity is Member54Entity) return m_tableMembers;
			if (entity is Role54Entity) return m_tableRoles;
			if (entity is Transaction54Entity) return m_tableTransactions;
			if (entity is Incident54Entity) return m_tableIncidents;
			if (entity is QueueCounter54Entity) return m_tableQueueCounters;
			if (entity is ServerCounter54Entity) return m_tableServerCounters;
			if (entity is MfpCounter54Entity) return m_tableMfpCounters;
			if (entity is BillingCodes54Entity) return m_tableBillingCodes;
			if (entity is BillingCodesExceptions54Entity) return m_tableBillingCodesExceptions;
			if (entity is DocumentsEvents54Entity) return m_tableDocumentsEvents;
			if (entity is WmpsQueue54Entity) return m_tableWmpsQueues;
			if (entity is WmpsQueueModel54Entity) return m_tableWmpsQueueModels;
			if (entity is WmpsDriver54Entity) return m_tableWmpsDrivers;
			if (entity is WmpsOperation54Entity) return m_tableWmpsOperations;
			if (entity is WmpsLog54Entity) return m_tableWmpsLogs;
			if (entity is DocumentMigrate51To54Entity) return m_tableDocumentsMigrate51;

			throw new ArgumentException("Entity type " + entity.GetType().FullName + " not recognized by this provider", "entity");
		}

		public override IEntityStore GetStore(Type typeOfEntity)
		{
			if (typeOfEntity == null) throw new ArgumentNullException("typeOfEntity");

			if (typeOfEntity == typeof(Metadata54Entity)) return m_tableMetadatas;
			if (typeOfEntity == typeof(Document54Entity)) return m_tableDocuments;
			if (typeOfEntity == typeof(Member54Entity)) return m_tableMembers;
			if (typeOfEntity == typeof(Role54Entity)) return m_tableRoles;
			if (typeOfEntity == typeof(Transaction54Entity)) return m_tableTransactions;
			if (typeOfEntity == typeof(Incident54Entity)) return m_tableIncidents;
			if (typeOfEntity == typeof(QueueCounter54Entity)) return m_tableQueueCounters;
			if (typeOfEntity == typeof(ServerCounter54Entity)) return m_tableServerCounters;
			if (typeOfEntity == typeof(MfpCounter54Entity)) return m_tableMfpCounters;
			if (typeOfEntity == typeof(BillingCodes54Entity)) return m_tableBillingCodes;
			if (typeOfEntity == typeof(BillingCodesExceptions54Entity)) return m_tableBillingCodesExceptions;
			if (typeOfEntity == typeof(DocumentsEvents54Entity)) return m_tableDocumentsEvents;
			if (typeOfEntity == typeof(WmpsQueue54Entity)) return m_tableWmpsQueues;
			if (typeOfEntity == typeof(WmpsQueueModel54Entity)) return m_tableWmpsQueueModels;
			if (typeOfEntity == typeof(WmpsDriver54Entity)) return m_tableWmpsDrivers;
			if (typeOfEntity == typeof(WmpsOperation54Entity)) return m_tableWmpsOperations;
			if (typeOfEntity == typeof(WmpsLog54Entity)) return m_tableWmpsLogs;
			if (typeOfEntity == typeof(DocumentMigrate51To54Entity)) return m_tableDocumentsMigrate51;

			throw new ArgumentException("Entity type " + typeOfEntity.FullName + " not recognized by this provider", "entity");
		}
		#endregion

		#region Public Properties...

		public Metadata54Table Metadatas { get { return m_tableMetadatas; } }

		public Documents54Table Documents { get { return m_tableDocuments; } }

		public Members54Table Members { get { return m_tableMembers; } }

		public Roles54Table Roles { get { return m_tableRoles; } }

		public Transactions54Table Transactions { get { return m_tableTransactions; } }

		public Incidents54Table Incidents { get { return m_tableIncidents; } }

		public QueuesCounters54Table QueueCounters { get { return m_tableQueueCounters; } }

		public ServerCounters54Table ServerCounters { get { return m_tableServerCounters; } }

		public MfpCounters54Table MfpCounters { get { return m_tableMfpCounters; } }

		public BillingCodes54Table BillingCodes { get { return m_tableBillingCodes; } }

		public BillingCodesExceptions54Table BillingCodesExceptions { get { return m_tableBillingCodesExceptions; } }

		public DocumentsEvents54Table DocumentsEvents { get { return m_tableDocumentsEvents; } }

		public WmpsQueue54Table WmpsQueues { get { return m_tableWmpsQueues; } }

		public WmpsQueueModel54Table WmpsQueueModels { get { return m_tableWmpsQueueModels; } }

		public WmpsDriver54Table WmpsDrivers { get { return m_tableWmpsDrivers; } }

		public WmpsOperation54Table WmpsOperations { get { return m_tableWmpsOperations; } }

		public WmpsLog54Table WmpsLogs { get { return m_tableWmpsLogs; } }

		public DocumentMigrate51To54Table DocumentsMigrate51 { get { return m_tableDocumentsMigrate51; } }
		#endregion
	}
	#endregion



	#region Class Services: class Wmps Driver 54(5)...

	/// <summary>Data Provider for entity Wmps Driver 54</summary>
	[Serializable]
	[EntitySqlSchema("pnp_driver", Version = 10, FieldPrefix = "drv", SerializedSchema = "#drvID|drvVENDORID|drvWESID|#drvSECURITYTYPE|drvLABEL|drvQUALITY|?drvISCOLOR|?drvISDUPLEX|drvINFPATHV3|drvINFPATHV4|?drvISWATCHDOC|?drvISRAW")]
	[GeneratedCode("Renvolia.Data.Entities.Designer","6.1.0.0")]
	public sealed class WmpsDriver54Table : EntityStore<WmpsDriver54Entity>
	{
		#region Static Fields...

		/// <summary>Array of columns indexed by property/field (ex: Columns[CustomersEntityType.attrName])</summary>
		public static readonly string[] Columns =  new string[] { "drvID", "drvVENDORID", "drvWESID", "drvSECURITYTYPE", "drvLABEL", "drvQUALITY", "drvISCOLOR", "drvISDUPLEX", "drvINFPATHV3", "drvINFPATHV4", "drvISWATCHDOC", "drvISRAW" };
		#endregion

		#region Constructors...

		/// <summary>Create a new instance of the provider</summary>
		/// <param name="repository">Parent repository</param>
		public WmpsDriver54Table(EntitySqlRepository repository) : base(repository)
		{
		}

		/// <summary>Clone an existing instance</summary>
		/// <param name="source">Instance to clone</param>
		/// <param name="repository">New parent repository</param>
		internal WmpsDriver54Table(WmpsDriver54Table source, EntitySqlRepository repository) : base(source, repository)
		{
		}
		#endregion

		#region Public Query Builders...

		/// <summary>Add an instance of entity Wmps Driver 54 into an update transaction</summary>
		/// <param name="proxy">ADO.NET Proxy that exposes the methods</param>
		/// <param name="entity">Entity instance that contains the values to add</param>
		/// <returns>SqlInsertQuery that can be executed by the caller</returns>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, WmpsDriver54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			
			var stmt = proxy.CreateInsertQuery(this);
			stmt.FieldsCountHint = 12;
			stmt.AddValue(entity.DriverId);
			stmt.AddValue(entity.VendorId);
			stmt.AddValue(entity.WesId);
			stmt.AddValue(entity.SecurityType);
			stmt.AddValue(entity.Label, 64);
			stmt.AddValue(entity.Quality);
			stmt.AddValue(entity.IsColor);
			stmt.AddValue(entity.IsDuplex);
			stmt.AddValue(entity.InfPathV3);
			stmt.AddValue(entity.InfPathV4);
			stmt.AddValue(entity.IsWatchdoc);
			stmt.AddValue(entity.IsRaw);

			return stmt;
		}

		/// <summary>Remove an instance of entity Wmps Driver 54 from an update transaction</summary>
		/// <param name="proxy">ADO.NET Proxy that exposes the methods</param>
		/// <param name="entity">Entity instance that contains the values to remove</param>
		/// <returns>SqlDeleteQuery that can be executed by the caller</returns>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, WmpsDriver54Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			
			var stmt = proxy.CreateDeleteQuery(this);
			stmt.AddWhereEQ(ColumnNameForPropertyDriverId, entity.DriverId);

			return stmt;
		}

		/// <summary>Update all fields of an instance of entity Wmps Driver 54 into an update transaction</summary>
		/// <param name="proxy">ADO.NET Proxy that exposes the methods</param>
		/// <param name="entity">Entity instance that contains the new values for each fields</param>
		/// <returns>SqlUpdateQuery that can be executed by the caller</returns>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, WmpsDriver54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Update a subset of fields of an instance of entity Wmps Driver 54 into an update transaction</summary>
		/// <param name="proxy">ADO.NET Proxy that exposes the methods</param>
		/// <param name="entity">Entity instance that contains the new values of the fields that must be updated</param>
		/// <param name="previousState">Entity instance that contains the previous values of the fields that had been modified</param>
		/// <returns>SqlUpdateQuery that can be executed by the caller</returns>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, WmpsDriver54Entity entity, WmpsDriver54Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, WmpsDriver54Entity entity, WmpsDriver54Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
			
			var stmt = proxy.CreateUpdateQuery(this);

			bool isNew = (before == null);

			stmt.ValuesCountHint = 12;
			if (isNew || entity.DriverId != before.DriverId) stmt.AddSetValue(ColumnNameForPropertyDriverId, entity.DriverId);
			if (isNew || entity.VendorId != before.VendorId) stmt.AddSetValue(ColumnNameForPropertyVendorId, entity.VendorId);
			if (isNew || entity.WesId != before.WesId) stmt.AddSetValue(ColumnNameForPropertyWesId, entity.WesId);
			if (isNew || entity.SecurityType != before.SecurityType) stmt.AddSetValue(ColumnNameForPropertySecurityType, entity.SecurityType);
			if (isNew || entity.Label != before.Label) stmt.AddSetValue(ColumnNameForPropertyLabel, entity.Label, 64);
			if (isNew || entity.Quality != before.Quality) stmt.AddSetValue(ColumnNameForPropertyQuality, entity.Quality);
			if (isNew || entity.IsColor != before.IsColor) stmt.AddSetValue(ColumnNameForPropertyIsColor, entity.IsColor);
			if (isNew || entity.IsDuplex != before.IsDuplex) stmt.AddSetValue(ColumnNameForPropertyIsDuplex, entity.IsDuplex);
			if (isNew || entity.InfPathV3 != before.InfPathV3) stmt.AddSetValue(ColumnNameForPropertyInfPathV3, entity.InfPathV3);
			if (isNew || entity.InfPathV4 != before.InfPathV4) stmt.AddSetValue(ColumnNameForPropertyInfPathV4, entity.InfPathV4);
			if (isNew || entity.IsWatchdoc != before.IsWatchdoc) stmt.AddSetValue(ColumnNameForPropertyIsWatchdoc, entity.IsWatchdoc);
			if (isNew || entity.IsRaw != before.IsRaw) stmt.AddSetValue(ColumnNameForPropertyIsRaw, entity.IsRaw);

			if (!stmt.HasValues) return null;
			stmt.AddWhereEQ(ColumnNameForPropertyDriverId, entity.DriverId);

			return stmt;
		}
		#endregion

		#region Public Load From Reader...

		/// <summary>Convert the current row the reader of a query, into an instance of entity Wmps Driver 54</summary>
		/// <param name="reader">DbDataReader that contains the row to transform into an entity</param>
		/// <returns>An instance of entity Wmps Driver 54 filled with values from the query</returns>
		public override WmpsDriver54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Convert the current row the reader of a query, into an instance of entity Wmps Driver 54</summary>
		/// <param name="reader">DbDataReader that contains the row to transform into an entity</param>
		/// <returns>An instance of entity Wmps Driver 54 filled with values from the query</returns>
		public static WmpsDriver54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			
			if (reader.FieldCount != 12) throw new ArgumentException("Expecting " + 12 + " fields (got " + reader.FieldCount + "). Check that you are reading from a WmpsDriver table, and that the Database version is correct", "reader");

			var obj = new WmpsDriver54Entity();

			obj.DriverId = SqlHelper.GetFieldInt(reader, 0, 0);
			obj.VendorId = SqlHelper.GetFieldString(reader, 1, default(string));
			obj.WesId = SqlHelper.GetFieldString(reader, 2, default(string));
			obj.SecurityType = SqlHelper.GetFieldInt(reader, 3, 0);
			obj.Label = SqlHelper.GetFieldString(reader, 4, default(string));
			obj.Quality = SqlHelper.GetFieldString(reader, 5, default(string));
			obj.IsColor = SqlHelper.GetFieldBool(reader, 6, false);
			obj.IsDuplex = SqlHelper.GetFieldBool(reader, 7, false);
			obj.InfPathV3 = SqlHelper.GetFieldString(reader, 8, default(string));
			obj.InfPathV4 = SqlHelper.GetFieldString(reader, 9, default(string));
			obj.IsWatchdoc = SqlHelper.GetFieldBool(reader, 10, false);
			obj.IsRaw = SqlHelper.GetFieldBool(reader, 11, false);


			return obj;
		}
		#endregion

		#region Public Utility Static Methods...

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");
			
			switch (columnName)
			{
				case ColumnNameForPropertyDriverId: return 0;
				case ColumnNameForPropertyVendorId: return 1;
				case ColumnNameForPropertyWesId: return 2;
				case ColumnNameForPropertySecurityType: return 3;
				case ColumnNameForPropertyLabel: return 4;
				case ColumnNameForPropertyQuality: return 5;
				case ColumnNameForPropertyIsColor: return 6;
				case ColumnNameForPropertyIsDuplex: return 7;
				case ColumnNameForPropertyInfPathV3: return 8;
				case ColumnNameForPropertyInfPathV4: return 9;
				case ColumnNameForPropertyIsWatchdoc: return 10;
				case ColumnNameForPropertyIsRaw: return 11;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity WmpsDriver", "columnName");
			}
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= WmpsDriver54Table.Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return WmpsDriver54Table.Columns[index];
		}
		
		public static string MapToColumn(string attributeName)
		{
			return Columns[WmpsDriver54Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++) columns[i] = Columns[WmpsDriver54Type.Instance.GetAttributeIndex(attributeNames[i])];
			return columns;
		}
		#endregion

		#region Public Column Name Constants...

		/// <summary>Name of the SQL column for property Driver Id ("drvID")</summary>
		public const string ColumnNameForPropertyDriverId = "drvID";

		/// <summary>Name of the SQL column for property Vendor Id ("drvVENDORID")</summary>
		public const string ColumnNameForPropertyVendorId = "drvVENDORID";

		/// <summary>Name of the SQL column for property Wes Id ("drvWESID")</summary>
		public const string ColumnNameForPropertyWesId = "drvWESID";

		/// <summary>Name of the SQL column for property Security Type ("drvSECURITYTYPE")</summary>
		public const string ColumnNameForPropertySecurityType = "drvSECURITYTYPE";

		/// <summary>Name of the SQL column for property Label ("drvLABEL")</summary>
		public const string ColumnNameForPropertyLabel = "drvLABEL";

		/// <summary>Name of the SQL column for property Quality ("drvQUALITY")</summary>
		public const string ColumnNameForPropertyQuality = "drvQUALITY";

		/// <summary>Name of the SQL column for property Is Color ("drvISCOLOR")</summary>
		public const string ColumnNameForPropertyIsColor = "drvISCOLOR";

		/// <summary>Name of the SQL column for property Is Duplex ("drvISDUPLEX")</summary>
		public const string ColumnNameForPropertyIsDuplex = "drvISDUPLEX";

		/// <summary>Name of the SQL column for property Inf Path V3 ("drvINFPATHV3")</summary>
		public const string ColumnNameForPropertyInfPathV3 = "drvINFPATHV3";

		/// <summary>Name of the SQL column for property Inf Path V4 ("drvINFPATHV4")</summary>
		public const string ColumnNameForPropertyInfPathV4 = "drvINFPATHV4";

		/// <summary>Name of the SQL column for property Is Watchdoc ("drvISWATCHDOC")</summary>
		public const string ColumnNameForPropertyIsWatchdoc = "drvISWATCHDOC";

		/// <summary>Name of the SQL column for property Is Raw ("drvISRAW")</summary>
		public const string ColumnNameForPropertyIsRaw = "drvISRAW";
		#endregion
	}
	#endregion


	#region Class Info for Wmps Driver 54...

	[GeneratedCode("Renvolia.Data.Entities.Designer","6.1.0.0")]
	public sealed class WmpsDriver54Type : EntityType<WmpsDriver54Entity>
	{
		private WmpsDriver54Type() : base("WmpsDrivers", "WmpsDriver", AttributesDefinition, RelationshipsDefinition)
		{ }

		#region Nested Types...

		/// <summary>List of all attributes for entity Wmps Driver 54</summary>
		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition DriverId { get { return WmpsDriver54Type.AttributesDefinition[0]; } }
			public IEntityAttributeDefinition VendorId { get { return WmpsDriver54Type.AttributesDefinition[1]; } }
			public IEntityAttributeDefinition WesId { get { return WmpsDriver54Type.AttributesDefinition[2]; } }
			public IEntityAttributeDefinition SecurityType { get { return WmpsDriver54Type.AttributesDefinition[3]; } }
			public IEntityAttributeDefinition Label { get { return WmpsDriver54Type.AttributesDefinition[4]; } }
			public IEntityAttributeDefinition Quality { get { return WmpsDriver54Type.AttributesDefinition[5]; } }
			public IEntityAttributeDefinition IsColor { get { return WmpsDriver54Type.AttributesDefinition[6]; } }
			public IEntityAttributeDefinition IsDuplex { get { return WmpsDriver54Type.AttributesDefinition[7]; } }
			public IEntityAttributeDefinition InfPathV3 { get { return WmpsDriver54Type.AttributesDefinition[8]; } }
			public IEntityAttributeDefinition InfPathV4 { get { return WmpsDriver54Type.AttributesDefinition[9]; } }
			public IEntityAttributeDefinition IsWatchdoc { get { return WmpsDriver54Type.AttributesDefinition[10]; } }
			public IEntityAttributeDefinition IsRaw { get { return WmpsDriver54Type.AttributesDefinition[11]; } }
			public static readonly WmpsDriver54Type.AttributeNames Instance = new WmpsDriver54Type.AttributeNames();
		}

		/// <summary>List of all relationships for entity Wmps Driver 54</summary>
		public sealed class RelationshipNames
		{
			public static readonly WmpsDriver54Type.RelationshipNames Instance = new WmpsDriver54Type.RelationshipNames();
		}
		#endregion

		#region Public Properties / Instances...

		/// <summary>Info about the attributes of entity Wmps Driver 54</summary>
		public WmpsDriver54Type.AttributeNames Attributes { get { return WmpsDriver54Type.AttributeNames.Instance; } }

		/// <summary>Info about the relationships of entity Wmps Driver 54</summary>
		public WmpsDriver54Type.RelationshipNames Relationships { get { return WmpsDriver54Type.RelationshipNames.Instance; } }
		#endregion

		#region Attributes Definition...

		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
		{
			// [0 : drvID]
			new EntityAttribute<int>(0, "DriverId", EntityAttributeProperties.UseConcurrency, 4),
			// [1 : drvVENDORID]
			new EntityAttribute<string>(1, "VendorId", EntityAttributeProperties.None, 0),
			// [2 : drvWESID]
			new EntityAttribute<string>(2, "WesId", EntityAttributeProperties.None, 0),
			// [3 : drvSECURITYTYPE]
			new EntityAttribute<int>(3, "SecurityType", EntityAttributeProperties.UseConcurrency, 4),
			// [4 : drvLABEL]
			new EntityAttribute<string>(4, "Label", EntityAttributeProperties.Mandatory, 64),
			// [5 : drvQUALITY]
			new EntityAttribute<string>(5, "Quality", EntityAttributeProperties.None, 0),
			// [6 : drvISCOLOR]
			new EntityAttribute<bool>(6, "IsColor", EntityAttributeProperties.UseConcurrency, 1),
			// [7 : drvISDUPLEX]
			new EntityAttribute<bool>(7, "IsDuplex", EntityAttributeProperties.UseConcurrency, 1),
			// [8 : drvINFPATHV3]
			new EntityAttribute<string>(8, "InfPathV3", EntityAttributeProperties.None, 0),
			// [9 : drvINFPATHV4]
			new EntityAttribute<string>(9, "InfPathV4", EntityAttributeProperties.None, 0),
			// [10 : drvISWATCHDOC]
			new EntityAttribute<bool>(10, "IsWatchdoc", EntityAttributeProperties.UseConcurrency, 1),
			// [11 : drvISRAW]
			new EntityAttribute<bool>(11, "IsRaw", EntityAttributeProperties.UseConcurrency, 1)
		};
		#endregion

		#region Relationships Definition...

		internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
		{
		};

		public static readonly WmpsDriver54Type Instance = new WmpsDriver54Type();
		#endregion

	}
	#endregion
	#pragma warning restore 1591
}
