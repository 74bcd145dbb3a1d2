using System;
using System.CodeDom.Compiler;
using System.Data.Common;

using Renvolia.Serialization;
using Renvolia.Data;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.Legacy
{
	[EntitySqlSchema("servercounters", SerializedSchema = "@cntDATE!|#cntTIMESLOT!|#cntLEVEL!|cntSERVER|#cntSRVMEMORY|#cntUPTIME|#dltSRVSQLQUERIES|#dltSRVDOCSSPOOLED|#dltSRVPAGESSPOOLED|#dltSRVDOCSPRINTED|#dltSRVPAGESPRINTED|#dltSRVDOCSDELETED|#dltSRVPAGESDELETED|#cntSRVSTATIONS|#cntSRVSPOOLDISKFREE|#cntSRVFREEMEMORY|#cntSRVLOADAVERAGE|#cntSRVQUEUEDJOBS", Version = 10, FieldPrefix = "cnt")]
	[Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class ServerCounters41Table : EntityStore<ServerCounter41Entity>
	{

		public const string ColumnNameForPropertyDate = "cntDATE";
		public const string ColumnNameForPropertyTimeslot = "cntTIMESLOT";
		public const string ColumnNameForPropertyLevel = "cntLEVEL";
		public const string ColumnNameForPropertyServerId = "cntSERVER";
		public const string ColumnNameForPropertyServerMemory = "cntSRVMEMORY";
		public const string ColumnNameForPropertyUptime = "cntUPTIME";
		public const string ColumnNameForPropertySqlQueries = "dltSRVSQLQUERIES";
		public const string ColumnNameForPropertyDocsSpooled = "dltSRVDOCSSPOOLED";
		public const string ColumnNameForPropertyPagesSpooled = "dltSRVPAGESSPOOLED";
		public const string ColumnNameForPropertyDocsPrinted = "dltSRVDOCSPRINTED";
		public const string ColumnNameForPropertyPagesPrinted = "dltSRVPAGESPRINTED";
		public const string ColumnNameForPropertyDocsDeleted = "dltSRVDOCSDELETED";
		public const string ColumnNameForPropertyPagesDeleted = "dltSRVPAGESDELETED";
		public const string ColumnNameForPropertyStations = "cntSRVSTATIONS";
		public const string ColumnNameForPropertySpoolFreeDisk = "cntSRVSPOOLDISKFREE";
		public const string ColumnNameForPropertyFreeMemory = "cntSRVFREEMEMORY";
		public const string ColumnNameForPropertyLoadAverage = "cntSRVLOADAVERAGE";
		public const string ColumnNameForPropertyQueuedJobs = "cntSRVQUEUEDJOBS";
		/// <summary>Ordered list of the physical columns names of the Entity</summary>
		public static readonly string[] Columns = new string[] {
			ColumnNameForPropertyDate,
			ColumnNameForPropertyTimeslot,
			ColumnNameForPropertyLevel,
			ColumnNameForPropertyServerId,
			ColumnNameForPropertyServerMemory,
			ColumnNameForPropertyUptime,
			ColumnNameForPropertySqlQueries,
			ColumnNameForPropertyDocsSpooled,
			ColumnNameForPropertyPagesSpooled,
			ColumnNameForPropertyDocsPrinted,
			ColumnNameForPropertyPagesPrinted,
			ColumnNameForPropertyDocsDeleted,
			ColumnNameForPropertyPagesDeleted,
			ColumnNameForPropertyStations,
			ColumnNameForPropertySpoolFreeDisk,
			ColumnNameForPropertyFreeMemory,
			ColumnNameForPropertyLoadAverage,
			ColumnNameForPropertyQueuedJobs,
		};

		#region Constructors...

		public ServerCounters41Table(EntitySqlRepository repository)
			: base(repository)
		{
		}

		internal ServerCounters41Table(ServerCounters41Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}

		#endregion

		#region CRUD...

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, ServerCounter41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
      
			var q = proxy.CreateSelectQuery("*", this);
			q.AddWhereEQ(ServerCounters41Table.ColumnNameForPropertyDate, entity.Date);
			q.AddWhereEQ(ServerCounters41Table.ColumnNameForPropertyTimeslot, entity.Timeslot);
			q.AddWhereEQ(ServerCounters41Table.ColumnNameForPropertyLevel, entity.Level);

			return q;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, ServerCounter41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");
      
			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 18;
			q.AddValueOrNULL(entity.Date, DateTime.MinValue); // Date
			q.AddValue(entity.Timeslot); // Timeslot
			q.AddValue(entity.Level); // Level
			q.AddValueAscii(entity.ServerId, 64); // ServerId
			q.AddValue(entity.ServerMemory); // ServerMemory
			q.AddValue(entity.Uptime); // Uptime
			q.AddValue(entity.SqlQueries); // SqlQueries
			q.AddValue(entity.DocsSpooled); // DocsSpooled
			q.AddValue(entity.PagesSpooled); // PagesSpooled
			q.AddValue(entity.DocsPrinted); // DocsPrinted
			q.AddValue(entity.PagesPrinted); // PagesPrinted
			q.AddValue(entity.DocsDeleted); // DocsDeleted
			q.AddValue(entity.PagesDeleted); // PagesDeleted
			q.AddValue(entity.Stations); // Stations
			q.AddValue(entity.SpoolFreeDisk); // SpoolFreeDisk
			q.AddValue(entity.FreeMemory); // FreeMemory
			q.AddValue(entity.LoadAverage); // LoadAverage
			q.AddValue(entity.QueuedJobs); // QueuedJobs
			return q;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, ServerCounter41Entity entity)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateDeleteQuery(this);
			q.AddWhereEQ(ServerCounters41Table.ColumnNameForPropertyDate, entity.Date);
			q.AddWhereEQ(ServerCounters41Table.ColumnNameForPropertyTimeslot, entity.Timeslot);
			q.AddWhereEQ(ServerCounters41Table.ColumnNameForPropertyLevel, entity.Level);

			return q;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, ServerCounter41Entity entity)
		{
#pragma warning disable 618
			return CreateUpdateQuery(proxy, entity, null);
#pragma warning restore 618
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, ServerCounter41Entity entity, ServerCounter41Entity previousState)
		{
			Contract.NotNull(previousState, "previousState");

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, ServerCounter41Entity entity, ServerCounter41Entity before)
		{
			Contract.NotNull(proxy, "proxy");
			Contract.NotNull(entity, "entity");

			var q = proxy.CreateUpdateQuery(this);

			bool isNew = (before == null);
			q.ValuesCountHint = isNew ? 18 : 4;

			if (isNew || entity.ServerId != before.ServerId)
				q.AddSetValueAscii(ServerCounters41Table.ColumnNameForPropertyServerId, entity.ServerId, 64); // ServerId
			if (isNew || entity.ServerMemory != before.ServerMemory)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyServerMemory, entity.ServerMemory); // ServerMemory
			if (isNew || entity.Uptime != before.Uptime)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyUptime, entity.Uptime); // Uptime
			if (isNew || entity.SqlQueries != before.SqlQueries)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertySqlQueries, entity.SqlQueries); // SqlQueries
			if (isNew || entity.DocsSpooled != before.DocsSpooled)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyDocsSpooled, entity.DocsSpooled); // DocsSpooled
			if (isNew || entity.PagesSpooled != before.PagesSpooled)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyPagesSpooled, entity.PagesSpooled); // PagesSpooled
			if (isNew || entity.DocsPrinted != before.DocsPrinted)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyDocsPrinted, entity.DocsPrinted); // DocsPrinted
			if (isNew || entity.PagesPrinted != before.PagesPrinted)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyPagesPrinted, entity.PagesPrinted); // PagesPrinted
			if (isNew || entity.DocsDeleted != before.DocsDeleted)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyDocsDeleted, entity.DocsDeleted); // DocsDeleted
			if (isNew || entity.PagesDeleted != before.PagesDeleted)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyPagesDeleted, entity.PagesDeleted); // PagesDeleted
			if (isNew || entity.Stations != before.Stations)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyStations, entity.Stations); // Stations
			if (isNew || entity.SpoolFreeDisk != before.SpoolFreeDisk)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertySpoolFreeDisk, entity.SpoolFreeDisk); // SpoolFreeDisk
			if (isNew || entity.FreeMemory != before.FreeMemory)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyFreeMemory, entity.FreeMemory); // FreeMemory
			if (isNew || entity.LoadAverage != before.LoadAverage)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyLoadAverage, entity.LoadAverage); // LoadAverage
			if (isNew || entity.QueuedJobs != before.QueuedJobs)
				q.AddSetValue(ServerCounters41Table.ColumnNameForPropertyQueuedJobs, entity.QueuedJobs); // QueuedJobs

			if (!q.HasValues)
				return null;

			//===================================
			// PRIMARY KEY : Date + Timeslot + Level
			//===================================
			if (before != default(ServerCounter41Entity) && entity.Date != before.Date)
				throw new InvalidOperationException("Cannot update entity ServerCounter because primary key 'Date' has changed from '" + before.Date + "' to '" + entity.Date + "'!"); // PK is NOT NULL

			q.AddWhereEQ(ServerCounters41Table.ColumnNameForPropertyDate, entity.Date);
			if (before != default(ServerCounter41Entity) && entity.Timeslot != before.Timeslot)
				throw new InvalidOperationException("Cannot update entity ServerCounter because primary key 'Timeslot' has changed from '" + before.Timeslot + "' to '" + entity.Timeslot + "'!"); // PK is NOT NULL

			q.AddWhereEQ(ServerCounters41Table.ColumnNameForPropertyTimeslot, entity.Timeslot);
			if (before != default(ServerCounter41Entity) && entity.Level != before.Level)
				throw new InvalidOperationException("Cannot update entity ServerCounter because primary key 'Level' has changed from '" + before.Level + "' to '" + entity.Level + "'!"); // PK is NOT NULL

			q.AddWhereEQ(ServerCounters41Table.ColumnNameForPropertyLevel, entity.Level);
			return q;
		}
		#endregion

		#region Serializer...

		public override ServerCounter41Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Deserialize une nouvelle instance de la classe à partir du record sous la position courante d'un DataReader</summary>
		/// <param name="reader">Liseur SQL sous la position du record à deserializer</param>
		/// <returns>Nouvelle instance de ServerCounter41Entity qui represente le record serialise</returns>
		/// <exception cref="ArgumentException">Si le reader ne contient pas le nombre de champs attendu</exception>
		public static ServerCounter41Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, "reader");
			if (reader.FieldCount != ServerCounters41Table.Columns.Length) throw new ArgumentException("Expecting " + ServerCounters41Table.Columns.Length + " fields (got " + reader.FieldCount + "). Check that you are reading from a ServerCounter table, and that the Database version is correct", "reader");

			var entity = new ServerCounter41Entity();
			entity.Date = SqlHelper.GetFieldDate(reader, 0, DateTime.MinValue); // cntDATE
			entity.Timeslot = SqlHelper.GetFieldLong(reader, 1, 0); // cntTIMESLOT
			entity.Level = SqlHelper.GetFieldInt(reader, 2, 0); // cntLEVEL
			entity.ServerId = SqlHelper.GetFieldString(reader, 3, null); // cntSERVER
			entity.ServerMemory = SqlHelper.GetFieldLong(reader, 4, 0); // cntSRVMEMORY
			entity.Uptime = SqlHelper.GetFieldInt(reader, 5, 0); // cntUPTIME
			entity.SqlQueries = SqlHelper.GetFieldInt(reader, 6, 0); // dltSRVSQLQUERIES
			entity.DocsSpooled = SqlHelper.GetFieldInt(reader, 7, 0); // dltSRVDOCSSPOOLED
			entity.PagesSpooled = SqlHelper.GetFieldInt(reader, 8, 0); // dltSRVPAGESSPOOLED
			entity.DocsPrinted = SqlHelper.GetFieldInt(reader, 9, 0); // dltSRVDOCSPRINTED
			entity.PagesPrinted = SqlHelper.GetFieldInt(reader, 10, 0); // dltSRVPAGESPRINTED
			entity.DocsDeleted = SqlHelper.GetFieldInt(reader, 11, 0); // dltSRVDOCSDELETED
			entity.PagesDeleted = SqlHelper.GetFieldInt(reader, 12, 0); // dltSRVPAGESDELETED
			entity.Stations = SqlHelper.GetFieldInt(reader, 13, 0); // cntSRVSTATIONS
			entity.SpoolFreeDisk = SqlHelper.GetFieldLong(reader, 14, 0); // cntSRVSPOOLDISKFREE
			entity.FreeMemory = SqlHelper.GetFieldLong(reader, 15, 0); // cntSRVFREEMEMORY
			entity.LoadAverage = SqlHelper.GetFieldInt(reader, 16, 0); // cntSRVLOADAVERAGE
			entity.QueuedJobs = SqlHelper.GetFieldInt(reader, 17, 0); // cntSRVQUEUEDJOBS
			return entity;
		}

		/// <summary>Convert an attribute name (by Name) to its corresponding physical column name.</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[ServerCounters41Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Convert a list of <i>attribute name</i> to their corresponding <i>physical column name</i>.</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] columns = new string[attributeNames.Length];
			for(int i=0;i < attributeNames.Length;i++)
			{
				columns[i] = ServerCounters41Table.Columns[ServerCounters41Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, "columnName");

			switch(columnName)
			{
				case ColumnNameForPropertyDate: return 0;
				case ColumnNameForPropertyTimeslot: return 1;
				case ColumnNameForPropertyLevel: return 2;
				case ColumnNameForPropertyServerId: return 3;
				case ColumnNameForPropertyServerMemory: return 4;
				case ColumnNameForPropertyUptime: return 5;
				case ColumnNameForPropertySqlQueries: return 6;
				case ColumnNameForPropertyDocsSpooled: return 7;
				case ColumnNameForPropertyPagesSpooled: return 8;
				case ColumnNameForPropertyDocsPrinted: return 9;
				case ColumnNameForPropertyPagesPrinted: return 10;
				case ColumnNameForPropertyDocsDeleted: return 11;
				case ColumnNameForPropertyPagesDeleted: return 12;
				case ColumnNameForPropertyStations: return 13;
				case ColumnNameForPropertySpoolFreeDisk: return 14;
				case ColumnNameForPropertyFreeMemory: return 15;
				case ColumnNameForPropertyLoadAverage: return 16;
				case ColumnNameForPropertyQueuedJobs: return 17;
			}
			throw new ArgumentException("The column '" + columnName + "' does not exist in entity ServerCounter", "columnName");
		}

		/// <summary>Retrieve the name of a column by its index</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException("index", index, "Column index out of range");
			return Columns[index];
		}
		#endregion
	}
}
