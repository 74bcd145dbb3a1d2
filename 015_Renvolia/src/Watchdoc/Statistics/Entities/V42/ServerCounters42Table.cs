using System;
using System.CodeDom.Compiler;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Data;
using Renvolia.Data.Entities;
using DbDataReader = System.Data.Common.DbDataReader;

namespace Renvolia.Watchdoc.Statistics.Entities.V42
{
	/// <summary>ServerCounter entity table</summary>
	[System.Serializable, GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0"), EntitySqlSchema("servercounters", Version = 10, FieldPrefix = "cnt", SerializedSchema = "@cntDATE!|#cntTIMESLOT!|#cntLEVEL!|cntSERVER|#cntSRVMEMORY|#cntUPTIME|#dltSRVSQLQUERIES|#dltSRVDOCSSPOOLED|#dltSRVPAGESSPOOLED|#dltSRVDOCSPRINTED|#dltSRVPAGESPRINTED|#dltSRVDOCSDELETED|#dltSRVPAGESDELETED|#cntSRVSTATIONS|#cntSRVSPOOLDISKFREE|#cntSRVFREEMEMORY|#cntSRVLOADAVERAGE|#cntSRVQUEUEDJOBS|#cntMOVED")]
	public sealed class ServerCounters42Table : EntityStore<ServerCounter42Entity>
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

		public const string ColumnNameForPropertyMovedFlag = "cntMOVED";

		/// <summary>
		/// This order is the ordinal order shared by the insert, FromReader, GetColumnIndex and the
		/// attribute indexes in ServerCounters42Type. Reordering one without the others shifts
		/// every value by position.
		/// </summary>
		public static readonly string[] Columns = new string[] { "cntDATE", "cntTIMESLOT", "cntLEVEL", "cntSERVER", "cntSRVMEMORY", "cntUPTIME", "dltSRVSQLQUERIES", "dltSRVDOCSSPOOLED", "dltSRVPAGESSPOOLED", "dltSRVDOCSPRINTED", "dltSRVPAGESPRINTED", "dltSRVDOCSDELETED", "dltSRVPAGESDELETED", "cntSRVSTATIONS", "cntSRVSPOOLDISKFREE", "cntSRVFREEMEMORY", "cntSRVLOADAVERAGE", "cntSRVQUEUEDJOBS", "cntMOVED" };

		public ServerCounters42Table(EntitySqlRepository repository) : base(repository) { }

		internal ServerCounters42Table(ServerCounters42Table source, EntitySqlRepository repository) : base(source, repository) { }

		/// <summary>Returns a query that selects one row of the table</summary>
		/// <param name="proxy">Proxy used to create this query</param>
		/// <param name="entity">Entity to use to find the matching row in the database</param>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, ServerCounter42Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			// Selecting "*" relies on the table's physical column order matching Columns, because
			// FromReader reads by index.
			SqlSelectQuery query = proxy.CreateSelectQuery("*", this);
			// Date, Timeslot and Level together form the primary key; all three are needed to
			// match a single row.
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		/// <summary>Returns a query which inserts a new row in the table</summary>
		/// <param name="proxy">Proxy used to create the query</param>
		/// <param name="entity">Entity with the values to insert</param>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, ServerCounter42Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateInsertQuery(this);
			// Values are positional: they must be added in exactly the order of Columns, one for
			// each of the 19 columns.
			query.FieldsCountHint = 19;
			// DateTime.MinValue is the value passed as the NULL marker. FromReader uses the same
			// default for index 0, so a MinValue date is read back as MinValue.
			query.AddValueOrNULL(entity.Date, DateTime.MinValue);
			query.AddValue(entity.Timeslot);
			query.AddValue(entity.Level);
			// The 64-character limit matches the size of the ServerId attribute in
			// ServerCounters42Type.
			query.AddValueAscii(entity.ServerId, 64);
			query.AddValue(entity.ServerMemory);
			query.AddValue(entity.Uptime);
			query.AddValue(entity.SqlQueries);
			query.AddValue(entity.DocsSpooled);
			query.AddValue(entity.PagesSpooled);
			query.AddValue(entity.DocsPrinted);
			query.AddValue(entity.PagesPrinted);
			query.AddValue(entity.DocsDeleted);
			query.AddValue(entity.PagesDeleted);
			query.AddValue(entity.Stations);
			query.AddValue(entity.SpoolFreeDisk);
			query.AddValue(entity.FreeMemory);
			query.AddValue(entity.LoadAverage);
			query.AddValue(entity.QueuedJobs);
			query.AddValue(entity.MovedFlag);
			return query;
		}

		/// <summary>Returns a query which deletes a row in the table</summary>
		/// <param name="proxy">Proxy used to create this query</param>
		/// <param name="entity">Entity to have deleted</param>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, ServerCounter42Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		/// <summary>Returns a query which updates all the values of a row, including the primary key</summary>
		/// <param name="proxy">Proxy used to create this query</param>
		/// <param name="entity">Entity</param>
		/// <remarks>The query will contain all the columns of the entity: 3 columns for the primary key, and all the values of the properties (null, empty string or zero included)</remarks>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, ServerCounter42Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Returns a query which updates the columns of a row that have changed since the last update (and the primary key)</summary>
		/// <param name="proxy">Proxy used to create this query</param>
		/// <param name="entity">Entity</param>
		/// <param name="previousState">Entity with the original values, that will be compared with the current state, in order to detect changes</param>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, ServerCounter42Entity entity, ServerCounter42Entity previousState)
		{
			// Without this check a null previousState would silently turn this into a full update
			// of every column.
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		/// <summary>Returns a query which updates all the values of a row, or a subset.</summary>
		/// <param name="proxy">Proxy used to create this query</param>
		/// <param name="entity">Entity</param>
		/// <param name="before">If null, all the columns will be present in the query. If supplied, only the columns whose values are different than <paramref name="before"/> will be included.</param>
		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, ServerCounter42Entity entity, ServerCounter42Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var query = proxy.CreateUpdateQuery(this);
			// A null "before" means every non-key column is written: 16 SET values plus the 3 key
			// columns in the WHERE clause.
			bool all = before == null;
			query.ValuesCountHint = all ? 19 : 4;
			if (all || entity.ServerId != before.ServerId) query.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			if (all || entity.ServerMemory != before.ServerMemory) query.AddSetValue(ColumnNameForPropertyServerMemory, entity.ServerMemory);
			if (all || entity.Uptime != before.Uptime) query.AddSetValue(ColumnNameForPropertyUptime, entity.Uptime);
			if (all || entity.SqlQueries != before.SqlQueries) query.AddSetValue(ColumnNameForPropertySqlQueries, entity.SqlQueries);
			if (all || entity.DocsSpooled != before.DocsSpooled) query.AddSetValue(ColumnNameForPropertyDocsSpooled, entity.DocsSpooled);
			if (all || entity.PagesSpooled != before.PagesSpooled) query.AddSetValue(ColumnNameForPropertyPagesSpooled, entity.PagesSpooled);
			if (all || entity.DocsPrinted != before.DocsPrinted) query.AddSetValue(ColumnNameForPropertyDocsPrinted, entity.DocsPrinted);
			if (all || entity.PagesPrinted != before.PagesPrinted) query.AddSetValue(ColumnNameForPropertyPagesPrinted, entity.PagesPrinted);
			if (all || entity.DocsDeleted != before.DocsDeleted) query.AddSetValue(ColumnNameForPropertyDocsDeleted, entity.DocsDeleted);
			if (all || entity.PagesDeleted != before.PagesDeleted) query.AddSetValue(ColumnNameForPropertyPagesDeleted, entity.PagesDeleted);
			if (all || entity.Stations != before.Stations) query.AddSetValue(ColumnNameForPropertyStations, entity.Stations);
			if (all || entity.SpoolFreeDisk != before.SpoolFreeDisk) query.AddSetValue(ColumnNameForPropertySpoolFreeDisk, entity.SpoolFreeDisk);
			if (all || entity.FreeMemory != before.FreeMemory) query.AddSetValue(ColumnNameForPropertyFreeMemory, entity.FreeMemory);
			if (all || entity.LoadAverage != before.LoadAverage) query.AddSetValue(ColumnNameForPropertyLoadAverage, entity.LoadAverage);
			if (all || entity.QueuedJobs != before.QueuedJobs) query.AddSetValue(ColumnNameForPropertyQueuedJobs, entity.QueuedJobs);
			// MovedFlag is nullable: null against null counts as unchanged, while null against any
			// value counts as changed.
			if (all || entity.MovedFlag != before.MovedFlag) query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
		
			// Returns null when no non-key column differs. Those checks run before the key checks,
			// so an entity whose only change is to a key column gets null here and never reaches
			// the exceptions below.
			if (!query.HasValues) return null;
			// The WHERE clause uses the current key values, so a changed key would address a
			// different row, or none. Key columns are never put in the SET list.
			if (before != null && entity.Date != before.Date) throw new InvalidOperationException("Cannot update entity ServerCounter because primary key 'Date' has changed from '" + before.Date + "' to '" + entity.Date + "'!");
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			if (before != null && entity.Timeslot != before.Timeslot) throw new InvalidOperationException("Cannot update entity ServerCounter because primary key 'Timeslot' has changed from '" + before.Timeslot + "' to '" + entity.Timeslot + "'!");
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			if (before != null && entity.Level != before.Level) throw new InvalidOperationException("Cannot update entity ServerCounter because primary key 'Level' has changed from '" + before.Level + "' to '" + entity.Level + "'!");
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
		
			return query;
		}

		/// <summary>Creates a new ServerCounter based on the values at the current row of a DataReader</summary>
		public override ServerCounter42Entity LoadItem(DbDataReader reader) { return FromReader(reader); }

		/// <summary>Creates a new ServerCounter based on the values at the current row of a DataReader</summary>
		public static ServerCounter42Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			// Every read below is by ordinal, so the row must carry exactly the 19 columns in the
			// order of Columns; a table from another schema version usually differs in count and
			// is rejected here instead of being loaded into the wrong properties.
			if (reader.FieldCount != 19) throw new ArgumentException("Expecting 19 fields (got " + reader.FieldCount + "). Check that you are reading from a ServerCounter table, and that the Database version is correct", nameof(reader));
			var item = new ServerCounter42Entity();
			item.Date = SqlHelper.GetFieldDate(reader, 0, DateTime.MinValue);
			item.Timeslot = SqlHelper.GetFieldLong(reader, 1, 0L);
			item.Level = SqlHelper.GetFieldInt(reader, 2, 0);
			// A NULL ServerId stays null; the numeric columns below read NULL as 0, so NULL and
			// zero cannot be told apart after loading.
			item.ServerId = SqlHelper.GetFieldString(reader, 3, null);
			item.ServerMemory = SqlHelper.GetFieldLong(reader, 4, 0L);
			item.Uptime = SqlHelper.GetFieldInt(reader, 5, 0);
			item.SqlQueries = SqlHelper.GetFieldInt(reader, 6, 0);
			item.DocsSpooled = SqlHelper.GetFieldInt(reader, 7, 0);
			item.PagesSpooled = SqlHelper.GetFieldInt(reader, 8, 0);
			item.DocsPrinted = SqlHelper.GetFieldInt(reader, 9, 0);
			item.PagesPrinted = SqlHelper.GetFieldInt(reader, 10, 0);
			item.DocsDeleted = SqlHelper.GetFieldInt(reader, 11, 0);
			item.PagesDeleted = SqlHelper.GetFieldInt(reader, 12, 0);
			item.Stations = SqlHelper.GetFieldInt(reader, 13, 0);
			item.SpoolFreeDisk = SqlHelper.GetFieldLong(reader, 14, 0L);
			item.FreeMemory = SqlHelper.GetFieldLong(reader, 15, 0L);
			item.LoadAverage = SqlHelper.GetFieldInt(reader, 16, 0);
			item.QueuedJobs = SqlHelper.GetFieldInt(reader, 17, 0);
			// MovedFlag is the only nullable counter, so NULL is kept as null instead of becoming
			// 0.
			item.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 18, default(int?));
			return item;
		}

		/// <summary>Returns the ordinal position of a column in the table (starting at zero)</summary>
		/// <param name="columnName">Name of the column (ie: cntDATE)</param>
		/// <returns>Column index (from 0 to 18)</returns>
		/// <exception cref="System.ArgumentException">If the column name does not belong to this table</exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			// Matching is exact and case-sensitive, so "cntdate" falls through to the exception.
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
				case ColumnNameForPropertyMovedFlag: return 18;
				default: throw new ArgumentException("The column '"+columnName+"' does not exist in entity ServerCounter", nameof(columnName));
			}
		}

		/// <summary>Returns the name of a column at a given ordinal position in the table</summary>
		/// <param name="index">Index of the column (from 0 to 18)</param>
		/// <returns>Name of the column (ie: cntDATE)</returns>
		/// <exception cref="System.ArgumentOutOfRangeException">If the column index is less than zero, or greater than 18</exception>
		public static string GetColumnName(int index)
		{
			// Columns holds 19 names, so valid indexes are 0 to 18.
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Returns the name of the column correspong to an attribute</summary>
		/// <param name="attributeName">Name of the attribute that is mapped to a column (ie: "Date")</param>
		/// <returns>Name of the column (ie: cntDATE)</returns>
		/// <exception cref="System.ArgumentException">If the attribute name does not belong to this entity type, or is not bound to a column</exception>
		public static string MapToColumn(string attributeName)
		{
			// The attribute index is used directly as a column index, which holds only while
			// AttributesDefinition lists its attributes in the same order as Columns.
			return Columns[ServerCounters42Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Returns the names of the columns correspoing to a set of attributes</summary>
		/// <param name="attributeNames">List of attributes names (ie: "Date", "Timeslot", "Level"...)</param>
		/// <returns>Array with the names of the columns</returns>
		/// <exception cref="System.ArgumentException">If one of the attribute names does not belong to this entity type, or is not bound to a column</exception>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			// An empty argument list gives an empty array; passing a null array throws
			// NullReferenceException here.
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++) columns[i] = Columns[ServerCounters42Type.Instance.GetAttributeIndex(attributeNames[i])];
			return columns;
		}
	}
}
