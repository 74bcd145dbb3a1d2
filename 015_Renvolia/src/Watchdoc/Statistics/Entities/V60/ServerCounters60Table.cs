namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System;
	using System.Data.Common;
	using System.Diagnostics.CodeAnalysis;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Data.Entities;
	using Renvolia.Data;

	/// <summary>Table d\'enregistrement des statistiques serveur</summary>
	[Serializable]
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("servercounters", Version = 10, FieldPrefix = "cnt", SerializedSchema = "@cntDATE!|#cntTIMESLOT!|#cntLEVEL!|cntSERVER|#cntSRVMEMORY|#cntUPTIME|#dltSRVSQLQUERIES|#dltSRVDOCSSPOOLED|#dltSRVPAGESSPOOLED|#dltSRVDOCSPRINTED|#dltSRVPAGESPRINTED|#dltSRVDOCSDELETED|#dltSRVPAGESDELETED|#cntSRVSTATIONS|#cntSRVSPOOLDISKFREE|#cntSRVFREEMEMORY|#cntSRVLOADAVERAGE|#cntSRVQUEUEDJOBS|#cntMOVED|cntSRVWDVERSION|#cntSRVNUMQUEUES|#cntSRVNUMFIR|#cntSRVNUMFIL|#cntSRVNUMWES|#cntSRVWDLOADAVERAGE|#cntSRVSPLLOADAVERAGE|#cntSRVSQLLOADAVERAGE|#cntSRVLDAPLOADAVERAGE|#cntPRINTAPICALLS|#cntPRINTAPISIZEIN|#cntPRINTAPISIZEOUT|#cntPRINTAPIDISTINCTUSERS|#cntPRINTAPIDISTINCTDEVICES|#cntPRINTAPICLIENTSOUTDATED|#cntWESAUTH|cntEXTRA1|cntEXTRA2|%cntEXTRA3")]
	public sealed class ServerCounters60Table : EntityStore<ServerCounter60Entity>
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
		public const string ColumnNameForPropertyWatchdocVersion = "cntSRVWDVERSION";
		public const string ColumnNameForPropertyNumQueues = "cntSRVNUMQUEUES";
		public const string ColumnNameForPropertyNumFIR = "cntSRVNUMFIR";
		public const string ColumnNameForPropertyNumFIL = "cntSRVNUMFIL";
		public const string ColumnNameForPropertyNumWES = "cntSRVNUMWES";
		public const string ColumnNameForPropertyWatchdocLoadAverage = "cntSRVWDLOADAVERAGE";
		public const string ColumnNameForPropertySpoolerLoadAverage = "cntSRVSPLLOADAVERAGE";
		public const string ColumnNameForPropertySQLLoadAverage = "cntSRVSQLLOADAVERAGE";
		public const string ColumnNameForPropertyLDAPLoadAverage = "cntSRVLDAPLOADAVERAGE";
		public const string ColumnNameForPropertyPrintAPICalls = "cntPRINTAPICALLS";
		public const string ColumnNameForPropertyPrintAPITotalSizeIn = "cntPRINTAPISIZEIN";
		public const string ColumnNameForPropertyPrintAPITotalSizeOut = "cntPRINTAPISIZEOUT";
		public const string ColumnNameForPropertyPrintAPIDistinctUsers = "cntPRINTAPIDISTINCTUSERS";
		public const string ColumnNameForPropertyPrintAPIDistinctDevices = "cntPRINTAPIDISTINCTDEVICES";
		public const string ColumnNameForPropertyPrintAPIClientsOutdated = "cntPRINTAPICLIENTSOUTDATED";
		public const string ColumnNameForPropertyWesAuth = "cntWESAUTH";
		public const string ColumnNameForPropertyExtra1 = "cntEXTRA1";
		public const string ColumnNameForPropertyExtra2 = "cntEXTRA2";
		public const string ColumnNameForPropertyExtra3 = "cntEXTRA3";

		public static readonly string[] Columns = new string[38]
		{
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
			ColumnNameForPropertyLDAPLoadAverage,
			ColumnNameForPropertyPrintAPICalls,
			ColumnNameForPropertyPrintAPITotalSizeIn,
			ColumnNameForPropertyPrintAPITotalSizeOut,
			ColumnNameForPropertyPrintAPIDistinctUsers,
			ColumnNameForPropertyPrintAPIDistinctDevices,
			ColumnNameForPropertyPrintAPIClientsOutdated,
			ColumnNameForPropertyWesAuth,
			ColumnNameForPropertyExtra1,
			ColumnNameForPropertyExtra2,
			ColumnNameForPropertyExtra3,
		};

		public ServerCounters60Table(EntitySqlRepository repository) : base(repository) { }

		internal ServerCounters60Table(ServerCounters60Table source, EntitySqlRepository repository) : base(source, repository) { }

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, ServerCounter60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateSelectQuery("*", this);
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, ServerCounter60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);
			query.FieldsCountHint = 38;
			query.AddValueOrNULL(entity.Date, DateTime.MinValue);
			query.AddValue(entity.Timeslot);
			query.AddValue(entity.Level);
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
			query.AddValue(entity.PrintAPICalls);
			query.AddValue(entity.PrintAPITotalSizeIn);
			query.AddValue(entity.PrintAPITotalSizeOut);
			query.AddValue(entity.PrintAPIDistinctUsers);
			query.AddValue(entity.PrintAPIDistinctDevices);
			query.AddValue(entity.PrintAPIClientsOutdated);
			query.AddValue(entity.WesAuth);
			query.AddValue(entity.Extra1);
			query.AddValue(entity.Extra2);
			query.AddValue(entity.Extra3);
			return query;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, ServerCounter60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, ServerCounter60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, ServerCounter60Entity entity, ServerCounter60Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));

			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, ServerCounter60Entity entity, ServerCounter60Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			bool full = (before == null);
			query.ValuesCountHint = full ? 38 : 9;
			if (full || entity.ServerId != before.ServerId) query.AddSetValueAscii(ColumnNameForPropertyServerId, entity.ServerId, 64);
			if (full || entity.ServerMemory != before.ServerMemory) query.AddSetValue(ColumnNameForPropertyServerMemory, entity.ServerMemory);
			if (full || entity.Uptime != before.Uptime) query.AddSetValue(ColumnNameForPropertyUptime, entity.Uptime);
			if (full || entity.SqlQueries != before.SqlQueries) query.AddSetValue(ColumnNameForPropertySqlQueries, entity.SqlQueries);
			if (full || entity.DocsSpooled != before.DocsSpooled) query.AddSetValue(ColumnNameForPropertyDocsSpooled, entity.DocsSpooled);
			if (full || entity.PagesSpooled != before.PagesSpooled) query.AddSetValue(ColumnNameForPropertyPagesSpooled, entity.PagesSpooled);
			if (full || entity.DocsPrinted != before.DocsPrinted) query.AddSetValue(ColumnNameForPropertyDocsPrinted, entity.DocsPrinted);
			if (full || entity.PagesPrinted != before.PagesPrinted) query.AddSetValue(ColumnNameForPropertyPagesPrinted, entity.PagesPrinted);
			if (full || entity.DocsDeleted != before.DocsDeleted) query.AddSetValue(ColumnNameForPropertyDocsDeleted, entity.DocsDeleted);
			if (full || entity.PagesDeleted != before.PagesDeleted) query.AddSetValue(ColumnNameForPropertyPagesDeleted, entity.PagesDeleted);
			if (full || entity.Stations != before.Stations) query.AddSetValue(ColumnNameForPropertyStations, entity.Stations);
			if (full || entity.SpoolFreeDisk != before.SpoolFreeDisk) query.AddSetValue(ColumnNameForPropertySpoolFreeDisk, entity.SpoolFreeDisk);
			if (full || entity.FreeMemory != before.FreeMemory) query.AddSetValue(ColumnNameForPropertyFreeMemory, entity.FreeMemory);
			if (full || entity.LoadAverage != before.LoadAverage) query.AddSetValue(ColumnNameForPropertyLoadAverage, entity.LoadAverage);
			if (full || entity.QueuedJobs != before.QueuedJobs) query.AddSetValue(ColumnNameForPropertyQueuedJobs, entity.QueuedJobs);
			if (full || entity.MovedFlag != before.MovedFlag) query.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			if (full || entity.WatchdocVersion != before.WatchdocVersion) query.AddSetValueAscii(ColumnNameForPropertyWatchdocVersion, entity.WatchdocVersion, 64);
			if (full || entity.NumQueues != before.NumQueues) query.AddSetValue(ColumnNameForPropertyNumQueues, entity.NumQueues);
			if (full || entity.NumFIR != before.NumFIR) query.AddSetValue(ColumnNameForPropertyNumFIR, entity.NumFIR);
			if (full || entity.NumFIL != before.NumFIL) query.AddSetValue(ColumnNameForPropertyNumFIL, entity.NumFIL);
			if (full || entity.NumWES != before.NumWES) query.AddSetValue(ColumnNameForPropertyNumWES, entity.NumWES);
			if (full || entity.WatchdocLoadAverage != before.WatchdocLoadAverage) query.AddSetValue(ColumnNameForPropertyWatchdocLoadAverage, entity.WatchdocLoadAverage);
			if (full || entity.SpoolerLoadAverage != before.SpoolerLoadAverage) query.AddSetValue(ColumnNameForPropertySpoolerLoadAverage, entity.SpoolerLoadAverage);
			if (full || entity.SQLLoadAverage != before.SQLLoadAverage) query.AddSetValue(ColumnNameForPropertySQLLoadAverage, entity.SQLLoadAverage);
			if (full || entity.LDAPLoadAverage != before.LDAPLoadAverage) query.AddSetValue(ColumnNameForPropertyLDAPLoadAverage, entity.LDAPLoadAverage);
			if (full || entity.PrintAPICalls != before.PrintAPICalls) query.AddSetValue(ColumnNameForPropertyPrintAPICalls, entity.PrintAPICalls);
			if (full || entity.PrintAPITotalSizeIn != before.PrintAPITotalSizeIn) query.AddSetValue(ColumnNameForPropertyPrintAPITotalSizeIn, entity.PrintAPITotalSizeIn);
			if (full || entity.PrintAPITotalSizeOut != before.PrintAPITotalSizeOut) query.AddSetValue(ColumnNameForPropertyPrintAPITotalSizeOut, entity.PrintAPITotalSizeOut);
			if (full || entity.PrintAPIDistinctUsers != before.PrintAPIDistinctUsers) query.AddSetValue(ColumnNameForPropertyPrintAPIDistinctUsers, entity.PrintAPIDistinctUsers);
			if (full || entity.PrintAPIDistinctDevices != before.PrintAPIDistinctDevices) query.AddSetValue(ColumnNameForPropertyPrintAPIDistinctDevices, entity.PrintAPIDistinctDevices);
			if (full || entity.PrintAPIClientsOutdated != before.PrintAPIClientsOutdated) query.AddSetValue(ColumnNameForPropertyPrintAPIClientsOutdated, entity.PrintAPIClientsOutdated);
			if (full || entity.WesAuth != before.WesAuth) query.AddSetValue(ColumnNameForPropertyWesAuth, entity.WesAuth);
			if (full || entity.Extra1 != before.Extra1) query.AddSetValue(ColumnNameForPropertyExtra1, entity.Extra1);
			if (full || entity.Extra2 != before.Extra2) query.AddSetValue(ColumnNameForPropertyExtra2, entity.Extra2);
			if (full || entity.Extra3 != before.Extra3) query.AddSetValue(ColumnNameForPropertyExtra3, entity.Extra3);
			if (!query.HasValues) return null;

			if (before != null && entity.Date != before.Date) throw new InvalidOperationException($"Cannot update entity ServerCounter because primary key \'Date\' has changed from \'{before.Date}\' to \'{entity.Date}\'!"); query.AddWhereEQ(ColumnNameForPropertyDate, entity.Date);
			if (before != null && entity.Timeslot != before.Timeslot) throw new InvalidOperationException($"Cannot update entity ServerCounter because primary key \'Timeslot\' has changed from \'{before.Timeslot}\' to \'{entity.Timeslot}\'!"); query.AddWhereEQ(ColumnNameForPropertyTimeslot, entity.Timeslot);
			if (before != null && entity.Level != before.Level) throw new InvalidOperationException($"Cannot update entity ServerCounter because primary key \'Level\' has changed from \'{before.Level}\' to \'{entity.Level}\'!"); query.AddWhereEQ(ColumnNameForPropertyLevel, entity.Level);
			return query;
		}

		public override ServerCounter60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static ServerCounter60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			const int EXPECTED_FIELD_COUNT = 38;
			if (reader.FieldCount != EXPECTED_FIELD_COUNT) throw new ArgumentException($"Expecting {EXPECTED_FIELD_COUNT} fields (got {reader.FieldCount}). Check that you are reading from a ServerCounter table, and that the Database version is correct", nameof(reader));
			var entity = new ServerCounter60Entity();
			
			entity.Date = SqlHelper.GetFieldDate(reader, 0, DateTime.MinValue);
			entity.Timeslot = SqlHelper.GetFieldLong(reader, 1, 0);
			entity.Level = SqlHelper.GetFieldInt(reader, 2, 0);
			entity.ServerId = SqlHelper.GetFieldString(reader, 3);
			entity.ServerMemory = SqlHelper.GetFieldLong(reader, 4, 0);
			entity.Uptime = SqlHelper.GetFieldInt(reader, 5, 0);
			entity.SqlQueries = SqlHelper.GetFieldInt(reader, 6, 0);
			entity.DocsSpooled = SqlHelper.GetFieldInt(reader, 7, 0);
			entity.PagesSpooled = SqlHelper.GetFieldInt(reader, 8, 0);
			entity.DocsPrinted = SqlHelper.GetFieldInt(reader, 9, 0);
			entity.PagesPrinted = SqlHelper.GetFieldInt(reader, 10, 0);
			entity.DocsDeleted = SqlHelper.GetFieldInt(reader, 11, 0);
			entity.PagesDeleted = SqlHelper.GetFieldInt(reader, 12, 0);
			entity.Stations = SqlHelper.GetFieldInt(reader, 13, 0);
			entity.SpoolFreeDisk = SqlHelper.GetFieldLong(reader, 14, 0);
			entity.FreeMemory = SqlHelper.GetFieldLong(reader, 15, 0);
			entity.LoadAverage = SqlHelper.GetFieldInt(reader, 16, 0);
			entity.QueuedJobs = SqlHelper.GetFieldInt(reader, 17, 0);
			entity.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 18);
			entity.WatchdocVersion = SqlHelper.GetFieldString(reader, 19);
			entity.NumQueues = SqlHelper.GetFieldIntNullable(reader, 20);
			entity.NumFIR = SqlHelper.GetFieldIntNullable(reader, 21);
			entity.NumFIL = SqlHelper.GetFieldIntNullable(reader, 22);
			entity.NumWES = SqlHelper.GetFieldIntNullable(reader, 23);
			entity.WatchdocLoadAverage = SqlHelper.GetFieldIntNullable(reader, 24);
			entity.SpoolerLoadAverage = SqlHelper.GetFieldIntNullable(reader, 25);
			entity.SQLLoadAverage = SqlHelper.GetFieldIntNullable(reader, 26);
			entity.LDAPLoadAverage = SqlHelper.GetFieldIntNullable(reader, 27);
			entity.PrintAPICalls = SqlHelper.GetFieldIntNullable(reader, 28);
			entity.PrintAPITotalSizeIn = SqlHelper.GetFieldLongNullable(reader, 29);
			entity.PrintAPITotalSizeOut = SqlHelper.GetFieldLongNullable(reader, 30);
			entity.PrintAPIDistinctUsers = SqlHelper.GetFieldIntNullable(reader, 31);
			entity.PrintAPIDistinctDevices = SqlHelper.GetFieldIntNullable(reader, 32);
			entity.PrintAPIClientsOutdated = SqlHelper.GetFieldIntNullable(reader, 33);
			entity.WesAuth = SqlHelper.GetFieldIntNullable(reader, 34);
			entity.Extra1 = SqlHelper.GetFieldString(reader, 35);
			entity.Extra2 = SqlHelper.GetFieldString(reader, 36);
			entity.Extra3 = SqlHelper.GetFieldFloatNullable(reader, 37);
			return entity;
		}

		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch(columnName)
			{
				case ColumnNameForPropertyDate:
					return 0;
				case ColumnNameForPropertyTimeslot:
					return 1;
				case ColumnNameForPropertyLevel:
					return 2;
				case ColumnNameForPropertyServerId:
					return 3;
				case ColumnNameForPropertyServerMemory:
					return 4;
				case ColumnNameForPropertyUptime:
					return 5;
				case ColumnNameForPropertySqlQueries:
					return 6;
				case ColumnNameForPropertyDocsSpooled:
					return 7;
				case ColumnNameForPropertyPagesSpooled:
					return 8;
				case ColumnNameForPropertyDocsPrinted:
					return 9;
				case ColumnNameForPropertyPagesPrinted:
					return 10;
				case ColumnNameForPropertyDocsDeleted:
					return 11;
				case ColumnNameForPropertyPagesDeleted:
					return 12;
				case ColumnNameForPropertyStations:
					return 13;
				case ColumnNameForPropertySpoolFreeDisk:
					return 14;
				case ColumnNameForPropertyFreeMemory:
					return 15;
				case ColumnNameForPropertyLoadAverage:
					return 16;
				case ColumnNameForPropertyQueuedJobs:
					return 17;
				case ColumnNameForPropertyMovedFlag:
					return 18;
				case ColumnNameForPropertyWatchdocVersion:
					return 19;
				case ColumnNameForPropertyNumQueues:
					return 20;
				case ColumnNameForPropertyNumFIR:
					return 21;
				case ColumnNameForPropertyNumFIL:
					return 22;
				case ColumnNameForPropertyNumWES:
					return 23;
				case ColumnNameForPropertyWatchdocLoadAverage:
					return 24;
				case ColumnNameForPropertySpoolerLoadAverage:
					return 25;
				case ColumnNameForPropertySQLLoadAverage:
					return 26;
				case ColumnNameForPropertyLDAPLoadAverage:
					return 27;
				case ColumnNameForPropertyPrintAPICalls:
					return 28;
				case ColumnNameForPropertyPrintAPITotalSizeIn:
					return 29;
				case ColumnNameForPropertyPrintAPITotalSizeOut:
					return 30;
				case ColumnNameForPropertyPrintAPIDistinctUsers:
					return 31;
				case ColumnNameForPropertyPrintAPIDistinctDevices:
					return 32;
				case ColumnNameForPropertyPrintAPIClientsOutdated:
					return 33;
				case ColumnNameForPropertyWesAuth:
					return 34;
				case ColumnNameForPropertyExtra1:
					return 35;
				case ColumnNameForPropertyExtra2:
					return 36;
				case ColumnNameForPropertyExtra3:
					return 37;
			}
			throw new ArgumentException($"The column \'{columnName}\' does not exist in entity ServerCounter", nameof(columnName));
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		public static string MapToColumn(string attributeName)
		{
			return Columns[ServerCounters60Type.Instance.GetAttributeIndex(attributeName)];
		}

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++) columns[i] = MapToColumn(attributeNames[i]);
			return columns;
		}

	}

}
