using System;
using System.Collections.Generic;
using System.Data.Common;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	/// <summary>Classe implémentant db.incidents</summary>
	[System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchemaAttribute("incidents", Version = 10, FieldPrefix = "inc", SerializedSchema = "#incID!|#incCODE|#incDOCUMENTID|@incDATE|incQUEUE|incERROR|incDESCRIPTION|?incREFUND|?incDELETED|#incTYPE|incUSER|incTITLE|incSTATION|#incCACHEYEAR|#incCACHEMONTH|#incCACHEDAY|#incCACHEHOUR|#incCACHEDAYOFWEEK|#incCACHEMINUTE|incQGROUP|incQSITE|@incDATERESOLVED|#incMOVED|#incSOURCEID")]
	[Serializable]
	public sealed class Incidents60Table : IdentityBasedEntityStore<Incident60Entity>
	{


		#region Columns

		public const string ColumnNameForPropertyId = "incID";
		public const string ColumnNameForPropertyCode = "incCODE";
		public const string ColumnNameForPropertyDocId = "incDOCUMENTID";
		public const string ColumnNameForPropertyDateCreated = "incDATE";
		public const string ColumnNameForPropertyQueue = "incQUEUE";
		public const string ColumnNameForPropertyError = "incERROR";
		public const string ColumnNameForPropertyDescription = "incDESCRIPTION";
		public const string ColumnNameForPropertyIsRefund = "incREFUND";
		public const string ColumnNameForPropertyIsDeleted = "incDELETED";
		public const string ColumnNameForPropertyType = "incTYPE";
		public const string ColumnNameForPropertyUser = "incUSER";
		public const string ColumnNameForPropertyTitle = "incTITLE";
		public const string ColumnNameForPropertyStation = "incSTATION";
		public const string ColumnNameForPropertyCacheYear = "incCACHEYEAR";
		public const string ColumnNameForPropertyCacheMonth = "incCACHEMONTH";
		public const string ColumnNameForPropertyCacheDay = "incCACHEDAY";
		public const string ColumnNameForPropertyCacheHour = "incCACHEHOUR";
		public const string ColumnNameForPropertyCacheDayOfWeek = "incCACHEDAYOFWEEK";
		public const string ColumnNameForPropertyCacheMinute = "incCACHEMINUTE";
		public const string ColumnNameForPropertyQueueGroup = "incQGROUP";
		public const string ColumnNameForPropertyQueueSite = "incQSITE";
		public const string ColumnNameForPropertyDateResolved = "incDATERESOLVED";
		public const string ColumnNameForPropertyMovedFlag = "incMOVED";
		public const string ColumnNameForPropertySourceId = "incSOURCEID";

		/// <summary>Colonnes de la table [incidents]</summary>
		public static readonly String[] Columns = { "incID", "incCODE", "incDOCUMENTID", "incDATE", "incQUEUE", "incERROR", "incDESCRIPTION", "incREFUND", "incDELETED", "incTYPE", "incUSER", "incTITLE", "incSTATION", "incCACHEYEAR", "incCACHEMONTH", "incCACHEDAY", "incCACHEHOUR", "incCACHEDAYOFWEEK", "incCACHEMINUTE", "incQGROUP", "incQSITE", "incDATERESOLVED", "incMOVED", "incSOURCEID" };

		/// <summary>Obtient l'index d'une colonne à partir de son nom</summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch (columnName)
			{
				case "incID" : return 0;
				case "incCODE" : return 1;
				case "incDOCUMENTID" : return 2;
				case "incDATE" : return 3;
				case "incQUEUE" : return 4;
				case "incERROR" : return 5;
				case "incDESCRIPTION" : return 6;
				case "incREFUND" : return 7;
				case "incDELETED" : return 8;
				case "incTYPE" : return 9;
				case "incUSER" : return 10;
				case "incTITLE" : return 11;
				case "incSTATION" : return 12;
				case "incCACHEYEAR" : return 13;
				case "incCACHEMONTH" : return 14;
				case "incCACHEDAY" : return 15;
				case "incCACHEHOUR" : return 16;
				case "incCACHEDAYOFWEEK" : return 17;
				case "incCACHEMINUTE" : return 18;
				case "incQGROUP" : return 19;
				case "incQSITE" : return 20;
				case "incDATERESOLVED" : return 21;
				case "incMOVED" : return 22;
				case "incSOURCEID" : return 23;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity Incident", nameof(columnName));
			}

		}

		/// <summary>Obtient le nom d'une colonne à partir de son index</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		#endregion

		#region AttributeNames

		// AttributeName -> ColumnName

		public static string MapToColumn(string attributeName) => Columns[Incidents60Type.Instance.GetAttributeIndex(attributeName)];

		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[Incidents60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}

		#endregion

		public Incidents60Table(EntitySqlRepository repository) : base(repository, ColumnNameForPropertyId)
		{
		}

		internal Incidents60Table(Incidents60Table source, EntitySqlRepository repository) : base(source, repository)
		{
		}

		public override SqlSelectQuery GetSelectOneQuery(SqlProxy proxy, Incident60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var qu = proxy.CreateSelectQuery("*", this);
			qu.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return qu;
		}

		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, Incident60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var qu = proxy.CreateInsertQuery(this);
			qu.FieldsCountHint = 24;
			qu.FirstIsSeed = true;
			qu.AddValue(entity.Code);
			qu.AddValue(entity.DocId);
			qu.AddValueOrNULL(entity.DateCreated, DateTime.MinValue);
			qu.AddValueAscii(entity.Queue, 64);
			qu.AddValue(entity.Error, 255);
			qu.AddValue(entity.Description);
			qu.AddValue(entity.IsRefund);
			qu.AddValue(entity.IsDeleted);
			qu.AddValue(entity.Type);
			qu.AddValue(entity.User, 255);
			qu.AddValue(entity.Title, 255);
			qu.AddValue(entity.Station, 128);
			qu.AddValue(entity.CacheYear);
			qu.AddValue(entity.CacheMonth);
			qu.AddValue(entity.CacheDay);
			qu.AddValue(entity.CacheHour);
			qu.AddValue(entity.CacheDayOfWeek);
			qu.AddValue(entity.CacheMinute);
			qu.AddValueAscii(entity.QueueGroup, 64);
			qu.AddValueAscii(entity.QueueSite, 64);
			qu.AddValue(entity.DateResolved);
			qu.AddValue(entity.MovedFlag);
			qu.AddValue(entity.SourceId);
			return qu;

		}

		public override SqlInsertQuery GetInsertWithIdentityQuery(SqlProxy proxy, Incident60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var qu = proxy.CreateInsertQuery(this);
			qu.FieldsCountHint = 24;
			qu.AddField(ColumnNameForPropertyId);
			qu.AddField(ColumnNameForPropertyCode);
			qu.AddField(ColumnNameForPropertyDocId);
			qu.AddField(ColumnNameForPropertyDateCreated);
			qu.AddField(ColumnNameForPropertyQueue);
			qu.AddField(ColumnNameForPropertyError);
			qu.AddField(ColumnNameForPropertyDescription);
			qu.AddField(ColumnNameForPropertyIsRefund);
			qu.AddField(ColumnNameForPropertyIsDeleted);
			qu.AddField(ColumnNameForPropertyType);
			qu.AddField(ColumnNameForPropertyUser);
			qu.AddField(ColumnNameForPropertyTitle);
			qu.AddField(ColumnNameForPropertyStation);
			qu.AddField(ColumnNameForPropertyCacheYear);
			qu.AddField(ColumnNameForPropertyCacheMonth);
			qu.AddField(ColumnNameForPropertyCacheDay);
			qu.AddField(ColumnNameForPropertyCacheHour);
			qu.AddField(ColumnNameForPropertyCacheDayOfWeek);
			qu.AddField(ColumnNameForPropertyCacheMinute);
			qu.AddField(ColumnNameForPropertyQueueGroup);
			qu.AddField(ColumnNameForPropertyQueueSite);
			qu.AddField(ColumnNameForPropertyDateResolved);
			qu.AddField(ColumnNameForPropertyMovedFlag);
			qu.AddField(ColumnNameForPropertySourceId);
			qu.AddValueOrNULL(entity.Id, -1L);
			qu.AddValue(entity.Code);
			qu.AddValue(entity.DocId);
			qu.AddValueOrNULL(entity.DateCreated, DateTime.MinValue);
			qu.AddValueAscii(entity.Queue, 64);
			qu.AddValue(entity.Error, 255);
			qu.AddValue(entity.Description);
			qu.AddValue(entity.IsRefund);
			qu.AddValue(entity.IsDeleted);
			qu.AddValue(entity.Type);
			qu.AddValue(entity.User, 255);
			qu.AddValue(entity.Title, 255);
			qu.AddValue(entity.Station, 128);
			qu.AddValue(entity.CacheYear);
			qu.AddValue(entity.CacheMonth);
			qu.AddValue(entity.CacheDay);
			qu.AddValue(entity.CacheHour);
			qu.AddValue(entity.CacheDayOfWeek);
			qu.AddValue(entity.CacheMinute);
			qu.AddValueAscii(entity.QueueGroup, 64);
			qu.AddValueAscii(entity.QueueSite, 64);
			qu.AddValue(entity.DateResolved);
			qu.AddValue(entity.MovedFlag);
			qu.AddValue(entity.SourceId);
			return qu;

		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, Incident60Entity entity)
		{
			return this.CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, Incident60Entity entity, Incident60Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return this.CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, Incident60Entity entity, Incident60Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));
			var qu = proxy.CreateUpdateQuery(this);
			bool allCols = before == null; // si before est null, on inclu ttes les colonnes
			qu.ValuesCountHint = allCols ? 24 : 6;
			if (allCols || entity.Code != before.Code)
			{
				qu.AddSetValue(ColumnNameForPropertyCode, entity.Code);
			}
			if (allCols || entity.DocId != before.DocId)
			{
				qu.AddSetValue(ColumnNameForPropertyDocId, entity.DocId);
			}
			if (allCols || entity.DateCreated != before.DateCreated)
			{
				qu.AddSetValue(ColumnNameForPropertyDateCreated, entity.DateCreated);
			}
			if (allCols || entity.Queue != before.Queue)
			{
				qu.AddSetValueAscii(ColumnNameForPropertyQueue, entity.Queue, 64);
			}
			if (allCols || entity.Error != before.Error)
			{
				qu.AddSetValue(ColumnNameForPropertyError, entity.Error, 255);
			}
			if (allCols || entity.Description != before.Description)
			{
				qu.AddSetValue(ColumnNameForPropertyDescription, entity.Description);
			}
			if (allCols || entity.IsRefund != before.IsRefund)
			{
				qu.AddSetValue(ColumnNameForPropertyIsRefund, entity.IsRefund);
			}
			if (allCols || entity.IsDeleted != before.IsDeleted)
			{
				qu.AddSetValue(ColumnNameForPropertyIsDeleted, entity.IsDeleted);
			}
			if (allCols || entity.Type != before.Type)
			{
				qu.AddSetValue(ColumnNameForPropertyType, entity.Type);
			}
			if (allCols || entity.User != before.User)
			{
				qu.AddSetValue(ColumnNameForPropertyUser, entity.User, 255);
			}
			if (allCols || entity.Title != before.Title)
			{
				qu.AddSetValue(ColumnNameForPropertyTitle, entity.Title, 255);
			}
			if (allCols || entity.Station != before.Station)
			{
				qu.AddSetValue(ColumnNameForPropertyStation, entity.Station, 128);
			}
			if (allCols || entity.CacheYear != before.CacheYear)
			{
				qu.AddSetValue(ColumnNameForPropertyCacheYear, entity.CacheYear);
			}
			if (allCols || entity.CacheMonth != before.CacheMonth)
			{
				qu.AddSetValue(ColumnNameForPropertyCacheMonth, entity.CacheMonth);
			}
			if (allCols || entity.CacheDay != before.CacheDay)
			{
				qu.AddSetValue(ColumnNameForPropertyCacheDay, entity.CacheDay);
			}
			if (allCols || entity.CacheHour != before.CacheHour)
			{
				qu.AddSetValue(ColumnNameForPropertyCacheHour, entity.CacheHour);
			}
			if (allCols || entity.CacheDayOfWeek != before.CacheDayOfWeek)
			{
				qu.AddSetValue(ColumnNameForPropertyCacheDayOfWeek, entity.CacheDayOfWeek);
			}
			if (allCols || entity.CacheMinute != before.CacheMinute)
			{
				qu.AddSetValue(ColumnNameForPropertyCacheMinute, entity.CacheMinute);
			}
			if (allCols || entity.QueueGroup != before.QueueGroup)
			{
				qu.AddSetValueAscii(ColumnNameForPropertyQueueGroup, entity.QueueGroup, 64);
			}
			if (allCols || entity.QueueSite != before.QueueSite)
			{
				qu.AddSetValueAscii(ColumnNameForPropertyQueueSite, entity.QueueSite, 64);
			}
			if (allCols || entity.DateResolved != before.DateResolved)
			{
				qu.AddSetValue(ColumnNameForPropertyDateResolved, entity.DateResolved);
			}
			if (allCols || entity.MovedFlag != before.MovedFlag)
			{
				qu.AddSetValue(ColumnNameForPropertyMovedFlag, entity.MovedFlag);
			}
			if (allCols || entity.SourceId != before.SourceId)
			{
				qu.AddSetValue(ColumnNameForPropertySourceId, entity.SourceId);
			}
			if (!qu.HasValues) return null;

			if (before != null && entity.Id != before.Id) throw new InvalidOperationException("Cannot update entity Incident because primary key 'Id' has changed from '" + before.Id + "' to '" + entity.Id + "'!");
			qu.AddWhereEQ(ColumnNameForPropertyId, entity.Id);
			return qu;
		}

		public override Incident60Entity LoadItem(DbDataReader reader) => FromReader(reader);

		/// <summary>Convertit un enregistrement Incident en objet Incident60Entity</summary>
		public static Incident60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
			if (reader.FieldCount != 24) throw new ArgumentException("Expecting 24 fields (got " + reader.FieldCount + "). Check that you are reading from a Incident table, and that the Database version is correct", nameof(reader));
			var __item = new Incident60Entity();
			__item.Id = SqlHelper.GetFieldLong(reader, 0, -1);
			__item.Code = SqlHelper.GetFieldInt(reader, 1, 0);
			__item.DocId = SqlHelper.GetFieldLongNullable(reader, 2);
			__item.DateCreated = SqlHelper.GetFieldDate(reader, 3, DateTime.MinValue);
			__item.Queue = SqlHelper.GetFieldString(reader, 4);
			__item.Error = SqlHelper.GetFieldString(reader, 5);
			__item.Description = SqlHelper.GetFieldString(reader, 6);
			__item.IsRefund = SqlHelper.GetFieldBool(reader, 7, false);
			__item.IsDeleted = SqlHelper.GetFieldBool(reader, 8, false);
			__item.Type = SqlHelper.GetFieldInt(reader, 9, 0);
			__item.User = SqlHelper.GetFieldString(reader, 10);
			__item.Title = SqlHelper.GetFieldString(reader, 11);
			__item.Station = SqlHelper.GetFieldString(reader, 12);
			__item.CacheYear = SqlHelper.GetFieldInt(reader, 13, 0);
			__item.CacheMonth = SqlHelper.GetFieldInt(reader, 14, 0);
			__item.CacheDay = SqlHelper.GetFieldInt(reader, 15, 0);
			__item.CacheHour = SqlHelper.GetFieldInt(reader, 16, 0);
			__item.CacheDayOfWeek = SqlHelper.GetFieldInt(reader, 17, 0);
			__item.CacheMinute = SqlHelper.GetFieldInt(reader, 18, 0);
			__item.QueueGroup = SqlHelper.GetFieldString(reader, 19);
			__item.QueueSite = SqlHelper.GetFieldString(reader, 20);
			__item.DateResolved = SqlHelper.GetFieldDateNullable(reader, 21);
			__item.MovedFlag = SqlHelper.GetFieldIntNullable(reader, 22);
			__item.SourceId = SqlHelper.GetFieldLongNullable(reader, 23);
			return __item;
		}
	}
}
