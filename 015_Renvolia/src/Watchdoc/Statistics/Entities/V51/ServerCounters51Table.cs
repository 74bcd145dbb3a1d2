namespace Renvolia.Watchdoc.Statistics.Entities.V51
{
	using System.Collections.Generic;
	using System.Data.Common;
	using System.CodeDom.Compiler;
	using System.Xml.Serialization;
	using Renvolia.Collections.Caching;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Json;

	#region ServerCounters...

	[System.Serializable]
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("servercounters", Version = 10, FieldPrefix = "cnt", SerializedSchema = "@cntDATE!|#cntTIMESLOT!|#cntLEVEL!|cntSERVER|#cntSRVMEMORY|#cntUPTIME|#dltSRVSQLQUERIES|#dltSRVDOCSSPOOLED|#dltSRVPAGESSPOOLED|#dltSRVDOCSPRINTED|#dltSRVPAGESPRINTED|#dltSRVDOCSDELETED|#dltSRVPAGESDELETED|#cntSRVSTATIONS|#cntSRVSPOOLDISKFREE|#cntSRVFREEMEMORY|#cntSRVLOADAVERAGE|#cntSRVQUEUEDJOBS|#cntMOVED|cntSRVWDVERSION|#cntSRVNUMQUEUES|#cntSRVNUMFIR|#cntSRVNUMFIL|#cntSRVNUMWES|#cntSRVWDLOADAVERAGE|#cntSRVSPLLOADAVERAGE|#cntSRVSQLLOADAVERAGE|#cntSRVLDAPLOADAVERAGE")]
	public sealed class ServerCounters51Table
		: EntityStore<ServerCounter51Entity>
	{

		#region Columns Metadata...

		/// <summary>Array containing the list of columns, in order</summary>
		public static readonly string[] Columns = new[] {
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
			ColumnNameForPropertyMovedFlag,
			ColumnNameForPropertyWatchdocVersion,
			ColumnNameForPropertyNumQueues,
			ColumnNameForPropertyNumFIR,
			ColumnNameForPropertyNumFIL,
			ColumnNameForPropertyNumWES,
			ColumnNameForPropertyWatchdocLoadAverage,
			ColumnNameForPropertySpoolerLoadAverage,
			ColumnNameForPropertySQLLoadAverage,
			ColumnNameForPropertyLDAPLoadAverage
		};

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.Date"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntDATE] in the SQL database.</remarks>
		public const string ColumnNameForPropertyDate = "cntDATE";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.Timeslot"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntTIMESLOT] in the SQL database.</remarks>
		public const string ColumnNameForPropertyTimeslot = "cntTIMESLOT";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.Level"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntLEVEL] in the SQL database.</remarks>
		public const string ColumnNameForPropertyLevel = "cntLEVEL";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.ServerId"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSERVER] in the SQL database.</remarks>
		public const string ColumnNameForPropertyServerId = "cntSERVER";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.ServerMemory"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVMEMORY] in the SQL database.</remarks>
		public const string ColumnNameForPropertyServerMemory = "cntSRVMEMORY";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.Uptime"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntUPTIME] in the SQL database.</remarks>
		public const string ColumnNameForPropertyUptime = "cntUPTIME";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.SqlQueries"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [dltSRVSQLQUERIES] in the SQL database.</remarks>
		public const string ColumnNameForPropertySqlQueries = "dltSRVSQLQUERIES";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.DocsSpooled"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [dltSRVDOCSSPOOLED] in the SQL database.</remarks>
		public const string ColumnNameForPropertyDocsSpooled = "dltSRVDOCSSPOOLED";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.PagesSpooled"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [dltSRVPAGESSPOOLED] in the SQL database.</remarks>
		public const string ColumnNameForPropertyPagesSpooled = "dltSRVPAGESSPOOLED";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.DocsPrinted"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [dltSRVDOCSPRINTED] in the SQL database.</remarks>
		public const string ColumnNameForPropertyDocsPrinted = "dltSRVDOCSPRINTED";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.PagesPrinted"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [dltSRVPAGESPRINTED] in the SQL database.</remarks>
		public const string ColumnNameForPropertyPagesPrinted = "dltSRVPAGESPRINTED";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.DocsDeleted"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [dltSRVDOCSDELETED] in the SQL database.</remarks>
		public const string ColumnNameForPropertyDocsDeleted = "dltSRVDOCSDELETED";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.PagesDeleted"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [dltSRVPAGESDELETED] in the SQL database.</remarks>
		public const string ColumnNameForPropertyPagesDeleted = "dltSRVPAGESDELETED";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.Stations"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVSTATIONS] in the SQL database.</remarks>
		public const string ColumnNameForPropertyStations = "cntSRVSTATIONS";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.SpoolFreeDisk"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVSPOOLDISKFREE] in the SQL database.</remarks>
		public const string ColumnNameForPropertySpoolFreeDisk = "cntSRVSPOOLDISKFREE";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.FreeMemory"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVFREEMEMORY] in the SQL database.</remarks>
		public const string ColumnNameForPropertyFreeMemory = "cntSRVFREEMEMORY";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.LoadAverage"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVLOADAVERAGE] in the SQL database.</remarks>
		public const string ColumnNameForPropertyLoadAverage = "cntSRVLOADAVERAGE";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.QueuedJobs"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVQUEUEDJOBS] in the SQL database.</remarks>
		public const string ColumnNameForPropertyQueuedJobs = "cntSRVQUEUEDJOBS";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.MovedFlag"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntMOVED] in the SQL database.</remarks>
		public const string ColumnNameForPropertyMovedFlag = "cntMOVED";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.WatchdocVersion"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVWDVERSION] in the SQL database.</remarks>
		public const string ColumnNameForPropertyWatchdocVersion = "cntSRVWDVERSION";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.NumQueues"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVNUMQUEUES] in the SQL database.</remarks>
		public const string ColumnNameForPropertyNumQueues = "cntSRVNUMQUEUES";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.NumFIR"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVNUMFIR] in the SQL database.</remarks>
		public const string ColumnNameForPropertyNumFIR = "cntSRVNUMFIR";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.NumFIL"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVNUMFIL] in the SQL database.</remarks>
		public const string ColumnNameForPropertyNumFIL = "cntSRVNUMFIL";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.NumWES"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVNUMWES] in the SQL database.</remarks>
		public const string ColumnNameForPropertyNumWES = "cntSRVNUMWES";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.WatchdocLoadAverage"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVWDLOADAVERAGE] in the SQL database.</remarks>
		public const string ColumnNameForPropertyWatchdocLoadAverage = "cntSRVWDLOADAVERAGE";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.SpoolerLoadAverage"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVSPLLOADAVERAGE] in the SQL database.</remarks>
		public const string ColumnNameForPropertySpoolerLoadAverage = "cntSRVSPLLOADAVERAGE";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.SQLLoadAverage"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVSQLLOADAVERAGE] in the SQL database.</remarks>
		public const string ColumnNameForPropertySQLLoadAverage = "cntSRVSQLLOADAVERAGE";

		/// <summary>Constant containing the name of the column that represents the property <see cref="ServerCounter51Entity.LDAPLoadAverage"/>.</summary>
		/// <remarks>Values for this property will be loaded/saved from/to column [cntSRVLDAPLOADAVERAGE] in the SQL database.</remarks>
		public const string ColumnNameForPropertyLDAPLoadAverage = "cntSRVLDAPLOADAVERAGE";

		#endregion

		public ServerCounters51Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		internal ServerCounters51Table(ServerCounters51Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, ServerCounter51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateSelectQuery("*", this);
			q.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			q.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			q.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return q;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, ServerCounter51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateInsertQuery(this);
			q.FieldsCountHint = 28;
			q.AddValueOrNULL(entity.Date, System.DateTime.MinValue);
			q.AddValue(entity.Timeslot);
			q.AddValue(entity.Level);
			q.AddValueAscii(entity.ServerId, 64);
			q.AddValue(entity.ServerMemory);
			q.AddValue(entity.Uptime);
			q.AddValue(entity.SqlQueries);
			q.AddValue(entity.DocsSpooled);
			q.AddValue(entity.PagesSpooled);
			q.AddValue(entity.DocsPrinted);
			q.AddValue(entity.PagesPrinted);
			q.AddValue(entity.DocsDeleted);
			q.AddValue(entity.PagesDeleted);
			q.AddValue(entity.Stations);
			q.AddValue(entity.SpoolFreeDisk);
			q.AddValue(entity.FreeMemory);
			q.AddValue(entity.LoadAverage);
			q.AddValue(entity.QueuedJobs);
			q.AddValue(entity.MovedFlag);
			q.AddValueAscii(entity.WatchdocVersion, 64);
			q.AddValue(entity.NumQueues);
			q.AddValue(entity.NumFIR);
			q.AddValue(entity.NumFIL);
			q.AddValue(entity.NumWES);
			q.AddValue(entity.WatchdocLoadAverage);
			q.AddValue(entity.SpoolerLoadAverage);
			q.AddValue(entity.SQLLoadAverage);
			q.AddValue(entity.LDAPLoadAverage);
			return q;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, ServerCounter51Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var q = proxy.CreateDeleteQuery(this);
			q.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			q.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			q.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return q;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, ServerCounter51Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, ServerCounter51Entity entity, ServerCounter51Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, ServerCounter51Entity entity, ServerCounter51Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var q = proxy.CreateUpdateQuery(this);
			bool all = before == null;
			q.ValuesCountHint = all ? 28 : 7;

			if (all || entity.ServerId != before.ServerId) q.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			if (all || entity.ServerMemory != before.ServerMemory) q.AddSetValue(ColumnNameForPropertyServerMemory, entity.ServerMemory);
			if (all || entity.Uptime != before.Uptime) q.AddSetValue(ColumnNameForPropertyUptime, entity.Uptime);
			if (all || entity.SqlQueries != before.SqlQueries) q.AddSetValue(ColumnNameForPropertySqlQueries, entity.SqlQueries);
			if (all || entity.DocsSpooled != before.DocsSpooled) q.AddSetValue(ColumnNameForPropertyDocsSpooled, entity.DocsSpooled);
			if (all || entity.PagesSpooled != before.PagesSpooled) q.AddSetValue(ColumnNameForPropertyPagesSpooled, entity.PagesSpooled);
			if (all || entity.DocsPrinted != before.DocsPrinted) q.AddSetValue(ColumnNameForPropertyDocsPrinted, entity.DocsPrinted);
			if (all || entity.PagesPrinted != before.PagesPrinted) q.AddSetValue(ColumnNameForPropertyPagesPrinted, entity.PagesPrinted);
			if (all || entity.DocsDeleted != before.DocsDeleted) q.AddSetValue(ColumnNameForPropertyDocsDeleted, entity.DocsDeleted);
			if (all || entity.PagesDeleted != before.PagesDeleted) q.AddSetValue(ColumnNameForPropertyPagesDeleted, entity.PagesDeleted);
			if (all || entity.Stations != before.Stations) q.AddSetValue(ColumnNameForPropertyStations, entity.Stations);
			if (all || entity.SpoolFreeDisk != before.SpoolFreeDisk) q.AddSetValue(ColumnNameForPropertySpoolFreeDisk, entity.SpoolFreeDisk);
			if (all || entity.FreeMemory != before.FreeMemory) q.AddSetValue(ColumnNameForPropertyFreeMemory, entity.FreeMemory);
			if (all || entity.LoadAverage != before.LoadAverage) q.AddSetValue(ColumnNameForPropertyLoadAverage, entity.LoadAverage);
			if (all || entity.QueuedJobs != before.QueuedJobs) q.AddSetValue(ColumnNameForPropertyQueuedJobs, entity.QueuedJobs);
			if (all || entity.MovedFlag != before.MovedFlag) q.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (all || entity.WatchdocVersion != before.WatchdocVersion) q.AddSetValueAscii(ColumnNameForPropertyWatchdocVersion, entity.WatchdocVersion, 64);
			if (all || entity.NumQueues != before.NumQueues) q.AddSetValue(ColumnNameForPropertyNumQueues, entity.NumQueues);
			if (all || entity.NumFIR != before.NumFIR) q.AddSetValue(ColumnNameForPropertyNumFIR, entity.NumFIR);
			if (all || entity.NumFIL != before.NumFIL) q.AddSetValue(ColumnNameForPropertyNumFIL, entity.NumFIL);
			if (all || entity.NumWES != before.NumWES) q.AddSetValue(ColumnNameForPropertyNumWES, entity.NumWES);
			if (all || entity.WatchdocLoadAverage != before.WatchdocLoadAverage) q.AddSetValue(ColumnNameForPropertyWatchdocLoadAverage, entity.WatchdocLoadAverage);
			if (all || entity.SpoolerLoadAverage != before.SpoolerLoadAverage) q.AddSetValue(ColumnNameForPropertySpoolerLoadAverage, entity.SpoolerLoadAverage);
			if (all || entity.SQLLoadAverage != before.SQLLoadAverage) q.AddSetValue(ColumnNameForPropertySQLLoadAverage, entity.SQLLoadAverage);
			if (all || entity.LDAPLoadAverage != before.LDAPLoadAverage) q.AddSetValue(ColumnNameForPropertyLDAPLoadAverage, entity.LDAPLoadAverage);

			if (!q.HasValues) return null;

			if (before != null && entity.Date != before.Date) throw new System.InvalidOperationException("Cannot update entity ServerCounter because primary key 'Date' has changed from '" + before.Date + "' to '" + entity.Date + "'!");
			q.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			if (before != null && entity.Timeslot != before.Timeslot) throw new System.InvalidOperationException("Cannot update entity ServerCounter because primary key 'Timeslot' has changed from '" + before.Timeslot + "' to '" + entity.Timeslot + "'!");
			q.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			if (before != null && entity.Level != before.Level) throw new System.InvalidOperationException("Cannot update entity ServerCounter because primary key 'Level' has changed from '" + before.Level + "' to '" + entity.Level + "'!");
			q.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return q;
		}

		public override ServerCounter51Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static ServerCounter51Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 28) throw new System.ArgumentException("Expecting 28 fields (got " + reader.FieldCount + "). Check that you are reading from a ServerCounter table, and that the Database version is correct", nameof(reader));

			var e = new ServerCounter51Entity();
			e.Date = SqlHelper.GetFieldDate(reader, 0, default);
			e.Timeslot = SqlHelper.GetFieldLong(reader, 1, default);
			e.Level = SqlHelper.GetFieldInt(reader, 2, default);
			e.ServerId = SqlHelper.GetFieldString(reader, 3);
			e.ServerMemory = SqlHelper.GetFieldLong(reader, 4, default);
			e.Uptime = SqlHelper.GetFieldInt(reader, 5, default);
			e.SqlQueries = SqlHelper.GetFieldInt(reader, 6, default);
			e.DocsSpooled = SqlHelper.GetFieldInt(reader, 7, default);
			e.PagesSpooled = SqlHelper.GetFieldInt(reader, 8, default);
			e.DocsPrinted = SqlHelper.GetFieldInt(reader, 9, default);
			e.PagesPrinted = SqlHelper.GetFieldInt(reader, 10, default);
			e.DocsDeleted = SqlHelper.GetFieldInt(reader, 11, default);
			e.PagesDeleted = SqlHelper.GetFieldInt(reader, 12, default);
			e.Stations = SqlHelper.GetFieldInt(reader, 13, default);
			e.SpoolFreeDisk = SqlHelper.GetFieldLong(reader, 14, default);
			e.FreeMemory = SqlHelper.GetFieldLong(reader, 15, default);
			e.LoadAverage = SqlHelper.GetFieldInt(reader, 16, default);
			e.QueuedJobs = SqlHelper.GetFieldInt(reader, 17, default);
			e.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 18);
			e.WatchdocVersion = SqlHelper.GetFieldString(reader, 19);
			e.NumQueues = SqlHelper.GetFieldIntNullable(reader, 20);
			e.NumFIR = SqlHelper.GetFieldIntNullable(reader, 21);
			e.NumFIL = SqlHelper.GetFieldIntNullable(reader, 22);
			e.NumWES = SqlHelper.GetFieldIntNullable(reader, 23);
			e.WatchdocLoadAverage = SqlHelper.GetFieldIntNullable(reader, 24);
			e.SpoolerLoadAverage = SqlHelper.GetFieldIntNullable(reader, 25);
			e.SQLLoadAverage = SqlHelper.GetFieldIntNullable(reader, 26);
			e.LDAPLoadAverage = SqlHelper.GetFieldIntNullable(reader, 27);
			return e;
		}

		/// <summary>Return the index of the column for a specific property</summary>
		/// <param name="columnName">Name of the column (case-sensitive)</param>
		/// <returns>Index of the column, or an <see cref="System.ArgumentException"/> if the name is not a valid column name</returns>
		/// <remarks>First column is at index 0</remarks>
		/// <exception cref="System.ArgumentException">If no column with tha name exists on this schema</exception>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch (columnName) {
				case "cntDATE": return 0;
				case "cntTIMESLOT": return 1;
				case "cntLEVEL": return 2;
				case "cntSERVER": return 3;
				case "cntSRVMEMORY": return 4;
				case "cntUPTIME": return 5;
				case "dltSRVSQLQUERIES": return 6;
				case "dltSRVDOCSSPOOLED": return 7;
				case "dltSRVPAGESSPOOLED": return 8;
				case "dltSRVDOCSPRINTED": return 9;
				case "dltSRVPAGESPRINTED": return 10;
				case "dltSRVDOCSDELETED": return 11;
				case "dltSRVPAGESDELETED": return 12;
				case "cntSRVSTATIONS": return 13;
				case "cntSRVSPOOLDISKFREE": return 14;
				case "cntSRVFREEMEMORY": return 15;
				case "cntSRVLOADAVERAGE": return 16;
				case "cntSRVQUEUEDJOBS": return 17;
				case "cntMOVED": return 18;
				case "cntSRVWDVERSION": return 19;
				case "cntSRVNUMQUEUES": return 20;
				case "cntSRVNUMFIR": return 21;
				case "cntSRVNUMFIL": return 22;
				case "cntSRVNUMWES": return 23;
				case "cntSRVWDLOADAVERAGE": return 24;
				case "cntSRVSPLLOADAVERAGE": return 25;
				case "cntSRVSQLLOADAVERAGE": return 26;
				case "cntSRVLDAPLOADAVERAGE": return 27;
			}
			throw new System.ArgumentException("The column '" + columnName + "' does not exist in entity ServerCounter", nameof(columnName));
		}

		/// <summary>Return the name of the SQL column at a given index of this schema</summary>
		/// <param name="index">Index of the column</param>
		/// <returns>Name of the corresponding column</returns>
		/// <remarks>First column is at index 0</remarks>
		/// <exception cref="System.ArgumentOutOfRangeException">If <paramref name="index"/> is negative or not less than the number of columns</exception>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new System.ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Map the name of an attribute to the corresponding SQL column</summary>
		/// <param name="attributeName">Name of the attribute (case sensitive)</param>
		/// <returns>Corresponding column that should be used in SQL queries</returns>
		public static string MapToColumn(string attributeName)
		{
			return Columns[ServerCounters51Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Map the names of the attributes to the corresponding list of SQL columns</summary>
		/// <param name="attributeNames">List of attributes (case sensitive)</param>
		/// <returns>List of corresponding columns</returns>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[ServerCounters51Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

	}

	#endregion

}
