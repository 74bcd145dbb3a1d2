/*
 * Maps rows of the servercounters table to ServerCounter54Entity objects and builds the SQL
 * statements that the EntityStore base runs to read, insert, update and delete them. The 28 column
 * names sit in constants and in the Columns array. The insert values, the FromReader field indices
 * and GetColumnIndex all follow that same order, so the four must be changed together. A row is
 * identified by the composite key Date, Timeslot and Level, which the select, delete and update
 * queries put in their WHERE clause. An update writes either every non-key column or only those
 * that differ from a previous snapshot, and returns null when nothing differs.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Common;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{

	/// <summary>Data Access Layer for the ServerCounters table</summary>
	[ Serializable, EntitySqlSchema("servercounters", Version=10, FieldPrefix="cnt", SerializedSchema="@cntDATE!|#cntTIMESLOT!|#cntLEVEL!|cntSERVER|#cntSRVMEMORY|#cntUPTIME|#dltSRVSQLQUERIES|#dltSRVDOCSSPOOLED|#dltSRVPAGESSPOOLED|#dltSRVDOCSPRINTED|#dltSRVPAGESPRINTED|#dltSRVDOCSDELETED|#dltSRVPAGESDELETED|#cntSRVSTATIONS|#cntSRVSPOOLDISKFREE|#cntSRVFREEMEMORY|#cntSRVLOADAVERAGE|#cntSRVQUEUEDJOBS|#cntMOVED|cntSRVWDVERSION|#cntSRVNUMQUEUES|#cntSRVNUMFIR|#cntSRVNUMFIL|#cntSRVNUMWES|#cntSRVWDLOADAVERAGE|#cntSRVSPLLOADAVERAGE|#cntSRVSQLLOADAVERAGE|#cntSRVLDAPLOADAVERAGE"), GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0") ]
	public sealed class ServerCounters54Table : EntityStore<ServerCounter54Entity>
	{

		/// <summary>
		/// Date, Timeslot and Level are the key columns. They are only ever matched in WHERE
		/// clauses and never assigned in an update.
		/// </summary>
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
		public const string ColumnNameForPropertyWatchdocVersion = "cntSRVWDVERSION";
		public const string ColumnNameForPropertyNumQueues = "cntSRVNUMQUEUES";
		public const string ColumnNameForPropertyNumFIR = "cntSRVNUMFIR";
		public const string ColumnNameForPropertyNumFIL = "cntSRVNUMFIL";
		public const string ColumnNameForPropertyNumWES = "cntSRVNUMWES";
		public const string ColumnNameForPropertyWatchdocLoadAverage = "cntSRVWDLOADAVERAGE";
		public const string ColumnNameForPropertySpoolerLoadAverage = "cntSRVSPLLOADAVERAGE";
		public const string ColumnNameForPropertySQLLoadAverage = "cntSRVSQLLOADAVERAGE";
		public const string ColumnNameForPropertyLDAPLoadAverage = "cntSRVLDAPLOADAVERAGE";
		/// <summary>
		/// Position in this array is the column index used throughout the class: 0 is cntDATE and
		/// 27 is cntSRVLDAPLOADAVERAGE. GetColumnName, MapToColumn and MapToColumns read from it,
		/// and GetColumnIndex must return the same positions.
		/// </summary>
		public static readonly string[] Columns = new[]
			{
				ColumnNameForPropertyDate, ColumnNameForPropertyTimeslot, ColumnNameForPropertyLevel, ColumnNameForPropertyServerId, ColumnNameForPropertyServerMemory, ColumnNameForPropertyUptime, ColumnNameForPropertySqlQueries, ColumnNameForPropertyDocsSpooled, ColumnNameForPropertyPagesSpooled, ColumnNameForPropertyDocsPrinted, ColumnNameForPropertyPagesPrinted, ColumnNameForPropertyDocsDeleted, ColumnNameForPropertyPagesDeleted, ColumnNameForPropertyStations, ColumnNameForPropertySpoolFreeDisk, ColumnNameForPropertyFreeMemory, ColumnNameForPropertyLoadAverage, ColumnNameForPropertyQueuedJobs, ColumnNameForPropertyMovedFlag, ColumnNameForPropertyWatchdocVersion, ColumnNameForPropertyNumQueues, ColumnNameForPropertyNumFIR, ColumnNameForPropertyNumFIL, ColumnNameForPropertyNumWES, ColumnNameForPropertyWatchdocLoadAverage, ColumnNameForPropertySpoolerLoadAverage, ColumnNameForPropertySQLLoadAverage, ColumnNameForPropertyLDAPLoadAverage
			};

		#region Constructors...

		public ServerCounters54Table(EntitySqlRepository repository) : base(repository)
		{
		}

		/// <summary>
		/// Builds a store from an existing one and a repository, passing both straight to the base
		/// constructor.
		/// </summary>
		internal ServerCounters54Table(ServerCounters54Table source, EntitySqlRepository repository) : base(source, repository)
		{
		}

		#endregion

		#region Query Builders...

		/// <summary>
		/// Selects every column of the single row whose three key columns equal the entity's key.
		/// The result can go through FromReader, which insists on exactly 28 fields.
		/// </summary>
		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, ServerCounter54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateSelectQuery(@"*", this);
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, ServerCounter54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			// Values are added by position with no column names, so their sequence must match the
			// Columns order.
			var query = proxy.CreateInsertQuery(this);
			// This is a capacity hint that equals the 28 values added below.
			query.FieldsCountHint = 28;
			// DateTime.MinValue is passed as AddValueOrNULL's second argument. On reading,
			// FromReader uses the same MinValue as the default for this field.
			query.AddValueOrNULL(entity.Date, System.DateTime.MinValue);
			query.AddValue(entity.Timeslot);
			query.AddValue(entity.Level);
			// ServerId is added through the ASCII variant with a size of 64. CreateUpdateQuery
			// uses the same 64 when it sets this column.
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
			query.AddValueAscii(entity.WatchdocVersion, 64);
			query.AddValue(entity.NumQueues);
			query.AddValue(entity.NumFIR);
			query.AddValue(entity.NumFIL);
			query.AddValue(entity.NumWES);
			query.AddValue(entity.WatchdocLoadAverage);
			query.AddValue(entity.SpoolerLoadAverage);
			query.AddValue(entity.SQLLoadAverage);
			query.AddValue(entity.LDAPLoadAverage);
			return query;
		}

		/// <summary>
		/// Deletes by the same three-column key that GetSelectOneQuery matches.
		/// </summary>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, ServerCounter54Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		/// <summary>
		/// A null previous state makes CreateUpdateQuery set all 25 non-key columns.
		/// </summary>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, ServerCounter54Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, ServerCounter54Entity entity, ServerCounter54Entity previousState)
		{
			// The snapshot is required here because a null would fall through to the all-columns
			// path rather than a modified-fields update.
			Contract.NotNull(previousState, nameof(previousState));
				return CreateUpdateQuery(proxy, entity, previousState);
		}

		/// <summary>
		/// Builds the UPDATE statement. The SET list comes from the non-key columns and the WHERE
		/// clause from the key. The method returns null when the SET list is empty.
		/// </summary>
		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, ServerCounter54Entity entity, ServerCounter54Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			// With a snapshot, each column below is set only when its value differs from the
			// snapshot's. Without one, every comparison is skipped and all columns are set.
			bool all = before == null;
			// This is only a sizing hint. A full update adds 25 set values, and a partial update
			// may add anywhere from 0 to 25.
			query.ValuesCountHint = all ? 28 : 7;

			// For strings, != compares content, so a ServerId that is a different instance with
			// equal text is not treated as modified.
			if (all || entity.ServerId != before.ServerId)
			{
				query.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			}

			if (all || entity.ServerMemory != before.ServerMemory)
			{
				query.AddSetValue(ColumnNameForPropertyServerMemory, entity.ServerMemory);
			}

			if (all || entity.Uptime != before.Uptime)
			{
				query.AddSetValue(ColumnNameForPropertyUptime, entity.Uptime);
			}

			if (all || entity.SqlQueries != before.SqlQueries)
			{
				query.AddSetValue(ColumnNameForPropertySqlQueries, entity.SqlQueries);
			}

			if (all || entity.DocsSpooled != before.DocsSpooled)
			{
				query.AddSetValue(ColumnNameForPropertyDocsSpooled, entity.DocsSpooled);
			}

			if (all || entity.PagesSpooled != before.PagesSpooled)
			{
				query.AddSetValue(ColumnNameForPropertyPagesSpooled, entity.PagesSpooled);
			}

			if (all || entity.DocsPrinted != before.DocsPrinted)
			{
				query.AddSetValue(ColumnNameForPropertyDocsPrinted, entity.DocsPrinted);
			}

			if (all || entity.PagesPrinted != before.PagesPrinted)
			{
				query.AddSetValue(ColumnNameForPropertyPagesPrinted, entity.PagesPrinted);
			}

			if (all || entity.DocsDeleted != before.DocsDeleted)
			{
				query.AddSetValue(ColumnNameForPropertyDocsDeleted, entity.DocsDeleted);
			}

			if (all || entity.PagesDeleted != before.PagesDeleted)
			{
				query.AddSetValue(ColumnNameForPropertyPagesDeleted, entity.PagesDeleted);
			}

			if (all || entity.Stations != before.Stations)
			{
				query.AddSetValue(ColumnNameForPropertyStations, entity.Stations);
			}

			if (all || entity.SpoolFreeDisk != before.SpoolFreeDisk)
			{
				query.AddSetValue(ColumnNameForPropertySpoolFreeDisk, entity.SpoolFreeDisk);
			}

			if (all || entity.FreeMemory != before.FreeMemory)
			{
				query.AddSetValue(ColumnNameForPropertyFreeMemory, entity.FreeMemory);
			}

			if (all || entity.LoadAverage != before.LoadAverage)
			{
				query.AddSetValue(ColumnNameForPropertyLoadAverage, entity.LoadAverage);
			}

			if (all || entity.QueuedJobs != before.QueuedJobs)
			{
				query.AddSetValue(ColumnNameForPropertyQueuedJobs, entity.QueuedJobs);
			}

			// MovedFlag is an int?. Its != treats two nulls as equal, but null and 0 as different,
			// so changing null to 0 does add a SET.
			if (all || entity.MovedFlag != before.MovedFlag)
			{
				query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}

			// WatchdocVersion is the other ASCII column, also with size 64, alongside ServerId.
			if (all || entity.WatchdocVersion != before.WatchdocVersion)
			{
				query.AddSetValueAscii(ColumnNameForPropertyWatchdocVersion, entity.WatchdocVersion, 64);
			}

			// The remaining columns are nullable ints and follow the same lifted comparison as
			// MovedFlag.
			if (all || entity.NumQueues != before.NumQueues)
			{
				query.AddSetValue(ColumnNameForPropertyNumQueues, entity.NumQueues);
			}

			if (all || entity.NumFIR != before.NumFIR)
			{
				query.AddSetValue(ColumnNameForPropertyNumFIR, entity.NumFIR);
			}

			if (all || entity.NumFIL != before.NumFIL)
			{
				query.AddSetValue(ColumnNameForPropertyNumFIL, entity.NumFIL);
			}

			if (all || entity.NumWES != before.NumWES)
			{
				query.AddSetValue(ColumnNameForPropertyNumWES, entity.NumWES);
			}

			if (all || entity.WatchdocLoadAverage != before.WatchdocLoadAverage)
			{
				query.AddSetValue(ColumnNameForPropertyWatchdocLoadAverage, entity.WatchdocLoadAverage);
			}

			if (all || entity.SpoolerLoadAverage != before.SpoolerLoadAverage)
			{
				query.AddSetValue(ColumnNameForPropertySpoolerLoadAverage, entity.SpoolerLoadAverage);
			}

			if (all || entity.SQLLoadAverage != before.SQLLoadAverage)
			{
				query.AddSetValue(ColumnNameForPropertySQLLoadAverage, entity.SQLLoadAverage);
			}

			if (all || entity.LDAPLoadAverage != before.LDAPLoadAverage)
			{
				query.AddSetValue(ColumnNameForPropertyLDAPLoadAverage, entity.LDAPLoadAverage);
			}

			// This test runs before the key checks. For example, if only Date changed and all
			// other columns match the snapshot, the method returns null instead of throwing. On
			// the all-columns path the test never fires, because 25 values were just added.
			if (!query.HasValues)
			{ // nothing has been modified
				return null;
			}

			// key
			if (before != null && (entity.Date != before.Date)) { throw new System.InvalidOperationException("Cannot update entity ServerCounter because primary key 'Date' has changed from '" + before.Date.ToString() + "' to '" + entity.Date.ToString() + "'!"); }
			// The WHERE clause uses the entity's key values. The preceding line has already thrown
			// InvalidOperationException if Date differs from the snapshot, and Timeslot and Level
			// receive the same check next. An update therefore can never move a row to a new key.
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			if (before != null && (entity.Timeslot != before.Timeslot)) { throw new System.InvalidOperationException("Cannot update entity ServerCounter because primary key 'Timeslot' has changed from '" + before.Timeslot.ToString() + "' to '" + entity.Timeslot.ToString() + "'!"); }
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			if (before != null && (entity.Level != before.Level)) { throw new System.InvalidOperationException("Cannot update entity ServerCounter because primary key 'Level' has changed from '" + before.Level.ToString() + "' to '" + entity.Level.ToString() + "'!"); }
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);

			return query;
		}

		#endregion

		#region Reader...

		/// <summary>
		/// The base store calls this for each row. It defers to the static FromReader so the
		/// mapping can also be used without a store instance.
		/// </summary>
		public override ServerCounter54Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}
		/// <summary>Load an entity from the current result of a SqlReader</summary>
		/// <returns>Loaded entity</returns>
		public static ServerCounter54Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			// Rejects a result set of any other width before touching fields. For example, a
			// reader with 27 columns throws ArgumentException with the message "Expecting 28
			// fields (got 27)".
			if (reader.FieldCount != 28) throw new System.ArgumentException("Expecting 28 fields (got " + reader.FieldCount.ToString() + "). Check that you are reading from a ServerCounter table, and that the Database version is correct", nameof(reader));

			//ATTENTION: Do not change the order of these statements, it MUST match the order of columns of the most recent version of the table!
			var entity = new ServerCounter54Entity();
			
			// Fields are read by ordinal, not by name, so the reader's column order must equal the
			// Columns order. For a NULL field, the non-nullable getters substitute the default
			// passed as their third argument, such as MinValue for Date or 0 for counts.
			entity.Date = SqlHelper.GetFieldDate(reader, 0, System.DateTime.MinValue);
			entity.Timeslot = SqlHelper.GetFieldLong(reader, 1, 0L);
			entity.Level = SqlHelper.GetFieldInt(reader, 2, 0);
			// Both string columns default to null, so a NULL ServerId stays null rather than
			// becoming an empty string.
			entity.ServerId = SqlHelper.GetFieldString(reader, 3, null);
			entity.ServerMemory = SqlHelper.GetFieldLong(reader, 4, 0L);
			entity.Uptime = SqlHelper.GetFieldInt(reader, 5, 0);
			entity.SqlQueries = SqlHelper.GetFieldInt(reader, 6, 0);
			entity.DocsSpooled = SqlHelper.GetFieldInt(reader, 7, 0);
			entity.PagesSpooled = SqlHelper.GetFieldInt(reader, 8, 0);
			entity.DocsPrinted = SqlHelper.GetFieldInt(reader, 9, 0);
			entity.PagesPrinted = SqlHelper.GetFieldInt(reader, 10, 0);
			entity.DocsDeleted = SqlHelper.GetFieldInt(reader, 11, 0);
			entity.PagesDeleted = SqlHelper.GetFieldInt(reader, 12, 0);
			entity.Stations = SqlHelper.GetFieldInt(reader, 13, 0);
			entity.SpoolFreeDisk = SqlHelper.GetFieldLong(reader, 14, 0L);
			entity.FreeMemory = SqlHelper.GetFieldLong(reader, 15, 0L);
			entity.LoadAverage = SqlHelper.GetFieldInt(reader, 16, 0);
			entity.QueuedJobs = SqlHelper.GetFieldInt(reader, 17, 0);
			// From index 18 onward every numeric field is read as int?. A NULL here is kept as
			// null instead of being replaced by a default.
			entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 18);
			entity.WatchdocVersion = SqlHelper.GetFieldString(reader, 19, null);
			entity.NumQueues = SqlHelper.GetFieldIntNullable(reader, 20);
			entity.NumFIR = SqlHelper.GetFieldIntNullable(reader, 21);
			entity.NumFIL = SqlHelper.GetFieldIntNullable(reader, 22);
			entity.NumWES = SqlHelper.GetFieldIntNullable(reader, 23);
			entity.WatchdocLoadAverage = SqlHelper.GetFieldIntNullable(reader, 24);
			entity.SpoolerLoadAverage = SqlHelper.GetFieldIntNullable(reader, 25);
			entity.SQLLoadAverage = SqlHelper.GetFieldIntNullable(reader, 26);
			entity.LDAPLoadAverage = SqlHelper.GetFieldIntNullable(reader, 27);

			return entity;
		}

		#endregion

		#region Static helpers...

		/// <summary>
		/// This is the inverse of the Columns array. Matching uses C#'s string switch, which is
		/// exact and case-sensitive: "cntUPTIME" returns 5, while "cntuptime" throws
		/// ArgumentException.
		/// </summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch (columnName)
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
				case ColumnNameForPropertyWatchdocVersion: return 19;
				case ColumnNameForPropertyNumQueues: return 20;
				case ColumnNameForPropertyNumFIR: return 21;
				case ColumnNameForPropertyNumFIL: return 22;
				case ColumnNameForPropertyNumWES: return 23;
				case ColumnNameForPropertyWatchdocLoadAverage: return 24;
				case ColumnNameForPropertySpoolerLoadAverage: return 25;
				case ColumnNameForPropertySQLLoadAverage: return 26;
				case ColumnNameForPropertyLDAPLoadAverage: return 27;

				default: throw new System.ArgumentException("The column '" + columnName + "' does not exist in entity ServerCounter", nameof(columnName));
			}
		}

		/// <summary>
		/// Accepts only 0 through Columns.Length − 1, which is 0 to 27. An index of 28 or −1 throws
		/// ArgumentOutOfRangeException instead of the array's own exception.
		/// </summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length)
			{
				throw new System.ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			}
			return Columns[index];
		}

		/// <summary>
		/// Converts an attribute name to a column name through the index that
		/// ServerCounters54Type.Instance assigns. This only works while that index follows the
		/// Columns order. An index outside 0 to 27 makes the array access throw
		/// IndexOutOfRangeException.
		/// </summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[ServerCounters54Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>
		/// Does the same mapping for each name and keeps the input order, so the n-th result
		/// belongs to the n-th attribute. An empty argument list yields an empty array.
		/// </summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			string[] cols = new string[attributeNames.Length];
			for(int i=0;i<attributeNames.Length;i++)
			{
				cols[i] = Columns[ServerCounters54Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return cols;
		}

		#endregion

	}
}
